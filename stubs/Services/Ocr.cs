// Stand-in for the OCR service (AppSettings:UrlOcr, POST api/submit-ocr). It accepts the job at
// once, then fetches the object at s3_path from the S3 server with the endpoint and keys it was
// given, reads its text (pdftotext for a PDF, tesseract for an image), writes beside the object a
// result JSON (List<GeneralData>: {Code, Name, Value} for each "Name: value" line of the text) and
// a data JSON (List<Fields>: the same items with their order), and posts to callback_url the
// status, s3_path, processing time and the s3:// paths of the two files. ReadText is shared with
// the crop and ID-card stand-ins.
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace Stubs.Services;

public static class Ocr
{
    public class DocumentModel
    {
        public string s3_path { get; set; }
        public int customer_id { get; set; }
        public int config_template_id { get; set; }
        public string callback_url { get; set; }
        public string access_key { get; set; }
        public string secret_key { get; set; }
        public string endpoint { get; set; }
    }

    public static void Map(WebApplication app)
    {
        var logger = app.Logger;
        app.MapPost("/api/submit-ocr", (DocumentModel job, IHttpClientFactory http) =>
        {
            if (string.IsNullOrEmpty(job.s3_path) || !job.s3_path.StartsWith("s3://") || string.IsNullOrEmpty(job.callback_url))
                return Results.BadRequest(new { message = "s3_path (s3://bucket/key) and callback_url are required" });
            _ = Task.Run(async () =>
            {
                object result;
                var watch = Stopwatch.StartNew();
                try
                {
                    var (ocrPath, dataPath) = await Recognise(job);
                    result = new
                    {
                        status = "success", job.s3_path, processing_time = Seconds(watch), ocr_result_path = ocrPath,
                        data_result_path = dataPath, is_done = true, message = "Recognised",
                    };
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Recognition of {Path} failed", job.s3_path);
                    result = new { status = "error", job.s3_path, processing_time = Seconds(watch), is_done = true, message = e.Message };
                }
                try
                {
                    await http.CreateClient().PostAsJsonAsync(job.callback_url, result);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Callback {Url} failed", job.callback_url);
                }
            });
            return Results.Ok(new { message = "accepted", job.s3_path });
        });
    }

    private static string Seconds(Stopwatch watch) => watch.Elapsed.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture);

    private static async Task<(string ocrPath, string dataPath)> Recognise(DocumentModel job)
    {
        var location = job.s3_path["s3://".Length..];
        var bucket = location.Split('/')[0];
        var key = location[(bucket.Length + 1)..];
        using var s3 = new AmazonS3Client(new BasicAWSCredentials(job.access_key, job.secret_key),
            new AmazonS3Config { ServiceURL = job.endpoint, ForcePathStyle = true });
        byte[] content;
        using (var response = await s3.GetObjectAsync(bucket, key))
        using (var buffer = new MemoryStream())
        {
            await response.ResponseStream.CopyToAsync(buffer);
            content = buffer.ToArray();
        }

        var items = Items(await ReadText(content));
        var general = items.Select(i => new { Code = i.code, Name = i.name, Value = i.value, Required = false });
        var fields = items.Select((i, n) => new { Name = i.name, Code = i.code, Value = i.value, Children = (object)null, Order = n + 1, Required = false, Type = 0 });
        string ocrKey = key + ".result.json", dataKey = key + ".data.json";
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = ocrKey, ContentBody = JsonSerializer.Serialize(general), ContentType = "application/json" });
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = dataKey, ContentBody = JsonSerializer.Serialize(fields), ContentType = "application/json" });
        return ($"s3://{bucket}/{ocrKey}", $"s3://{bucket}/{dataKey}");
    }

    /// <summary>Each "Name: value" line of the text, with a code made of the name's words (diacritics dropped).</summary>
    public static List<(string code, string name, string value)> Items(string text) =>
        text.Split('\n', '\f')
            .Select(line => Regex.Match(line.Trim(), @"^([^:]{1,60}?)\s*:\s*(.+)$"))
            .Where(m => m.Success)
            .Select(m => (Code(m.Groups[1].Value), m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()))
            .Where(i => i.Item1 != "")
            .ToList();

    private static string Code(string name)
    {
        var plain = new string(name.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        return string.Concat(Regex.Split(plain, "[^A-Za-z0-9]+").Where(w => w != "").Select(w => char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    /// <summary>The text of a PDF (its text layer, pdftotext) or of an image (tesseract).</summary>
    public static async Task<string> ReadText(byte[] content)
    {
        var path = Path.GetTempFileName();
        await File.WriteAllBytesAsync(path, content);
        try
        {
            bool pdf = content.Length > 4 && Encoding.ASCII.GetString(content, 0, 5) == "%PDF-";
            var start = pdf ? new ProcessStartInfo("pdftotext") { ArgumentList = { "-layout", "-enc", "UTF-8", path, "-" } }
                : new ProcessStartInfo("tesseract") { ArgumentList = { path, "stdout" } };
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using var process = Process.Start(start);
            var errors = process.StandardError.ReadToEndAsync();
            var text = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{start.FileName}: {await errors}");
            return text;
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>The bytes of a base64 image, with or without a data: URL prefix.</summary>
    public static byte[] FromBase64(string image) => Convert.FromBase64String(image[(image.IndexOf("base64,") is var at and >= 0 ? at + 7 : 0)..]);
}
