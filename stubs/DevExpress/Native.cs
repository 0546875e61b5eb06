// Stand-in for DevExpress.XtraRichEdit.API.Native (not served by the package registry): see DevExpress.csproj.
namespace DevExpress.XtraRichEdit.API.Native;

public class Document
{
}
