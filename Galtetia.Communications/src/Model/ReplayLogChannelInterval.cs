using System;
using SG1000ReporterDesktopApplication.Enums;

namespace Galtetia.Communications.Model
{
    /// <summary>
    /// One channel in one replay log state, as a report row. State holds the ChannelState value
    /// decoded from ReplayLogSymbol.
    /// </summary>
    public class ReplayLogChannelInterval
    {
        public int ChannelNumber { get; set; }

        public bool Faulted { get; set; }

        public DateTime IntervalStartTime { get; set; }

        public char ReplayLogSymbol { get; set; }

        public MmuFaultCode FaultType { get; set; }

        public int State { get; set; }
    }
}
