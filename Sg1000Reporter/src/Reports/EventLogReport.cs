using DevExpress.XtraReports.UI;

namespace Sg1000Reporter.Reports
{
    /// <summary>
    /// The report of one event log; its data source is a one-item list of the EventLogMessage,
    /// printed as the message's text.
    /// </summary>
    public class EventLogReport : XtraReport
    {
        /// <summary>
        /// The file name, without folder and extension, proposed when the report is saved.
        /// </summary>
        public string DefaultFileName { get; set; }
    }
}
