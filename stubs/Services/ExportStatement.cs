// Stand-in for the statement export service that the CL recognition callback calls
// (AppSettings:ExportStatementPdf): it builds a workbook with the sheet "Tong hop" (the Name and
// Value of each field of filter_json_data, a List<Fields>) and the sheet "Chi tiet" (one row per
// line of filter_text_data), stores it in the S3 server beside s3_file_path (same key, .xlsx), and
// answers {data: {path, rows}}. The request carries no keys: ExportStatement:S3Url, AccessKey and
// SecretKey name the S3 server (127.0.0.1:9000, test/test by default).
using System.Text.Json.Nodes;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using NPOI.XSSF.UserModel;

namespace Stubs.Services;

public static class ExportStatement
{
    public class ExportRequest
    {
        public string s3_file_path { get; set; }
        public string filter_json_data { get; set; }
        public string filter_text_data { get; set; }
        public string sheet_name { get; set; }
    }

    public static void Map(WebApplication app)
    {
        var settings = app.Configuration.GetSection("ExportStatement");
        app.MapPost("/api/export-statement", async (ExportRequest request) =>
        {
            if (request.s3_file_path?.StartsWith("s3://") != true)
                return Results.BadRequest(new { message = "s3_file_path (s3://bucket/key) is required" });
            var location = request.s3_file_path["s3://".Length..];
            var bucket = location.Split('/')[0];
            var key = Path.ChangeExtension(location[(bucket.Length + 1)..], ".xlsx");

            using var workbook = new XSSFWorkbook();
            int rows = 0;
            var summary = workbook.CreateSheet("Tong hop");
            var fields = string.IsNullOrWhiteSpace(request.filter_json_data) ? new JsonArray() : JsonNode.Parse(request.filter_json_data) as JsonArray ?? new JsonArray();
            foreach (var field in fields.OfType<JsonObject>())
            {
                var row = summary.CreateRow(rows++);
                row.CreateCell(0).SetCellValue(field["Name"]?.ToString());
                row.CreateCell(1).SetCellValue(field["Value"]?.ToString());
            }
            var detail = workbook.CreateSheet("Chi tiet");
            int details = 0;
            foreach (var line in (request.filter_text_data ?? "").Split('\n').Where(l => l.Trim() != ""))
                detail.CreateRow(details++).CreateCell(0).SetCellValue(line.Trim());
            using var body = new MemoryStream();
            workbook.Write(body, leaveOpen: true);
            body.Position = 0;

            using var s3 = new AmazonS3Client(new BasicAWSCredentials(settings["AccessKey"] ?? "test", settings["SecretKey"] ?? "test"),
                new AmazonS3Config { ServiceURL = settings["S3Url"] ?? "http://127.0.0.1:9000", ForcePathStyle = true });
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, InputStream = body });
            return Results.Ok(new { data = new { path = $"s3://{bucket}/{key}", rows = rows + details } });
        });
    }
}
