/*
 * Reads the unit's summary log in batches through ADR get-object requests and parses each reply
 * into SummaryLogEntry records collected in SummaryLog. Each request is answered asynchronously:
 * the listener's data or negack event stores the result and sets a ManualResetEvent, and
 * ReadMessage waits on that event for each batch in turn. Any timeout, rejection or exception ends
 * the whole read with false. DefaultFileName builds a file name for the log from the unit's
 * location or its serial number.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using log4net;
using Galtetia.Communications;
using Galtetia.Communications.Model;
using Peek.Common;
using Peek.Devices.DataCollection.ADR;
using Peek.Devices.DataCollection.Common;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Sg1000
{
    public class SummaryLogMessage : Sg1000MessageBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SummaryLogMessage));
        /// <summary>
        /// Written by the listener event handlers and read by ReadMessage after the wait event is
        /// set.
        /// </summary>
        private byte[] _responseData;
        private readonly ManualResetEvent _messageReceivedEvent = new ManualResetEvent(false);
        private bool _responseOk;
        private ObservableCollection<SummaryLogEntry> _summaryLog;
        private SummaryLogEntry _selectedEntry;

        public String AppTitle { get; set; }
        public String Brand { get; set; }

        /// <summary>
        /// MmuInfo starts as an empty message so DefaultFileName has an object to read.
        /// </summary>
        public SummaryLogMessage(int numberOfSummaryLogs)
        {
            NumberOfSummaryLogs = numberOfSummaryLogs;
            MmuInfo = new MmuInfoMessage();
        }

        public int NumberOfSummaryLogs { get; set; }

        public ObservableCollection<SummaryLogEntry> SummaryLog
        {
            get
            {
                return _summaryLog;
            }
            set
            {
                SetField(ref _summaryLog, value);
            }
        }
        /// <summary>
        /// With no first location the name is "SUMMARY-", the serial number, "_" and a
        /// yyyyMMdd_HHmmss timestamp; otherwise both location fields replace the serial number.
        /// </summary>
        public String DefaultFileName
        {
            get
            {
                if (string.IsNullOrEmpty(MmuInfo.UnitLocation1))
                {
                    return "SUMMARY-" + SerialNumber + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                }
                return "SUMMARY-" + MmuInfo?.UnitLocation1 + "-" + MmuInfo?.UnitLocation2 + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            }
        }
        public SummaryLogEntry SelectedEntry
        {
            get
            {
                return _selectedEntry;
            }
            set
            {
                SetField(ref _selectedEntry, value);
            }
        }

        public MmuInfoMessage MmuInfo { get; set; }
        public String SerialNumber { get; set; }
        public bool ShowCommsStatistics { get; set; }

        /// <summary>
        /// Returns false at once if either stream is missing; otherwise true only after every batch
        /// was received and accepted.
        /// </summary>
        public override bool ReadMessage()
        {
            base.ReadMessage();
            try
            {
                if ((OutputStream == null) || (InputStream == null))
                {
                    _logger.Warn("Connection not initialized in method SummaryLogMessage.ReadMessage");
                    return false;
                }
                Stopwatch timingStopWatch = new Stopwatch();
                timingStopWatch.Start();
                if (NumberOfSummaryLogs > 200)
                {
                    // hard limit of the FW
                    NumberOfSummaryLogs = 200;
                }
                // The loop count is taken after the clamp to 200, so the read stays within it.
                int maxSummaryLogLines = NumberOfSummaryLogs;
                // Every request asks for 11 entries, the last one too: for 25 logs the requests
                // start at 1, 12 and 23, remaining goes 25, 14, 3, -8, and up to 33 entries can be
                // requested.
                const int maxEntriesPerRequest = 11;

                int startIndex = 1;
                int remainingLogs = maxSummaryLogLines;
                SummaryLog = new ObservableCollection<SummaryLogEntry>();
                // Handlers are attached for the whole batch loop and detached in the finally block;
                // the data and negack events both set the same wait event.
                Listener.OnSetupObjectData += Listener_OnSetupObjectData;
                Listener.OnNegack += Listener_OnNegack;
                while (remainingLogs > 0)
                {

                    int logsToRead = maxEntriesPerRequest;
                    // The object id chains Mmu, GetSummaryLog, 0, the start index and the entry
                    // count, with an empty byte array as payload; retries are off, so one lost
                    // reply ends the read.
                    var requestCommand = new AdrGetObjectTask(Listener, Sender)
                    {
                        Setting = new AdrObjectId<BaseNodes>(BaseNodes.Mmu, new AdrObjectId<MmuNodes>(MmuNodes.GetSummaryLog, new AdrObjectId<int>(0, new AdrObjectId<int>(startIndex, new AdrObjectId<int>(logsToRead, new AdrByteArray()))))),
                        MessageRetries = 0,
                        MessageTimeout = MessageTimeoutSeconds,
                        CancellationTokenSource = CancelToken
                    };

                    Stopwatch messageTimer = new Stopwatch();
                    messageTimer.Start();
                    // Reset before sending so a Set left over from the previous batch cannot
                    // satisfy this wait; a reply that arrives before WaitOne starts still counts
                    // because the event stays set.
                    _messageReceivedEvent.Reset();
                    requestCommand.Execute(Direction.Read);
                    // The timeout is given in seconds and WaitOne takes milliseconds, so 2 seconds
                    // waits 2000 ms; entries from earlier batches stay in SummaryLog after a
                    // timeout.
                    if (!_messageReceivedEvent.WaitOne(MessageTimeoutSeconds * 1000))
                    {
                        _logger.Warn("No response to request for SummaryLog object.");
                        return false;
                    }
                    else
                    {
                        if (_responseOk)
                        {
                            _logger.Debug("Summary Log retrieved");
                            // Records are read from byte offset 6 onward in steps of RecordLength;
                            // a record that fails to parse is logged and skipped without ending
                            // the read.
                            for (int n = 6; n < _responseData.Length; n += SummaryLogEntry.RecordLength)
                            {
                                var entry = new SummaryLogEntry();
                                if (!entry.ParseData(_responseData, n))
                                {
                                    _logger.Warn(String.Format("Summary log entry failed to parse from data for record index {0}", n));
                                }
                                else
                                {
                                    SummaryLog.Add(entry);
                                }
                            }
                        }
                        else
                        {
                            // A negack for any batch abandons the rest of the read.
                            _logger.Warn(String.Format("Unit rejected request for start log {0} and {1} entries", startIndex, logsToRead));
                            return false;
                        }
                    }
                    startIndex += logsToRead;
                    remainingLogs -= logsToRead;
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in SummaryLogMessage.ReadMessage()", ex);
                return false;
            }
            finally
            {
                // Runs on every exit path, early returns included, so a later read does not get
                // these handlers twice.
                Listener.OnSetupObjectData -= Listener_OnSetupObjectData;
                Listener.OnNegack -= Listener_OnNegack;
            }
        }

        /// <summary>
        /// The flag is cleared before the event is set, so the waiting loop sees the rejection.
        /// </summary>
        private void Listener_OnNegack(object sender, CommunicationEventArgs e)
        {
            _logger.Warn("Negack received for Summary log request");
            _responseOk = false;
            _messageReceivedEvent.Set();
        }

        /// <summary>
        /// Data and flag are stored before the event is set, so the waiting loop reads this reply's
        /// bytes.
        /// </summary>
        void Listener_OnSetupObjectData(object sender, EventArgs<byte[]> e)
        {
            _responseData = e.Value;
            _responseOk = true;
            _messageReceivedEvent.Set();
        }
    }
}
