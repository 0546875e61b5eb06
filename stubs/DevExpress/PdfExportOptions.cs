// Stand-in for DevExpress.XtraPrinting (not served by the package registry): see DevExpress.csproj.
// Only the PDF export options the API sets; RichEditDocumentServer.ExportToPdf reads them.
namespace DevExpress.XtraPrinting;

public enum PdfJpegImageQuality
{
    Lowest,
    Low,
    Medium,
    High,
    Highest,
}

public class PdfDocumentOptions
{
    public string Author { get; set; }
}

public class PdfExportOptions
{
    /// <summary>Compresses the PDF content streams.</summary>
    public bool Compressed { get; set; } = true;
    public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();
    /// <summary>Kept for the callers; the text renderer embeds no images.</summary>
    public PdfJpegImageQuality ImageQuality { get; set; } = PdfJpegImageQuality.High;
}
