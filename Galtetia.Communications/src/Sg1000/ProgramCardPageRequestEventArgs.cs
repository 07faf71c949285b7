/*
 * Carries the first channel and the channel count of one program card page request.
 */
using System;

namespace Galtetia.Communications.Sg1000
{
    public class ProgramCardPageRequestEventArgs : EventArgs
    {
        public int StartChannel { get; set; }
        public int NumberOfChannels { get; set; }
    }
}
