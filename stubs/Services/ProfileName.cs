// Stand-in for the profile-name service (AppSettings:UrlCreateProfileName): it suggests a dossier
// or box name from the markdown table it is sent. With a "Tên loại và trích yếu" column: the words
// that every row's summary starts with (or the first summary), and the span of "Ngày tháng"; else
// the first column's values joined with "; ".
using System.Globalization;
using System.Text.RegularExpressions;

namespace Stubs.Services;

public static class ProfileName
{
    public class ProfileNameRequest
    {
        public int config_template_id { get; set; }
        public int customer_id { get; set; }
        public string info { get; set; }
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/profile-name", (ProfileNameRequest request) =>
        {
            var rows = (request.info ?? "").Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.StartsWith('|') && !Regex.IsMatch(line, @"^\|[\s:|-]+\|$"))
                .Select(line => Regex.Split(line.Trim('|'), @"(?<!\\)\|").Select(c => c.Trim().Replace("\\|", "|")).ToList())
                .ToList();
            if (rows.Count < 2) return Results.BadRequest(new { message = "info holds no table rows" });
            var header = rows[0];
            var data = rows.Skip(1).ToList();
            string Column(List<string> row, int index) => index >= 0 && index < row.Count ? row[index] : "";

            int summary = header.IndexOf("Tên loại và trích yếu");
            if (summary < 0)
                return Results.Ok(new { name = string.Join("; ", data.Select(r => Column(r, 0)).Where(v => v != "")) });

            var summaries = data.Select(r => Column(r, summary)).Where(v => v != "").ToList();
            var words = summaries.Select(s => s.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
            var common = words.Count == 0 ? new List<string>()
                : words[0].TakeWhile((w, i) => words.All(ws => ws.Length > i && string.Equals(ws[i], w, StringComparison.OrdinalIgnoreCase))).ToList();
            string name = common.Count > 0 ? string.Join(' ', common) : summaries.FirstOrDefault() ?? "";

            string[] formats = { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "MM/yyyy", "yyyy" };
            var dates = data.Select(r => DateTime.TryParseExact(Column(r, header.IndexOf("Ngày tháng")), formats,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null)
                .Where(d => d != null).Select(d => d.Value).ToList();
            if (dates.Count > 0)
                name += dates.Min() == dates.Max() ? $" ({dates.Min():dd/MM/yyyy})" : $" ({dates.Min():dd/MM/yyyy} - {dates.Max():dd/MM/yyyy})";
            return Results.Ok(new { name });
        });
    }
}
