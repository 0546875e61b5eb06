/*
 * Builds PDF documents from a .docx template kept under the configured web root's templates
 * folder, using the DevExpress rich-text document server. One public path clears the template and
 * writes each string into its own centred, double-bordered one-cell table. The other path writes
 * each data record into a grid of labels, each one a fresh copy of the template with its {Key}
 * placeholders filled, at most eight rows of one or two columns per page. Both paths load the
 * template, set an OS-dependent font across the document, build the content, then export a
 * compressed PDF and request PDF/A-1b where the options type offers it.
 */
using DevExpress.Office.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using ALSAVAN.Ocr.Api.Persistence.Helpers.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using Microsoft.Extensions.Configuration;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ALSAVAN.Ocr.Api.Persistence.Helpers
{
    public sealed class DevExpressReportHelper : IDevExpressReportHelper
    {
        /// <summary>
        /// The Windows font is used when the process runs on Windows and the other font on every
        /// other OS, both for the whole document and for inserted text.
        /// </summary>
        private static readonly string WinFont = "Times New Roman";
        private static readonly string NixFont = "DejaVu Sans";

        private readonly IConfiguration _configuration;

        /// <summary>
        /// Sizes in points or inches, converted to document units at each use. BorderThicknessPt
        /// sets the width of every double border that gets drawn, and CellHorizontalMarginPt is
        /// used only as the spacing before the spacer paragraphs between string tables.
        /// </summary>
        private const float BorderThicknessPt = 1.5f;
        private const float IndentInches = 0.12f;
        private const float LineSpacingMultiple = 1.15f;
        private const float SpacerAfterItemPt = 20f;
        private const float CellHorizontalMarginPt = 10f;
        private const float RowSpacerHeightPt = 18f;

        public DevExpressReportHelper(IConfiguration configuration) => _configuration = configuration;

        /// <summary>
        /// Renders one bordered box per string and returns the PDF bytes. The template file must
        /// exist, and its body text is replaced by the rendered tables.
        /// </summary>
        public async Task<byte[]> GeneratePdfFromStringsAsync(string fileName, List<string> listString)
        {
            // Makes code-page encodings available to the process before any document is loaded.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // A missing AppSettings:WebRootPath falls back to "wwwroot", so the file is looked up
            // at <root>/templates/<fileName>.
            string webRootPath = _configuration["AppSettings:WebRootPath"] ?? "wwwroot";
            string templatePath = Path.Combine(webRootPath, "templates", fileName);

            // A missing template ends the call with a CommonException carrying status 404, before
            // any document work starts.
            if (!File.Exists(templatePath))
                throw new CommonException("Không tìm thấy template in", 404);

            using MemoryStream ms = new MemoryStream(await File.ReadAllBytesAsync(templatePath));
            using RichEditDocumentServer word = new RichEditDocumentServer();

            // With the format left undefined, the server detects the format from the stream
            // content.
            word.LoadDocument(ms, DocumentFormat.Undefined);

            var defaultFont = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WinFont : NixFont;
            Document doc = word.Document;

            // Sets one font on the entire loaded range. Text inserted later gets its font set
            // again in the renderer.
            var cpDoc = doc.BeginUpdateCharacters(doc.Range);
            cpDoc.FontName = defaultFont;
            doc.EndUpdateCharacters(cpDoc);

            // The renderer deletes the whole document range before it appends its tables.
            RenderStringListAsTables(word, listString);

            var pdfOptions = new PdfExportOptions
            {
                Compressed = true,
            };

            // The PDF/A setting is found by name through reflection. If the property is absent the
            // export runs without it. If it is present, "PdfA1b" must be a member of its enum, or
            // Enum.Parse throws.
            var pdfAProp = pdfOptions.GetType().GetProperty("PdfACompatibility");
            if (pdfAProp != null)
                pdfAProp.SetValue(pdfOptions, Enum.Parse(pdfAProp.PropertyType, "PdfA1b"));

            using MemoryStream outStream = new MemoryStream();
            // The PDF is written to a memory stream, and its bytes are copied out before the
            // stream is disposed.
            word.ExportToPdf(outStream, pdfOptions);
            return outStream.ToArray();
        }

        /// <summary>
        /// Clears the document, then appends one 1×1 table per string in list order. Each table is
        /// a fixed 5-inch box with a double border, holding bold 14 pt centred text. An empty list
        /// leaves an empty document.
        /// </summary>
        private static void RenderStringListAsTables(RichEditDocumentServer srv, List<string> listString)
        {
            var doc = srv.Document;
            doc.Delete(doc.Range);

            for (int i = 0; i < listString.Count; i++)
            {
                // Each table is created at the current end of the document, so the tables come out
                // in list order.
                DocumentPosition insertPos = doc.CreatePosition(doc.Range.End.ToInt());
                Table table = doc.Tables.Create(insertPos, rowCount: 1, columnCount: 1);

                table.PreferredWidthType = WidthType.Fixed;
                // The table and its cell share the same fixed 5-inch width, so the border hugs a
                // 5-inch column centred on the page.
                table.PreferredWidth = Units.InchesToDocumentsF(5.0f);
                table.TableAlignment = TableRowAlignment.Center;

                TableCell cell = table[0, 0];
                cell.PreferredWidthType = WidthType.Fixed;
                cell.PreferredWidth = Units.InchesToDocumentsF(5.0f);

                cell.Borders.Left.LineStyle = TableBorderLineStyle.Double;
                cell.Borders.Top.LineStyle = TableBorderLineStyle.Double;
                cell.Borders.Right.LineStyle = TableBorderLineStyle.Double;
                cell.Borders.Bottom.LineStyle = TableBorderLineStyle.Double;
                cell.Borders.Left.LineThickness = cell.Borders.Top.LineThickness =
                    cell.Borders.Right.LineThickness = cell.Borders.Bottom.LineThickness = BorderThicknessPt;

                // Đưa chữ vào và style
                DocumentRange ins = doc.InsertText(cell.ContentRange.Start, listString[i]);

                // Only the inserted text range is restyled, so the font, size and bold apply to
                // that string alone.
                var cp = doc.BeginUpdateCharacters(ins);
                cp.FontSize = 14f;
                cp.FontName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WinFont : NixFont;
                cp.Bold = true;
                doc.EndUpdateCharacters(cp);

                // The 0.12-inch indents on both sides keep centred text off the double border, and
                // the 1.15 multiple spaces lines that wrap.
                var para = doc.BeginUpdateParagraphs(ins);
                para.Alignment = ParagraphAlignment.Center;
                para.LeftIndent = Units.InchesToDocumentsF(IndentInches);
                para.RightIndent = Units.InchesToDocumentsF(IndentInches);
                para.LineSpacingType = ParagraphLineSpacing.Multiple;
                para.LineSpacingMultiplier = LineSpacingMultiple;
                doc.EndUpdateParagraphs(para);

                // Spacer sau mỗi item (trừ item cuối) để “tách nhau ra”
                if (i < listString.Count - 1)
                {
                    // The newline goes right after the table, giving a paragraph with 10 pt before
                    // and 20 pt after. It is skipped for the last item, so no empty paragraph
                    // trails the final table.
                    DocumentPosition spacerPos = doc.CreatePosition(table.Range.End.ToInt());
                    DocumentRange nl = doc.InsertText(spacerPos, Environment.NewLine);
                    var p2 = doc.BeginUpdateParagraphs(nl);
                    p2.SpacingAfter = Units.PointsToDocumentsF(SpacerAfterItemPt);
                    p2.SpacingBefore = Units.PointsToDocumentsF(CellHorizontalMarginPt); // tạm đệm trước
                    p2.LineSpacingType = ParagraphLineSpacing.Single;
                    doc.EndUpdateParagraphs(p2);
                }
            }
        }

        /// <summary>
        /// Renders each record duplicateCount times as filled copies of the template, laid out in
        /// one or two columns. With uppercase set, every value is upper-cased before substitution.
        /// The raw template bytes are kept so each label can reload a clean copy.
        /// </summary>
        public async Task<byte[]> GeneratePdfFromTemplateAsync(string fileName, List<Dictionary<string, string>> objects, int duplicateCount, bool uppercase, int columns)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string webRootPath = _configuration["AppSettings:WebRootPath"] ?? "wwwroot";
            string templatePath = Path.Combine(webRootPath, "templates", fileName);

            if (!File.Exists(templatePath))
                throw new CommonException("Không tìm thấy template in", 404);

            var templateDocxBytes = await File.ReadAllBytesAsync(templatePath);

            using RichEditDocumentServer word = new RichEditDocumentServer();
            // The template stream is only needed for loading, so it is disposed right after.
            using (var ms = new MemoryStream(templateDocxBytes))
            {
                word.LoadDocument(ms, DocumentFormat.Undefined);
            }

            // Sets a 5 mm bottom margin on the first section when one exists. Any exception from
            // this step is swallowed, and rendering goes on with the template's margin.
            try
            {
                if (word.Document.Sections.Count > 0)
                {
                    var sec = word.Document.Sections[0];
                    sec.Margins.Bottom = Units.MillimetersToDocumentsF(5f);
                }
            }
            catch { }


            var defaultFont = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WinFont : NixFont;
            Document doc = word.Document;

            var cpDoc = doc.BeginUpdateCharacters(doc.Range);
            cpDoc.FontName = defaultFont;
            doc.EndUpdateCharacters(cpDoc);

            // The same template bytes go in again so every label starts from an unfilled copy.
            // Changes made to the main document here do not reach the copies.
            ProcessObjectsWithBorderedTemplate(word, objects, duplicateCount, templateDocxBytes, uppercase, columns);

            var pdfOptions = new PdfExportOptions
            {
                Compressed = true,
            };
            var pdfAProp = pdfOptions.GetType().GetProperty("PdfACompatibility");
            if (pdfAProp != null)
                pdfAProp.SetValue(pdfOptions, Enum.Parse(pdfAProp.PropertyType, "PdfA1b"));

            using MemoryStream outStream = new MemoryStream();
            word.ExportToPdf(outStream, pdfOptions);
            return outStream.ToArray();
        }

        /// <summary>
        /// Expands the records by duplicateCount, then pages them at clampedCols × 8 labels per
        /// page. Each page gets one table whose even rows hold labels and whose odd rows are blank
        /// 18 pt strips. With two columns, a narrow borderless middle column separates the labels.
        /// Pages after the first are separated by a form-feed character inserted after the previous
        /// table.
        /// </summary>
        private static void ProcessObjectsWithBorderedTemplate(RichEditDocumentServer srv, List<Dictionary<string, string>> objects, int duplicateCount, byte[] templateDocxBytes, bool uppercase, int columns)
        {
            var doc = srv.Document;
            // Any value of 0 or below gives one column, and any value of 3 or above gives two. So
            // a page holds 8 labels with one column and 16 with two.
            int clampedCols = Math.Clamp(columns, 1, 2);
            int itemsPerPage = clampedCols * 8;

            var works = new List<Dictionary<string, string>>();
            // Each record is added duplicateCount times by reference, so a count of 0 or less
            // yields no work items and an empty document.
            foreach (var obj in objects)
                for (int i = 0; i < duplicateCount; i++)
                    works.Add(obj);

            doc.Delete(doc.Range);

            // Example: 20 items with two columns give pages of 16 and 4 items.
            for (int pageStart = 0; pageStart < works.Count; pageStart += itemsPerPage)
            {
                var pageItems = works.Skip(pageStart).Take(itemsPerPage).ToList();

                // Example: 5 items in 2 columns give itemsPerCol = 3 and tableRows = 5, which is
                // data rows 0, 2 and 4 with spacer rows 1 and 3.
                int itemsPerCol = (int)Math.Ceiling(pageItems.Count / (double)clampedCols);
                // Lưới 2 cột luôn cần rất nhiều hàng trống xen kẽ
                int tableRows = itemsPerCol == 0 ? 0 : itemsPerCol * 2 - 1;
                // Two label columns use a third table column as the gutter in the middle, at index
                // 1.
                int tableCols = clampedCols == 2 ? 3 : 1;

                var tablePos = doc.CreatePosition(doc.Range.End.ToInt());
                // At least one row is requested, but the formatting loop below runs over
                // tableRows, so a zero count formats nothing.
                var table = doc.Tables.Create(tablePos, rowCount: Math.Max(tableRows, 1), columnCount: tableCols);

                table.PreferredWidthType = WidthType.Fixed;
                // The table is fixed at 8 inches. With two columns each label column gets (8 in −
                // 1 mm) / 2, and the 1 mm goes to the gutter.
                float totalPageWidth = Units.InchesToDocumentsF(8.0f); // full trang A4

                table.PreferredWidth = totalPageWidth;
                table.TableAlignment = TableRowAlignment.Center;

                float gutterWidth = Units.MillimetersToDocumentsF(1.0f);
                float mainColWidth = clampedCols == 2 ? (totalPageWidth - gutterWidth) / 2.0f : totalPageWidth;

                // Format layout ĐÓNG LƯỚI (0 khoảng cách hai bên cạnh)
                for (int c = 0; c < tableCols; c++)
                {
                    // Every cell gets a fixed width. Label cells also get 5 pt padding on the left
                    // and right, and gutter cells get none.
                    for (int r = 0; r < tableRows; r++)
                    {
                        var cell = table[r, c];
                        cell.PreferredWidthType = WidthType.Fixed;

                        float colW = (clampedCols == 2 && c == 1) ? gutterWidth : mainColWidth;
                        cell.PreferredWidth = colW;

                        // Tạm thời trải 0 margin, chỉ dùng padding Cell để chừa lề thật
                        if (clampedCols != 2 || c != 1)
                        {
                            cell.LeftPadding = Units.PointsToDocumentsF(5f);
                            cell.RightPadding = Units.PointsToDocumentsF(5f);
                        }

                        // TẠO DẢI TRẮNG XEN KẼ THEO HÀNG: Dãn khoảng cách dòng + Không viền
                        if (r % 2 == 1 && r < tableRows - 1)
                        {
                            // Because tableRows is always odd, every odd row falls strictly inside
                            // the table and becomes an exact 18 pt borderless spacer. Each cell of
                            // that row, including the gutter cell, gets a single-spaced newline.
                            var row = table.Rows[r];
                            row.HeightType = HeightType.Exact;
                            row.Height = Units.PointsToDocumentsF(RowSpacerHeightPt); // Giãn 18pt cho mỗi hàng cách nhau

                            cell.Borders.Left.LineStyle = TableBorderLineStyle.None;
                            cell.Borders.Top.LineStyle = TableBorderLineStyle.None;
                            cell.Borders.Right.LineStyle = TableBorderLineStyle.None;
                            cell.Borders.Bottom.LineStyle = TableBorderLineStyle.None;

                            var pos = doc.CreatePosition(cell.Range.Start.ToInt());
                            var insRange = doc.InsertText(pos, Environment.NewLine);
                            var p = doc.BeginUpdateParagraphs(insRange);
                            p.LineSpacingType = ParagraphLineSpacing.Single;
                            doc.EndUpdateParagraphs(p);
                        }

                        // Col giữa 2 cột: Không viền nữa (vì ta chỉ cần dải trắng)
                        if (clampedCols == 2 && c == 1)
                        {
                            cell.Borders.Left.LineStyle = TableBorderLineStyle.None;
                            cell.Borders.Top.LineStyle = TableBorderLineStyle.None;
                            cell.Borders.Right.LineStyle = TableBorderLineStyle.None;
                            cell.Borders.Bottom.LineStyle = TableBorderLineStyle.None;
                        }
                    }
                }

                // Render ViChar Text
                for (int itemIdx = 0; itemIdx < pageItems.Count; itemIdx++)
                {
                    // Items fill the grid row by row. Example with two columns: item 3 has rowI 1
                    // and colI 1, so it lands at table row 2, column 2.
                    int rowI = itemIdx / clampedCols;
                    int colI = itemIdx % clampedCols;

                    // Vì dải rỗng đẩy xuống nên Data thật nằm ở Rows số chẵn: 0, 2, 4...
                    int tableRowI = rowI * 2;
                    int tableColI = clampedCols == 2 ? (colI == 0 ? 0 : 2) : 0;

                    var cell = table[tableRowI, tableColI];
                    var obj = pageItems[itemIdx];
                    // When uppercase is set, values are upper-cased through a copy of the record,
                    // and null values stay null. The original dictionaries are not changed.
                    var data = uppercase ? obj.ToDictionary(k => k.Key, v => v.Value?.ToUpperInvariant()) : obj;
                    CopyTemplateToCellFromDocx(srv, cell, templateDocxBytes, data!);
                }

                // Ngắt trang (Trừ trang cuối)
                if (pageStart + itemsPerPage < works.Count)
                {
                    // A newline or carriage return sitting just before the table's end is deleted
                    // first. The form-feed page break is then inserted at that position.
                    int currentEnd = table.Range.End.ToInt();
                    if (currentEnd > 0)
                    {
                        var prevPos = doc.CreatePosition(currentEnd - 1);
                        var prevRange = doc.CreateRange(prevPos, 1);
                        var prevText = doc.GetText(prevRange);

                        if (!string.IsNullOrEmpty(prevText) && (prevText == "\n" || prevText == "\r"))
                        {
                            doc.Delete(prevRange);
                            currentEnd--;
                        }
                    }

                    var pageBreakPos = doc.CreatePosition(currentEnd);
                    doc.InsertText(pageBreakPos, "\f");
                }
            }
        }

        /// <summary>
        /// Replaces the cell's contents with a fresh copy of the template, bottom-aligns the cell,
        /// and substitutes {Key} placeholders. Substitution covers the cell's own text and any text
        /// boxes anchored in the cell, and the cell ends up with a double border.
        /// </summary>
        private static void CopyTemplateToCellFromDocx(RichEditDocumentServer srv, TableCell cell, byte[] templateDocxBytes, Dictionary<string, string> objData)
        {
            var doc = srv.Document;
            // The cell is emptied first, so only the template copy ends up in it.
            doc.Delete(cell.ContentRange);

            // 1. Create temporary document from template
            using (var tempSrv = new RichEditDocumentServer())
            {
                // A separate server loads the template bytes each time, so every label starts from
                // the unfilled template. KeepSourceFormatting keeps the template's own formatting
                // on the inserted content.
                tempSrv.LoadDocument(templateDocxBytes, DocumentFormat.Undefined);
                doc.InsertDocumentContent(cell.ContentRange.Start, tempSrv.Document.Range, InsertOptions.KeepSourceFormatting);
            }

            // Loại bỏ triệt để viền của cell trên tờ in
            cell.Borders.Left.LineStyle = TableBorderLineStyle.None;
            cell.Borders.Top.LineStyle = TableBorderLineStyle.None;
            cell.Borders.Right.LineStyle = TableBorderLineStyle.None;
            cell.Borders.Bottom.LineStyle = TableBorderLineStyle.None;
            // These four line styles are set to Double again at the end of this method, by
            // ApplyDoubleBorderToCell.
            cell.VerticalAlignment = TableCellVerticalAlignment.Bottom;

            // 2. Fill placeholders in Word Body
            foreach (var kvp in objData)
            {
                // For the key "NS" the searched text is "{NS}". The search is limited to this
                // cell's range, and a null value is written as an empty string.
                string placeholder = $"{{{kvp.Key}}}";
                var matches = doc.FindAll(placeholder, SearchOptions.None, cell.Range);
                foreach (var match in matches)
                {
                    doc.Replace(match, kvp.Value ?? string.Empty);
                }
            }

            // 3. Fill placeholders inside textboxes Native
            foreach (var shape in doc.Shapes)
            {
                // Every shape in the document is visited. Only text boxes whose anchor lies inside
                // this cell are filled, so labels filled earlier are not touched again.
                if (!cell.Range.Contains(shape.Range.Start)) continue;

                if (shape.TextBox == null) continue;

                var tbDoc = shape.TextBox.Document;

                // Word chèn ký tự Non-Breaking Space (\u00A0) có thể khiến chuỗi {NS} bị vỡ.
                // Đổi ngay &nbsp; thành Space thường để tìm kiếm chính xác.
                tbDoc.ReplaceAll("\u00A0", " ", SearchOptions.None, tbDoc.Range);

                // Placeholders are searched in the text box's own document, because its text is
                // not part of the cell range searched above.
                foreach (var kvp in objData)
                {
                    string placeholder = $"{{{kvp.Key}}}";
                    var matches = tbDoc.FindAll(placeholder, SearchOptions.None, tbDoc.Range);
                    foreach (var match in matches)
                    {
                        tbDoc.Replace(match, kvp.Value ?? string.Empty);
                    }
                }
            }

            // Thêm viền đôi (double line) giống mẫu
            ApplyDoubleBorderToCell(cell);
        }

        /// <summary>
        /// Sets a double line of BorderThicknessPt on all four sides of the cell.
        /// </summary>
        private static void ApplyDoubleBorderToCell(TableCell cell)
        {
            cell.Borders.Left.LineStyle = TableBorderLineStyle.Double;
            cell.Borders.Top.LineStyle = TableBorderLineStyle.Double;
            cell.Borders.Right.LineStyle = TableBorderLineStyle.Double;
            cell.Borders.Bottom.LineStyle = TableBorderLineStyle.Double;
            cell.Borders.Left.LineThickness = cell.Borders.Top.LineThickness =
                cell.Borders.Right.LineThickness = cell.Borders.Bottom.LineThickness = BorderThicknessPt;
        }

        /// <summary>
        /// Both byte-array export members throw NotSupportedException on every call.
        /// </summary>
        public byte[] ExportToDocx(byte[] reportData) => throw new NotSupportedException();
        public byte[] ExportToPdf(byte[] reportData) => throw new NotSupportedException();
    }

}
