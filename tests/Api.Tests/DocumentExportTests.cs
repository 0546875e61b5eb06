/*
 * Integration tests that drive the export and upload endpoints through an in-process API client,
 * then check the Excel workbooks and stored files that come back. ExportTestsBase creates a bucket
 * for the run and an authenticated client. It builds a folder of two uploaded PDFs whose field
 * JSON is then written straight into the database, and it turns the first worksheet of a response
 * into rows of cell text. Each test calls Client before FolderWithTwoDocuments, because uploads
 * store their objects in that bucket. Each test class takes its own ApiFactory through
 * IClassFixture.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ALSAVAN.Ocr.Api.Persistence;
using Amazon.S3;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace Api.Tests;

/// <summary>Folders with two documents whose fields are set, and the sheets read back.</summary>
public abstract class ExportTestsBase
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, and the first 12 of them make the name
    /// unique per run. The field is static on a non-generic base, so both derived classes share one
    /// bucket within a run.
    /// </summary>
    protected static readonly string Bucket = "exports-" + Guid.NewGuid().ToString("N")[..12];
    protected readonly ApiFactory Factory;

    protected ExportTestsBase(ApiFactory factory) => Factory = factory;

    /// <summary>
    /// Called at the start of every test. It makes sure the bucket exists on the S3 server, then
    /// asks the factory for a client acting as user 1 with all "QLKLT" rights and this bucket as
    /// its storage.
    /// </summary>
    protected async Task<HttpClient> Client()
    {
        // ForcePathStyle puts the bucket in the URL path (ServiceURL/bucket) rather than in a
        // subdomain of the service host.
        using var s3 = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });
        await s3.PutBucketAsync(Bucket);
        return await Factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), bucket: Bucket);
    }

    /// <summary>A folder holding a.pdf (A-1, secret) and b.pdf (B-2), then the given extra files.</summary>
    protected async Task<(int folder, int[] ids)> FolderWithTwoDocuments(HttpClient client, string name, params string[] extra)
    {
        int folder = await client.CreateFolder(name);

        var form = new MultipartFormDataContent();
        // a.pdf and b.pdf always come first, so the rest of the helper and the tests rely on the
        // response listing documents in form order: ids[0] is a.pdf, ids[1] is b.pdf, and any
        // extra files start at ids[2].
        foreach (var file in new[] { "a.pdf", "b.pdf" }.Concat(extra))
        {
            // Each part is only the four bytes "%PDF" labelled application/pdf. These tests check
            // document rows and exported cells, never the file contents.
            var content = new ByteArrayContent("%PDF"u8.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            form.Add(content, "files", file);
        }
        // ReadEnvelope splits the response into the envelope code, its data and the whole body.
        // The body serves as the failure message when the code is not 200.
        var (code, data, body) = await (await client.PostAsync($"/api/cms/Document/UploadDocument?Id={folder}&Order=0", form)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        var ids = data.EnumerateArray().Select(d => d.GetProperty("id").GetInt32()).ToArray();

        // The field lists go straight into JsonContent, so the exports read exactly these values.
        // The second field has Type 2 and holds "true" or "false". The data export shows it as "X"
        // or an empty cell, while the check-grid exports show the raw text.
        await SetDocument(ids[0], null, "[{\"Code\":\"SoHieu\",\"Name\":\"Số hiệu\",\"Value\":\"A-1\",\"Children\":[]},{\"Code\":\"Mat\",\"Name\":\"Mật\",\"Value\":\"true\",\"Type\":2,\"Children\":[]}]");
        await SetDocument(ids[1], null, "[{\"Code\":\"SoHieu\",\"Name\":\"Số hiệu\",\"Value\":\"B-2\",\"Children\":[]},{\"Code\":\"Mat\",\"Name\":\"Mật\",\"Value\":\"false\",\"Type\":2,\"Children\":[]}]");
        return (folder, ids);
    }

    /// <summary>
    /// ExecuteUpdateAsync runs a set-based UPDATE inside a fresh DI scope, without loading or
    /// tracking the entity. JsonContent is always overwritten. Type is written only when a value is
    /// passed, so null leaves the stored type unchanged.
    /// </summary>
    protected async Task SetDocument(int id, TypeDocument? type, string jsonContent)
    {
        using var scope = Factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>();
        await db.Documents.Where(d => d.Id == id).ExecuteUpdateAsync(s => s.SetProperty(d => d.JsonContent, jsonContent));
        if (type != null)
            await db.Documents.Where(d => d.Id == id).ExecuteUpdateAsync(s => s.SetProperty(d => d.Type, type));
    }

    /// <summary>Posts and returns the cells (as text) of the first sheet's rows from row index `from`.</summary>
    protected static async Task<List<List<string>>> Sheet(HttpResponseMessage response, int from)
    {
        // Before parsing, the response must have succeeded and be labelled
        // application/vnd.ms-excel with an .xlsx file name. Trim strips the quotes that a
        // Content-Disposition file name may carry.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        Assert.Equal("application/vnd.ms-excel", response.Content.Headers.ContentType?.MediaType);
        Assert.EndsWith(".xlsx", response.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
        var sheet = new XSSFWorkbook(await response.Content.ReadAsStreamAsync()).GetSheetAt(0);
        var rows = new List<List<string>>();
        // The loop covers rows from `from` to LastRowNum inclusive. A missing row becomes an empty
        // list, so result index i is always sheet row from + i. For example, with from = 2, sheet
        // row 5 is rows[3].
        for (int r = from; r <= sheet.LastRowNum; r++)
        {
            var row = sheet.GetRow(r);
            // NPOI returns -1 as LastCellNum for a row without cells, and Math.Max clamps that to
            // an empty list. Missing cells become "" so later cells keep their column positions.
            rows.Add(row == null ? new List<string>() : Enumerable.Range(0, Math.Max((int)row.LastCellNum, 0)).Select(c => row.GetCell(c)?.ToString() ?? "").ToList());
        }
        return rows;
    }
}

public class DocumentExportTests(ApiFactory factory) : ExportTestsBase(factory), IClassFixture<ApiFactory>
{
    [Fact]
    public async Task The_document_data_exports_hold_the_folders_documents_in_order()
    {
        var client = await Client();
        var (folder, _) = await FolderWithTwoDocuments(client, "Data box");

        // One numbered row per document under the storage line; a checked box field is an X.
        var rows = await Sheet(await client.PostAsJsonAsync("/api/cms/Document/DocumentRenderingExcel",
            new { folderId = folder, templateName = "DocsRenderingExportChinhLy.xlsx", folderName = "Kho A" }), 2);
        Assert.Equal("Địa chỉ bảo quản: Kho A", rows[0][0]);
        Assert.Equal(new[] { "1", "A-1", "X" }, rows[3]);
        Assert.Equal(new[] { "2", "B-2", "" }, rows[4]);
        Assert.Equal(5, rows.Count);

        // The order numbers of the folder's documents, ten to a row, in either template.
        foreach (var exportType in new[] { 1, 2 })
        {
            // This export is read from sheet row 5 and must have exactly one row, whose first two
            // cells are the order numbers 1 and 2. The same holds for both exportType values.
            rows = await Sheet(await client.PostAsJsonAsync("/api/cms/Document/DocumentRenderingExcel2", new { folderId = folder, exportType }), 5);
            Assert.Equal(new[] { "1", "2" }, rows.Single().Take(2));
        }
    }

    [Fact]
    public async Task Uploads_land_in_their_folders()
    {
        var client = await Client();
        // Each route stores files under a folder taken from configuration: images and templates
        // under the web root, JSON under the working directory. The test builds the same folder
        // paths to find each stored file.
        var env = Factory.Services.GetRequiredService<IWebHostEnvironment>();
        var config = Factory.Services.GetRequiredService<IConfiguration>();
        var uploads = new[]
        {
            ("UploadImage", "logo.png", Path.Combine(env.WebRootPath, config["Upload:UploadImage"])),
            ("UploadJson", "fields.json", Path.Combine(Directory.GetCurrentDirectory(), config["Upload:UploadJson"])),
            ("UploadTemplate", "form.xlsx", Path.Combine(env.WebRootPath, "templates")),
        };
        foreach (var (route, name, folder) in uploads)
        {
            // Random GUID bytes make the content unique, so matching bytes on disk prove that the
            // stored file is this upload.
            var bytes = Guid.NewGuid().ToByteArray();
            var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "files", name } };
            var (code, data, body) = await (await client.PostAsync($"/api/cms/Upload/{route}", form)).ReadEnvelope();
            Assert.True(code == 200, body.ToString());
            // The data is a single stored file name, relative to that route's folder.
            var stored = Path.Combine(folder, data.EnumerateArray().Single().GetString());
            try
            {
                // The stored name must begin with the upload's name without its extension plus
                // "_". For example, "logo.png" is stored as "logo_…".
                Assert.StartsWith(Path.GetFileNameWithoutExtension(name) + "_", Path.GetFileName(stored));
                Assert.Equal(bytes, await File.ReadAllBytesAsync(stored));
            }
            finally
            {
                // Deleting in finally keeps failed asserts from leaving files in the web root or
                // the working directory.
                File.Delete(stored);
            }
        }

        // An uploaded SVG is served sandboxed, so no script inside it runs as this site.
        var svg = new MultipartFormDataContent { { new StringContent("<svg xmlns=\"http://www.w3.org/2000/svg\"/>"), "files", "logo.svg" } };
        string svgName = (await (await client.PostAsync("/api/cms/Upload/UploadImage", svg)).ReadEnvelope()).data.EnumerateArray().Single().GetString();
        // The SVG is fetched back from its static path under the image folder. The file is deleted
        // before the header assert so it goes away even when that check fails.
        var served = await client.GetAsync($"/{config["Upload:UploadImage"]}/{svgName}");
        File.Delete(Path.Combine(env.WebRootPath, config["Upload:UploadImage"], svgName));
        Assert.Equal("sandbox", Assert.Single(served.Headers.GetValues("Content-Security-Policy")));

        // A batch with a file of the wrong kind is not reported as a success.
        var rejected = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "files", "notes.txt" } };
        // A batch holding a .txt file sent to UploadTemplate must produce envelope code 600
        // instead of 200.
        Assert.Equal(600, (await (await client.PostAsync("/api/cms/Upload/UploadTemplate", rejected)).ReadEnvelope()).code);
    }

    [Fact]
    public async Task A_folder_export_of_a_folder_without_digitized_fields_or_documents_is_a_sheet_without_rows()
    {
        var client = await Client();
        // 987654 is a folder id that this test never creates. Rows may come back, but from row 1
        // on every cell must be empty text.
        var rows = await Sheet(await client.PostAsync("/api/cms/Document/ExportExcelCheckDocsAll/987654/0", null), 1);
        Assert.Empty(rows.SelectMany(row => row).Where(cell => cell != ""));
    }
}

/// <summary>A class (and database) of its own: the company-wide export reads every folder of the company.</summary>
public class CheckGridExportTests(ApiFactory factory) : ExportTestsBase(factory), IClassFixture<ApiFactory>
{
    [Fact]
    public async Task The_check_grid_exports_hold_one_row_per_document()
    {
        var client = await Client();
        // The two extra files become ids[2] (sohoa.pdf) and ids[3] (profile.pdf), next to the two
        // data documents.
        var (folder, ids) = await FolderWithTwoDocuments(client, "Grid box", "sohoa.pdf", "profile.pdf");
        // The folder's digitized fields (shared by its rows) and its profile record are not rows.
        await SetDocument(ids[2], TypeDocument.SOHOA, "[{\"Code\":\"MaHS\",\"Name\":\"Mã hồ sơ\",\"Value\":\"HS-01\"}]");
        // The JsonGenaral document's TieuDe value, "Hồ sơ 1", appears as the first column of the
        // V2 export below.
        await SetDocument(ids[3], TypeDocument.JsonGenaral, "[{\"Code\":\"TieuDe\",\"Name\":\"Tiêu đề\",\"Value\":\"Hồ sơ 1\",\"Children\":[]}]");
        // IsArc is set on the folder's archive record directly, before any of the exports read it.
        using (var scope = Factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>().Archives.Where(a => a.Id == folder)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.IsArc, true));

        // The caller's grid, without its columns not marked for export.
        var (code, grid, body) = await (await client.PostAsJsonAsync("/api/cms/Document/GetValue/2", new { archiveId = folder })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Deserializing into a dictionary keeps "columns" and "rows" as raw JSON. An extra SoHieu
        // column marked isExport is appended, then the columns and the unchanged rows are posted
        // as the export body.
        var table = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(grid.GetRawText());
        var columns = table["columns"].EnumerateArray().Select(c => (object)c).Append(new { field = "SoHieu", header = "Số hiệu", isExport = true });
        var rows = await Sheet(await client.PostAsJsonAsync($"/api/cms/Document/ExportExcelCheckDocs/{folder}/0", new { columns, rows = table["rows"] }), 1);
        // rows[0] is the header row. The last two cells of each data row are the path and the
        // appended SoHieu value.
        Assert.DoesNotContain("Nhập liệu", rows[0]);
        Assert.Equal(new[] { "Grid box/a.pdf", "A-1" }, rows[1].TakeLast(2));
        Assert.Equal(new[] { "Grid box/b.pdf", "B-2" }, rows[2].TakeLast(2));

        rows = await Sheet(await client.PostAsync($"/api/cms/Document/ExportExcelCheckDocsAll/{folder}/0", null), 1);
        // Header trace: the SOHOA document's field comes first, then the document fields, then the
        // path and the file name. Every document row repeats the folder's HS-01. A count of 3 is
        // the header plus a.pdf and b.pdf.
        Assert.Equal(new[] { "Mã hồ sơ", "Số hiệu", "Mật", "Đường dẫn", "Tên file" }, rows[0]);
        Assert.Equal(new[] { "HS-01", "A-1", "true", "Grid box/a.pdf", "a.pdf" }, rows[1]);
        Assert.Equal(new[] { "HS-01", "B-2", "false", "Grid box/b.pdf", "b.pdf" }, rows[2]);
        Assert.Equal(3, rows.Count);

        // This export takes no folder id. A count of 3 means it found only this folder's two data
        // documents, with the JsonGenaral title in the first column.
        rows = await Sheet(await client.PostAsync("/api/cms/Document/ExportExcelCheckDocsAllV2", null), 1);
        Assert.Equal(new[] { "Tiêu đề", "Số hiệu", "Mật", "Đường dẫn", "Tên file" }, rows[0]);
        Assert.Equal(new[] { "Hồ sơ 1", "A-1", "true", "Grid box/a.pdf", "a.pdf" }, rows[1]);
        Assert.Equal(new[] { "Hồ sơ 1", "B-2", "false", "Grid box/b.pdf", "b.pdf" }, rows[2]);
        Assert.Equal(3, rows.Count);
    }
}
