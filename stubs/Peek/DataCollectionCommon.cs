// Stand-in for the Peek.Devices.DataCollection.Common library: exchange direction and event data.
using System;

namespace Peek.Devices.DataCollection.Common
{
    /// <summary>
    /// Read is a get request, Write a set request.
    /// </summary>
    public enum Direction
    {
        Write = 0,
        Read = 1
    }

    /// <summary>
    /// Event data carrying the whole frame that was received.
    /// </summary>
    public class CommunicationEventArgs : EventArgs
    {
        public CommunicationEventArgs(byte[] frame)
        {
            Frame = frame;
        }

        public byte[] Frame { get; }
    }
}
