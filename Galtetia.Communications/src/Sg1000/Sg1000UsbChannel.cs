/*
 * Provides a StreamChannelBase over a USB virtual serial port. A notifier built for a fixed vendor
 * and product id tells whether the device is present and which COM port number it has; Open then
 * opens that port at 115200 baud, 8 data bits, no parity, one stop bit. The one SerialPortStream
 * serves as both Input and Output, and Close or Dispose release it.
 */
using System;
using System.IO;
using log4net;
using Galtetia.Communications.USB;
using RJCP.IO.Ports;

namespace Galtetia.Communications.Sg1000
{
    public class Sg1000UsbChannel : StreamChannelBase, IDisposable
    {
        private readonly IUsbSerialPortNotifier _notifier;
        /// <summary>
        /// Vendor and product ids handed to the notifier by the parameterless constructor.
        /// </summary>
        private const int VendorId = 0x1FC9;
        private const int ProductId = 0x2002;
        private SerialPortStream _internalChannel;

        private readonly ILog _logger = LogManager.GetLogger(typeof(Sg1000UsbChannel));

        public Sg1000UsbChannel() : this(new UsbSerialPortNotifier(VendorId, ProductId))
        {
        }

        public Sg1000UsbChannel(IUsbSerialPortNotifier notifier)
        {
            _notifier = notifier;
            if (_notifier == null)
            {
                _logger.Debug("USB channel was initialized with no notifier.");
            }
            _notifier.PresentChanged += _notifier_PresentChanged;

        }

        void _notifier_PresentChanged(object sender, EventArgs e)
        {
        }

        public override bool Open()
        {
            return InternalOpen();
        }

        public override bool Close()
        {
            return InternalClose();
        }

        public override bool IsOpen
        {
            get
            {
                // False both before the first successful open and after Close, since the field is
                // null then.
                return _internalChannel != null && _internalChannel.IsOpen;
            }
        }

        /// <summary>
        /// Input and Output return the same stream object, or null when no port is open.
        /// </summary>
        public override Stream Input
        {
            get
            {
                return _internalChannel;
            }
        }

        public override Stream Output
        {
            get
            {
                return _internalChannel;
            }
        }

        /// <summary>
        /// Returns false without touching the port when the device is absent; a port number of 5
        /// gives "COM5".
        /// </summary>
        private bool InternalOpen()
        {
            if (!_notifier.Present)
            {
                _logger.Debug("SG1000Notifier indicated that there is currently no device attached via USB.");
                return false;
            }
            var comName = String.Format("COM{0}", _notifier.SerialPort);
            try
            {
                _internalChannel = new SerialPortStream(comName, 115200, 8, Parity.None, StopBits.One);
                _internalChannel.OpenDirect();
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to open " + comName, ex);
                _internalChannel?.Dispose();
                _internalChannel = null;
                Description = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closing when nothing is open returns true; if Close or Dispose throws, the error goes to
        /// the console, the field keeps its value and false is returned.
        /// </summary>
        private bool InternalClose()
        {
            bool ok = true;
            try
            {
                if (_internalChannel != null)
                {
                    _internalChannel.Close();
                    _internalChannel.Dispose();
                    _internalChannel = null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Releases the port but leaves the field set, so IsOpen then depends on the stream's own
        /// IsOpen.
        /// </summary>
        public void Dispose()
        {
            _internalChannel?.Close();
            _internalChannel?.Dispose();
        }
    }
}
