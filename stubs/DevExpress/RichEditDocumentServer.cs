// Stand-in for DevExpress.XtraRichEdit (not served by the package registry): see DevExpress.csproj.
// Loads .docx content into the document model of API.Native through NPOI, and exports it to PDF
// with the plain text renderer of PdfRenderer.cs. A file named .doc is read the same way, so it must
// hold Office Open XML content: no served package reads the binary Word format.
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit.API.Native;
using NPOI.OpenXmlFormats.Wordprocessing;
using NPOI.XWPF.UserModel;
using Document = DevExpress.XtraRichEdit.API.Native.Document;
using Paragraph = DevExpress.XtraRichEdit.API.Native.Paragraph;

namespace DevExpress.XtraRichEdit;

public enum DocumentFormat
{
    Undefined,
    OpenXml,
    Doc,
}

public class RichEditDocumentServer : IDisposable
{
    private byte[] _loaded;

    public Document Document { get; private set; } = new Document();

    public void LoadDocument(Stream stream, DocumentFormat format)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        LoadDocument(copy.ToArray(), format);
    }

    public void LoadDocument(string fileName, DocumentFormat format) => LoadDocument(File.ReadAllBytes(fileName), format);

    public void LoadDocument(byte[] bytes, DocumentFormat format)
    {
        XWPFDocument docx;
        try
        {
            docx = new XWPFDocument(new MemoryStream(bytes));
        }
        catch (Exception e)
        {
            throw new NotSupportedException("Only Office Open XML (.docx) content can be read.", e);
        }
        // SaveDocument writes only these bytes, whatever format it is given, so changes made to
        // Document are not saved, unlike DevExpress, which writes the current document in the
        // requested format.
        _loaded = bytes;
        Document = Read(docx);
    }

    /// <summary>Writes the document as it was loaded.</summary>
    public void SaveDocument(string fileName, DocumentFormat format) => File.WriteAllBytes(fileName, _loaded);

    public void ExportToPdf(Stream stream) => ExportToPdf(stream, new PdfExportOptions());

    public void ExportToPdf(Stream stream, PdfExportOptions options) => PdfRenderer.Render(Document, stream, options);

    public void Dispose()
    {
    }

    private static Document Read(XWPFDocument docx)
    {
        var document = new Document();
        document.Body = ReadBlocks(docx.BodyElements);
        if (document.Body.Count == 0 || document.Body[^1] is not Paragraph) document.Body.Add(new Paragraph());
        document.Adopt(document.Body);

        var sectPr = docx.Document.body.sectPr;
        var section = document.Sections[0];
        const float twips = 300f / 1440f;
        if (sectPr?.pgSz != null)
        {
            section.PageWidth = sectPr.pgSz.w * twips;
            section.PageHeight = sectPr.pgSz.h * twips;
        }
        if (sectPr?.pgMar != null)
        {
            section.Margins.Left = sectPr.pgMar.left * twips;
            section.Margins.Right = sectPr.pgMar.right * twips;
            section.Margins.Top = sectPr.pgMar.top * twips;
            section.Margins.Bottom = sectPr.pgMar.bottom * twips;
        }
        return document;
    }

    private static List<Block> ReadBlocks(IEnumerable<IBodyElement> elements)
    {
        var blocks = new List<Block>();
        foreach (var element in elements)
        {
            if (element is XWPFParagraph p) blocks.Add(ReadParagraph(p));
            else if (element is XWPFTable t) blocks.Add(ReadTable(t));
        }
        return blocks;
    }

    private static Paragraph ReadParagraph(XWPFParagraph p)
    {
        // Only alignment and spacing are read here, not indents, line spacing, italic, underline
        // or colour, while DevExpress loads the full paragraph and character formatting.
        var paragraph = new Paragraph
        {
            Alignment = p.Alignment switch
            {
                NPOI.XWPF.UserModel.ParagraphAlignment.CENTER => API.Native.ParagraphAlignment.Center,
                NPOI.XWPF.UserModel.ParagraphAlignment.RIGHT => API.Native.ParagraphAlignment.Right,
                NPOI.XWPF.UserModel.ParagraphAlignment.BOTH => API.Native.ParagraphAlignment.Justify,
                _ => API.Native.ParagraphAlignment.Left,
            },
            SpacingAfter = Math.Max(0, p.SpacingAfter) * 300f / 1440f,
            SpacingBefore = Math.Max(0, p.SpacingBefore) * 300f / 1440f,
        };
        foreach (var r in p.Runs)
        {
            // Tabs and line breaks become spaces; a page break stays as a form feed.
            string text = (r.Text ?? "").Replace('\n', ' ').Replace('\t', ' ');
            if (r.GetCTR().GetBrList().Any(br => br.type == ST_BrType.page)) text += "\f";
            var run = new Run { Text = text, FontName = r.FontFamily, Bold = r.IsBold };
            if (r.FontSize > 0) run.FontSize = (float)r.FontSize;
            paragraph.Runs.Add(run);
            paragraph.Mark = run.Format("");
        }
        return paragraph;
    }

    private static Table ReadTable(XWPFTable t)
    {
        var table = new Table();
        // One border style, taken from the table's inside horizontal borders, goes to every side
        // of every cell, and cell padding, merged cells and per-cell borders are not read, unlike
        // DevExpress.
        var style = BorderType(t) switch
        {
            XWPFTable.XWPFBorderType.NONE or XWPFTable.XWPFBorderType.NIL => TableBorderLineStyle.None,
            XWPFTable.XWPFBorderType.DOUBLE => TableBorderLineStyle.Double,
            _ => TableBorderLineStyle.Single,
        };
        foreach (var r in t.Rows)
        {
            var row = new TableRow();
            if (r.Height > 0) { row.Height = r.Height * 300f / 1440f; row.HeightType = HeightType.AtLeast; }
            foreach (var c in r.GetTableCells())
            {
                var cell = new TableCell { Blocks = ReadBlocks(c.BodyElements) };
                if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                if (int.TryParse(c.GetCTTc().tcPr?.tcW?.w, out int width) && c.GetCTTc().tcPr.tcW.type == ST_TblWidth.dxa)
                {
                    cell.PreferredWidth = width * 300f / 1440f;
                    cell.PreferredWidthType = WidthType.Fixed;
                }
                foreach (var border in new[] { cell.Borders.Left, cell.Borders.Top, cell.Borders.Right, cell.Borders.Bottom })
                    border.LineStyle = style;
                row.Cells.Add(cell);
            }
            table.Rows.Add(row);
        }
        return table;
    }

    private static XWPFTable.XWPFBorderType BorderType(XWPFTable t)
    {
        try
        {
            return t.InsideHBorderType;
        }
        catch (Exception)
        {
            return XWPFTable.XWPFBorderType.SINGLE;
        }
    }
}
