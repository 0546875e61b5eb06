// Stand-in for DevExpress.XtraPrinting (not served by the package registry): see DevExpress.csproj.
namespace DevExpress.XtraPrinting;

public class PdfExportOptions
{
}
