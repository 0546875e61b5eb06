// Stand-in for the ID-card OCR service (AppSettings:UrlOcrCCCD): it decodes the base64 front and
// back images, reads their text with tesseract, and answers the card's fields found in it: the
// twelve-digit number and the values written after the card's labels (Vietnamese or English; the
// spaces of a label may be lost in recognition).
using System.Text.RegularExpressions;

namespace Stubs.Services;

public static class IdCardOcr
{
    public class OcrCCCDRequest
    {
        public string front_id_base64 { get; set; }
        public string back_id_base64 { get; set; }
    }

    /// <summary>Field name and the labels that stand before its value on the card.</summary>
    private static readonly (string field, string[] labels)[] Labels =
    {
        ("full_name", new[] { "Họ và tên", "Full name" }),
        ("date_of_birth", new[] { "Ngày sinh", "Date of birth" }),
        ("sex", new[] { "Giới tính", "Sex" }),
        ("nationality", new[] { "Quốc tịch", "Nationality" }),
        ("place_of_origin", new[] { "Quê quán", "Place of origin" }),
        ("place_of_residence", new[] { "Nơi thường trú", "Place of residence" }),
        ("date_of_expiry", new[] { "Có giá trị đến", "Date of expiry" }),
        ("date_of_issue", new[] { "Ngày cấp", "Date of issue" }),
    };

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/ocr-id-card", async (OcrCCCDRequest request) =>
        {
            if (string.IsNullOrEmpty(request.front_id_base64) && string.IsNullOrEmpty(request.back_id_base64))
                return Results.BadRequest(new { message = "front_id_base64 or back_id_base64 is required" });
            string front, back;
            try
            {
                front = string.IsNullOrEmpty(request.front_id_base64) ? "" : await Ocr.ReadText(Ocr.FromBase64(request.front_id_base64));
                back = string.IsNullOrEmpty(request.back_id_base64) ? "" : await Ocr.ReadText(Ocr.FromBase64(request.back_id_base64));
            }
            catch (Exception e) when (e is FormatException or InvalidOperationException)
            {
                return Results.BadRequest(new { message = e.Message });
            }

            var lines = (front + "\n" + back).Split('\n').Select(l => l.Trim()).Where(l => l != "").ToList();
            var result = new Dictionary<string, string>
            {
                ["id_number"] = Regex.Match(front + "\n" + back, @"\b\d{12}\b").Value,
            };
            foreach (var (field, labels) in Labels)
                result[field] = lines.Select(line => labels
                        .Select(label => Regex.Match(line, $@"{Regex.Escape(label).Replace(@"\ ", @"\s*")}[^:]*:\s*(.+)$", RegexOptions.IgnoreCase))
                        .FirstOrDefault(m => m.Success))
                    .FirstOrDefault(m => m != null)?.Groups[1].Value.Trim() ?? "";
            result["front_text"] = front.Trim();
            result["back_text"] = back.Trim();
            return Results.Ok(result);
        });
    }
}
