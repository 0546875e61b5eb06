// Stand-in for the handwritten dossier cover service (AppSettings:HoSoVietTay): it reads the text of
// the uploaded file (multipart field upload_file) with the OCR stand-in's Ocr.ReadText (a PDF's
// text layer, an image through tesseract) and answers the six cover fields: the page count, and
// the values written after the labels "Nhiệm kỳ", "Thời hạn bảo quản", "Mục lục số", "ĐVBQ" (or
// "Đơn vị bảo quản") and "Tiêu đề hồ sơ" (else the first other line).
using System.Text.RegularExpressions;

namespace Stubs.Services;

public static class HoSoVietTay
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/hoso_viettay", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["upload_file"];
            if (file == null) return Results.BadRequest(new { message = "upload_file is missing" });

            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            string text;
            try
            {
                text = await Ocr.ReadText(content.ToArray());
            }
            catch (InvalidOperationException)
            {
                return Results.BadRequest(new { message = "upload_file is not a readable PDF or image" });
            }

            // pdftotext ends every page with a form feed.
            int pages = text.Count(c => c == '\f');
            var lines = text.Split('\n', '\f').Select(l => l.Trim()).Where(l => l != "").ToList();
            string[] labels = { "Nhiệm kỳ", "Thời hạn bảo quản", "Mục lục số", "ĐVBQ", "Đơn vị bảo quản", "Tiêu đề hồ sơ" };
            string Field(params string[] names)
            {
                foreach (var line in lines)
                    foreach (var name in names)
                    {
                        var match = Regex.Match(line, $@"^{Regex.Escape(name)}\s*(?:số)?\s*[:.]?\s*(.*)$", RegexOptions.IgnoreCase);
                        if (match.Success) return match.Groups[1].Value.Trim();
                    }
                return "";
            }
            string title = Field("Tiêu đề hồ sơ");
            if (title == "")
                title = lines.FirstOrDefault(l => !labels.Any(label => l.StartsWith(label, StringComparison.OrdinalIgnoreCase))) ?? "";

            return Results.Ok(new
            {
                nhiem_ky = Field("Nhiệm kỳ"),
                tieu_de_ho_so = title,
                tong_so_trang = pages.ToString(),
                thoi_han_bao_quan = Field("Thời hạn bảo quản"),
                muc_luc_so = Field("Mục lục số"),
                don_vi_bao_quan = Field("ĐVBQ", "Đơn vị bảo quản"),
            });
        });
    }
}
