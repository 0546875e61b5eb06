/*
 * Runs the OCR API on a real Kestrel port so that recognition results can come back through its
 * own webhook URLs, and checks the whole path end to end. It covers uploads of generated PDFs,
 * recognition requests and the S3 paths and field values written back. It also covers an Excel
 * export set off by a callback, image and ID-card recognition from PNGs drawn with pdftoppm, and
 * messages on RabbitMQ exchanges. Every test except the 400 case starts with Client(), which
 * creates the class's two buckets and asks ClientFor for a client carrying both bucket names and a
 * random company id. Results arrive asynchronously, so Recognised and Message poll until a
 * condition holds or a time limit passes.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Amazon.S3;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using RabbitMQ.Client;

namespace Api.Tests;

/// <summary>
/// The API on a real port, so that the OCR stand-in can post its results to the webhooks; the
/// recognition results are read back from the S3 server of the tests.
/// </summary>
public class OcrApiFactory : ApiFactory
{
    /// <summary>
    /// A fixed port, because the webhook URLs below must be known before the host starts; both
    /// UseKestrel and the configuration use it.
    /// </summary>
    private const int Port = 5181;

    public OcrApiFactory() => UseKestrel(Port);

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // These keys are added after the base configuration, so they override earlier sources for
        // the same keys. Both storage endpoints point at the test S3 server, and both webhook
        // paths point back at this host.
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["AppSettings:UrlWebhook"] = $"http://127.0.0.1:{Port}/api/cms/WebHook/HandleApiOcr",
            ["AppSettings:UrlWebhookCl"] = $"http://127.0.0.1:{Port}/api/cms/WebHook/HandleApiOcrCl",
            ["AppSettings:StorageS3:EndPoint"] = S3Url,
            ["AppSettings:StorageCl:EndPoint"] = S3Url,
        }));
    }
}

public class OcrTests : IClassFixture<OcrApiFactory>
{
    /// <summary>
    /// A GUID in "N" format is lowercase hex, so the name stays valid for S3 and unique per run.
    /// The field is static, so every test of the class shares the same two buckets.
    /// </summary>
    private static readonly string Bucket = "ocr-" + Guid.NewGuid().ToString("N")[..12];
    private static readonly string Bucket2 = Bucket + "-2";
    /// <summary>A company of its own, to find this class's messages on the log queue.</summary>
    private static readonly int Company = Random.Shared.Next(100_000, 1_000_000);
    private readonly OcrApiFactory _factory;

    public OcrTests(OcrApiFactory factory)
    {
        _factory = factory;
        // xUnit builds a new OcrTests for each test, so StartServer runs once per test on the
        // shared fixture.
        _factory.StartServer();
    }

    private async Task<HttpClient> Client()
    {
        // Path-style addressing puts the bucket in the URL path under ServiceURL instead of in a
        // subdomain of the endpoint host.
        using var s3 = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });
        await s3.PutBucketAsync(Bucket);
        await s3.PutBucketAsync(Bucket2);
        // The client is for user 1 with all rights of QLKLT. The first test expects files of
        // storage-2 folders to land in Bucket2, the bucket named in the last argument.
        return await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), Company, Bucket, $"2::{Bucket2}::test::test");
    }

    /// <summary>
    /// Posts one PDF under the form field "files" to the given folder. It asserts 200 and returns
    /// the first element of the response data, which the tests read as the created document with
    /// its id.
    /// </summary>
    private static async Task<JsonElement> Upload(HttpClient client, int folderId, string name, params string[] lines)
    {
        var form = new MultipartFormDataContent();
        var content = new ByteArrayContent(Pdf(lines));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        form.Add(content, "files", name);
        var (code, data, body) = await (await client.PostAsync($"/api/cms/Document/UploadDocument?Id={folderId}&Order=0", form)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        return data[0];
    }

    /// <summary>A one-page PDF whose text layer holds the lines.</summary>
    private static byte[] Pdf(params string[] lines)
    {
        // Each line is shown and then T* moves down by the 24-point leading. For example,
        // "Balance: 1200" gives "BT /F1 16 Tf 72 720 Td 24 TL (Balance: 1200) Tj T* ET".
        var text = "BT /F1 16 Tf 72 720 Td 24 TL " + string.Concat(lines.Select(l => $"({l}) Tj T* ")) + "ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        // Offsets are counted in StringBuilder chars, which equal byte offsets only while all text
        // is ASCII. Lines are also placed in PDF literal strings unescaped, so they must hold no
        // unbalanced parentheses or backslashes.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // The offset is taken before the "n 0 obj" header, which is where xref entries must
            // point. Object numbers are i + 1, matching references such as "2 0 R".
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        // Entry 0 is the head of the free list. Every entry is exactly 20 bytes: a ten-digit
        // offset, a five-digit generation, the type, then a space and a newline. With five objects
        // the section starts "0 6".
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // startxref gives the byte offset of the xref keyword, which was saved before the keyword
        // was written.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>The lines as a PNG picture, in base64 (the PDF drawn by pdftoppm).</summary>
    private static async Task<string> Image(params string[] lines)
    {
        // GetTempFileName creates an empty file, which is overwritten with the PDF and also serves
        // as the output root; with -singlefile, pdftoppm writes the page to the same path plus
        // ".png".
        var pdf = Path.GetTempFileName();
        await File.WriteAllBytesAsync(pdf, Pdf(lines));
        try
        {
            // This needs pdftoppm on the PATH. The exit code is not read; if no PNG appears,
            // ReadAllBytesAsync throws FileNotFoundException.
            using var process = Process.Start(new ProcessStartInfo("pdftoppm") { ArgumentList = { "-png", "-r", "200", "-singlefile", pdf, pdf } });
            await process.WaitForExitAsync();
            return Convert.ToBase64String(await File.ReadAllBytesAsync(pdf + ".png"));
        }
        finally
        {
            // File.Delete does not throw for a missing file, so this cleanup also works when
            // pdftoppm wrote nothing.
            File.Delete(pdf);
            File.Delete(pdf + ".png");
        }
    }

    /// <summary>The document once its recognition has ended (OCR status other than processing), within 60 s.</summary>
    private static async Task<JsonElement> Recognised(HttpClient client, int id)
    {
        // The loop has no condition and ends only on return, polling every 250 ms. After 60 s it
        // returns the still-processing document, so the caller's status assertion fails instead of
        // the test hanging.
        for (var wait = Stopwatch.StartNew(); ; await Task.Delay(250))
        {
            var (code, data, body) = await (await client.GetAsync($"/api/cms/Document/{id}")).ReadEnvelope();
            Assert.True(code == 200, body.ToString());
            if (data.GetProperty("ocrStatus").GetInt32() != 2 || wait.Elapsed > TimeSpan.FromSeconds(60)) return data;
        }
    }

    /// <summary>
    /// Parses a property that holds a JSON array as a string. For example,
    /// [{"Code":"Title","Value":"Land allocation"}] becomes {Title: Land allocation}. A repeated
    /// Code throws from ToDictionary.
    /// </summary>
    private static Dictionary<string, string> Values(JsonElement document, string property) =>
        JsonDocument.Parse(document.GetProperty(property).GetString()).RootElement.EnumerateArray()
            .ToDictionary(e => e.GetProperty("Code").GetString(), e => e.GetProperty("Value").GetString());

    [Fact]
    public async Task Documents_sent_for_recognition_come_back_with_the_fields_of_their_own_text()
    {
        var client = await Client();
        // A folder of storage 1 (S3, result to HandleApiOcr) and a child folder of storage 2 (CL, HandleApiOcrCl).
        int folder = await client.CreateFolder("Decisions", 0, 1);
        // The statement goes into the child folder, so recognising the parent folder is expected
        // to reach it through the folder tree.
        int parent = await client.CreateFolder("Statements", 0, 2);
        int child = await client.CreateFolder("Statements 2024", parent, 2);
        var decision = await Upload(client, folder, "decision.pdf", "Title: Land allocation", "Number: 101/QD");
        int statement = (await Upload(client, child, "statement.pdf", "Title: Bank statement", "Account: 0071000123"))
            .GetProperty("id").GetInt32();

        // The 5 in the path matches the sampleConfigDocumentId asserted later. The body is the
        // whole document element that Upload returned.
        var (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Document/IdentificationData/5/1", new[] { decision })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Document/IdentificationAllDataV2/2/5/0", new[] { parent })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());

        var first = await Recognised(client, decision.GetProperty("id").GetInt32());
        Assert.Equal(3, first.GetProperty("ocrStatus").GetInt32());
        Assert.Equal(5, first.GetProperty("sampleConfigDocumentId").GetInt32());
        // Each expected field comes from one "Code: Value" line of the uploaded PDF; for example,
        // "Number: 101/QD" gives Number = 101/QD.
        Assert.Equal(new Dictionary<string, string> { ["Title"] = "Land allocation", ["Number"] = "101/QD" }, Values(first, "jsonGeneralData"));
        Assert.Equal(new Dictionary<string, string> { ["Title"] = "Land allocation", ["Number"] = "101/QD" }, Values(first, "jsonContent"));
        // The key mirrors the folder name and file name under the storage-1 bucket, and StartsWith
        // allows anything appended after it.
        Assert.StartsWith($"s3://{Bucket}/Decisions/decision.pdf", first.GetProperty("partText").GetString());

        var second = await Recognised(client, statement);
        Assert.Equal(3, second.GetProperty("ocrStatus").GetInt32());
        Assert.Equal(new Dictionary<string, string> { ["Title"] = "Bank statement", ["Account"] = "0071000123" }, Values(second, "jsonGeneralData"));
        Assert.Equal(new Dictionary<string, string> { ["Title"] = "Bank statement", ["Account"] = "0071000123" }, Values(second, "jsonContent"));
        // Nested folders appear as path segments, parent first, under the storage-2 bucket. This
        // path is read from partJson, whereas the storage-1 path was read from partText.
        Assert.StartsWith($"s3://{Bucket2}/Statements/Statements 2024/statement.pdf", second.GetProperty("partJson").GetString());
    }

    [Fact]
    public async Task A_statement_in_recognition_is_exported_beside_its_file_and_its_export_log_closed()
    {
        var client = await Client();
        int folder = await client.CreateFolder("Bank statements", 0, 2);
        int id = (await Upload(client, folder, "june.pdf", "Balance: 1200")).GetProperty("id").GetInt32();
        int log;
        using (var scope = _factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>();
            // ExecuteUpdateAsync writes straight to the database without loading the entity, which
            // gives the document recognised content without running OCR. The exported summary row
            // is expected to show this Code and Value.
            await db.Documents.Where(d => d.Id == id).ExecuteUpdateAsync(s => s
                .SetProperty(d => d.JsonContent, "[{\"Code\":\"Balance\",\"Name\":\"Balance\",\"Value\":\"1200\"}]"));
            // The log entry points at the same bucket and key as the callback's s3_path. Its Id,
            // generated on SaveChangesAsync, is kept to check EndTime later.
            var entry = new LogExportDocumentExcel { ObjectId = id, BucketS3 = Bucket2, FilePath = "Bank statements/june.pdf", SheetName = "June" };
            db.LogExportDocumentExcels.Add(entry);
            await db.SaveChangesAsync();
            log = entry.Id;
        }

        // The test calls the webhook directly, as the OCR service would, with status "processing".
        // The assertions below still expect the workbook, a closed log and SUCCESS.
        var (code, _, body) = await (await client.PostAsJsonAsync($"/api/cms/WebHook/HandleApiOcrCl/{id}", new
        {
            status = "processing", s3_path = $"s3://{Bucket2}/Bank statements/june.pdf", ocr_result_path = $"s3://{Bucket2}/Bank statements/june.pdf.result.json",
        })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());

        using var s3 = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });
        // The expected key is the PDF's key with .pdf replaced by .xlsx, in the same bucket, and
        // the workbook is read straight from the S3 response stream.
        using var workbook = new XSSFWorkbook((await s3.GetObjectAsync(Bucket2, "Bank statements/june.xlsx")).ResponseStream);
        // Row 0 of "Tong hop" holds the Code and Value set in JsonContent, and cell 0 of row 0 in
        // "Chi tiet" holds the callback's ocr_result_path.
        var summary = workbook.GetSheet("Tong hop").GetRow(0);
        Assert.Equal(("Balance", "1200"), (summary.GetCell(0).StringCellValue, summary.GetCell(1).StringCellValue));
        Assert.Equal($"s3://{Bucket2}/Bank statements/june.pdf.result.json", workbook.GetSheet("Chi tiet").GetRow(0).GetCell(0).StringCellValue);
        // A new scope gives a new DbContext, so the log and the document are read back as the
        // webhook left them.
        using (var scope = _factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>();
            Assert.NotNull((await db.LogExportDocumentExcels.SingleAsync(l => l.Id == log)).EndTime);
            Assert.Equal(ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr.SUCCESS, (await db.Documents.SingleAsync(d => d.Id == id)).OcrStatus);
        }
    }

    [Fact]
    public async Task A_callback_for_a_document_that_does_not_exist_answers_400()
    {
        // CreateClient gives a client without the user, company and buckets that Client() adds. An
        // unknown document id is expected to give 400 even so.
        var client = _factory.CreateClient();
        var (code, _, _) = await (await client.PostAsJsonAsync("/api/cms/WebHook/HandleApiOcr/987654", new { status = "success", s3_path = "s3://b/k" })).ReadEnvelope();
        Assert.Equal(400, code);
    }

    [Fact]
    public async Task A_cropped_image_and_an_id_card_are_read_from_their_pictures()
    {
        var client = await Client();
        // The image holds one rendered line. The "response" property is itself a JSON string, so
        // it is parsed a second time to reach "text".
        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/Document/CropImageAndSendToOcr",
            new { image = await Image("RECEIVED 12 MARCH 2024") })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        Assert.Equal("RECEIVED 12 MARCH 2024", JsonDocument.Parse(data.GetProperty("response").GetString()).RootElement.GetProperty("text").GetString());

        (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/Document/ProcessIdCardOcr", new
        {
            front_id_base64 = await Image("No.: 001090012345", "Full name: NGUYEN VAN AN", "Date of birth: 01/02/1990"),
            back_id_base64 = await Image("Date of issue: 05/06/2021"),
        })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // The front image gives the number, name and birth date, and the back image gives the
        // issue date. Each value is expected without its label; for example, "No.: 001090012345"
        // gives id_number 001090012345.
        var card = JsonDocument.Parse(data.GetProperty("response").GetString()).RootElement;
        Assert.Equal("001090012345", card.GetProperty("id_number").GetString());
        Assert.Equal("NGUYEN VAN AN", card.GetProperty("full_name").GetString());
        Assert.Equal("01/02/1990", card.GetProperty("date_of_birth").GetString());
        Assert.Equal("05/06/2021", card.GetProperty("date_of_issue").GetString());
    }

    [Fact]
    public async Task A_test_notification_and_an_action_log_reach_their_queues()
    {
        // The connection uses the client library's default port and credentials.
        await using var connection = await new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        // The exchanges as MassTransit declares them, each bound to its queue of the same name;
        // a queue of this test, bound beside it, gets a copy of what reaches that queue.
        var copies = new Dictionary<string, string>();
        foreach (var exchange in new[] { "notification-document", "notification-log-action" })
        {
            // Declaring with the same type and durability as an existing exchange changes nothing.
            // A mismatch makes the broker close the channel.
            await channel.ExchangeDeclareAsync(exchange, ExchangeType.Fanout, durable: true);
            // QueueDeclareAsync with no arguments creates a server-named, exclusive, auto-delete
            // queue, which goes away with the connection.
            copies[exchange] = (await channel.QueueDeclareAsync()).QueueName;
            // The binding is made before any request is sent, because a fanout exchange copies
            // only messages published after the binding. Fanout ignores the empty routing key.
            await channel.QueueBindAsync(copies[exchange], exchange, "");
        }

        var client = await Client();
        var (code, _, body) = await (await client.PostAsync("/api/cms/WebHook/TestSendNoti", null)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Any message on this copy queue is accepted.
        var notification = await Message(channel, copies["notification-document"], _ => true);
        Assert.Equal(1, notification.GetProperty("userId").GetInt64());
        Assert.Equal("success", notification.GetProperty("status").GetString());

        // Recognition of an empty selection answers 404 and logs the attempt.
        (code, _, _) = await (await client.PostAsJsonAsync("/api/cms/Document/IdentificationAllDataV2/1/5/0", Array.Empty<int>())).ReadEnvelope();
        Assert.Equal(404, code);
        var log = await Message(channel, copies["notification-log-action"], m => m.GetProperty("companyId").GetInt32() == Company);
        // createdBy is expected as "User " plus the user id 1 passed to ClientFor.
        Assert.Equal(404, log.GetProperty("actionStatus").GetInt32());
        Assert.Equal("User 1", log.GetProperty("createdBy").GetString());
    }

    /// <summary>The first message on the queue that matches, within 20 s.</summary>
    private static async Task<JsonElement> Message(IChannel channel, string queue, Func<JsonElement, bool> match)
    {
        // Messages are fetched with BasicGetAsync, pausing 200 ms whenever the queue is empty.
        // Non-matching messages are acknowledged on fetch and dropped. After 20 s the method
        // throws, so a missing message fails the test.
        for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(20);)
        {
            var got = await channel.BasicGetAsync(queue, autoAck: true);
            if (got == null)
            {
                await Task.Delay(200);
                continue;
            }
            // MassTransit wraps the payload in an envelope, and the event itself sits under
            // "message".
            var message = JsonDocument.Parse(got.Body.ToArray()).RootElement.GetProperty("message");
            if (match(message)) return message;
        }
        throw new Xunit.Sdk.XunitException($"No matching message on {queue}");
    }
}
