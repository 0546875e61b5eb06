// Stand-in for DevExpress.XtraRichEdit.API.Native (not served by the package registry): see DevExpress.csproj.
// A small document model (paragraphs of runs, tables of cells) with only the members the API calls.
// Positions are character offsets as in the rich-text server: a paragraph counts its text and one
// paragraph mark, a table the paragraphs of its cells. Positions handed out move with the text as
// it is edited. Text boxes are not read from .docx files, so Shapes lists none.
namespace DevExpress.XtraRichEdit.API.Native;

public enum WidthType { Auto, Fixed }
public enum TableRowAlignment { Left, Center, Right }
public enum TableBorderLineStyle { None, Single, Double }
public enum ParagraphAlignment { Left, Center, Right, Justify }
public enum ParagraphLineSpacing { Single, Multiple }
public enum HeightType { Auto, AtLeast, Exact }
public enum TableCellVerticalAlignment { Top, Center, Bottom }
public enum InsertOptions { KeepSourceFormatting, MatchDestinationFormatting }

[Flags]
public enum SearchOptions { None = 0, CaseSensitive = 1, WholeWord = 2 }

public abstract class Block
{
    internal abstract int Length { get; }
    internal abstract Block Clone();
}

internal sealed class Run
{
    public string Text = "";
    public string FontName;
    public float FontSize = 11f;
    public bool Bold;

    public Run Format(string text) => new Run { Text = text, FontName = FontName, FontSize = FontSize, Bold = Bold };
}

public sealed class Paragraph : Block
{
    internal List<Run> Runs = new();
    /// <summary>Format of the paragraph mark, used for text typed into an empty paragraph.</summary>
    internal Run Mark = new();
    internal ParagraphAlignment Alignment;
    internal float LeftIndent, RightIndent, SpacingBefore, SpacingAfter;
    internal float LineSpacingMultiplier = 1f;

    internal string Text => string.Concat(Runs.Select(r => r.Text));
    internal int TextLength => Runs.Sum(r => r.Text.Length);
    internal override int Length => TextLength + 1;

    internal Paragraph Empty() => new Paragraph
    {
        Mark = Mark.Format(""), Alignment = Alignment, LeftIndent = LeftIndent, RightIndent = RightIndent,
        SpacingBefore = SpacingBefore, SpacingAfter = SpacingAfter, LineSpacingMultiplier = LineSpacingMultiplier,
    };

    internal override Block Clone()
    {
        var copy = Empty();
        copy.Runs = Runs.Select(r => r.Format(r.Text)).ToList();
        return copy;
    }

    /// <summary>Splits the runs so that one starts at offset; returns its index.</summary>
    internal int SplitAt(int offset)
    {
        int pos = 0;
        for (int i = 0; i < Runs.Count; i++)
        {
            if (offset == pos) return i;
            int end = pos + Runs[i].Text.Length;
            if (offset < end)
            {
                var run = Runs[i];
                Runs.Insert(i + 1, run.Format(run.Text[(offset - pos)..]));
                run.Text = run.Text[..(offset - pos)];
                return i + 1;
            }
            pos = end;
        }
        return Runs.Count;
    }

    internal void InsertText(int offset, string text)
    {
        if (text.Length == 0) return;
        if (Runs.Count == 0) { Runs.Add(Mark.Format(text)); return; }
        int pos = 0;
        foreach (var run in Runs)
        {
            int end = pos + run.Text.Length;
            // The text takes the format of the run it follows.
            if (offset > pos && offset <= end)
            {
                run.Text = run.Text.Insert(offset - pos, text);
                return;
            }
            pos = end;
        }
        Runs[0].Text = text + Runs[0].Text;
    }

    internal void DeleteText(int from, int to)
    {
        int i = SplitAt(from), j = SplitAt(to);
        if (j > i && Runs.Count == j - i) Mark = Runs[i].Format("");
        Runs.RemoveRange(i, j - i);
    }

    /// <summary>Moves the text from offset on into a new paragraph of the same format.</summary>
    internal Paragraph SplitOff(int offset)
    {
        var tail = Empty();
        int i = SplitAt(offset);
        if (i < Runs.Count) tail.Mark = Runs[i].Format("");
        tail.Runs = Runs.GetRange(i, Runs.Count - i);
        Runs.RemoveRange(i, Runs.Count - i);
        return tail;
    }
}

public sealed class Table : Block
{
    internal SubDocument Owner;
    public List<TableRow> Rows { get; } = new();
    public WidthType PreferredWidthType { get; set; }
    public float PreferredWidth { get; set; }
    public TableRowAlignment TableAlignment { get; set; }

    public TableCell this[int row, int column] => Rows[row].Cells[column];
    public DocumentRange Range => Owner.RangeOf(this, Length);

    internal IEnumerable<TableCell> Cells => Rows.SelectMany(r => r.Cells);
    internal override int Length => Cells.Sum(c => c.Length);

    internal override Block Clone()
    {
        var copy = new Table { PreferredWidthType = PreferredWidthType, PreferredWidth = PreferredWidth, TableAlignment = TableAlignment };
        foreach (var row in Rows)
        {
            var r = new TableRow { HeightType = row.HeightType, Height = row.Height };
            r.Cells.AddRange(row.Cells.Select(c => c.Clone()));
            copy.Rows.Add(r);
        }
        return copy;
    }
}

public sealed class TableRow
{
    public List<TableCell> Cells { get; } = new();
    public HeightType HeightType { get; set; }
    public float Height { get; set; }
}

public sealed class TableCellBorder
{
    public TableBorderLineStyle LineStyle { get; set; } = TableBorderLineStyle.Single;
    /// <summary>Points.</summary>
    public float LineThickness { get; set; } = 0.5f;
}

public sealed class TableCellBorders
{
    public TableCellBorder Left { get; } = new();
    public TableCellBorder Top { get; } = new();
    public TableCellBorder Right { get; } = new();
    public TableCellBorder Bottom { get; } = new();

    internal void CopyTo(TableCellBorders other)
    {
        foreach (var (from, to) in new[] { (Left, other.Left), (Top, other.Top), (Right, other.Right), (Bottom, other.Bottom) })
        {
            to.LineStyle = from.LineStyle;
            to.LineThickness = from.LineThickness;
        }
    }
}

public sealed class TableCell
{
    internal SubDocument Owner;
    internal List<Block> Blocks = new() { new Paragraph() };
    public WidthType PreferredWidthType { get; set; }
    public float PreferredWidth { get; set; }
    public TableCellBorders Borders { get; } = new();
    public float LeftPadding { get; set; } = 5.4f * 300f / 72f;
    public float RightPadding { get; set; } = 5.4f * 300f / 72f;
    public TableCellVerticalAlignment VerticalAlignment { get; set; }

    public DocumentRange Range => Owner.RangeOf(this, Length);
    /// <summary>The cell's text without its last paragraph mark.</summary>
    public DocumentRange ContentRange => Owner.RangeOf(this, Length - 1);

    internal int Length => Blocks.Sum(b => b.Length);

    internal TableCell Clone()
    {
        var copy = new TableCell
        {
            PreferredWidthType = PreferredWidthType, PreferredWidth = PreferredWidth, LeftPadding = LeftPadding,
            RightPadding = RightPadding, VerticalAlignment = VerticalAlignment,
            Blocks = Blocks.Select(b => b.Clone()).ToList(),
        };
        Borders.CopyTo(copy.Borders);
        return copy;
    }
}

public sealed class DocumentPosition
{
    internal int Value;
    internal DocumentPosition(int value) => Value = value;
    public int ToInt() => Value;
    public override string ToString() => Value.ToString();
}

public sealed class DocumentRange
{
    internal SubDocument Owner;
    public DocumentPosition Start { get; internal init; }
    public DocumentPosition End { get; internal init; }
    public int Length => End.Value - Start.Value;
    public bool Contains(DocumentPosition position) => position.Value >= Start.Value && position.Value <= End.Value;
}

public sealed class CharacterProperties
{
    internal DocumentRange Range;
    public string FontName { get; set; }
    public float? FontSize { get; set; }
    public bool? Bold { get; set; }
}

public sealed class ParagraphProperties
{
    internal DocumentRange Range;
    public ParagraphAlignment? Alignment { get; set; }
    public float? LeftIndent { get; set; }
    public float? RightIndent { get; set; }
    public ParagraphLineSpacing? LineSpacingType { get; set; }
    public float? LineSpacingMultiplier { get; set; }
    public float? SpacingAfter { get; set; }
    public float? SpacingBefore { get; set; }
}

public sealed class Margins
{
    public float Left { get; set; } = 300f;
    public float Right { get; set; } = 300f;
    public float Top { get; set; } = 300f;
    public float Bottom { get; set; } = 300f;
}

public sealed class Section
{
    public Margins Margins { get; } = new();
    /// <summary>Page size in document units (A4 unless the file says otherwise).</summary>
    internal float PageWidth = 8.27f * 300f, PageHeight = 11.69f * 300f;
}

public sealed class TextBox
{
    public SubDocument Document { get; internal init; }
}

public sealed class Shape
{
    public DocumentRange Range { get; internal init; }
    public TextBox TextBox { get; internal init; }
}

public sealed class TableCollection
{
    private readonly SubDocument _document;
    internal TableCollection(SubDocument document) => _document = document;

    public Table Create(DocumentPosition pos, int rowCount, int columnCount)
    {
        var table = new Table();
        for (int r = 0; r < rowCount; r++)
        {
            var row = new TableRow();
            for (int c = 0; c < columnCount; c++) row.Cells.Add(new TableCell());
            table.Rows.Add(row);
        }
        _document.InsertTable(pos.Value, table);
        return table;
    }
}

/// <summary>Text of a document or of a text box: finding, inserting, deleting and formatting.</summary>
public class SubDocument
{
    internal List<Block> Body = new() { new Paragraph() };
    private readonly List<DocumentPosition> _positions = new();

    /// <summary>The whole text; the final paragraph mark stays outside, as in the rich-text server.</summary>
    public DocumentRange Range => NewRange(0, Total - 1);
    internal int Total => Body.Sum(b => b.Length);

    public DocumentPosition CreatePosition(int pos)
    {
        var position = new DocumentPosition(pos);
        _positions.Add(position);
        return position;
    }

    public DocumentRange CreateRange(DocumentPosition start, int length) => NewRange(start.Value, start.Value + length);

    internal DocumentRange NewRange(int start, int end) =>
        new DocumentRange { Owner = this, Start = CreatePosition(start), End = CreatePosition(end) };

    internal DocumentRange RangeOf(object item, int length)
    {
        int pos = 0;
        if (!Find(Body, item, ref pos)) throw new InvalidOperationException("The item is not in this document.");
        return NewRange(pos, pos + length);
    }

    private static bool Find(List<Block> blocks, object item, ref int pos)
    {
        foreach (var block in blocks)
        {
            if (block == item) return true;
            if (block is Table table)
            {
                foreach (var cell in table.Cells)
                {
                    if (cell == item || Find(cell.Blocks, item, ref pos)) return true;
                }
            }
            else pos += block.Length;
        }
        return false;
    }

    /// <summary>Every paragraph with its start offset and the block list that holds it.</summary>
    internal List<(Paragraph P, int Start, List<Block> Container)> Paragraphs()
    {
        var list = new List<(Paragraph, int, List<Block>)>();
        Walk(Body, 0, list);
        return list;
    }

    private static int Walk(List<Block> blocks, int pos, List<(Paragraph, int, List<Block>)> list)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph p) { list.Add((p, pos, blocks)); pos += p.Length; }
            else foreach (var cell in ((Table)block).Cells) pos = Walk(cell.Blocks, pos, list);
        }
        return pos;
    }

    private (Paragraph P, int Offset, List<Block> Container) Locate(int pos)
    {
        var paragraphs = Paragraphs();
        foreach (var (p, start, container) in paragraphs)
        {
            if (pos <= start + p.Text.Length) return (p, Math.Max(0, pos - start), container);
        }
        var last = paragraphs[^1];
        return (last.P, last.P.Text.Length, last.Container);
    }

    private void Shift(int at, int delta)
    {
        foreach (var position in _positions)
        {
            if (position.Value > at) position.Value = Math.Max(at, position.Value + delta);
        }
    }

    internal void Adopt(IEnumerable<Block> blocks)
    {
        foreach (var table in blocks.OfType<Table>())
        {
            table.Owner = this;
            foreach (var cell in table.Cells) { cell.Owner = this; Adopt(cell.Blocks); }
        }
    }

    internal void InsertTable(int pos, Table table)
    {
        Adopt(new[] { table });
        var (p, offset, container) = Locate(pos);
        int index = container.IndexOf(p);
        int before = Total;
        if (offset == 0) container.Insert(index, table);
        else
        {
            var tail = p.SplitOff(offset);
            container.Insert(index + 1, table);
            container.Insert(index + 2, tail);
        }
        Shift(pos - 1, Total - before);
    }

    public DocumentRange InsertText(DocumentPosition pos, string text)
    {
        int at = pos.Value;
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var (p, offset, container) = Locate(at);
        var lines = text.Split('\n');
        if (lines.Length == 1) p.InsertText(offset, text);
        else
        {
            var tail = p.SplitOff(offset);
            p.InsertText(offset, lines[0]);
            var added = new List<Block>();
            for (int i = 1; i < lines.Length - 1; i++)
            {
                var middle = p.Empty();
                middle.InsertText(0, lines[i]);
                added.Add(middle);
            }
            tail.InsertText(0, lines[^1]);
            added.Add(tail);
            container.InsertRange(container.IndexOf(p) + 1, added);
        }
        Shift(at, text.Length);
        return NewRange(at, at + text.Length);
    }

    public void Delete(DocumentRange range)
    {
        int a = range.Start.Value, b = range.End.Value, before = Total;
        if (b <= a) return;
        DeleteIn(Body, 0, a, b);
        if (Body.Count == 0 || Body[^1] is not Paragraph) Body.Add(new Paragraph());
        Shift(a, Total - before);
    }

    private static void DeleteIn(List<Block> blocks, int pos, int a, int b)
    {
        var joins = new List<Paragraph>();
        foreach (var block in blocks.ToList())
        {
            int s = pos, e = pos + block.Length;
            pos = e;
            if (e <= a || s >= b) continue;
            if (a <= s && e <= b) { blocks.Remove(block); continue; }
            if (block is Paragraph p)
            {
                int textEnd = s + p.Text.Length;
                p.DeleteText(Math.Clamp(a - s, 0, p.Text.Length), Math.Clamp(b - s, 0, p.Text.Length));
                if (a <= textEnd && textEnd < b) joins.Add(p);
            }
            else
            {
                int cellStart = s;
                foreach (var cell in ((Table)block).Cells)
                {
                    int length = cell.Length;
                    DeleteIn(cell.Blocks, cellStart, a, b);
                    if (cell.Blocks.Count == 0) cell.Blocks.Add(new Paragraph());
                    cellStart += length;
                }
            }
        }
        // A deleted paragraph mark joins its paragraph with the next one.
        foreach (var p in joins)
        {
            int index = blocks.IndexOf(p);
            if (index + 1 < blocks.Count && blocks[index + 1] is Paragraph next)
            {
                p.Runs.AddRange(next.Runs);
                blocks.RemoveAt(index + 1);
            }
        }
    }

    public string GetText(DocumentRange range)
    {
        int a = range.Start.Value, b = range.End.Value;
        var text = new System.Text.StringBuilder();
        foreach (var (p, start, _) in Paragraphs())
        {
            string t = p.Text;
            for (int i = Math.Max(a, start); i < Math.Min(b, start + t.Length + 1); i++)
                text.Append(i - start < t.Length ? t[i - start].ToString() : "\r\n");
        }
        return text.ToString();
    }

    public DocumentRange[] FindAll(string text, SearchOptions options, DocumentRange range)
    {
        var comparison = options.HasFlag(SearchOptions.CaseSensitive) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var found = new List<DocumentRange>();
        if (string.IsNullOrEmpty(text)) return found.ToArray();
        foreach (var (p, start, _) in Paragraphs())
        {
            string t = p.Text;
            for (int i = t.IndexOf(text, comparison); i >= 0; i = t.IndexOf(text, i + text.Length, comparison))
            {
                bool word = !options.HasFlag(SearchOptions.WholeWord)
                    || ((i == 0 || !char.IsLetterOrDigit(t[i - 1])) && (i + text.Length == t.Length || !char.IsLetterOrDigit(t[i + text.Length])));
                if (word && start + i >= range.Start.Value && start + i + text.Length <= range.End.Value)
                    found.Add(NewRange(start + i, start + i + text.Length));
            }
        }
        return found.ToArray();
    }

    public void Replace(DocumentRange range, string text)
    {
        var at = CreatePosition(range.Start.Value);
        Delete(range);
        InsertText(at, text);
    }

    public int ReplaceAll(string find, string replaceWith, SearchOptions options, DocumentRange range)
    {
        var matches = FindAll(find, options, range);
        foreach (var match in matches) Replace(match, replaceWith);
        return matches.Length;
    }

    public CharacterProperties BeginUpdateCharacters(DocumentRange range) => new CharacterProperties { Range = range };

    public void EndUpdateCharacters(CharacterProperties properties)
    {
        int a = properties.Range.Start.Value, b = properties.Range.End.Value;
        foreach (var (p, start, _) in Paragraphs())
        {
            int length = p.Text.Length;
            if (start + length + 1 <= a || start >= b) continue;
            int i = p.SplitAt(Math.Clamp(a - start, 0, length)), j = p.SplitAt(Math.Clamp(b - start, 0, length));
            foreach (var run in p.Runs.GetRange(i, j - i).Append(p.Mark))
            {
                run.FontName = properties.FontName ?? run.FontName;
                run.FontSize = properties.FontSize ?? run.FontSize;
                run.Bold = properties.Bold ?? run.Bold;
            }
        }
    }

    public ParagraphProperties BeginUpdateParagraphs(DocumentRange range) => new ParagraphProperties { Range = range };

    public void EndUpdateParagraphs(ParagraphProperties properties)
    {
        int a = properties.Range.Start.Value, b = properties.Range.End.Value;
        foreach (var (p, start, _) in Paragraphs())
        {
            if (start > b || start + p.Text.Length < a) continue;
            p.Alignment = properties.Alignment ?? p.Alignment;
            p.LeftIndent = properties.LeftIndent ?? p.LeftIndent;
            p.RightIndent = properties.RightIndent ?? p.RightIndent;
            p.SpacingAfter = properties.SpacingAfter ?? p.SpacingAfter;
            p.SpacingBefore = properties.SpacingBefore ?? p.SpacingBefore;
            if (properties.LineSpacingType == ParagraphLineSpacing.Single) p.LineSpacingMultiplier = 1f;
            else if (properties.LineSpacingMultiplier != null) p.LineSpacingMultiplier = properties.LineSpacingMultiplier.Value;
        }
    }

    /// <summary>Copies a whole other document to the position, keeping its formatting.</summary>
    public DocumentRange InsertDocumentContent(DocumentPosition pos, DocumentRange source, InsertOptions options)
    {
        // This stub copies the source range's entire owning document and ignores options, unlike
        // DevExpress. There, only the content of the given range is inserted, and
        // MatchDestinationFormatting makes it take the destination's formatting.
        int at = pos.Value, before = Total;
        var copies = source.Owner.Body.Select(b => b.Clone()).ToList();
        Adopt(copies);
        var (p, offset, container) = Locate(at);
        var tail = p.SplitOff(offset);
        // The source's first paragraph runs on from the text before the position, and the text
        // after the position runs on after the source's last paragraph.
        if (copies[0] is Paragraph first)
        {
            if (p.Text.Length == 0) { p.Alignment = first.Alignment; p.LeftIndent = first.LeftIndent; p.RightIndent = first.RightIndent; p.SpacingBefore = first.SpacingBefore; p.SpacingAfter = first.SpacingAfter; p.LineSpacingMultiplier = first.LineSpacingMultiplier; }
            p.Runs.AddRange(first.Runs);
            copies.RemoveAt(0);
        }
        if (copies.Count > 0 && copies[^1] is Paragraph last) { last.Runs.AddRange(tail.Runs); last.Mark = tail.Mark; }
        else p.Runs.AddRange(tail.Runs);
        container.InsertRange(container.IndexOf(p) + 1, copies);
        Shift(at, Total - before);
        return NewRange(at, at + Total - before);
    }
}

public sealed class Document : SubDocument
{
    internal readonly List<Section> SectionList = new() { new Section() };
    internal readonly List<Shape> ShapeList = new();

    public Document() => Tables = new TableCollection(this);

    public TableCollection Tables { get; }
    public IReadOnlyList<Section> Sections => SectionList;
    public IReadOnlyList<Shape> Shapes => ShapeList;
}
