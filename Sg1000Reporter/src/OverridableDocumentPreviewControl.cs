/*
 * Replaces the plain-text export of an event log report with a direct write of the message text,
 * and leaves every other export to the DevExpress preview. Export handles only the Txt format. It
 * opens a save dialog that starts in the data folder from the Sg1000 settings.
 * GenerateStreamFromString is a separate helper that turns a string into a readable stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Mvvm;
using DevExpress.Mvvm.UI;
using Galtetia.Communications.Sg1000;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;
using DevExpress.Xpf.Printing;
using Galtetia.Communications;

namespace Sg1000Reporter
{
    public class OverridableDocumentPreviewControl : DocumentPreviewControl
    {
        private XtraReport Report;

        private string Filetoprint { get; set; }

        public OverridableDocumentPreviewControl()
        {
        }

        public OverridableDocumentPreviewControl(XtraReport report, string filetoprint)
        {
            Report = report;
            Filetoprint = filetoprint;
        }
        public override void Export(ExportFormat? format)
        {
            if (format == ExportFormat.Txt)
            {
                // The settings are read fresh on each export, so a changed data folder shows up in
                // the next dialog without restarting.
                var dataFolder = Sg1000Settings.FromApplicationConfiguration().DataFolder;
                // Only an EventLogReport whose data source is a sequence of EventLogMessage gets
                // the text export; an empty sequence falls back to the base export.
                var message = (((DocumentSource as Sg1000Reporter.Reports.EventLogReport)?.DataSource) as IEnumerable<EventLogMessage>)?.FirstOrDefault();
                if (message != null)
                {                    
                    var saveFileDialogService = new SaveFileDialogService
                    {
                        Filter = "Text | *.txt | Log | *.log | All | *.*",
                        DefaultExt = "txt",
                        DefaultFileName = message.DefaultFileName,
                        InitialDirectory = dataFolder
                    };

                    if (saveFileDialogService.ShowDialog())
                    {
                        // Only the first message's ToString text is written, not the whole data
                        // source, and File.WriteAllText replaces any file already at that path.
                        File.WriteAllText(saveFileDialogService.GetFullFileName(), message.ToString());
                    }
                    // Returning here keeps the built-in exporter from running even when the user
                    // cancels the dialog.
                    return;
                }
            }
            base.Export(format);
        }

        public static Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            // Rewinding after the flush lets a caller read the text from the start; the writer is
            // not disposed because that would also close the returned stream.
            stream.Position = 0;
            return stream;
        }
    }
}
