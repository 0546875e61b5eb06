/*
 * Exercises document entry and statistics through the /api/cms/Document routes, with uploads kept
 * in an S3 bucket at ApiFactory.S3Url and the database reached directly where a test must set
 * values that no route sets. DocumentEntryBase holds the shared steps: Client makes the bucket and
 * signs a user in with it, Upload posts PDF parts into a folder and returns the new ids, Save
 * posts field values, Get insists on code 200, and InDb runs work against a scoped
 * ALSAVANDbContext. DocumentEntryTests covers saving, history, bulk replace, checker rights,
 * search and the activity log with its workbook export; DocumentStatisticsTests checks counts and
 * sizes within one company and across companies.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ALSAVAN.Ocr.Api.Persistence;
using Amazon.S3;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace Api.Tests;

/// <summary>Folders and documents put in through the routes, as DocumentTests does.</summary>
public abstract class DocumentEntryBase
{
    /// <summary>
    /// One bucket name per run, shared by both derived classes because the field is static on a
    /// non-generic base: entry- followed by the first 12 hex digits of a new Guid.
    /// </summary>
    protected static readonly string Bucket = "entry-" + Guid.NewGuid().ToString("N")[..12];
    protected readonly ApiFactory Factory;

    protected DocumentEntryBase(ApiFactory factory) => Factory = factory;

    /// <summary>
    /// PutBucketAsync runs on every call, with fixed test credentials and path-style addressing
    /// against ApiFactory.S3Url, before the user is signed in with that bucket.
    /// </summary>
    protected async Task<HttpClient> Client(long userId = 1, int companyId = ApiFactory.CompanyId)
    {
        using var s3 = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });
        await s3.PutBucketAsync(Bucket);
        return await Factory.ClientFor(userId, ApiFactory.AllRights("QLKLT"), companyId, bucket: Bucket);
    }

    /// <summary>
    /// All names go in one multipart request, each as a files part with a short PDF-typed UTF-8
    /// body; the ids come back in the order of the answer's data array.
    /// </summary>
    protected static async Task<int[]> Upload(HttpClient client, int folderId, params string[] names)
    {
        var form = new MultipartFormDataContent();
        foreach (var name in names)
        {
            var content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("content of " + name));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            form.Add(content, "files", name);
        }
        var (code, data, body) = await (await client.PostAsync($"/api/cms/Document/UploadDocument?Id={folderId}&Order=0", form)).ReadEnvelope();
        // The whole body is the failure message, so a refusal's text shows in the test output.
        Assert.True(code == 200, body.ToString());
        return data.EnumerateArray().Select(d => d.GetProperty("id").GetInt32()).ToArray();
    }

    /// <summary>
    /// Gives the exact JSON string that Save sends as jsonContent, one SoHieu field holding the
    /// value; tests compare stored content and history against it character for character, so the
    /// string must be kept as sent.
    /// </summary>
    protected static string Fields(string value) => JsonSerializer.Serialize(new[] { new { Code = "SoHieu", Name = "Số hiệu", Value = value } });

    /// <summary>
    /// route picks Save or SaveArc; jsonGeneralData is the same single STT row on every call.
    /// </summary>
    protected static async Task<(int code, JsonElement data, JsonElement body)> Save(HttpClient client, int id, string value, string route = "Save") =>
        await (await client.PostAsJsonAsync($"/api/cms/Document/{route}", new
        {
            id, jsonContent = Fields(value), jsonGeneralData = "[{\"Code\":\"STT\",\"Name\":\"STT\",\"Value\":\"1\"}]",
        })).ReadEnvelope();

    protected static async Task<JsonElement> Get(HttpClient client, string url)
    {
        var (code, data, body) = await (await client.GetAsync(url)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        return data;
    }

    /// <summary>
    /// Each call gets its own scope, so the context is disposed once work completes.
    /// </summary>
    protected async Task InDb(Func<ALSAVANDbContext, Task> work)
    {
        using var scope = Factory.Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>());
    }
}

public class DocumentEntryTests : DocumentEntryBase, IClassFixture<ApiFactory>
{
    public DocumentEntryTests(ApiFactory factory) : base(factory) { }

    /// <summary>
    /// A per-user folder right: permission type 1, a one-user list and the role as a
    /// DocumentUserType value.
    /// </summary>
    private static object UserRight(long userId, DocumentUserType type) =>
        new { permissionType = 1, permissionTypeId = new[] { userId }, documentUserType = (int)type };

    [Fact]
    public async Task Saved_values_are_read_back_with_their_history_and_replaced_in_bulk()
    {
        var client = await Client();
        int folder = await client.CreateFolder("Entry box");
        var ids = await Upload(client, folder, "entry-a.pdf", "entry-b.pdf");

        var (code, _, body) = await Save(client, ids[0], "QD-00");
        Assert.True(code == 200, body.ToString());
        (code, _, body) = await Save(client, ids[0], "QD-01");
        Assert.True(code == 200, body.ToString());
        (code, _, body) = await Save(client, ids[1], "QD-02", "SaveArc");
        Assert.True(code == 200, body.ToString());

        // Only the last save's value is kept, and saving moves ocrStatus to ModifiedMustReview.
        var a = await Get(client, $"/api/cms/Document/{ids[0]}");
        Assert.Equal(Fields("QD-01"), a.GetProperty("jsonContent").GetString());
        Assert.Equal((int)StatusOcr.ModifiedMustReview, a.GetProperty("ocrStatus").GetInt32());
        Assert.Equal("User 1", a.GetProperty("updatedBy").GetString());

        // One row per save; each keeps the value it replaced.
        var history = (await Get(client, $"/api/cms/Document/GetHistory/{ids[0]}")).EnumerateArray().ToList();
        Assert.Equal(2, history.Count);
        // The QD-01 row records QD-00 in jsonOlData, the value it replaced; the second document's
        // single SaveArc row holds QD-02.
        var row = Assert.Single(history, r => r.GetProperty("jsonContent").GetString() == Fields("QD-01"));
        Assert.Equal(Fields("QD-00"), row.GetProperty("jsonOlData").GetString());
        Assert.Equal("User 1", row.GetProperty("createdBy").GetString());
        Assert.Equal(Fields("QD-02"), Assert.Single((await Get(client, $"/api/cms/Document/GetHistory/{ids[1]}")).EnumerateArray()).GetProperty("jsonContent").GetString());

        // One field set on both documents at once.
        (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Document/ReplaceDocument",
            new { ids, labelKey = "SoHieu", value = "QD-99" })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // ReplaceDocument set the SoHieu field to QD-99 on every listed id, so each document's
        // content must now carry it.
        foreach (var id in ids)
            Assert.Contains("\"Value\":\"QD-99\"", (await Get(client, $"/api/cms/Document/{id}")).GetProperty("jsonContent").GetString());
    }

    [Fact]
    public async Task A_checker_save_marks_the_first_check_and_an_unknown_document_is_refused()
    {
        var owner = await Client();
        var checker = await Client(2);
        // User 1 edits and user 2 holds CHECK1 on this folder; user 3 is given no right.
        int folder = await owner.CreateFolder("Check box", permissions: new[] { UserRight(1, DocumentUserType.Editor), UserRight(2, DocumentUserType.CHECK1) });
        int id = (await Upload(owner, folder, "check.pdf"))[0];

        // A save by the CHECK1 user sets isCheckFirst and records user 2 as userCheck1, shown as
        // User 2.
        var (code, _, body) = await Save(checker, id, "checked");
        Assert.True(code == 200, body.ToString());
        var read = await Get(owner, $"/api/cms/Document/{id}");
        Assert.True(read.GetProperty("isCheckFirst").GetBoolean());
        Assert.Equal("User 2", read.GetProperty("userCheckBy1").GetString());
        Assert.Equal(2, read.GetProperty("userCheck1").GetInt64());

        // A user with no right on the folder may not save in it.
        (code, _, _) = await Save(await Client(3), id, "other");
        // A refused save answers 500 and leaves the checker's value, read from the first element
        // of the stored JSON array.
        Assert.Equal(500, code);
        Assert.Equal("checked", JsonDocument.Parse((await Get(owner, $"/api/cms/Document/{id}")).GetProperty("jsonContent").GetString()).RootElement[0].GetProperty("Value").GetString());

        // The service answers its own error code (the not-found is caught into a 500) and writes no history.
        (code, _, body) = await Save(owner, 987654, "none");
        // An unknown id is refused with 500 and the message below, and GetHistory for it stays
        // empty.
        Assert.Equal(500, code);
        Assert.Equal("Không tìm thấy!", body.GetProperty("meta").GetProperty("error_message").GetString());
        Assert.Empty((await Get(owner, "/api/cms/Document/GetHistory/987654")).EnumerateArray());
    }

    [Fact]
    public async Task A_search_finds_the_saved_document_that_holds_the_words_and_not_the_other()
    {
        var client = await Client();
        int folder = await client.CreateFolder("Search box");
        var ids = await Upload(client, folder, "search-a.pdf", "search-b.pdf");
        // Both words are new for this run, so documents from other tests cannot match, and only
        // the first document holds word.
        string word = "w" + Guid.NewGuid().ToString("N")[..10], other = "w" + Guid.NewGuid().ToString("N")[..10];
        Assert.Equal(200, (await Save(client, ids[0], "Quyết định " + word)).code);
        Assert.Equal(200, (await Save(client, ids[1], "Công văn " + other)).code);

        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/Document/GetDataByElasticsearch", new { query = word, size = 10 })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Exactly one hit, carrying document_id, file_name, hSid equal to the folder id, and
        // content_value highlights wrapping the word in em tags.
        var hit = Assert.Single(data.EnumerateArray());
        Assert.Equal(ids[0], hit.GetProperty("document_id").GetInt32());
        Assert.Equal("search-a.pdf", hit.GetProperty("file_name").GetString());
        Assert.Equal(folder, hit.GetProperty("hSid").GetInt32());
        Assert.Contains(hit.GetProperty("highlights").GetProperty("content_value").EnumerateArray(), f => f.GetString().Contains($"<em>{word}</em>"));

        (code, _, _) = await (await client.PostAsJsonAsync("/api/cms/Document/GetDataByElasticsearch", new { query = "w" + Guid.NewGuid().ToString("N")[..10] })).ReadEnvelope();
        // A word no document holds is answered 404 rather than an empty list.
        Assert.Equal(404, code);
    }

    [Fact]
    public async Task The_activity_log_lists_scan_entry_and_checks_and_exports_them_as_a_workbook()
    {
        var owner = await Client();
        var checker = await Client(2);
        int folder = await owner.CreateFolder("Log box", permissions: new[] { UserRight(1, DocumentUserType.Editor), UserRight(2, DocumentUserType.CHECK1) });
        var ids = await Upload(owner, folder, "log-a.pdf", "log-b.pdf");
        // Only the second document gets a checker save, which puts it first in the log.
        Assert.Equal(200, (await Save(checker, ids[1], "checked")).code);

        var (code, list, body) = await (await owner.GetAsync("/api/cms/Document/GetListDocumentLog?page=1&page_size=10&search=log-")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // search=log- matches both file names, so metadata totals 2.
        Assert.Equal(2, body.GetProperty("metadata").GetInt32());
        var rows = list.EnumerateArray().ToList();
        // The latest activity first: the checked document.
        Assert.Equal(new[] { "log-b.pdf", "log-a.pdf" }, rows.Select(r => r.GetProperty("fileName").GetString()));
        Assert.Equal("User 2", rows[0].GetProperty("userCheckBy1").GetString());
        // The unchecked document has a null userCheckBy1.
        Assert.Equal(JsonValueKind.Null, rows[1].GetProperty("userCheckBy1").ValueKind);

        var response = await owner.PostAsJsonAsync("/api/cms/Document/ExportDocumentLog", new { search = "log-" });
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        // The export is an xlsx body read with NPOI; data starts at row index 2 with a running
        // number in column 0, the file name in column 1 and checker|date in column 5, dated
        // dd/MM/yyyy, or -|- when unchecked. Row index 4 has no file name, so exactly two rows are
        // exported.
        using var workbook = new XSSFWorkbook(await response.Content.ReadAsStreamAsync());
        var sheet = workbook.GetSheetAt(0);
        string today = DateTime.Now.ToString("dd/MM/yyyy");
        Assert.Equal(1, sheet.GetRow(2).GetCell(0).NumericCellValue);
        Assert.Equal("log-b.pdf", sheet.GetRow(2).GetCell(1).StringCellValue);
        Assert.Equal($"User 2|{today}", sheet.GetRow(2).GetCell(5).StringCellValue);
        Assert.Equal(2, sheet.GetRow(3).GetCell(0).NumericCellValue);
        Assert.Equal("log-a.pdf", sheet.GetRow(3).GetCell(1).StringCellValue);
        Assert.Equal("-|-", sheet.GetRow(3).GetCell(5).StringCellValue);
        Assert.Null(sheet.GetRow(4)?.GetCell(1));
    }
}

/// <summary>The statistics count the whole database, so they get one of their own.</summary>
public class DocumentStatisticsTests : DocumentEntryBase, IClassFixture<ApiFactory>
{
    /// <summary>
    /// Bytes in one GiB, as decimal so fractions such as a quarter GiB stay exact.
    /// </summary>
    private const decimal GiB = 1024m * 1024 * 1024;

    public DocumentStatisticsTests(ApiFactory factory) : base(factory) { }

    [Fact]
    public async Task Counts_and_sizes_match_the_documents_put_in()
    {
        var client = await Client();
        // User 5 in company 8 puts one document in another company, which only the administrator's
        // figures count.
        var other = await Client(5, companyId: 8);
        var ids = await Upload(client, await client.CreateFolder("Stats box"), "s1.pdf", "s2.pdf", "s3.pdf");
        int otherId = (await Upload(other, await other.CreateFolder("Other stats box"), "o1.pdf"))[0];
        // The third document is deleted before any figure is read, so its 4 GiB must appear
        // nowhere.
        var (code, _, body) = await (await client.DeleteAsync($"/api/cms/Document/{ids[2]}")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Sizes and recognition as the upload and the OCR callback leave them.
        var now = DateTime.Now;
        await InDb(async db =>
        {
            // Each row gets a size and an OCR state: 1 GiB recognised, 0.5 GiB still processing, 4
            // GiB recognised but deleted, and the other company's 0.25 GiB recognised; only
            // recognised rows get OcrAt, set to now.
            foreach (var (id, size, done) in new[] { (ids[0], GiB, true), (ids[1], GiB / 2, false), (ids[2], 4 * GiB, true), (otherId, GiB / 4, true) })
                await db.Documents.Where(d => d.Id == id).ExecuteUpdateAsync(s => s
                    .SetProperty(d => d.Size, size)
                    .SetProperty(d => d.OcrStatus, done ? StatusOcr.SUCCESS : StatusOcr.PROCESSING)
                    .SetProperty(d => d.OcrAt, done ? now : null));
        });
        int year = now.Year, month = now.Month;

        var stats = await Get(client, "/api/cms/Document/GetDocumentStatistics");
        // Company figures: two live documents, one recognised, and 1 + 0.5 = 1.5 GiB, with the
        // deleted row and the other company left out.
        Assert.Equal(2, stats.GetProperty("count").GetInt32());
        Assert.Equal(1, stats.GetProperty("countOcr").GetInt32());
        Assert.Equal(1.5, (await Get(client, "/api/cms/Document/GetStorageStatistics")).GetProperty("size").GetDouble());

        // The series has 12 entries indexed by month − 1 and labelled MM/yyyy; only this month
        // holds a recognition, so the year sums to 1.
        var recognised = (await Get(client, $"/api/cms/Document/GetDocumentRecognitionMonthlyStats?year={year}")).EnumerateArray().ToList();
        Assert.Equal(12, recognised.Count);
        Assert.Equal($"{month:D2}/{year}", recognised[month - 1].GetProperty("month").GetString());
        Assert.Equal(1, recognised[month - 1].GetProperty("total").GetInt32());
        Assert.Equal(1, recognised.Sum(m => m.GetProperty("total").GetInt32()));

        // Storage usage puts the whole 1.5 GiB in this month.
        var usage = (await Get(client, $"/api/cms/Document/GetStorageUsageMonthlyStats?year={year}")).EnumerateArray().ToList();
        Assert.Equal(1.5, usage[month - 1].GetProperty("value").GetDouble());
        Assert.Equal(1.5, usage.Sum(m => m.GetProperty("value").GetDouble()));

        // The administrator's figures cover every company, and are refused to anyone else.
        Assert.Equal(403, (int)(await client.GetAsync("/api/cms/Document/GetStorageUsageMonthlyStatsAd?year=2026")).StatusCode);
        // The previous request, from a user without the administrator role, got an HTTP 403; user
        // 9 with roleLevel 1 is signed in for the admin routes below.
        var admin = await Factory.ClientFor(9, ApiFactory.AllRights("QLKLT"), bucket: Bucket, roleLevel: 1);
        // A window from one hour before to one hour after now spans both companies: 1 + 0.5 + 0.25
        // = 1.75 GiB, also given in bytes as 1.75 × GiB, all counted on one day.
        var ad = await Get(admin, $"/api/cms/Document/GetStorageStatisticsAd?dateStart={now.AddHours(-1):s}&dateEnd={now.AddHours(1):s}");
        Assert.Equal(1.75, ad.GetProperty("totalSizeGB").GetDouble());
        Assert.Equal(1.75m * GiB, ad.GetProperty("totalSize").GetDecimal());
        Assert.Equal(1.75, Assert.Single(ad.GetProperty("dailyStats").EnumerateArray()).GetProperty("sizeGB").GetDouble());
        // Recognitions this month across companies are 2: the first document and the other
        // company's.
        Assert.Equal(2, (await Get(admin, $"/api/cms/Document/GetDocumentRecognitionMonthlyStatsAd?year={year}")).EnumerateArray().ToList()[month - 1].GetProperty("value").GetInt32());
        Assert.Equal(1.75, (await Get(admin, $"/api/cms/Document/GetStorageUsageMonthlyStatsAd?year={year}")).EnumerateArray().ToList()[month - 1].GetProperty("value").GetDouble());
        // Last year holds no uploads, so its series sums to 0.
        Assert.Equal(0, (await Get(admin, $"/api/cms/Document/GetStorageUsageMonthlyStatsAd?year={year - 1}")).EnumerateArray().Sum(m => m.GetProperty("value").GetDouble()));
    }
}
