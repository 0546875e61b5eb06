// Stand-in for Spire.Doc (not served by the package registry): see DevExpress.csproj.
namespace Spire.Doc
{
    public class Document
    {
    }
}

namespace Spire.Doc.Documents
{
    public class Paragraph
    {
    }
}

namespace Spire.Doc.Fields
{
    public class TextRange
    {
    }
}
