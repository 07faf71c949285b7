/*
 * Tracks whether a USB serial device with a given vendor and product ID is attached, and which COM
 * port it uses. The constructor registers for device-interface notifications, attaches arrival and
 * removal handlers, then asks the device info shim for a port on a device that is already
 * attached. Interface notifications are wrapped in a DeviceInterfaceShim and matched against a
 * VID/PID substring; matches update SerialPort and Present. All presence changes go through
 * UpdatePresent, which raises PresentChanged only when the value actually flips, and GetChannel
 * hands out a real channel only while the device is present.
 */
using System;
using System.Globalization;
using DeviceManagement;
using log4net;
using Galtetia.Communications.Sg1000;

namespace Galtetia.Communications.USB
{
    public class UsbSerialPortNotifier : IUsbSerialPortNotifier
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(UsbSerialPortNotifier));
        private readonly DeviceNotificationHandler _notifier;
        private readonly IDeviceInfoSetShim _deviceInfo;
        private readonly DeviceNotification _deviceNotification;
        private readonly string _productName;
        private bool _disposed;
        private readonly string _detectionString;

        public UsbSerialPortNotifier(int vendorId = 0x1FC9, int productId = 0x2002, string productName = "",
            IDeviceInfoSetShim deviceInfo = null, DeviceNotificationHandler notifier = null)
        {
            _deviceInfo = deviceInfo ?? new DeviceInfoSetShim();

            _notifier = notifier ?? new DeviceNotificationHandler();
            _productName = productName;
            // X4 pads each ID to four uppercase hex digits, so the defaults 0x1FC9 and 0x2002 give
            // "USB#VID_1FC9&PID_2002#", the text searched for in interface names.
            _detectionString = string.Format(CultureInfo.InvariantCulture,@"USB#VID_{0:X4}&PID_{1:X4}#", vendorId, productId);
            _deviceNotification = new DeviceNotification { NotificationHandler = _notifier };
            _deviceNotification.Register(DeviceType.DeviceInterface);
            _notifier.DeviceArrival += HandleArrivalNotification;
            _notifier.DeviceRemoveComplete += HandleRemovalNotification;

            // Check to see if any device was attached
            var vendorAndProduct = string.Format(CultureInfo.InvariantCulture,@"VID_{0:X4}&PID_{1:X4}", vendorId, productId);
            // This pattern lacks the "USB#" prefix and trailing "#" used for notifications, so the
            // startup probe and the later handlers match device names differently.
            var portNumber = _deviceInfo.GetSerialPortForFirstAttachedDevice(new Guid("4D36E978-E325-11CE-BFC1-08002BE10318"), vendorAndProduct);
            // A port of zero or less means no matching device was found, so Present stays false
            // and SerialPort stays 0 until an arrival notification.
            if (portNumber <= 0)
            {
                return;
            }

            SerialPort = portNumber;
            UpdatePresent(true);
        }

        ~UsbSerialPortNotifier()
        {
            Dispose(false);
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The finalizer passes false, so only an explicit Dispose releases the notifier and the
        /// notification registration; the flag makes repeated calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Dispose of the managed components
            if (disposing)
            {
                _notifier?.Dispose();
                _deviceNotification.Dispose();
            }

            _disposed = true;
        }

        public virtual event EventHandler PresentChanged;

        public bool Present { get; private set; }

        public int SerialPort { get; private set; }

        public IStreamBasedChannel GetChannel()
        {
            if (!Present)
            {
                return new NullChannel();
            }

            // The channel receives this notifier rather than a port number.
            return new Sg1000UsbChannel(this);

        }

        /// <summary>
        /// After a removal SerialPort keeps the last port, but Description reports "Not Connected"
        /// because it checks Present first.
        /// </summary>
        public string Description => Present ? $"COM{SerialPort}" : "Not Connected";

        /// <summary>
        /// Handles the arrival notification event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Event arguments containing device notification details.</param>
        private void HandleArrivalNotification(object sender, DeviceNotificationEventArgs e)
        {
            if (!e.IsInterface())
            {
                return;
            }

            HandleArrivalNotification(new DeviceInterfaceShim(e.GetInterface()));
        }

        /// <summary>
        /// Takes an already-wrapped interface, so arrival logic can be driven inside the assembly
        /// without a native notification.
        /// </summary>
        internal void HandleArrivalNotification(DeviceInterfaceShim args)
        {
            _logger.DebugFormat("USB device Arrived. Identifier: {0}", args.Name);
            if (!DeviceMatchesMonitoredProduct(args))
            {
                return;
            }

            _logger.DebugFormat("Monitored device detected with USB identifier: {0}", args.Name);

            // SerialPort is overwritten before the check below, so a failed lookup leaves it at
            // zero or less even if Present was already true.
            SerialPort = _deviceInfo.GetSerialPortForDevice(args);

            _logger.DebugFormat("Serial port associated with this device: {0}", SerialPort);

            // As in the constructor, no port means no device to report.
            if (SerialPort <= 0)
            {
                return;
            }

            UpdatePresent(true);
        }

        /// <summary>
        /// Handles the removal notification event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Event arguments containing device notification details.</param>
        private void HandleRemovalNotification(object sender, DeviceNotificationEventArgs e)
        {
            if (!e.IsInterface())
            {
                return;
            }

            HandleRemovalNotification(new DeviceInterfaceShim(e.GetInterface()));
        }

        internal void HandleRemovalNotification(DeviceInterfaceShim args)
        {
            _logger.DebugFormat("USB device Removed. Identifier: {0}", args.Name);

            if (!DeviceMatchesMonitoredProduct(args))
            {
                return;
            }

            _logger.DebugFormat("Monitored device removed with USB identifier: {0}", args.Name);

            // SerialPort is not reset here, so it keeps the removed device's port.
            UpdatePresent(false);
        }

        private void UpdatePresent(bool newValue)
        {
            if (Present == newValue)
            {
                return;
            }

            _logger.DebugFormat("Monitored device {0} presence flag set to {1}", _productName, newValue);

            Present = newValue;

            // The event is raised after Present is set, so handlers read the new value.
            PresentChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Contains is an ordinal, case-sensitive match, so the interface name must carry the
        /// pattern in uppercase hex.
        /// </summary>
        private bool DeviceMatchesMonitoredProduct(DeviceInterfaceShim args) => args.Name.Contains(_detectionString);
    }
}
