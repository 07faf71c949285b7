using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using log4net;
using Galtetia.Communications.Model;
using Peek.Devices.DataCollection.ADR;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    /// <summary>
    /// Represents one event log of an SG1000 unit, with the replay log of the same event.
    /// Obj: 17.11.0.&lt;flash bank&gt;.&lt;event log index&gt;.&lt;page&gt;, pages 1 and 2.
    /// Return, page 1:
    /// Struct {
    /// event_type 1 byte [0] (MmuEventType)
    /// month, day 1 byte each [1] [2]
    /// year 2 bytes big-endian [3] [4]
    /// hour, minute, second 1 byte each [5] [6] [7]
    /// unit_location_1 17 bytes ASCII [8..24]
    /// unit_location_2 17 bytes ASCII [25..41]
    /// }
    /// Return, page 2 (each word big-endian, bit 15 = channel 1 ... bit 0 = channel 16):
    /// Struct {
    /// channels_in_fault 2 bytes [0] [1]
    /// reds 2 bytes [2] [3]
    /// yellows 2 bytes [4] [5]
    /// greens 2 bytes [6] [7]
    /// walks 2 bytes [8] [9]
    /// ac_volts 2 bytes big-endian, tenths of a volt [10] [11]
    /// red_enable_volts 2 bytes big-endian, tenths of a volt [12] [13]
    /// }
    /// Exceptions:
    /// A log the unit does not hold answers a negative acknowledge.
    /// The replay log (objects 17.12 and 17.13) is then read through ReplayLogMessage.
    /// </summary>
    public class EventLogMessage : Sg1000MessageBase
    {
        private const int Page1Length = 42;
        private const int Page2Length = 14;
        private readonly ILog _logger = LogManager.GetLogger(typeof(EventLogMessage));
        private string _unitLocation1;
        private string _unitLocation2;
        private MmuEventType _eventType;
        private string _eventTypeText;
        private DateTime _eventTimestamp;
        private ObservableCollection<SignalChannelStatus> _signalHeads;
        private double _acVolts;
        private double _redEnableVolts;
        private ReplayLogMessage _replayLog;

        public EventLogMessage(int eventLogIndex, int flashBankNumber)
        {
            EventLogIndex = eventLogIndex;
            FlashBankNumber = flashBankNumber;
        }

        /// <summary>
        /// Raised before each page is requested.
        /// </summary>
        public event EventHandler<EventLogPageRequestedEventArgs> PageRequested;

        public int EventLogIndex { get; }

        public int FlashBankNumber { get; }

        public string AppTitle { get; set; }

        public string Brand { get; set; }

        public string SerialNumber { get; set; }

        public string UnitLocation1
        {
            get => _unitLocation1;
            set => SetField(ref _unitLocation1, value);
        }

        public string UnitLocation2
        {
            get => _unitLocation2;
            set => SetField(ref _unitLocation2, value);
        }

        public MmuEventType EventType
        {
            get => _eventType;
            set => SetField(ref _eventType, value);
        }

        /// <summary>
        /// The display text of EventType (resource MmuEventType_&lt;name&gt;).
        /// </summary>
        public string EventTypeText
        {
            get => _eventTypeText;
            set => SetField(ref _eventTypeText, value);
        }

        public DateTime EventTimestamp
        {
            get => _eventTimestamp;
            set => SetField(ref _eventTimestamp, value);
        }

        /// <summary>
        /// One head per channel, set up by InitializeSignalHeads; ReadMessage sets each head's
        /// lamps and fault at the event.
        /// </summary>
        public ObservableCollection<SignalChannelStatus> SignalHeads
        {
            get => _signalHeads;
            set => SetField(ref _signalHeads, value);
        }

        public double AcVolts
        {
            get => _acVolts;
            set => SetField(ref _acVolts, value);
        }

        public double RedEnableVolts
        {
            get => _redEnableVolts;
            set => SetField(ref _redEnableVolts, value);
        }

        public ReplayLogMessage ReplayLog
        {
            get => _replayLog;
            private set => SetField(ref _replayLog, value);
        }

        /// <summary>
        /// For example EVENT-7-Main St-North_20240101_120000, or with the serial number in place
        /// of the locations when the unit has no location text.
        /// </summary>
        public string DefaultFileName
        {
            get
            {
                if (string.IsNullOrEmpty(UnitLocation1))
                {
                    return "EVENT-" + EventLogIndex + "-" + SerialNumber + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                }
                return "EVENT-" + EventLogIndex + "-" + UnitLocation1 + "-" + UnitLocation2 + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }
        }

        /// <summary>
        /// Sets up the heads as the status message does, from the unit info and configuration.
        /// </summary>
        public void InitializeSignalHeads(MmuInfoMessage info, ConfigurationMessage config)
        {
            var status = new MmuStatusMessage();
            status.InitializeSignalHeads(info, config);
            SignalHeads = status.SignalHeads;
        }

        protected virtual void OnPageRequested(EventLogPageRequestedEventArgs e)
        {
            PageRequested?.Invoke(this, e);
        }

        /// <summary>
        /// Reads both pages, then the replay log; false when a page or the replay log is not
        /// received (no reply, or the unit does not hold the log).
        /// </summary>
        public override bool ReadMessage()
        {
            base.ReadMessage();
            try
            {
                if (OutputStream == null || InputStream == null)
                {
                    _logger.Warn("Connection not initialized in method EventLogMessage.ReadMessage");
                    return false;
                }
                if (SignalHeads == null)
                {
                    _logger.Warn("EventLogMessage.ReadMessage: InitializeSignalHeads was not called");
                    return false;
                }

                var page1 = ReadPage(1);
                if (page1 == null)
                {
                    return false;
                }
                if (page1.Length < Page1Length)
                {
                    _logger.Warn($"Event log page 1 is {page1.Length} bytes, expected {Page1Length}");
                    return false;
                }
                EventType = (MmuEventType)page1[0];
                EventTypeText = Resources.ResourceManager.GetString($"MmuEventType_{EventType}") ?? EventType.ToString();
                EventTimestamp = new DateTime((page1[3] << 8) + page1[4], page1[1], page1[2], page1[5], page1[6], page1[7]);
                UnitLocation1 = Encoding.ASCII.GetString(page1, 8, 17).Trim();
                UnitLocation2 = Encoding.ASCII.GetString(page1, 25, 17).Trim();

                var page2 = ReadPage(2);
                if (page2 == null)
                {
                    return false;
                }
                if (page2.Length < Page2Length)
                {
                    _logger.Warn($"Event log page 2 is {page2.Length} bytes, expected {Page2Length}");
                    return false;
                }
                var faulted = (page2[0] << 8) + page2[1];
                var reds = (page2[2] << 8) + page2[3];
                var yellows = (page2[4] << 8) + page2[5];
                var greens = (page2[6] << 8) + page2[7];
                var walks = (page2[8] << 8) + page2[9];
                foreach (var head in SignalHeads)
                {
                    // Channel 1 is bit 15, channel 16 bit 0.
                    var bit = 1 << (16 - head.Channel);
                    head.Red = (reds & bit) > 0;
                    head.Yellow = (yellows & bit) > 0;
                    head.Green = (greens & bit) > 0;
                    head.Walk = (walks & bit) > 0;
                    head.Faulted = (faulted & bit) > 0;
                    // The unit counts as in fault at the event when any channel was.
                    head.MmuInFault = faulted != 0;
                }
                AcVolts = ((page2[10] << 8) + page2[11]) / 10.0;
                RedEnableVolts = ((page2[12] << 8) + page2[13]) / 10.0;

                return ReadReplayLog();
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in EventLogMessage.ReadMessage()", ex);
                return false;
            }
        }

        /// <summary>
        /// The whole log as text: title, unit, event, lamps per channel, voltages, then the
        /// replay log.
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            text.AppendLine($"{AppTitle} {Brand}".Trim());
            text.AppendLine($"Unit Location 1: {UnitLocation1}");
            text.AppendLine($"Unit Location 2: {UnitLocation2}");
            text.AppendLine($"Serial Number: {SerialNumber}");
            text.AppendLine($"Event Log {EventLogIndex} (flash bank {FlashBankNumber}): {EventTypeText} at {EventTimestamp}");
            var faultChannels = SignalHeads?.Where(h => h.Faulted).Select(h => h.Channel.ToString()).ToList();
            text.AppendLine("Channels in fault: " + (faultChannels == null || faultChannels.Count == 0 ? "None" : string.Join(", ", faultChannels)));
            text.AppendLine("Channel  Red  Yellow  Green  Walk  Faulted");
            foreach (var head in SignalHeads ?? new ObservableCollection<SignalChannelStatus>())
            {
                text.AppendLine($"{head.Channel,7}  {Mark(head.Red),3}  {Mark(head.Yellow),6}  {Mark(head.Green),5}  {Mark(head.Walk),4}  {Mark(head.Faulted),7}");
            }
            text.AppendLine($"AC Volts: {AcVolts:0.0}");
            text.AppendLine($"Red Enable Volts: {RedEnableVolts:0.0}");
            if (ReplayLog?.Intervals != null)
            {
                text.Append(ReplayLog.ToString());
            }
            return text.ToString();
        }

        private static string Mark(bool on)
        {
            return on ? "x" : ".";
        }

        /// <summary>
        /// The body of one page, or null when the unit gave none.
        /// </summary>
        private byte[] ReadPage(int page)
        {
            OnPageRequested(new EventLogPageRequestedEventArgs { EventLogIndex = EventLogIndex, PageNumber = page });
            var data = new AdrByteArray();
            var request = new AdrGetObjectTask(Listener, Sender)
            {
                Setting = new AdrObjectId<BaseNodes>(BaseNodes.Mmu,
                    new AdrObjectId<MmuNodes>(MmuNodes.GetEventLog,
                        new AdrObjectId<int>(0,
                            new AdrObjectId<int>(FlashBankNumber,
                                new AdrObjectId<int>(EventLogIndex,
                                    new AdrObjectId<int>(page, data)))))),
                MessageRetries = 0,
                MessageTimeout = MessageTimeoutSeconds,
                CancellationTokenSource = CancelToken
            };

            var timer = Stopwatch.StartNew();
            _logger.Debug($"Requesting object 17.11 Event Log: flashBank:{FlashBankNumber} eventLogIndex:{EventLogIndex} page:{page}");
            request.Execute(1);
            if (request.Info.Status == Peek.Common.TaskStatus.Success)
            {
                CommunicationStatistics?.MessageDone(timer.ElapsedMilliseconds);
                return data.Data;
            }

            CommunicationStatistics?.MessageTimeout();
            _logger.Warn($"EventLogMessage: page {page} of event log {EventLogIndex} in flash bank {FlashBankNumber} not received. Task State: {request.Info.Status}");
            return null;
        }

        private bool ReadReplayLog()
        {
            ReplayLog = new ReplayLogMessage
            {
                InputStream = InputStream,
                OutputStream = OutputStream,
                Listener = Listener,
                Sender = Sender,
                MessageTimeoutSeconds = MessageTimeoutSeconds,
                CancelToken = CancelToken,
                CommunicationStatistics = CommunicationStatistics,
                EventLogNumber = EventLogIndex,
                FlashBankNumber = FlashBankNumber
            };
            // The replay log takes the channel setup only; each state sets its own lamps.
            ReplayLog.InitializeSignals(SignalHeads.Select(h => h.Clone(false)).ToList());
            if (!ReplayLog.ReadMessage())
            {
                _logger.Warn($"Replay log of event log {EventLogIndex} in flash bank {FlashBankNumber} not received");
                return false;
            }
            return true;
        }
    }
}
