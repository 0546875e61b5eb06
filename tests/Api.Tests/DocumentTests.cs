/*
 * Integration tests of the document endpoints. They cover uploading at a given order, listing and
 * reading back, the check grid over a folder tree, replacing, moving and deleting files, and
 * downloading several files as one zip. Each test first calls Client, which creates two buckets
 * for this run and a client whose default storage is Bucket while its type-2 folders use Bucket2.
 * Tests compare API results with objects read directly through a shared AmazonS3Client, and some
 * write document columns straight into the database to set up state. Object and Exists default to
 * Bucket, so tests on type-2 folders pass Bucket2.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ALSAVAN.Ocr.Api.Persistence;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Api.Tests;

public class DocumentTests : IClassFixture<ApiFactory>
{
    // Buckets of this run: the S3 server keeps objects between runs.
    private static readonly string Bucket = "documents-" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>The storage of type-2 folders (listStorages of the token).</summary>
    private static readonly string Bucket2 = Bucket + "-2";
    private readonly ApiFactory _factory;
    /// <summary>
    /// One client per class instance, pointed at the same endpoint as the API, so the tests see the
    /// objects the API wrote.
    /// </summary>
    private readonly AmazonS3Client _s3 = new("test", "test", new AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });

    public DocumentTests(ApiFactory factory) => _factory = factory;

    private async Task<HttpClient> Client()
    {
        await _s3.PutBucketAsync(Bucket);
        await _s3.PutBucketAsync(Bucket2);
        // The storage entry names type 2, Bucket2 and the same "test" key pair that _s3 uses.
        return await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), bucket: Bucket, listStorages: $"2::{Bucket2}::test::test");
    }

    /// <summary>
    /// Builds one "files" part per (name, text), encoded as UTF-8 and labelled application/pdf
    /// whatever the text. This lets downloaded contents be compared as strings.
    /// </summary>
    private static MultipartFormDataContent Files(params (string name, string text)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, text) in files)
        {
            var content = new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(text));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
            form.Add(content, "files", name);
        }
        return form;
    }

    /// <summary>
    /// Fails the test unless the envelope code is 200. Otherwise it returns data, the created
    /// documents in form order, which the tests index as [0] and [1].
    /// </summary>
    private static async Task<JsonElement> Upload(HttpClient client, int folderId, int order, params (string, string)[] files)
    {
        var (code, data, body) = await (await client.PostAsync($"/api/cms/Document/UploadDocument?Id={folderId}&Order={order}", Files(files))).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        return data;
    }

    private static async Task<JsonElement> Read(HttpClient client, int id)
    {
        var (code, data, body) = await (await client.GetAsync($"/api/cms/Document/{id}")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        return data;
    }

    private async Task<string> Object(string key, string bucket = null)
    {
        // Reads the whole object as text. The bucket defaults to Bucket.
        using var response = await _s3.GetObjectAsync(bucket ?? Bucket, key);
        return await new StreamReader(response.ResponseStream).ReadToEndAsync();
    }

    /// <summary>
    /// Lists objects under the key as a prefix and requires an exact key match, so a longer key
    /// with the same prefix does not count. The ?. and == true turn a null or empty listing into
    /// false.
    /// </summary>
    private async Task<bool> Exists(string key, string bucket = null) =>
        (await _s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket ?? Bucket, Prefix = key })).S3Objects?.Any(o => o.Key == key) == true;

    [Fact]
    public async Task Uploads_are_placed_before_the_given_order_listed_and_read_back()
    {
        var client = await Client();
        int folder = await client.CreateFolder("Upload box", type: 2);
        await Upload(client, folder, 0, ("b.pdf", "bbb"), ("c.pdf", "ccc"));
        // Order trace: b and c uploaded at order 0 become 1 and 2. Uploading a at order 2 takes 2
        // and moves c to 3, giving b, a, c.
        var first = (await Upload(client, folder, 2, ("a.pdf", "aaa")))[0];

        var (code, page, body) = await (await client.GetAsync($"/api/cms/Document/GetByPage/{folder}?page=1&page_size=10")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        Assert.Equal(new[] { "b.pdf", "a.pdf", "c.pdf" }, page.EnumerateArray().Select(d => d.GetProperty("fileName").GetString()));
        Assert.Equal(new[] { 1, 2, 3 }, page.EnumerateArray().Select(d => d.GetProperty("orderNumber").GetInt32()));

        var read = await Read(client, first.GetProperty("id").GetInt32());
        Assert.Equal("Upload box/a.pdf", read.GetProperty("path").GetString());
        // The folder has type 2, so the object is in Bucket2 under "folder name/file name".
        Assert.Equal("aaa", await Object("Upload box/a.pdf", Bucket2));

        // The folder's table of contents is its TOCEntry document, read from the folder's storage.
        using (var scope = _factory.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>().Documents
                .Where(d => d.Id == first.GetProperty("id").GetInt32())
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.Type, ALSAVAN.Shared.Common.Enums.ApiEnums.TypeDocument.TOCEntry));
        // The result is a serialized pair: item1 is the file name and item2 is the file's bytes in
        // base64. Those bytes are read from Bucket2, because the folder has type 2.
        var (tocCode, toc, tocBody) = await (await client.GetAsync($"/api/cms/Document/tableOfContents/{folder}")).ReadEnvelope();
        Assert.True(tocCode == 200, tocBody.ToString());
        Assert.Equal("a.pdf", toc.GetProperty("item1").GetString());
        Assert.Equal("aaa", System.Text.Encoding.UTF8.GetString(toc.GetProperty("item2").GetBytesFromBase64()));

        // Asked with the folder id and 0, the endpoint returns an object whose folderId is that
        // folder.
        var (arcCode, arc, arcBody) = await (await client.GetAsync($"/api/cms/Document/getDocumentArc/{folder}/0")).ReadEnvelope();
        Assert.True(arcCode == 200, arcBody.ToString());
        Assert.Equal(folder, arc.GetProperty("folderId").GetInt32());
    }

    [Fact]
    public async Task An_upload_into_a_folder_that_does_not_exist_answers_404()
    {
        var client = await Client();
        // The envelope reports 404 for a folder id this test never created.
        var (code, _, _) = await (await client.PostAsync("/api/cms/Document/UploadDocument?Id=987654&Order=0", Files(("x.pdf", "x")))).ReadEnvelope();
        Assert.Equal(404, code);
    }

    [Fact]
    public async Task The_check_grid_holds_one_row_per_document_of_each_leaf_folder()
    {
        var client = await Client();
        // A root with two child folders. left holds l.pdf and n.pdf and right holds r.pdf, so a
        // grid over root has to reach documents in both leaves.
        int root = await client.CreateFolder("Grid root");
        int left = await client.CreateFolder("Grid left", root);
        int right = await client.CreateFolder("Grid right", root);
        var uploaded = await Upload(client, left, 0, ("l.pdf", "l"), ("n.pdf", "n"));
        int l = uploaded[0].GetProperty("id").GetInt32(), unfilled = uploaded[1].GetProperty("id").GetInt32();
        int r = (await Upload(client, right, 0, ("r.pdf", "r")))[0].GetProperty("id").GetInt32();
        using (var scope = _factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>();
            // Only l and r receive field JSON. n.pdf stays unfilled. The second field has no Code,
            // and JsonGeneralData adds STT = 7.
            foreach (var (id, value) in new[] { (l, "left value"), (r, "right value") })
                await db.Documents.Where(d => d.Id == id).ExecuteUpdateAsync(s => s
                    .SetProperty(d => d.JsonContent, $"[{{\"Code\":\"SoHieu\",\"Name\":\"Số hiệu\",\"Value\":\"{value}\"}},{{\"Name\":\"Ghi chú\",\"Value\":\"-\"}}]")
                    .SetProperty(d => d.JsonGeneralData, "[{\"Code\":\"STT\",\"Name\":\"STT\",\"Value\":\"7\"}]"));
        }

        // The header columns must include STT, the code taken from JsonGeneralData.
        var (headerCode, header, _) = await (await client.GetAsync("/api/cms/Document/GetHeader/0")).ReadEnvelope();
        Assert.Equal(200, headerCode);
        Assert.Contains(header.GetProperty("columns").EnumerateArray(), c => c.GetProperty("field").GetString() == "STT");

        var (code, grid, body) = await (await client.PostAsJsonAsync("/api/cms/Document/GetValue/2", new { archiveId = root })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Each row is keyed by field code, plus Id and Path. Path joins the folder names from the
        // root, as in "Grid root/Grid left/l.pdf".
        var rows = grid.GetProperty("rows").EnumerateArray().ToList();
        // A document whose form is not filled in yet keeps its row; a field without a code has no column.
        Assert.Equal(3, rows.Count);
        Assert.Equal("Grid root/Grid left/n.pdf", Assert.Single(rows, row => row.GetProperty("Id").GetInt32() == unfilled).GetProperty("Path").GetString());
        var left_ = Assert.Single(rows, row => row.GetProperty("Id").GetInt32() == l);
        Assert.Equal("left value", left_.GetProperty("SoHieu").GetString());
        Assert.Equal("7", left_.GetProperty("STT").GetString());
        Assert.Equal("Grid root/Grid left/l.pdf", left_.GetProperty("Path").GetString());
        Assert.Equal("right value", Assert.Single(rows, row => row.GetProperty("Id").GetInt32() == r).GetProperty("SoHieu").GetString());
    }

    [Fact]
    public async Task A_replaced_file_is_read_back_from_the_bucket_under_its_new_name()
    {
        var client = await Client();
        // The folder name contains the old file name, so the expected path checks that only the
        // last segment changes: "old.pdf scans/new.pdf", not "new.pdf scans/new.pdf".
        int folder = await client.CreateFolder("old.pdf scans");
        int id = (await Upload(client, folder, 0, ("old.pdf", "old")))[0].GetProperty("id").GetInt32();

        var form = Files(("new.pdf", "new content"));
        // The folder has the default type, so the new object is in Bucket and the old key must be
        // gone from it.
        var (code, _, body) = await (await client.PutAsync($"/api/cms/Document/ChangeDocument/{id}", form)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());

        var read = await Read(client, id);
        Assert.Equal("new.pdf", read.GetProperty("fileName").GetString());
        Assert.Equal("old.pdf scans/new.pdf", read.GetProperty("path").GetString());
        Assert.Equal("new content", await Object("old.pdf scans/new.pdf"));
        Assert.False(await Exists("old.pdf scans/old.pdf"));
    }

    [Fact]
    public async Task A_document_moves_to_another_folder_and_another_is_deleted_in_the_folders_storage()
    {
        var client = await Client();
        int from = await client.CreateFolder("Move from", type: 2);
        int to = await client.CreateFolder("Move to", type: 2);
        var uploaded = await Upload(client, from, 0, ("m.pdf", "move me"), ("d.pdf", "delete me"));
        int moved = uploaded[0].GetProperty("id").GetInt32(), deleted = uploaded[1].GetProperty("id").GetInt32();

        // A user of another company cannot move the folder's documents.
        var stranger = await _factory.ClientFor(2, ApiFactory.AllRights("QLKLT"), ApiFactory.CompanyId + 1, Bucket, $"2::{Bucket2}::test::test");
        await stranger.PostAsJsonAsync($"/api/cms/Document/MoveData/{to}", new[] { await Read(client, moved) });
        Assert.Equal(from, (await Read(client, moved)).GetProperty("folderId").GetInt32());

        // MoveData takes an array of whole document objects, as read back from the API.
        var (code, _, body) = await (await client.PostAsJsonAsync($"/api/cms/Document/MoveData/{to}", new[] { await Read(client, moved) })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        var read = await Read(client, moved);
        Assert.Equal(to, read.GetProperty("folderId").GetInt32());
        Assert.Equal("move me", await Object("Move to/m.pdf", Bucket2));
        Assert.False(await Exists("Move from/m.pdf", Bucket2));
        // Moving into its own folder leaves it as it is; a move whose object is gone fails and the document stays.
        Assert.Equal(200, (await (await client.PostAsJsonAsync($"/api/cms/Document/MoveData/{to}", new[] { read })).ReadEnvelope()).code);
        // With its object deleted, a move back to "from" must not return 200, and the document's
        // folderId must stay "to".
        await _s3.DeleteObjectAsync(Bucket2, "Move to/m.pdf");
        Assert.NotEqual(200, (await (await client.PostAsJsonAsync($"/api/cms/Document/MoveData/{from}", new[] { read })).ReadEnvelope()).code);
        Assert.Equal(to, (await Read(client, moved)).GetProperty("folderId").GetInt32());

        (code, _, body) = await (await client.DeleteAsync($"/api/cms/Document/{deleted}")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // After DELETE the document still reads back, with status 99, and its object is removed
        // from Bucket2.
        Assert.Equal(99, (await Read(client, deleted)).GetProperty("status").GetInt32());
        Assert.False(await Exists("Move from/d.pdf", Bucket2));
    }

    [Fact]
    public async Task Two_documents_download_as_one_zip_from_the_folders_storage()
    {
        var client = await Client();
        int folder = await client.CreateFolder("Zip box", type: 2);
        var uploaded = await Upload(client, folder, 0, ("one.pdf", "first"), ("two.pdf", "second"));
        var documents = new[] { await Read(client, uploaded[0].GetProperty("id").GetInt32()), await Read(client, uploaded[1].GetProperty("id").GetInt32()) };

        // The body is an array of whole document objects. The response must be a zip read from the
        // folder's storage, Bucket2.
        var response = await client.PostAsJsonAsync("/api/cms/Document/DownloadMultiFile", documents);
        Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        // Entries are keyed by Name, the entry's file name without any directory. Each one is read
        // as text to compare with the uploaded strings.
        var entries = zip.Entries.ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd());
        Assert.Equal("first", entries["one.pdf"]);
        Assert.Equal("second", entries["two.pdf"]);
    }
}
