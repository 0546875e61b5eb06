// Stand-in for DevExpress.XtraRichEdit (not served by the package registry): see DevExpress.csproj.
namespace DevExpress.XtraRichEdit;

public enum DocumentFormat
{
    Undefined,
    OpenXml,
    Doc,
}

public class RichEditDocumentServer : IDisposable
{
    public void Dispose()
    {
    }
}
