/*
 * Drives one SG1000 monitor unit over the channel that the connection manager opens, and exposes
 * each reply message as a bindable property. When the manager raises Connected, a thread-pool task
 * clears the old messages and wires a single listener and sender into new message objects. It then
 * reads the firmware version, the configuration and the program card, in that order, before
 * turning status polling on. Polling uses a one-shot timer that re-arms itself after each step of
 * a small state machine. Poll steps and the program-card and event-log reads share _requestLock.
 * Disconnected cancels the shared token and stops polling.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Peek.Common;
using Peek.Common.Commands;
using Peek.Devices.DataCollection.ADR;
using log4net;
using Galtetia.Communications.Model;
using RJCP.IO.Ports;
using System.Windows.Input;

namespace Galtetia.Communications.Sg1000
{
    public class Sg1000Device : NotifyPropertyChangedBase
    {
        /// <summary>
        /// log4net logger for this type; used for the configuration-failure warning and for the
        /// reason polling stopped.
        /// </summary>
        private readonly ILog _logger = LogManager.GetLogger(typeof(Sg1000Device));
        /// <summary>
        /// One-shot timer that calls PollStatus; created when PollingOn turns true and disposed and
        /// nulled when it turns false.
        /// </summary>
        private Timer _pollTimer;
        /// <summary>
        /// Position in the poll cycle, which ReadNextStatus advances by one on each tick; kept
        /// across pauses, so turning polling back on resumes where it stopped.
        /// </summary>
        private StatusPollStep _pollStep;

        /// <summary>
        /// Held by each poll step and by the reads that may run while polling is on and take their
        /// replies from listener events, so that no poll reply reaches those reads.
        /// </summary>
        private readonly object _requestLock = new object();

        /// <summary>
        /// Channel of the current connection whose Input and Output streams every message object is
        /// given; set when a connection comes up and cleared on disconnect.
        /// </summary>
        StreamChannelBase _channel;

        const int VersionMajor = 1;
        const int VersionMinor = 1;
        const int VersionSub = 0;
        /// <summary>
        /// Only VersionRev is used, as the minimum firmware revision in GetConfigAndStartPolling;
        /// with 11 it also appears as "11" through the 00 format.
        /// </summary>
        const int VersionRev = 11;

        #region Device constructors

        /// <summary>
        /// Uses Sg1000Settings.Default(), so a parameterless device gets the same values as one
        /// built with those settings passed in.
        /// </summary>
        public Sg1000Device() : this(Sg1000Settings.Default()) { }

        public Sg1000Device(Sg1000Settings settings)
        {
            // The Connected and Disconnected handlers subscribed here drive all setup and
            // teardown; the device sends nothing until Connected fires.
            _connectionManager = new ConnectionManager
            {
                IpAddress = settings.DefaultIpAddress,
                IpPort = settings.DefaultIpPort,
                ShowCommStatistics = settings.CommsDebugModeOn,
                Transport = settings.DefaultTransportType
            };
            _connectionManager.Connected += _connectionManager_Connected;
            _connectionManager.Disconnected += _connectionManager_Disconnected;

            DataFolder = settings.DataFolder;
            MessageTimeoutSeconds = settings.MessageTimeoutSeconds;
            // Configuration starts as an empty message instead of null; a wired-up instance
            // replaces it once a channel exists.
            Configuration = new ConfigurationMessage();
        }

        #endregion Device constructors

        #region Device Public Properties

        private ConnectionManager _connectionManager;
        /// <summary>
        /// Replacing the manager through this setter leaves the Connected and Disconnected handlers
        /// on the one built in the constructor.
        /// </summary>
        public ConnectionManager Connection
        {
            get => _connectionManager;
            set => SetField(ref _connectionManager, value);
        }

        /// <summary>
        /// The currently-selected physical connection as a <see><cref>StreamChannelBase</cref></see>.
        /// Returns null if no connection is selected.
        /// </summary>
        public StreamChannelBase Channel
        {
            get { return _channel; }
            set { _channel = value; }
        }

        /// <summary>
        /// Token source shared by every message created for the current connection; a new one is
        /// made for each connection and cancelled on disconnect.
        /// </summary>
        public CancellationTokenSource CancelToken { get; set; }

        #region Settings and data from file
        private string _dataFolder;
        public string DataFolder
        {
            get => _dataFolder;
            set => SetField(ref _dataFolder, value);
        }
        private int _messageTimeoutSeconds;
        public int MessageTimeoutSeconds
        {
            get => _messageTimeoutSeconds;
            set => SetField(ref _messageTimeoutSeconds, value);
        }

        /// <summary>
        /// Incremented once per Connected event, so it counts the connections made over this
        /// device's lifetime.
        /// </summary>
        private int _connectionCount;
        public int ConnectionCount
        {
            get { return _connectionCount; }
            set => SetField(ref _connectionCount, value);
        }

        /// <summary>
        /// One sender and one listener per connection, shared by every message object, so all
        /// requests and replies pass through the same pair; nulled on disconnect.
        /// </summary>
        private AdrSend Sender { get; set; }
        private AdrListener Listener { get; set; }

        /// <summary>
        /// Active while a configuration or program-card read runs, Connected when idle,
        /// Disconnected after the manager reports a disconnect; a failed poll step also sets
        /// Connected.
        /// </summary>
        private RequestState _requesting = RequestState.Disconnected;
        public RequestState Requesting
        {
            get => _requesting;
            set => SetField(ref _requesting, value);
        }

        private bool _pollingOn;
        public bool PollingOn
        {
            get => _pollingOn;
            // Turning polling on arms the timer for a single tick after 10 ms, with no period,
            // because PollStatus re-arms it after each tick; setting true while polling is already
            // on just moves the next tick to 10 ms from now.
            set
            {
                SetField(ref _pollingOn, value);
                if (_pollingOn)
                {
                    if (_pollTimer == null)
                    {
                        _pollTimer = new Timer(PollStatus);
                    }
                    _pollTimer.Change(10, Timeout.Infinite);
                }
                else
                {
                    // The timer is stopped before disposal so no further callback gets queued; a
                    // tick already queued or running can still reach _pollTimer afterwards, which
                    // is why PollStatus uses ?. on it.
                    _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    _pollTimer?.Dispose();
                    _pollTimer = null;
                }
            }
        }

        /// <summary>
        /// Pause in milliseconds between poll cycles; each connection overwrites it with 100 for
        /// USB or 250 for Ethernet TCP or UDP, and any other state keeps the last value.
        /// </summary>
        private long _pollIntervalMilliseconds = 250;
        public long PollIntervalMilliseconds
        {
            get => _pollIntervalMilliseconds;
            set => SetField(ref _pollIntervalMilliseconds, value);
        }

        private bool _includeRygVoltages;
        public bool IncludeRygVoltages
        {
            get => _includeRygVoltages;
            // Turning RYG voltages off also clears the values already held in Status, so old
            // readings are not left showing; turning them on takes effect at the next AC voltage
            // step.
            set
            {
                SetField(ref _includeRygVoltages, value);
                if (!IncludeRygVoltages)
                {
                    Status?.ClearRygVoltageValues();
                }
            }
        }

        /// <summary>
        /// Statistics shared by the messages of one connection; a new instance keeping at most 50
        /// timings replaces it on each connection.
        /// </summary>
        CommStats _communicationStatistics;
        public CommStats CommunicationStatistics
        {
            get => _communicationStatistics;
            set => SetField(ref _communicationStatistics, value);
        }
        #endregion Settings and data from file

        #region GetMessages
        MmuInfoMessage _info;
        public MmuInfoMessage MmuInfo
        {
            get => _info;
            private set => SetField(ref _info, value);
        }

        FirmwareVersionMessage _firmware;
        public FirmwareVersionMessage FirmwareInfo
        {
            get => _firmware;
            private set => SetField(ref _firmware, value);
        }

        SerialNumberMessage _serialNumber;
        public SerialNumberMessage SerialNumber
        {
            get => _serialNumber;
            private set => SetField(ref _serialNumber, value);
        }

        ConfigurationMessage _configMessage;
        public ConfigurationMessage Configuration
        {
            get => _configMessage;
            set => SetField(ref _configMessage, value);
        }

        ProgramCardMessage _programCard;
        public ProgramCardMessage ProgramCard
        {
            get => _programCard;
            private set => SetField(ref _programCard, value);
        }

        MmuStatusMessage _status;
        public MmuStatusMessage Status
        {
            get => _status;
            set => SetField(ref _status, value);
        }

        DcVoltagesMessage _dcVoltages;
        public DcVoltagesMessage DcVoltages
        {
            get => _dcVoltages;
            private set => SetField(ref _dcVoltages, value);
        }

        AcVoltagesMessage _acVoltages;
        public AcVoltagesMessage AcVoltages
        {
            get => _acVoltages;
            private set => SetField(ref _acVoltages, value);
        }

        private LogStatusMessage _logStatus;
        public LogStatusMessage LogStatus
        {
            get => _logStatus;
            private set => SetField(ref _logStatus, value);
        }

        private SummaryLogMessage _summaryLog;
        public SummaryLogMessage SummaryLog
        {
            get => _summaryLog;
            set => SetField(ref _summaryLog, value);
        }

        private EventLogMessage _eventLog;
        public EventLogMessage EventLog
        {
            get => _eventLog;
            private set => SetField(ref _eventLog, value);
        }
        #endregion GetMessages

        #endregion Device Public Properties

        #region Connection methods

        /// <summary>
        /// Setup runs on the thread pool, so the manager's event handler returns at once while the
        /// reads, each of which waits for a reply, continue.
        /// </summary>
        private void _connectionManager_Connected(object sender, EventArgs e)
        {
            Task.Run(GetConfigAndStartPolling);
        }

        private void GetConfigAndStartPolling()
        {
            // Written to the backing field, so no change notification is raised for the interval.
            if (Connection.State == SgConnectionState.Usb)
            {
                _pollIntervalMilliseconds = 100;
            }
            else if (Connection.State == SgConnectionState.EthernetTcp || Connection.State == SgConnectionState.EthernetUdp)
            {
                _pollIntervalMilliseconds = 250;
            }

            ConnectionCount++;
            CommunicationStatistics = new CommStats
            {
                MaxTimings = 50
            };

            // Old messages are cleared first, then the token and channel are replaced, so that
            // InitializeListenerAndSender wires every new message to the new channel and token.
            PrepareForNewConnection();
            CancelToken = new CancellationTokenSource();
            Channel = Connection.Channel;

            Requesting = RequestState.Connected;

            InitializeListenerAndSender();

            if (FirmwareInfo == null)
            {
                FirmwareInfo = new FirmwareVersionMessage
                {
                    InputStream = Channel.Input,
                    OutputStream = Channel.Output,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    Listener = Listener,
                    Sender = Sender,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics,
                };
            }
            // Placeholder text shown while the read runs; the reply or the no-response text
            // replaces it.
            FirmwareInfo.FirmwareVersion = "Requesting...";
            if (!FirmwareInfo.ReadMessage())
            {
                FirmwareInfo.FirmwareVersion = "Unknown, no response";
                return;
            }

            // Older firmware ends setup here: the configuration is not read, polling stays off,
            // and the reason is left in VersionMessage.
            if (!FirmwareInfo.DoesFirmwareMeetThisMinimum(VersionRev))
            {
                FirmwareInfo.VersionMessage = $"Firmware is not up to date. The minimum version required for this software is {VersionRev:00}. \n(1.1.0.11 for 110 volt version or 2.2.0.11 for 220 volt version)";
                return;
            }

            // Status.InitializeSignalHeads needs MmuInfo and Configuration from this read, so the
            // program card and polling start only once it succeeds.
            if (ReadConfiguration())
            {
                ReadProgramCard();
                InitializeStatusRequests();

                PollingOn = true;
            }
            else
            {
                _logger.Warn("Failed to ReadConfiguration of connected device. Further information cannot be requested.");
            }
            
        }

        /// <summary>
        /// Cancels first so reads waiting on the shared token can end, then closes the connection,
        /// which also turns polling off.
        /// </summary>
        private void _connectionManager_Disconnected(object sender, EventArgs e)
        {
            Requesting = RequestState.Disconnected;
            CancelToken?.Cancel();
            CloseConnectionIfOpen();
            Channel = null;
            Sender = null;
            Listener = null;

            // The polled message objects are kept, so their references to the closed connection's
            // listener are cleared here.
            if (Status != null)
            {
                Status.Listener = null;
            }
            if (AcVoltages != null)
            {
                AcVoltages.Listener = null;
            }
            if (DcVoltages != null)
            {
                DcVoltages.Listener = null;
            }
        }

        /// <summary>
        /// Clears the previous connection's replies so none show while new ones are read;
        /// Configuration is reset to an empty message, as in the constructor, not to null.
        /// </summary>
        private void PrepareForNewConnection()
        {
            MmuInfo = null;
            FirmwareInfo = null;
            SerialNumber = null;
            EventLog = null;
            Status = null;

            Configuration = new ConfigurationMessage();
            ProgramCard = null;
            SummaryLog = null;
            LogStatus = null;
        }

        /// <summary>
        /// Runs ReadConfiguration on the device passed as the command parameter; the command is
        /// enabled only while that device has a channel, and a null parameter disables it.
        /// </summary>
        public ICommand ConfigurationCommand { get; } = new WpfUiRelayCommand<Sg1000Device>("Get Config", "Request Configuration from the connected device", vm =>
        {
            vm.ReadConfiguration();
        }, vm =>
        {
            return vm?.Channel != null;
        });

        /// <summary>
        /// Polling is turned off before the manager closes, so the timer is stopped and disposed
        /// before the streams close.
        /// </summary>
        public void CloseConnectionIfOpen()
        {
            PollingOn = false;
            Connection.CloseConnectionIfOpen();
        }

        #endregion Connection methods

        #region Sg1000 methods

        /// <summary>
        /// Builds the listener on Channel.Input and the sender on Channel.Output, then one message
        /// of each kind read during setup, all sharing them, the timeout and the token; must run
        /// after Channel and CancelToken are set.
        /// </summary>
        private void InitializeListenerAndSender()
        {
            Listener = new AdrListener(Channel.Input);
            Sender = new AdrSend
            {
                OutputStream = Channel.Output
            };

            MmuInfo = new MmuInfoMessage
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
            };
            FirmwareInfo = new FirmwareVersionMessage
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
            };
            SerialNumber = new SerialNumberMessage
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
            };
            Configuration = new ConfigurationMessage
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
            };
            ProgramCard = new ProgramCardMessage
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
            };
            // Built for event log 1, bank 0; GetEventLog replaces it with the id asked for.
            EventLog = new EventLogMessage(1, 0)
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
            };
        }
        #endregion

        #region Shared Messages
        /// <summary>
        /// Reads MmuInfo, the serial number, the log status and the configuration in that order and
        /// returns false at the first failure, leaving Requesting as Active; only when all four
        /// succeed does it set Connected and return true. Messages that already exist are reused.
        /// Needs Channel set.
        /// </summary>
        public bool ReadConfiguration()
        {
            Requesting = RequestState.Active;

            if (MmuInfo == null)
            {
                MmuInfo = new MmuInfoMessage
                {
                    InputStream = Channel.Input,
                    OutputStream = Channel.Output,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    Listener = Listener,
                    Sender = Sender,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics,
                };
            }
            if (!MmuInfo.ReadMessage())
            {
                // The fallback text is stored in the reused message so bindings show why nothing
                // arrived.
                MmuInfo.UnitLocation1 = "Unknown, no response";
                return false;
            }
            if (SerialNumber == null)
            {
                SerialNumber = new SerialNumberMessage
                {
                    InputStream = Channel.Input,
                    OutputStream = Channel.Output,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    Listener = Listener,
                    Sender = Sender,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics,
                };
            }
            if (!SerialNumber.ReadMessage())
            {
                SerialNumber.SerialNumber = "Unknown, no response";
                return false;
            }

            if (!GetLogStatus())
            {
                return false;
            }

            if (Configuration == null)
            {
                Configuration = new ConfigurationMessage
                {
                    InputStream = Channel.Input,
                    OutputStream = Channel.Output,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    Listener = Listener,
                    Sender = Sender,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics,
                };
            }
            if (!Configuration.ReadMessage())
            {
                return false;
            }

            Requesting = RequestState.Connected;
            return true;
        }

        /// <summary>
        /// Builds a new LogStatusMessage on every call, so LogStatus is replaced even when the read
        /// fails; returns whether the read got a reply.
        /// </summary>
        private bool GetLogStatus()
        {

            LogStatus = new LogStatusMessage
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
                CommunicationStatistics = CommunicationStatistics,
            };
            if (!LogStatus.ReadMessage())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads under _requestLock so no poll step runs in between; the read result is not
        /// returned, and Requesting goes back to Connected either way.
        /// </summary>
        public void ReadProgramCard()
        {
            Stopwatch watch = new Stopwatch();
            Requesting = RequestState.Active;

            watch.Start();
            if (ProgramCard == null)
            {
                ProgramCard = new ProgramCardMessage
                {
                    InputStream = Channel.Input,
                    OutputStream = Channel.Output,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    Listener = Listener,
                    Sender = Sender,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics,
                };
            }
            lock (_requestLock)
            {
                if (ProgramCard.ReadMessage())
                {
                    watch.Stop();
                }
            }
            Requesting = RequestState.Connected;
        }

        /// <summary>
        /// These reads do not take _requestLock, so polling is turned off for their duration. The
        /// log status read supplies the summary log count. Polling is turned back on at the end
        /// whatever the result, even if it was off on entry.
        /// </summary>
        public void ReadSummaryLog()
        {
            Stopwatch watch = new Stopwatch();

            PollingOn = false;
            // Without a log status there is no count to read, so the summary log is left as it was.
            if (!GetLogStatus())
            {
                PollingOn = true;
                return;
            }
            // An existing SummaryLog is reused and only its count is updated, so MmuInfo and the
            // serial number keep the values from its creation.
            if (SummaryLog == null)
            {
                SummaryLog = new SummaryLogMessage(LogStatus.NumberOfSummaryLogs)
                {
                    InputStream = Channel.Input,
                    OutputStream = Channel.Output,
                    MessageTimeoutSeconds = MessageTimeoutSeconds,
                    Listener = Listener,
                    Sender = Sender,
                    CancelToken = CancelToken,
                    CommunicationStatistics = CommunicationStatistics,
                    MmuInfo = MmuInfo,
                    SerialNumber = SerialNumber.SerialNumber,
                    ShowCommsStatistics = Connection.ShowCommStatistics
                };
            }
            else
            {
                SummaryLog.NumberOfSummaryLogs = LogStatus.NumberOfSummaryLogs;
            }

            watch.Start();
            if (SummaryLog.ReadMessage())
            {
                watch.Stop();
            }
            PollingOn = true;
        }

        /// <summary>
        /// Builds a new event log message for the given id and flash bank on each call, with twice
        /// the normal timeout (5 s becomes 10 s). Its signal heads come from MmuInfo and
        /// Configuration, and it is read under _requestLock. The message is returned whether or not
        /// the read succeeded. Needs SerialNumber to exist.
        /// </summary>
        public EventLogMessage GetEventLog(int eventLogId, int flashBank = 0)
        {
            Stopwatch watch = new Stopwatch();

            EventLog = new EventLogMessage(eventLogId, flashBank)
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds * 2,// This message can take a while
                Listener = Listener,
                Sender = Sender,
                SerialNumber = SerialNumber.SerialNumber,
                CancelToken = CancelToken,
                CommunicationStatistics = CommunicationStatistics,
            };
            EventLog.InitializeSignalHeads(MmuInfo, Configuration);

            watch.Start();
            lock (_requestLock)
            {
                if (EventLog.ReadMessage())
                {
                    watch.Stop();
                }
            }

            return EventLog;
        }
        #endregion Shared Messages

        #region Status Polling
        /// <summary>
        /// Creates the three messages the timer polls, sharing the connection's streams, listener,
        /// sender, token and statistics; Status takes its signal heads from MmuInfo and
        /// Configuration, so this runs after ReadConfiguration.
        /// </summary>
        private void InitializeStatusRequests()
        {
            if (CommunicationStatistics == null)
            {
                CommunicationStatistics = new CommStats();
            }
            Status = new MmuStatusMessage
            {
                InputStream = Channel.Input, 
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
                CommunicationStatistics = CommunicationStatistics,
            };
            Status.InitializeSignalHeads(MmuInfo, Configuration);

            AcVoltages = new AcVoltagesMessage
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
                CommunicationStatistics = CommunicationStatistics,
            };
            DcVoltages = new DcVoltagesMessage
            {
                InputStream = Channel.Input,
                OutputStream = Channel.Output,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                Listener = Listener,
                Sender = Sender,
                CancelToken = CancelToken,
                CommunicationStatistics = CommunicationStatistics,
            };
        }

        /// <summary>
        /// Performs one step of the poll cycle and moves _pollStep on even when the read fails, so
        /// one missing reply does not stall the cycle. The order is status, DC voltages, AC
        /// voltages, then RYG voltages when IncludeRygVoltages is on, then the wait step. A failed
        /// or skipped read sets Requesting to Connected and makes the result false.
        /// </summary>
        private bool ReadNextStatus()
        {
            bool success = true;
            // PrepareForNewConnection nulls Status, so the polled messages are rebuilt here if a
            // tick runs first.
            if (Status == null)
            {
                InitializeStatusRequests();
            }
            switch (_pollStep)
            {
                case StatusPollStep.StatusMessage:
                    // ShouldPoll is checked first, so a tick that overlaps a disconnect or
                    // PollingOn turning false sends nothing.
                    if (!ShouldPoll() || !Status.ReadMessage())
                    {
                        Requesting = RequestState.Connected;
                        success = false;
                    }
                    else
                    {
                        // This updates the UI if necessary. The UI doesn't need to be updated after each polling step.
                        WpfHelper.TriggerInvalidateRequerySuggestedOnUiThread();
                    }
                    _pollStep = StatusPollStep.DcVoltageMessage;
                    break;
                case StatusPollStep.DcVoltageMessage:
                    if (!ShouldPoll() || !DcVoltages.ReadMessage())
                    {
                        Requesting = RequestState.Connected;
                        success = false;
                    }
                    _pollStep = StatusPollStep.AcVoltageMessage;
                    break;
                case StatusPollStep.AcVoltageMessage:
                    if (!ShouldPoll() || !AcVoltages.ReadMessage())
                    {
                        Requesting = RequestState.Connected;
                        success = false;
                    }
                    // The flag is read when this step finishes, so switching it on before the AC
                    // step adds RYG voltages to the current cycle.
                    if (IncludeRygVoltages)
                    {
                        _pollStep = StatusPollStep.RygVoltages;
                    }
                    else
                    {
                        _pollStep = StatusPollStep.WaitForNextPoll;
                    }
                    break;
                case StatusPollStep.RygVoltages:
                    if (!ShouldPoll() || !Status.ReadRygVoltages())
                    {
                        Requesting = RequestState.Connected;
                        success = false;
                    }
                    _pollStep = StatusPollStep.WaitForNextPoll;
                    break;
                // Reached only if _pollStep holds this value on entry; PollStatus moves it back to
                // StatusMessage after the step that sets it.
                case StatusPollStep.WaitForNextPoll:
                    _pollStep = StatusPollStep.StatusMessage;
                    break;
            }

            return success;
        }

        private bool ShouldPoll()
        {
            return StillConnected() && PollingOn;
        }

        /// <summary>
        /// Any state other than Disconnecting and Disconnected counts as connected.
        /// </summary>
        private bool StillConnected()
        {
            return Connection.State != SgConnectionState.Disconnecting && Connection.State != SgConnectionState.Disconnected;
        }

        /// <summary>
        /// Timer callback on a thread-pool thread; runs one poll step under _requestLock, then
        /// re-arms the one-shot timer. For example, on USB at 100 ms with RYG off, status, DC and
        /// AC are read about 1 ms apart, then polling pauses for 100 ms.
        /// </summary>
        private void PollStatus(object state)
        {
            Stopwatch watch = new Stopwatch();

            watch.Start();
            // The timer is stopped before the step, so a slow read is not overlapped by another
            // tick.
            _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            Console.WriteLine("Polling status now...");

            lock (_requestLock)
            {
                ReadNextStatus();
            }

            watch.Stop();

            Console.WriteLine($"...took {watch.ElapsedMilliseconds} ms");
            // Re-armed only while connected and polling; otherwise the timer stays stopped and the
            // reason is logged.
            if (StillConnected() && PollingOn)
            {
                long waitTime;
                if (watch.ElapsedMilliseconds < _pollIntervalMilliseconds)
                {
                    waitTime = _pollIntervalMilliseconds - watch.ElapsedMilliseconds;
                }
                else
                {
                    waitTime = 100;
                }

                // After the step that ends a cycle, the step goes back to StatusMessage and the
                // wait is the whole interval; otherwise the wait is 1 ms, so the remaining steps
                // follow at once.
                if (_pollStep == StatusPollStep.WaitForNextPoll)
                {
                    _pollStep = StatusPollStep.StatusMessage;
                    waitTime = _pollIntervalMilliseconds;
                }
                else
                {
                    waitTime = 1;
                }

                // ?. is needed because PollingOn turning false can dispose and null the timer
                // while this callback runs.
                _pollTimer?.Change(waitTime, Timeout.Infinite);
            }
            else
            {
                _logger.Info($"Polling stopped in PollStatus: StillConnected = {StillConnected()} and PollingOn = {PollingOn}");
            }
        }

        #endregion Status Polling
    }
}
