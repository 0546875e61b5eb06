// Stand-in for the PDF export of DevExpress.XtraRichEdit (not served by the package registry): see
// DevExpress.csproj. A plain renderer: it writes the text of the document model with PdfSharpCore,
// paragraph by paragraph (font, size, bold, alignment, spacing), tables as bordered grids, and a
// form feed as a page break. Every font is drawn with DejaVu Sans (package fonts-dejavu-core);
// images are not drawn.
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit.API.Native;
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;

namespace DevExpress.XtraRichEdit;

internal sealed class PdfRenderer
{
    private const double Pt = 72.0 / 300.0;
    private const double CellPadding = 2;

    static PdfRenderer()
    {
        try
        {
            GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }
        catch (InvalidOperationException)
        {
            // PdfSharpCore was used before in this process: its resolver stays.
        }
    }

    private readonly PdfDocument _pdf = new();
    private readonly Dictionary<(float, bool), XFont> _fonts = new();
    private readonly Section _section;
    private XGraphics _gfx;
    private double _y;

    private PdfRenderer(Section section) => _section = section;

    private double Left => _section.Margins.Left * Pt;
    private double ContentWidth => (_section.PageWidth - _section.Margins.Left - _section.Margins.Right) * Pt;
    private double Limit => (_section.PageHeight - _section.Margins.Bottom) * Pt;

    public static void Render(Document document, Stream output, PdfExportOptions options)
    {
        // Page size and margins come from the first section alone and hold for every page, unlike
        // DevExpress, which lays out each section with its own page settings.
        var renderer = new PdfRenderer(document.Sections[0]);
        renderer._pdf.Info.Author = options.DocumentOptions.Author ?? "";
        renderer._pdf.Options.CompressContentStreams = options.Compressed;
        renderer.NewPage();
        // Only the body blocks are drawn, with no headers, footers or footnotes, whereas
        // DevExpress PDF export also renders those parts of the page.
        foreach (var block in document.Body)
        {
            if (block is Paragraph p) renderer.DrawParagraph(p, renderer.Left, renderer.ContentWidth, true);
            else renderer.DrawTable((Table)block, renderer.Left, renderer.ContentWidth, true);
        }
        renderer._gfx.Dispose();
        renderer._pdf.Save(output, false);
    }

    private void NewPage()
    {
        _gfx?.Dispose();
        var page = _pdf.AddPage();
        page.Width = XUnit.FromPoint(_section.PageWidth * Pt);
        page.Height = XUnit.FromPoint(_section.PageHeight * Pt);
        _gfx = XGraphics.FromPdfPage(page);
        _y = _section.Margins.Top * Pt;
    }

    private XFont Font(Run run)
    {
        // The key holds only size and bold, and no italic or other style is ever requested, so
        // slanted text comes out upright, whereas DevExpress keeps each run's style in the PDF.
        var key = (run.FontSize, run.Bold);
        if (!_fonts.TryGetValue(key, out var font))
        {
            font = new XFont("DejaVu Sans", run.FontSize, run.Bold ? XFontStyle.Bold : XFontStyle.Regular,
                new XPdfFontOptions(PdfFontEncoding.Unicode));
            _fonts[key] = font;
        }
        return font;
    }

    private sealed class Line
    {
        public readonly List<(string Text, XFont Font, double Width)> Pieces = new();
        public double Width, Height;
        public bool PageBreak;
    }

    /// <summary>Breaks the paragraph into lines that fit the width, at spaces.</summary>
    private List<Line> Lines(Paragraph p, double width)
    {
        var lines = new List<Line> { new Line() };
        foreach (var run in p.Runs)
        {
            var font = Font(run);
            foreach (var token in System.Text.RegularExpressions.Regex.Split(run.Text, @"(?<=[ \f])"))
            {
                if (token.Length == 0) continue;
                string text = token.TrimEnd('\f');
                double w = _gfx.MeasureString(text, font).Width;
                var line = lines[^1];
                if (line.Pieces.Count > 0 && line.Width + w - _gfx.MeasureString(" ", font).Width > width && text.Trim().Length > 0)
                    lines.Add(line = new Line());
                line.Pieces.Add((text, font, w));
                line.Width += w;
                line.Height = Math.Max(line.Height, font.GetHeight());
                if (token.EndsWith('\f')) { line.PageBreak = true; lines.Add(new Line()); }
            }
        }
        if (lines.Count > 1 && lines[^1].Pieces.Count == 0) lines.RemoveAt(lines.Count - 1);
        foreach (var line in lines)
        {
            if (line.Height == 0) line.Height = Font(p.Runs.LastOrDefault() ?? p.Mark).GetHeight();
            line.Height *= p.LineSpacingMultiplier;
        }
        return lines;
    }

    private double ParagraphHeight(Paragraph p, double width) =>
        (p.SpacingBefore + p.SpacingAfter) * Pt + Lines(p, width - (p.LeftIndent + p.RightIndent) * Pt).Sum(l => l.Height);

    /// <summary>Draws at _y and moves _y down; at the top level a full page or a form feed opens the next page.</summary>
    private void DrawParagraph(Paragraph p, double x, double width, bool topLevel)
    {
        _y += p.SpacingBefore * Pt;
        double left = x + p.LeftIndent * Pt, inner = width - (p.LeftIndent + p.RightIndent) * Pt;
        foreach (var line in Lines(p, inner))
        {
            if (topLevel && _y + line.Height > Limit) NewPage();
            // Justify, which RichEditDocumentServer sets for justified paragraphs, falls to the
            // default arm and is drawn left-aligned, while DevExpress spreads justified lines to
            // the full width.
            double lx = p.Alignment switch
            {
                ParagraphAlignment.Center => left + (inner - line.Width) / 2,
                ParagraphAlignment.Right => left + inner - line.Width,
                _ => left,
            };
            foreach (var (text, font, w) in line.Pieces)
            {
                _gfx.DrawString(text, font, XBrushes.Black, lx, _y + line.Height - font.GetHeight(), XStringFormats.TopLeft);
                lx += w;
            }
            _y += line.Height;
            if (topLevel && line.PageBreak) NewPage();
        }
        _y += p.SpacingAfter * Pt;
    }

    private double BlocksHeight(List<Block> blocks, double width) =>
        blocks.Sum(b => b is Paragraph p ? ParagraphHeight(p, width) : TableHeight((Table)b, width));

    private void DrawBlocks(List<Block> blocks, double x, double width)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph p) DrawParagraph(p, x, width, false);
            else DrawTable((Table)block, x, width, false);
        }
    }

    private static double TableWidth(Table table, double available) =>
        table.PreferredWidth > 0 ? table.PreferredWidth * Pt : available;

    private static List<double> Widths(Table table, TableRow row, double available)
    {
        double tableWidth = TableWidth(table, available);
        return row.Cells.Select(c => c.PreferredWidth > 0 ? c.PreferredWidth * Pt : tableWidth / row.Cells.Count).ToList();
    }

    private double RowHeight(Table table, TableRow row, double available)
    {
        var widths = Widths(table, row, available);
        double content = row.Cells.Select((c, i) => BlocksHeight(c.Blocks, widths[i] - (c.LeftPadding + c.RightPadding) * Pt) + 2 * CellPadding).Max();
        return row.HeightType switch
        {
            HeightType.Exact => row.Height * Pt,
            HeightType.AtLeast => Math.Max(content, row.Height * Pt),
            _ => content,
        };
    }

    private double TableHeight(Table table, double width) => table.Rows.Sum(r => RowHeight(table, r, width));

    private void DrawTable(Table table, double x, double width, bool topLevel)
    {
        double tableWidth = TableWidth(table, width);
        if (table.TableAlignment == TableRowAlignment.Center) x += (width - tableWidth) / 2;
        else if (table.TableAlignment == TableRowAlignment.Right) x += width - tableWidth;
        foreach (var row in table.Rows)
        {
            double height = RowHeight(table, row, width);
            // A row that does not fit is moved whole to a new page and never split, and nothing
            // inside a cell starts a page, whereas DevExpress splits a row across pages unless its
            // CantSplit is set.
            if (topLevel && _y + height > Limit && _y > _section.Margins.Top * Pt) NewPage();
            var widths = Widths(table, row, width);
            double cx = x, top = _y;
            for (int i = 0; i < row.Cells.Count; i++)
            {
                var cell = row.Cells[i];
                double inner = widths[i] - (cell.LeftPadding + cell.RightPadding) * Pt;
                double content = BlocksHeight(cell.Blocks, inner);
                _y = cell.VerticalAlignment switch
                {
                    TableCellVerticalAlignment.Bottom => top + height - CellPadding - content,
                    TableCellVerticalAlignment.Center => top + (height - content) / 2,
                    _ => top + CellPadding,
                };
                DrawBlocks(cell.Blocks, cx + cell.LeftPadding * Pt, inner);
                Border(cell.Borders.Top, cx, top, cx + widths[i], top, 0, 1);
                Border(cell.Borders.Bottom, cx, top + height, cx + widths[i], top + height, 0, -1);
                Border(cell.Borders.Left, cx, top, cx, top + height, 1, 0);
                Border(cell.Borders.Right, cx + widths[i], top, cx + widths[i], top + height, -1, 0);
                cx += widths[i];
            }
            _y = top + height;
        }
    }

    /// <summary>A single line, or for a double border two thin lines a third of the thickness apart.</summary>
    private void Border(TableCellBorder border, double x1, double y1, double x2, double y2, int dx, int dy)
    {
        if (border.LineStyle == TableBorderLineStyle.None) return;
        double thickness = Math.Max(border.LineThickness, 0.5);
        if (border.LineStyle == TableBorderLineStyle.Single)
        {
            _gfx.DrawLine(new XPen(XColors.Black, thickness), x1, y1, x2, y2);
            return;
        }
        var pen = new XPen(XColors.Black, thickness / 3);
        _gfx.DrawLine(pen, x1, y1, x2, y2);
        double step = thickness * 2 / 3;
        _gfx.DrawLine(pen, x1 + dx * step, y1 + dy * step, x2 + dx * step, y2 + dy * step);
    }

    /// <summary>Every family is drawn with DejaVu Sans from the system fonts.</summary>
    private sealed class DejaVuFontResolver : IFontResolver
    {
        public string DefaultFontName => "DejaVu Sans";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new FontResolverInfo(isBold ? "DejaVuSans-Bold.ttf" : "DejaVuSans.ttf");

        public byte[] GetFont(string faceName)
        {
            foreach (var folder in new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) })
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                var file = Directory.EnumerateFiles(folder, faceName, SearchOption.AllDirectories).FirstOrDefault();
                if (file != null) return File.ReadAllBytes(file);
            }
            throw new FileNotFoundException($"Font file {faceName} not found (package fonts-dejavu-core).");
        }
    }
}
