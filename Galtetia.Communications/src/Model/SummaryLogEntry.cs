using System;
using System.Linq;
using log4net;
using Peek.Common;

namespace Galtetia.Communications.Model
{
    /// <summary>
    /// One record of the summary log (object 17.10). A record is 11 bytes:
    /// [0] event type (MmuEventType), [1] month, [2] day, [3] year high byte, [4] year low byte,
    /// [5] hour, [6] minute, [7] second, [8] event log index high byte, [9] event log index low
    /// byte (0 = the event has no event log), [10] flash bank number of the event log.
    /// A record shorter than 11 bytes, or whose 11 bytes are all zero, is empty.
    /// </summary>
    public class SummaryLogEntry : NotifyPropertyChangedBase
    {
        public const int RecordLength = 11;

        private readonly ILog _logger = LogManager.GetLogger(typeof(SummaryLogEntry));
        private string _unitLocation1;
        private string _unitLocation2;
        private string _serialNumber;

        public MmuEventType EventType { get; private set; }

        /// <summary>
        /// The display text of EventType (resource MmuEventType_&lt;name&gt;).
        /// </summary>
        public string EventTypeText { get; private set; }

        public DateTime Timestamp { get; private set; }

        public int EventLogIndex { get; private set; }

        public int FlashBankNumber { get; private set; }

        public bool HasEventLog => EventLogIndex > 0;

        /// <summary>
        /// Not in the record: copied from the unit's event log when it is read.
        /// </summary>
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

        public string SerialNumber
        {
            get => _serialNumber;
            set => SetField(ref _serialNumber, value);
        }

        /// <summary>
        /// Decodes the record that starts at data[offset]; answers false, leaving the entry
        /// unchanged, when the record is short, empty or holds no valid date and time.
        /// </summary>
        public bool ParseData(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset + RecordLength > data.Length)
            {
                return false;
            }

            if (data.Skip(offset).Take(RecordLength).All(b => b == 0))
            {
                return false;
            }

            DateTime timestamp;
            try
            {
                timestamp = new DateTime((data[offset + 3] << 8) + data[offset + 4], data[offset + 1], data[offset + 2],
                    data[offset + 5], data[offset + 6], data[offset + 7]);
            }
            catch (ArgumentOutOfRangeException)
            {
                _logger.Warn($"Summary log record at offset {offset} holds no valid date and time");
                return false;
            }

            EventType = (MmuEventType)data[offset];
            EventTypeText = Resources.ResourceManager.GetString($"MmuEventType_{EventType}") ?? EventType.ToString();
            Timestamp = timestamp;
            EventLogIndex = (data[offset + 8] << 8) + data[offset + 9];
            FlashBankNumber = data[offset + 10];
            return true;
        }

        public override string ToString()
        {
            var eventLog = HasEventLog ? $"event log {EventLogIndex} in flash bank {FlashBankNumber}" : "no event log";
            return $"{Timestamp:yyyy-MM-dd HH:mm:ss} {EventTypeText} ({eventLog})";
        }
    }
}
