// Stand-in for the DevExpress suite: ExportFormat of DevExpress.XtraPrinting.
namespace DevExpress.XtraPrinting
{
    /// <summary>
    /// The export formats the preview control offers.
    /// </summary>
    public enum ExportFormat
    {
        Pdf,
        Txt
    }
}
