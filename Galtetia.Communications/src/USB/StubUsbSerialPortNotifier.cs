using System;

namespace Galtetia.Communications.USB
{
    /// <summary>
    /// Test double that starts present on COM20 and needs no hardware. Setting Present to false and
    /// back simulates removal and arrival.
    /// </summary>
    public sealed class StubUsbSerialPortNotifier : IUsbSerialPortNotifier
    {
        private bool _present;
        private bool _disposed;
        public event EventHandler PresentChanged;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="StubUsbSerialPortNotifier"/> class.
        /// </summary>
        /// <remarks>
        /// This is a stub class that mimics the behavior of a real USB device notifier for testing purposes.
        /// </remarks>
        public StubUsbSerialPortNotifier()
        {
            // No handler can be attached yet, so this first change raises no PresentChanged.
            Present = true;
            SerialPort = 20; 
        }

        /// <summary>
        /// Implement IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer for the <see cref="StubUsbSerialPortNotifier"/> class.
        /// </summary>
        ~StubUsbSerialPortNotifier()
        {
            Dispose(false);
        }


        /// <summary>
        /// There is nothing to release, so both the Dispose and finalizer paths only set the flag.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }


        /// <summary>
        /// Gets a value indicating whether the USB device is currently present.
        /// </summary>
        /// <value><c>true</c> if the USB device is available; otherwise, <c>false</c>.</value>
        public bool Present
        {
            get => _present;
            set
            {
                // Assigning the current value again raises no event, so subscribers see only real
                // transitions.
                if (_present == value)
                {
                    return;
                }
                _present = value;
                PresentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int SerialPort { get; set; }

        /// <summary>
        /// Gets the communication channel associated with the USB device.
        /// </summary>
        /// <returns>A <see cref="IStreamBasedChannel"/> instance representing the communication channel.</returns>
        public IStreamBasedChannel GetChannel() => new NullChannel { Description = $"Dummy Channel Simulating COM{SerialPort}" };

        /// <summary>
        /// Gets a description of the USB device.
        /// </summary>
        /// <value>A string containing the device description, typically the COM port name.</value>
        public string Description => $"COM{SerialPort}";
    }
}
