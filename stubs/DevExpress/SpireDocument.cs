// Stand-in for Spire.Doc (not served by the package registry): see DevExpress.csproj. Only the
// members the API calls, on NPOI XWPF: open and save .docx, replace text (also across runs, in
// tables, headers and footers), list a paragraph's runs and append a picture. A file named .doc is
// read the same way, so it must hold Office Open XML content.
using NPOI.XWPF.UserModel;

namespace Spire.Doc
{
    public enum FileFormat
    {
        Doc,
        Docx,
    }

    public class DocumentObject
    {
    }

    /// <summary>The runs of one paragraph, as text ranges or pictures.</summary>
    public class DocumentObjectCollection
    {
        private readonly XWPFParagraph _paragraph;
        internal DocumentObjectCollection(XWPFParagraph paragraph) => _paragraph = paragraph;

        public int Count => _paragraph.Runs.Count;

        public DocumentObject this[int index]
        {
            get
            {
                var run = _paragraph.Runs[index];
                var pictures = run.GetEmbeddedPictures();
                // A run with pictures is returned as one DocPicture for its first picture only,
                // and other paragraph content such as fields or bookmarks is not listed, unlike
                // Spire.Doc, whose ChildObjects holds each of them as its own object.
                return pictures.Count > 0 ? new Fields.DocPicture(run, pictures[0]) : new Fields.TextRange(run);
            }
        }

        public void RemoveAt(int index) => _paragraph.RemoveRun(index);
    }

    public class Section
    {
        private readonly XWPFDocument _docx;
        internal Section(XWPFDocument docx) => _docx = docx;

        /// <summary>The paragraphs of the body, not those in tables.</summary>
        public IEnumerable<Documents.Paragraph> Paragraphs => _docx.Paragraphs.Select(p => new Documents.Paragraph(p)).ToList();
    }

    public class Document
    {
        private XWPFDocument _docx;

        /// <summary>
        /// Unlike Spire.Doc, whose parameterless constructor makes an empty document, this one
        /// loads nothing, so members that read the document throw until LoadFromFile has run.
        /// </summary>
        public Document()
        {
        }

        public Document(Stream stream) => _docx = Open(stream);

        /// <summary>The whole document is one section.</summary>
        public IEnumerable<Section> Sections => new[] { new Section(_docx) };

        public void LoadFromFile(string fileName)
        {
            using var file = File.OpenRead(fileName);
            _docx = Open(file);
        }

        /// <summary>
        /// fileFormat is ignored: the Office Open XML package is written even for FileFormat.Doc,
        /// whereas Spire.Doc writes the binary Word format for Doc.
        /// </summary>
        public void SaveToFile(string fileName, FileFormat fileFormat)
        {
            using var file = File.Create(fileName);
            _docx.Write(file);
        }

        /// <summary>Replaces every occurrence, also one split over several runs; returns how many.</summary>
        public int Replace(string matchString, string newValue, bool caseSensitive, bool wholeWord)
        {
            IEnumerable<XWPFParagraph> From(IEnumerable<IBodyElement> elements) => elements.SelectMany(e => e switch
            {
                XWPFParagraph p => new[] { p },
                XWPFTable t => t.Rows.SelectMany(r => r.GetTableCells()).SelectMany(c => From(c.BodyElements)),
                _ => Enumerable.Empty<XWPFParagraph>(),
            });
            var paragraphs = From(_docx.BodyElements)
                .Concat(_docx.HeaderList.SelectMany(h => From(h.BodyElements)))
                .Concat(_docx.FooterList.SelectMany(f => From(f.BodyElements)));
            return paragraphs.ToList().Sum(p => Replace(p, matchString, newValue ?? "", caseSensitive, wholeWord));
        }

        private static int Replace(XWPFParagraph paragraph, string find, string value, bool caseSensitive, bool wholeWord)
        {
            var runs = paragraph.Runs;
            var texts = runs.Select(RunText).ToList();
            string full = string.Concat(texts);
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var starts = new List<int>();
            for (int i = full.IndexOf(find, comparison); i >= 0 && find.Length > 0; i = full.IndexOf(find, i + find.Length, comparison))
            {
                bool word = !wholeWord || ((i == 0 || !char.IsLetterOrDigit(full[i - 1]))
                    && (i + find.Length == full.Length || !char.IsLetterOrDigit(full[i + find.Length])));
                if (word) starts.Add(i);
            }
            // From the last match back, so the offsets of earlier matches stay valid.
            foreach (int start in Enumerable.Reverse(starts))
            {
                var (first, firstOffset) = RunAt(texts, start, false);
                var (last, lastOffset) = RunAt(texts, start + find.Length, true);
                string tail = texts[last][lastOffset..];
                for (int k = first + 1; k <= last; k++) texts[k] = k == last ? tail : "";
                texts[first] = texts[first][..firstOffset] + value + (first == last ? tail : "");
            }
            for (int i = 0; i < runs.Count && starts.Count > 0; i++)
            {
                if (texts[i] != RunText(runs[i])) SetRunText(runs[i], texts[i]);
            }
            return starts.Count;
        }

        /// <summary>The run holding the character at offset (or, for an end, the one just before it).</summary>
        private static (int Run, int Offset) RunAt(List<string> texts, int offset, bool end)
        {
            int pos = 0;
            for (int i = 0; i < texts.Count; i++)
            {
                if (end ? offset <= pos + texts[i].Length : offset < pos + texts[i].Length) return (i, offset - pos);
                pos += texts[i].Length;
            }
            return (texts.Count - 1, texts[^1].Length);
        }

        internal static string RunText(XWPFRun run) => string.Concat(run.GetCTR().GetTList().Select(t => t.Value));

        internal static void SetRunText(XWPFRun run, string text)
        {
            var list = run.GetCTR().GetTList();
            if (list.Count == 0) { run.SetText(text); return; }
            for (int i = 0; i < list.Count; i++)
            {
                list[i].Value = i == 0 ? text : "";
                list[i].space = "preserve";
            }
        }

        private static XWPFDocument Open(Stream stream)
        {
            try
            {
                return new XWPFDocument(stream);
            }
            catch (Exception e)
            {
                throw new NotSupportedException("Only Office Open XML (.docx) content can be read.", e);
            }
        }
    }
}

namespace Spire.Doc.Documents
{
    public class Paragraph : DocumentObject
    {
        private readonly XWPFParagraph _paragraph;
        internal Paragraph(XWPFParagraph paragraph) => _paragraph = paragraph;

        public DocumentObjectCollection ChildObjects => new DocumentObjectCollection(_paragraph);

        /// <summary>Appends the picture at its own size (96 dpi) at the end of the paragraph.</summary>
        public Fields.DocPicture AppendPicture(System.Drawing.Image image)
        {
            var run = _paragraph.CreateRun();
            var bytes = image.Bytes;
            var type = bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50 ? PictureType.PNG
                : bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? PictureType.JPEG
                : bytes.Length > 2 && bytes[0] == 0x47 && bytes[1] == 0x49 ? PictureType.GIF
                : PictureType.BMP;
            var picture = run.AddPicture(new MemoryStream(bytes), (int)type, "image",
                (int)(image.Width * 0.75 * Fields.DocPicture.EmuPerPoint), (int)(image.Height * 0.75 * Fields.DocPicture.EmuPerPoint));
            return new Fields.DocPicture(run, picture);
        }
    }
}

namespace Spire.Doc.Fields
{
    public class TextRange : DocumentObject
    {
        private readonly XWPFRun _run;
        internal TextRange(XWPFRun run) => _run = run;

        public string Text
        {
            get => Document.RunText(_run);
            set => Document.SetRunText(_run, value);
        }
    }

    public class DocPicture : DocumentObject
    {
        internal const double EmuPerPoint = 12700;
        private readonly XWPFRun _run;
        private readonly XWPFPicture _picture;

        internal DocPicture(XWPFRun run, XWPFPicture picture)
        {
            _run = run;
            _picture = picture;
        }

        /// <summary>Points.</summary>
        public float Width
        {
            get => (float)(_picture.GetCTPicture().spPr.xfrm.ext.cx / EmuPerPoint);
            set
            {
                long emu = (long)(value * EmuPerPoint);
                _picture.GetCTPicture().spPr.xfrm.ext.cx = emu;
                _run.GetCTR().GetDrawingList()[0].inline[0].extent.cx = emu;
            }
        }

        /// <summary>Points.</summary>
        public float Height
        {
            get => (float)(_picture.GetCTPicture().spPr.xfrm.ext.cy / EmuPerPoint);
            set
            {
                long emu = (long)(value * EmuPerPoint);
                _picture.GetCTPicture().spPr.xfrm.ext.cy = emu;
                _run.GetCTR().GetDrawingList()[0].inline[0].extent.cy = emu;
            }
        }
    }
}
