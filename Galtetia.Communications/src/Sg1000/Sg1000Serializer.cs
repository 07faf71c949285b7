/*
 * Runs one device session over a ConnectionManager. On its Connected event the work moves to a
 * thread-pool task, which builds a shared ADR listener and sender on the new channel, then asks
 * for the firmware version and the serial number, reporting progress through Message. On
 * Disconnected it cancels pending waits, closes the connection and drops the channel objects.
 * ExpectedFirmwareVersion decides whether the unit's firmware is accepted, and CanSendSerialNumber
 * uses it to gate SendSerialNumber.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Galtetia.Communications.USB;
using Peek.Common;
using Peek.Devices.DataCollection.ADR;

namespace Galtetia.Communications.Sg1000
{
    public class Sg1000Serializer : NotifyPropertyChangedBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(Sg1000Serializer));

        /// <summary>
        /// Passed to every message object created for a connection as its response wait time.
        /// </summary>
        private int _messageTimeoutSeconds;
        private ConnectionManager _connectionManager;
        private string _message;
        private RequestState _requesting;
        private StreamChannelBase _channel;
        private FirmwareVersionMessage _firmware;
        private int _expectedFirmwareVersion;
        private SerialNumberMessage _serialNumber;

        /// <summary>
        /// Starts with a 2 second message timeout and subscribes to both connection events of its
        /// own ConnectionManager.
        /// </summary>
        public Sg1000Serializer()
        {
            _messageTimeoutSeconds = 2;
            _connectionManager = new ConnectionManager();
            _connectionManager.Connected += _connectionManager_Connected;
            _connectionManager.Disconnected += _connectionManager_Disconnected;
        }

        public int MessageTimeoutSeconds
        {
            get
            {
                return _messageTimeoutSeconds;
            }
            set
            {
                SetField(ref _messageTimeoutSeconds, value);
            }
        }

        public ConnectionManager Connection
        {
            get
            {
                return _connectionManager;
            }
            set
            {
                SetField(ref _connectionManager, value);
            }
        }

        public String Message
        {
            get
            {
                return _message;
            }
            set
            {
                SetField(ref _message, value);
            }
        }

        void _connectionManager_Connected(object sender, EventArgs e)
        {
            // The firmware and serial number reads block while waiting for replies, so they run on
            // a pool thread, not the thread that raised the event.
            Task.Run(() => DoConnection());
        }

        /// <summary>
        /// Order matters: old message objects are cleared, a fresh CancellationTokenSource is made
        /// before any message object captures it, and the channel is taken from Connection before
        /// the listener and sender are built on its streams.
        /// </summary>
        private void DoConnection()
        {
            string message = "Requesting firmware version and serial number";
            bool firmwareProblem = false;
            Message = message;
            PrepareForNewConnection();
            CancelToken = new CancellationTokenSource();
            Channel = Connection.Channel;
            Requesting = RequestState.Connected;
            InitializeListenerAndSender();
            FirmwareInfo = new FirmwareVersionMessage { InputStream = Channel.Input, OutputStream = Channel.Output, MessageTimeoutSeconds = MessageTimeoutSeconds, Listener = Listener, Sender = Sender, CancelToken = CancelToken };
            // Placeholder shown through the FirmwareInfo property until the read completes.
            FirmwareInfo.FirmwareVersion = "Requesting...";
            if (FirmwareInfo.ReadMessage())
            {
                _logger.Debug("Connected SG-1000 has firmware version " + FirmwareInfo.FirmwareVersion);
                // A mismatch does not stop the serial number read; it only sets the warning, which
                // then stays as the final message whatever the serial number read returns.
                if (!FirmwareMatchesExpected(FirmwareInfo.Version))
                {
                    firmwareProblem = true;
                    message = String.Format("Firmware is not the production release. Update unit to {0} before assigning serial number", ExpectedFirmwareVersion);
                    _logger.Info(String.Format("     Unit has FW={0} which does not match expected version {1}", FirmwareInfo.FirmwareVersion, ExpectedFirmwareVersion));
                }
                SerialNumber = new SerialNumberMessage { InputStream = Channel?.Input, OutputStream = Channel?.Output, MessageTimeoutSeconds = MessageTimeoutSeconds, Listener = Listener, Sender = Sender, CancelToken = CancelToken };
                if (SerialNumber.ReadMessage())
                {
                    if (!firmwareProblem)
                    {
                        message = "Serial number requested. Currently set to " + SerialNumber.SerialNumber;
                    }
                }
                else
                {
                    if (!firmwareProblem)
                    {
                        message = "No response to serial number request";
                    }
                    // On failure the serial number text itself carries the explanation shown to
                    // the user.
                    SerialNumber.SerialNumber = "Unknown, no response to serial number request";
                    _logger.Warn("Failed to read serial number from connected unit.");
                }
            }
            else
            {
                message = "No response to firmware version request";
                _logger.Warn("Failed to read firmware version from connected unit.");
            }
            // Message gets the final text once, after both reads are done.
            Message = message;
        }

        /// <summary>
        /// Any expected version of 10 or lower accepts every unit; for example expected 0 or 7
        /// returns true for any version, while expected 12 needs the unit to report exactly 12.
        /// </summary>
        public bool FirmwareMatchesExpected(int currentVersion)
        {
            if (ExpectedFirmwareVersion <= 10)
            {
                return true;
            }
            return (currentVersion == ExpectedFirmwareVersion);
        }

        /// <summary>
        /// One listener on the input stream and one sender on the output stream are shared by both
        /// message objects; CancelToken must already be set because it is copied into them here.
        /// </summary>
        private void InitializeListenerAndSender()
        {
            Listener = new AdrListener(Channel.Input);
            Sender = new AdrSend { OutputStream = Channel.Output };
            FirmwareInfo = new FirmwareVersionMessage { InputStream = Channel.Input, OutputStream = Channel.Output, MessageTimeoutSeconds = MessageTimeoutSeconds, Listener = Listener, Sender = Sender, CancelToken = CancelToken };
            SerialNumber = new SerialNumberMessage { InputStream = Channel.Input, OutputStream = Channel.Output, MessageTimeoutSeconds = MessageTimeoutSeconds, Listener = Listener, Sender = Sender, CancelToken = CancelToken };
        }

        private AdrSend Sender { get; set; }

        private AdrListener Listener { get; set; }

        public RequestState Requesting
        {
            get
            {
                return _requesting;
            }
            set
            {
                SetField(ref _requesting, value);
            }
        }

        /// <summary>
        /// Unlike the other properties, setting Channel raises no change notification.
        /// </summary>
        public StreamChannelBase Channel
        {
            get
            {
                return _channel;
            }
            set
            {
                _channel = value;
            }
        }

        public CancellationTokenSource CancelToken { get; set; }

        public FirmwareVersionMessage FirmwareInfo
        {
            get
            {
                return _firmware;
            }
            private set
            {
                SetField(ref _firmware, value);
            }
        }

        public int ExpectedFirmwareVersion
        {
            get
            {
                return _expectedFirmwareVersion;
            }
            set
            {
                SetField(ref _expectedFirmwareVersion, value);
            }
        }

        public SerialNumberMessage SerialNumber
        {
            get
            {
                return _serialNumber;
            }
            private set
            {
                SetField(ref _serialNumber, value);
            }
        }

        /// <summary>
        /// Zero means any firmware; FirmwareMatchesExpected also returns true for it through its
        /// 10-or-lower rule.
        /// </summary>
        public bool AllowAnyFirmwareVersion()
        {
            return (ExpectedFirmwareVersion == 0);
        }

        /// <summary>
        /// True only over USB when the serial number object allows sending and the firmware is
        /// accepted; SerialNumber and FirmwareInfo are dereferenced, so a connection must have
        /// created them first.
        /// </summary>
        public bool CanSendSerialNumber()
        {
            if ((Connection.State == SgConnectionState.Usb) && SerialNumber.CanSendSerialNumber())
            {
                if (AllowAnyFirmwareVersion())
                {
                    return true;
                }
                if (FirmwareMatchesExpected(FirmwareInfo.Version))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing when not connected; otherwise the outcome is shown in Message and logged
        /// with the serial number and firmware version.
        /// </summary>
        public void SendSerialNumber()
        {
            if (Connection.IsConnected)
            {
                if (SerialNumber.SendSerialNumber())
                {
                    Message = "Serial number accepted.";
                    _logger.Info("    MMU Serial Number set,SN=" + SerialNumber.SerialNumber + ", FW=" + FirmwareInfo.FirmwareVersion);
                }
                else
                {
                    Message = "Failed to send serial number";
                    _logger.Warn("Failed to send serial number " + SerialNumber.SerialNumber);
                }
            }
        }

        /// <summary>
        /// Cancelling first lets any read still waiting on this token stop before the connection is
        /// closed and the shared listener and sender are dropped; the message objects stay for
        /// display with their listener cleared.
        /// </summary>
        void _connectionManager_Disconnected(object sender, EventArgs e)
        {
            Requesting = RequestState.Disconnected;
            CancelToken?.Cancel();
            CloseConnectionIfOpen();
            Channel = null;
            Sender = null;
            Listener = null;
            if (SerialNumber != null)
            {
                SerialNumber.Listener = null;
            }
            if (FirmwareInfo != null)
            {
                FirmwareInfo.Listener = null;
            }
        }

        /// <summary>
        /// Clears the previous unit's results so stale values are not shown while the new unit is
        /// queried.
        /// </summary>
        private void PrepareForNewConnection()
        {
            FirmwareInfo = null;
            SerialNumber = null;
        }

        public void CloseConnectionIfOpen()
        {
            Connection.CloseConnectionIfOpen();
        }

    }
}
