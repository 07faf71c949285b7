/*
 * Watches for one USB serial device, chosen by a fixed vendor ID, product ID and product name,
 * through an inner notifier, and re-raises its presence changes as this object's own
 * PresentChanged event. The constructor subscribes to the inner event before copying the inner
 * presence, so a change between the two steps still updates Present. Port, channel and description
 * queries are forwarded to the inner notifier.
 */
using System;

namespace Galtetia.Communications.Sg1000
{
    public class Sg1000Notifier : USB.IUsbSerialPortNotifier, IDisposable
    {
        private const int VendorId = 0x1FC9;
        private const int ProductId = 0x2002;

        private const string ProductName = "SG-1000 MMU";

        private readonly USB.IUsbSerialPortNotifier _currentNotifier = new InnerNotifier(VendorId, ProductId, ProductName);

        bool _currentPresence;

        private bool _disposed = false;

        public Sg1000Notifier()
        {
            _currentNotifier.PresentChanged += PropagatePresenceChange;

            // No caller can have subscribed yet, so this only brings the cached flag up to date.
            Present = _currentNotifier.Present;
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        ~Sg1000Notifier()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // The finalizer path passes false, so it only sets the flag and leaves the inner
            // notifier untouched.
            if (disposing)
            {
                _currentNotifier.PresentChanged -= PropagatePresenceChange;
                _currentNotifier.Dispose();
            }

            _disposed = true;
        }

        private void PropagatePresenceChange(object sender, EventArgs e)
        {
            Present = _currentNotifier.Present;
        }

        public event EventHandler PresentChanged;

        public bool Present
        {
            get => _currentPresence;
            private set
            {
                // Inner notifications that leave presence unchanged raise no event here.
                if (_currentPresence == value)
                {
                    return;
                }

                _currentPresence = value;
                PresentChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int SerialPort => _currentNotifier.SerialPort;

        public IStreamBasedChannel GetChannel() => _currentNotifier.GetChannel();

        /// <summary>
        /// While absent, the fixed text is returned and the inner description is never read.
        /// </summary>
        public string Description => Present ? _currentNotifier.Description : "Not Connected";

        private class InnerNotifier : USB.UsbSerialPortNotifier
        {
            public InnerNotifier(int vendorId, int productId, string productName) : base(vendorId, productId, productName, null, null)
            {
            }
        }
    }
}
