/*
 * Declares a disposable source that raises PresentChanged, exposes the port number and hands out a
 * stream-based channel.
 */
using System;
using Galtetia.Communications;

namespace Galtetia.Communications.USB
{
    public interface IUsbSerialPortNotifier : IDisposable
    {
        event EventHandler PresentChanged;
        bool Present { get; }
        int SerialPort { get; }
        IStreamBasedChannel GetChannel();
        string Description { get; }
    }
}
