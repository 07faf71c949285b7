using DevExpress.XtraReports.UI;

namespace Sg1000Reporter.Reports
{
    /// <summary>
    /// The report of the summary log; its data source is a one-item list of the SummaryLogMessage,
    /// printed as one line per entry of its SummaryLog.
    /// </summary>
    public class SummaryLogReport : XtraReport
    {
        public SummaryLogReport()
        {
            DataMember = nameof(Galtetia.Communications.Sg1000.SummaryLogMessage.SummaryLog);
        }
    }
}
