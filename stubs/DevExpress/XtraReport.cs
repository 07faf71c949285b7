// Stand-in for the DevExpress suite: XtraReport and XRSubreport of DevExpress.XtraReports.UI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DevExpress.XtraReports.UI
{
    /// <summary>
    /// A report whose document is the text of its data source, one line per item (its ToString()),
    /// or per element of each item's DataMember collection.
    /// </summary>
    public class XtraReport
    {
        private string _documentText = string.Empty;

        public object DataSource { get; set; }

        /// <summary>
        /// The name of a collection property of each data source item whose elements the report
        /// lists; empty lists the items themselves.
        /// </summary>
        public string DataMember { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Raised at the start of building the document, before the data source is read.
        /// </summary>
        public event EventHandler BeforePrint;

        /// <summary>
        /// The document text as last built by CreateDocument.
        /// </summary>
        internal string DocumentText => _documentText;

        public void CreateDocument()
        {
            BeforePrint?.Invoke(this, EventArgs.Empty);

            var lines = new List<string>();
            if (DataSource is IEnumerable items && !(DataSource is string))
            {
                foreach (var item in items)
                {
                    if (string.IsNullOrEmpty(DataMember))
                    {
                        lines.Add(item?.ToString() ?? string.Empty);
                    }
                    else if (item?.GetType().GetProperty(DataMember)?.GetValue(item) is IEnumerable members)
                    {
                        lines.AddRange(members.Cast<object>().Select(m => m?.ToString() ?? string.Empty));
                    }
                }
            }
            else if (DataSource != null)
            {
                lines.Add(DataSource.ToString());
            }

            _documentText = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The report's controls of type T; the stand-in's reports are plain text and hold none.
        /// </summary>
        public IEnumerable<T> AllControls<T>()
        {
            return Enumerable.Empty<T>();
        }

        /// <summary>
        /// Builds the document again and writes its text to the file.
        /// </summary>
        public void ExportToPdf(string path)
        {
            CreateDocument();
            File.WriteAllText(path, _documentText);
        }
    }

    /// <summary>
    /// A control that prints another report inside its parent.
    /// </summary>
    public class XRSubreport
    {
        public XtraReport Report { get; set; }
    }
}
