/*
 * Reads an MMU replay log from a unit over ADR and turns it into per-channel interval records.
 * ReadMessage first fetches a header giving the state count, byte size, channel count and fault
 * details. It then fetches the states in chunks of up to five, appending one ReplayLogInterval per
 * state to Intervals, and finally flattens them into ReportableIntervals. Every request shares one
 * ManualResetEvent and the _responseOk/_responseData pair, which the listener handlers fill, so
 * requests must run one at a time. InitializeSignals must supply the channel templates before
 * ReadMessage, because every decoded state clones them.
 */
namespace Galtetia.Communications.Sg1000
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using log4net;
    using Peek.Common;
    using Peek.Devices.DataCollection.ADR;
    using Peek.Devices.DataCollection.Common;
    using SG1000ReporterDesktopApplication.Enums;
    using Galtetia.Communications.Enums;
    using Galtetia.Communications.Model;

    #endregion

    public class ReplayLogMessage : Sg1000MessageBase
    {
        /// <summary>
        /// Set by the handlers: true after object data arrives, false after a NACK; it is read only
        /// after the wait on _messageReceivedEvent succeeds.
        /// </summary>
        private bool _responseOk;
        /// <summary>
        /// Raw bytes of the latest object-data reply; the header and data parsers both index into
        /// it from offset 9.
        /// </summary>
        private byte[] _responseData;
        private readonly ILog _logger = LogManager.GetLogger(typeof(ReplayLogMessage));
        /// <summary>
        /// Signalled by either listener handler; each request resets it before Execute and then
        /// waits on it for up to MessageTimeoutSeconds.
        /// </summary>
        private ManualResetEvent _messageReceivedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Raw, unadjusted timestamp of the last decoded state. It is kept across chunk requests so
        /// duplicates spanning two chunks are still detected, and ReadMessage resets it to
        /// DateTime.MinValue.
        /// </summary>
        private DateTime _previousIntervalTimestamp;

        public ReplayLogMessage() { }
        /// <summary>
        /// Builds numIntervals intervals of numChannels non-faulted channels without talking to a
        /// unit. With generateTestData, interval n is stamped n*3 seconds after now and has
        /// SecondsInLog n, channels 2 and 6 show 'G' and the rest 'R', and in the last interval
        /// channel 2 becomes a multi-indicator fault 'M'. For example, numIntervals 3 and
        /// numChannels 8 give 24 channel entries, only one of them faulted.
        /// </summary>
        public ReplayLogMessage(int numIntervals, int numChannels, bool generateTestData)
        {
            _intervals = new ObservableCollection<ReplayLogInterval>();

            for (var interval = 1; interval <= numIntervals; interval++)
            {
                var intervalData = new ReplayLogInterval();
                if (generateTestData)
                {
                    intervalData.Timestamp = DateTime.Now.AddSeconds(interval * 3);
                    intervalData.SecondsInLog = interval;
                }

                for (var channel = 1; channel <= numChannels; channel++)
                {
                    var channelStatus = new SignalChannelStatus() { Channel = channel, Faulted = false, FaultType = MmuFaultCode.NoFault };
                    if (generateTestData)
                    {
                        if (channel == 2 || channel == 6)
                        {
                            channelStatus.ChannelStateSymbol = 'G';
                        }
                        else
                        {
                            channelStatus.ChannelStateSymbol = 'R';
                        }

                        if (interval == numIntervals)
                        {
                            if (channel == 2)
                            {
                                channelStatus.Faulted = true;
                                channelStatus.FaultType = MmuFaultCode.MultiIndicator;
                                channelStatus.ChannelStateSymbol = 'M';
                            }
                        }
                    }
                    intervalData.SignalHeads.Add(channelStatus);
                }
                _intervals.Add(intervalData);
            }
        }

        private ObservableCollection<ReplayLogInterval> _intervals;

        public ObservableCollection<ReplayLogInterval> Intervals
        {
            get { return _intervals; }
            set { SetField(ref _intervals, value); }
        }

        /// <summary>
        /// Flattened view with one row per channel per interval; ReadMessage assigns it only after
        /// every chunk was read, so a failed read leaves it unchanged.
        /// </summary>
        public List<ReplayLogChannelInterval> ReportableIntervals { get; set; }

        /// <summary>
        /// Stores the channel templates that GetReplayLogData clones for every state; the sequence
        /// is enumerated once per state, and each template's Channel number selects its symbol
        /// byte.
        /// </summary>
        public void InitializeSignals(IEnumerable<SignalChannelStatus> channelObjects)
        {
            _baseChannels = channelObjects;
        }

        /// <summary>
        /// Returns true only when the header and every chunk were read. Any exception, including
        /// one from parsing or from a missing InitializeSignals call, is logged and turned into
        /// false. Intervals is replaced with a new collection before the chunks are read, so a
        /// failure part way leaves only the states read so far.
        /// </summary>
        public override bool ReadMessage()
        {
            base.ReadMessage();
            if (OutputStream == null)
            {
                // Falls back to the input stream when no separate output stream was set.
                OutputStream = InputStream;
            }

            if (MessageTimeoutSeconds == 0)
            {
                // A zero timeout would make every WaitOne in the request methods return at once,
                // so 3 seconds is used instead.
                MessageTimeoutSeconds = 3;
            }
            try
            {
                // Verify everything is set up
                if (OutputStream == null || InputStream == null)
                {
                    _logger.Warn("Connection not initialized in method ReplayLogMessage.ReadMessage");
                    return false;
                }

                //Get log size and channel count
                if (!GetReplayLogHeader())
                {
                    _logger.Warn("Failed to get replay log header");
                    return false;
                }
                Intervals = new ObservableCollection<ReplayLogInterval>();
                // Chunk size; only the final chunk can be smaller.
                var numIntervalsToRequest = 5;
                _previousIntervalTimestamp = DateTime.MinValue;

                // Worked example with 12 states: the loop requests (1,5), (6,5) and then (11,2),
                // since 11+5-1 exceeds 12 and 12 % 5 is 2. When the count is a multiple of five
                // the shortening branch is never taken.
                for (var interval = 1; interval <= NumberOfLogStates; interval += 5)
                {
                    if (interval + 5 - 1 > NumberOfLogStates)
                    {
                        numIntervalsToRequest = NumberOfLogStates % 5;
                    }
                    //maximum of five intervals can be requested at one time
                    if (!GetReplayLogData(interval, numIntervalsToRequest))
                    {
                        _logger.Warn($"Failed to get replay log interval data starting at {interval} for {numIntervalsToRequest} intervals");
                        return false;
                    }
                }

                // ToList materialises the lazy iterator, so the report is a snapshot of Intervals
                // at this point.
                ReportableIntervals = ToReportableIntervals().ToList();
            }
            catch (Exception exception) //Catch any unexpected problems
            {
                _logger.Error("Exception in ReplayLogMessage.ReadMessage", exception);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Header summary followed by one line per interval; it expects Intervals to have been set
        /// by the counting constructor or by ReadMessage.
        /// </summary>
        public override string ToString()
        {
            var response = $"Replay Log: {NumberOfLogStates} interval states for {NumberOfChannels} MMU Channels" + Environment.NewLine +
                           $"Log Byte Size is {_replayLogSize} " + Environment.NewLine +
                           $"Fault: {FaultType} at {FaultTimestamp}" + Environment.NewLine;

            foreach (var interval in Intervals)
            {
                response += interval.ToString() + Environment.NewLine;
            }

            return response;
        }

        /// <summary>
        /// Requests the replay log header object for FlashBankNumber and EventLogNumber and parses
        /// the counts and fault details from the reply. Returns false on a timeout or a NACK and
        /// removes both handlers before each of its return statements.
        /// </summary>
        private bool GetReplayLogHeader()
        {
            var headerWatch = new System.Diagnostics.Stopwatch();
            headerWatch.Start();
            // Handlers are attached before sending so a fast reply is not lost, and detached again
            // after a timeout, a NACK or a reply.
            Listener.OnSetupObjectData += Listener_OnSetupObjectData;
            Listener.OnNegack += Listener_OnNegack;
            var data = new AdrByteArray();
            var getReplayLogHeader = new AdrGetObjectTask(Listener, Sender)
            {
                Setting = new AdrObjectId<BaseNodes>(
                    BaseNodes.Mmu, new AdrObjectId<MmuNodes>(
                        MmuNodes.GetReplayLogHeader, new AdrObjectId<int>(
                            0, new AdrObjectId<int>(
                                FlashBankNumber, new AdrObjectId<int>(EventLogNumber, data))))) };
            // One retry for the header, whereas the data chunks use none.
            getReplayLogHeader.MessageRetries = 1;
            getReplayLogHeader.MessageTimeout = MessageTimeoutSeconds;
            getReplayLogHeader.CancellationTokenSource = CancelToken;

            var getLogHeaderTime = new System.Diagnostics.Stopwatch();
            getLogHeaderTime.Start();
            _logger.Debug($"Requesting object 17.12 Replay Log Info: FlashBankNumber: {FlashBankNumber} eventLogNumber:{EventLogNumber} ============");
            // Reset must come before Execute so a signal left over from an earlier request cannot
            // satisfy this wait.
            _messageReceivedEvent.Reset();
            getReplayLogHeader.Execute(1);

            //Give response max MessageTimeoutSeconds to return data
            if (!_messageReceivedEvent.WaitOne(MessageTimeoutSeconds * 1000))
            {
                _logger.Warn("No response to request for GetReplayLogInfo object.");
                Listener.OnSetupObjectData -= Listener_OnSetupObjectData;
                Listener.OnNegack -= Listener_OnNegack;
                return false;
            }

            //Check if response was NACK
            if (!_responseOk)
            {
                _logger.Warn($"Unit rejected replay log info request for event log {_eventLogNumber} in flash bank {FlashBankNumber}");
                Listener.OnSetupObjectData -= Listener_OnSetupObjectData;
                Listener.OnNegack -= Listener_OnNegack;
                return false;
            }

            var responseList = _responseData;

            if (responseList.Length < 13)
                _logger.Error($"Response to ReplayLogHeader request shorter than the expected size. Was {responseList.Length} but should be at least 9 bytes");

            //Process replay log header information and update replay log intervals
            NumberOfLogStates = responseList[9];
            _replayLogSize = responseList[10];
            NumberOfChannels = responseList[11];
            if (responseList[10] > 0)
            {
                // Fault record: month at 12, day at 13, year as a big-endian word at 14-15 (high
                // 0x01, low 0x02 gives 258), then hour, minute and second at 16-18. The event type
                // is at 19, followed by the channels-in-fault word at 20-21 with its low byte
                // first.
                var faultLocation = 12;
                FaultTimestamp = new DateTime((responseList[faultLocation + 2] << 8) + responseList[faultLocation + 3],
                    responseList[faultLocation],
                    responseList[faultLocation + 1],
                    responseList[faultLocation + 4],
                    responseList[faultLocation + 5],
                    responseList[faultLocation + 6]);
                FaultType = (MmuEventType)responseList[faultLocation + 7];
                _channelsInFault = responseList[faultLocation + 8] + (responseList[faultLocation + 9] << 8);


            }
            else
            {
                // With no fault the timestamp becomes DateTime.MinValue, so GetReplayLogData then
                // dates every state on year 1, January 1.
                _channelsInFault = 0;
                FaultType = MmuEventType.None;
                FaultTimestamp = DateTime.MinValue;
            }

            Listener.OnSetupObjectData -= Listener_OnSetupObjectData;
            Listener.OnNegack -= Listener_OnNegack;
            return true;
        }


        /// <summary>
        /// Requests numberOfStates states starting at startStateNumber and appends one interval per
        /// state to Intervals; a count of zero is a success that sends nothing. Unlike the header
        /// request, it detaches the handlers before the NACK check, and it only logs a reply
        /// shorter than _replayLogSize.
        /// </summary>
        private bool GetReplayLogData(int startStateNumber, int numberOfStates)
        {
            if (numberOfStates == 0)
                return true;
            var replayLogDataWatch = new System.Diagnostics.Stopwatch();
            replayLogDataWatch.Start();
            var data = new AdrByteArray();
            var getReplayLogData = new AdrGetObjectTask(Listener, Sender)
            {
                Setting = new AdrObjectId<BaseNodes>(
                    BaseNodes.Mmu, new AdrObjectId<MmuNodes>(
                        MmuNodes.GetReplayLogData, new AdrObjectId<int>(
                            0, new AdrObjectId<int>(
                                FlashBankNumber, new AdrObjectId<int>(
                                    EventLogNumber, new AdrObjectId<int>(
                                        startStateNumber, new AdrObjectId<int>(
                                            numberOfStates, data))))))) };
            getReplayLogData.MessageRetries = 0;
            getReplayLogData.MessageTimeout = MessageTimeoutSeconds;
            getReplayLogData.CancellationTokenSource = CancelToken;



            Listener.OnSetupObjectData += Listener_OnSetupObjectData;
            Listener.OnNegack += Listener_OnNegack;

            var getLogDataTime = new System.Diagnostics.Stopwatch();
            getLogDataTime.Start();
            _logger.Debug($"Requesting object 17.13 Replay Log data: flashBank:{FlashBankNumber} eventLogNumber:{EventLogNumber} startState: {startStateNumber} numberOfStates: {numberOfStates}");
            _messageReceivedEvent.Reset();
            getReplayLogData.Execute(1);
            //Give response max MessageTimeoutSeconds to return data
            if (!_messageReceivedEvent.WaitOne(MessageTimeoutSeconds * 1000))
            {
                _logger.Warn("No response to request for Get Replay Log Data object.");
                Listener.OnSetupObjectData -= Listener_OnSetupObjectData;
                Listener.OnNegack -= Listener_OnNegack;
                return false;
            }

            Listener.OnSetupObjectData -= Listener_OnSetupObjectData;
            Listener.OnNegack -= Listener_OnNegack;

            //Check if response was NACK
            if (!_responseOk)
            {
                _logger.Warn($"Unit rejected request for replay log data: Start Interval {startStateNumber}, number of intervals {NumberOfLogStates}");
                return false;
            }

            if (_responseData.Length < _replayLogSize)
            {
                _logger.Warn($"Response to ReplayLogData request of size {_responseData.Length} is smaller than the expected size of {_replayLogSize}");
            }
            // Process Replay log data format and update replay log intervals
            var bytePosition = 9;
            for (var state = startStateNumber; state < startStateNumber + numberOfStates; state++)
            {
                // The date parts come from FaultTimestamp because each record holds only the time
                // of day; tenths are scaled to milliseconds, so 7 gives 700 ms.
                var newInterval = new ReplayLogInterval(0)
                {
                    Timestamp = new DateTime(FaultTimestamp.Year,
                        FaultTimestamp.Month,
                        FaultTimestamp.Day,
                        _responseData[bytePosition],
                        _responseData[bytePosition + 1],
                        _responseData[bytePosition + 2],
                        _responseData[bytePosition + 3] * 100)
                };


                //Check to see if timestamps are identical
                if (newInterval.Timestamp == _previousIntervalTimestamp)
                {
                    // A run of equal raw times is spread 10 ms apart: raw .100, .100, .100 becomes
                    // .100, .110, .120. This works because the raw value stays in
                    // _previousIntervalTimestamp while each copy steps from the last stored
                    // interval.
                    _previousIntervalTimestamp = newInterval.Timestamp;
                    //Add 10 ms from _previousInterval
                    newInterval.Timestamp = Intervals[Intervals.Count - 1].Timestamp.AddMilliseconds(10);
                }
                else
                {
                    _previousIntervalTimestamp = newInterval.Timestamp;
                }


                // Each template is cloned for this state, and the clone, not the template, is
                // changed and stored.
                foreach (var channelObject in _baseChannels)
                {
                    var channel = channelObject.Clone();
                    // The symbol byte is chosen by the channel's 1-based Channel number, not by
                    // its position in _baseChannels.
                    var replayLogCode = (char)_responseData[bytePosition + 4 + (channelObject.Channel - 1)];
                    channel.ChannelStateSymbol = replayLogCode;
                    // Fault fields are cleared first; the switch below sets them only for fault
                    // symbols.
                    channel.FaultType = MmuFaultCode.NoFault;
                    channel.Faulted = false;
                    // The lamp cases only switch the named lamps on. Only the default case turns
                    // Red, Yellow and Green off, and that case also covers '-' for a dark channel.
                    switch (replayLogCode)
                    {
                        case 'R':
                            channel.Red = true;
                            break;
                        case 'Y':
                            channel.Yellow = true;
                            break;
                        case 'G':
                            channel.Green = true;
                            break;
                        case 'W':
                            channel.Walk = true;
                            break;
                        case 'a':
                            channel.Red = true;
                            channel.Yellow = true;
                            break;
                        case 'b':
                            channel.Red = true;
                            channel.Green = true;
                            break;
                        case 'c':
                            channel.Green = true;
                            channel.Yellow = true;
                            break;
                        case 'd':
                            channel.Green = true;
                            channel.Yellow = true;
                            channel.Red = true;
                            break;
                        // '<' lights whichever lamp the channel maps to the yellow arrow,
                        // preferring Green; with neither mapping it lights nothing.
                        case '<':
                            if (channel.GreenIsYellowArrow)
                            {
                                channel.Green = true;
                            }
                            else if (channel.YellowIsYellowArrow)
                            {
                                channel.Yellow = true;
                            }
                            break;
                        case 'C':
                            channel.FaultType = MmuFaultCode.Conflict;
                            channel.Faulted = true;
                            break;
                        case 'M':
                            channel.FaultType = MmuFaultCode.MultiIndicator;
                            channel.Faulted = true;
                            break;
                        case 'F':
                            channel.FaultType = MmuFaultCode.RedFail;
                            channel.Faulted = true;
                            break;
                        case 'L':
                            channel.FaultType = MmuFaultCode.SignalLoadFault;
                            channel.Faulted = true;
                            break;
                        case 'S':
                            channel.FaultType = MmuFaultCode.ShortYellow;
                            channel.Faulted = true;
                            break;
                        case 's':
                            channel.FaultType = MmuFaultCode.SequenceFail; //This is currently an invalid fault state
                            channel.Faulted = true;
                            break;
                        case 'x':
                            channel.FaultType = MmuFaultCode.ClearanceFault; //This is currently an invalid fault state
                            channel.Faulted = true;
                            break;
                        case 'f':
                            channel.FaultType = MmuFaultCode.LeftTurnArrowFlashRate; //This is currently an invalid fault state
                            channel.Faulted = true;
                            break;
                        default:
                            channel.Faulted = false;
                            channel.Green = false;
                            channel.Yellow = false;
                            channel.Red = false;
                            break;
                    }
                    newInterval.SignalHeads.Add(channel);
                }

                Intervals.Add(newInterval);
                // Advances to the next 20-byte state record.
                bytePosition = bytePosition + 20;

            }

            return true;
        }

        /// <summary>
        /// Lazily yields one record per channel per interval, in interval order. State is derived
        /// from the symbol through GetChannelState rather than from the lamp flags, so 'M' gives
        /// MultiIndicatorFault.
        /// </summary>
        public IEnumerable<ReplayLogChannelInterval> ToReportableIntervals()
        {
            foreach (var interval in Intervals)
            {
                foreach (var channel in interval.SignalHeads)
                {
                    yield return new ReplayLogChannelInterval
                    {
                        ChannelNumber = channel.Channel,
                        Faulted = channel.Faulted,
                        IntervalStartTime = interval.Timestamp,
                        ReplayLogSymbol = channel.ChannelStateSymbol,
                        FaultType = channel.FaultType,
                        State = (int)GetChannelState(channel.ChannelStateSymbol)
                    };
                }
            }
        }

        /// <summary>
        /// Maps a replay log symbol to a ChannelState; '-' and any unknown symbol both give Dark.
        /// </summary>
        ChannelState GetChannelState(char symbol)
        {
            switch (symbol)
            {
                case '-':
                    return ChannelState.Dark;
                case 'R':
                    return ChannelState.Red;
                case 'Y':
                    return ChannelState.Yellow;
                case 'G':
                    return ChannelState.Green;
                case 'W':
                    return ChannelState.Walk;
                case 'a':
                    return ChannelState.RedYellow;
                case 'b':
                    return ChannelState.RedGreen;
                case 'c':
                    return ChannelState.GreenYellow;
                case 'd':
                    return ChannelState.GreenYellowRed;
                case '<':
                    return ChannelState.YellowLeftArrow;
                case 'C':
                    return ChannelState.ConflictFault;
                case 'M':
                    return ChannelState.MultiIndicatorFault;
                case 'F':
                    return ChannelState.RedFailFault;
                case 'L':
                    return ChannelState.SignalLoadFault;
                case 'S':
                    return ChannelState.ShortYellowFault;
                case 's':
                    return ChannelState.SequenceFault; // Currently an invalid fault state
                case 'x':
                    return ChannelState.ClearanceFault; // Currently an invalid fault state
                case 'f':
                    return ChannelState.LeftTurnFlashRateFault;
                default:
                    return ChannelState.Dark;
            }
        }

        #region BackEnd Communications
        /// <summary>
        /// This method handles the OnNegack event for the SN ADR listener
        /// </summary>
        /// <param name="sender">default sender object provided by the listener</param>
        /// <param name="e">the ADR communication event args.</param>
        private void Listener_OnNegack(object sender, CommunicationEventArgs e)
        {
            _logger.Warn($"Negack received for Event log request");
            // Marks the reply as rejected before waking the waiting request, so the waiter sees
            // false.
            _responseOk = false;
            _messageReceivedEvent.Set();
        }

        /// <summary>
        /// Stores the reply bytes and marks success before setting the event, so the waiting
        /// request can read both once WaitOne returns.
        /// </summary>
        private void Listener_OnSetupObjectData(object sender, EventArgs<byte[]> e)
        {

            _responseData = e.Value;
            _responseOk = true;
            _messageReceivedEvent.Set();
        }

        #endregion

        //Private member variables

        private int _channelsInFault;
        /// <summary>
        /// Byte size from header offset 10. It also decides whether a fault record is parsed, and
        /// each data reply's length is compared with it.
        /// </summary>
        private int _replayLogSize;
        /// <summary>
        /// Channel templates set by InitializeSignals.
        /// </summary>
        private IEnumerable<SignalChannelStatus> _baseChannels;
        private int _eventLogNumber;
        private int _flashBankNumber;
        private int _numberOfLogStates;
        private int _numberOfChannels;
        private DateTime _faultTimestamp;
        private MmuEventType _faultType;

        /// <summary>
        /// Together with FlashBankNumber, selects the log to read; both numbers go into the object
        /// path of every request.
        /// </summary>
        public int EventLogNumber
        {
            get => _eventLogNumber;
            set => SetField(ref _eventLogNumber, value);
        }
        public int FlashBankNumber
        {
            get => _flashBankNumber;
            set => SetField(ref _flashBankNumber, value);
        }
        public int NumberOfLogStates
        {
            get => _numberOfLogStates;
            set => SetField(ref _numberOfLogStates, value);
        }

        public int NumberOfChannels
        {
            get => _numberOfChannels;
            set => SetField(ref _numberOfChannels, value);
        }
        public DateTime FaultTimestamp
        {
            get => _faultTimestamp;
            set => SetField(ref _faultTimestamp, value);
        }
        public MmuEventType FaultType
        {
            get => _faultType;
            set => SetField(ref _faultType, value);
        }


    }
}
