/*
 * Runs the archive-folder routes end to end as users 1 to 4. Every user holds all QLKLT rights, so
 * any difference in what a user may do comes from the permission lists kept on the folders.
 * Folders are made through the API, while documents are written straight into the database through
 * a scoped DbContext. Results are read back through the envelope code and data, the database, and
 * the S3 server. All tests share one host and one database, so each test uses folder names of its
 * own and checks for particular ids rather than counting rows.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Shared.Common.Enums;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Api.Tests;

/// <summary>
/// The class fixture builds one ApiFactory for all tests here, so folders and documents from
/// earlier tests stay in the shared database.
/// </summary>
public class ArchivesTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public ArchivesTests(ApiFactory factory) => _factory = factory;

    /// <summary>
    /// Every action 0 to 7 on QLKLT; the optional bucket goes into the token for the upload test.
    /// </summary>
    private Task<HttpClient> Client(long userId, string bucket = null) =>
        _factory.ClientFor(userId, ApiFactory.AllRights("QLKLT"), bucket: bucket);

    private static async Task<JsonElement> Folder(HttpClient client, int id)
    {
        var (code, data, body) = await (await client.GetAsync($"/api/cms/Archives/{id}")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        return data;
    }

    /// <summary>
    /// Each call opens its own scope, so each piece of work gets its own DbContext, which is
    /// disposed when the work is done.
    /// </summary>
    private async Task InDb(Func<ALSAVANDbContext, Task> work)
    {
        using var scope = _factory.Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>());
    }

    private Task AddDocuments(params Document[] documents) => InDb(db =>
    {
        // Sets each document to the company that ClientFor puts in every token, so the documents
        // belong to the same company as the signed-in users.
        foreach (var d in documents) d.CompanyId = ApiFactory.CompanyId;
        db.Documents.AddRange(documents);
        return db.SaveChangesAsync();
    });

    [Fact]
    public async Task Two_nested_folders_read_back_as_a_tree()
    {
        var client = await Client(1);
        int root = await client.CreateFolder("Tree root");
        int child = await client.CreateFolder("Tree child", root);

        // The type 1 page must hold the root but not the child, and parentFolder/1 must list the
        // root.
        var (_, page, _) = await (await client.GetAsync("/api/cms/Archives/GetByPage/1?page=1&page_size=50")).ReadEnvelope();
        Assert.Contains(page.EnumerateArray(), f => f.GetProperty("id").GetInt32() == root);
        Assert.DoesNotContain(page.EnumerateArray(), f => f.GetProperty("id").GetInt32() == child);

        var (_, parents, _) = await (await client.GetAsync("/api/cms/Archives/parentFolder/1")).ReadEnvelope();
        Assert.Contains(parents.EnumerateArray(), f => f.GetProperty("id").GetInt32() == root);

        // The SubFolder reply is the root itself with its children under subFolder; Single
        // requires exactly one child.
        var (code, sub, body) = await (await client.GetAsync($"/api/cms/Archives/SubFolder/{root}")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        Assert.Equal(root, sub.GetProperty("id").GetInt32());
        Assert.Equal(child, Assert.Single(sub.GetProperty("subFolder").EnumerateArray()).GetProperty("id").GetInt32());

        Assert.Equal(root, (await Folder(client, child)).GetProperty("parentId").GetInt32());
        var (_, dropdown, _) = await (await client.GetAsync("/api/cms/Archives/Dropdown")).ReadEnvelope();
        Assert.Contains(dropdown.EnumerateArray(), f => f.GetProperty("id").GetInt32() == child);
    }

    /// <summary>
    /// Returns only the envelope code; the tests compare it with 200 for a user who is let in and
    /// 223 for one who is not.
    /// </summary>
    private static async Task<int> CheckPermission(HttpClient client, int id) =>
        (await (await client.GetAsync($"/api/cms/Archives/checkPermistion/{id}")).ReadEnvelope()).code;

    /// <summary>
    /// A permission entry of type 1 naming one user id, with Editor as the role unless another is
    /// given.
    /// </summary>
    private static object UserRight(long userId, ApiEnums.DocumentUserType type = ApiEnums.DocumentUserType.Editor) =>
        new { permissionType = 1, permissionTypeId = new[] { userId }, documentUserType = (int)type };

    [Fact]
    public async Task Rights_given_on_save_reach_the_parent_and_follow_an_edit_down_to_subfolders()
    {
        var owner = await Client(1);
        var second = await Client(2);
        var third = await Client(3);
        int parent = await owner.CreateFolder("Rights parent");
        // Only the child carries a list (users 1 and 2), yet the parent is created first without
        // one. User 2 then gets 200 on the child and 223 on the parent, and user 3 gets 223 on the
        // child.
        int child = await owner.CreateFolder("Rights child", parent, permissions: new[] { UserRight(1), UserRight(2) });

        Assert.Equal(200, await CheckPermission(second, child));
        Assert.Equal(223, await CheckPermission(second, parent));
        Assert.Equal(223, await CheckPermission(third, child));
        // The parent lists every user of its subfolders, so the second user sees it in the tree.
        var (_, roots, _) = await (await second.GetAsync("/api/cms/Archives/parentFolder/1")).ReadEnvelope();
        Assert.Contains(roots.EnumerateArray(), f => f.GetProperty("id").GetInt32() == parent);

        // An edit of the parent hands its permission list down to the subfolder.
        var (code, _, body) = await (await owner.PostAsJsonAsync("/api/cms/Archives/1", new
        {
            id = parent, name = "Rights parent", parentId = 0, level = 1, listArchivesPermission = new[] { UserRight(1), UserRight(3) },
        })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // The parent's new list names users 1 and 3. Afterwards user 3 is let into the child and
        // user 2 is turned away, so the child's list was replaced by the parent's list, not merged
        // with it.
        Assert.Equal(200, await CheckPermission(third, child));
        Assert.Equal(223, await CheckPermission(second, child));

        (code, _, body) = await (await owner.PostAsJsonAsync("/api/cms/Archives/removeUserPermission", new { userId = 3 })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Once removeUserPermission has run for user 3, user 3 is turned away from the child
        // again.
        Assert.Equal(223, await CheckPermission(third, child));
    }

    [Fact]
    public async Task A_folder_holding_a_document_below_it_is_not_deleted_an_empty_one_is_with_its_subfolders()
    {
        var client = await Client(1);
        int full = await client.CreateFolder("Delete full");
        int fullLeaf = await client.CreateFolder("Delete full leaf", full);
        // The document sits two levels down, in the leaf below full, and that alone is enough to
        // block the delete of full.
        await AddDocuments(new Document { FileName = "kept.pdf", FolderId = fullLeaf });
        int empty = await client.CreateFolder("Delete empty");
        int emptyLeaf = await client.CreateFolder("Delete empty leaf", empty);

        var (code, _, body) = await (await client.DeleteAsync($"/api/cms/Archives/{full}")).ReadEnvelope();
        Assert.Equal(211, code);
        Assert.Contains("không thể xóa", body.GetProperty("meta").GetProperty("error_message").GetString());
        // The refused folder keeps status 1.
        Assert.Equal(1, (await Folder(client, full)).GetProperty("status").GetInt32());

        (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Archives/DeleteMultipleData", new[] { empty })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // DeleteMultipleData takes an array of ids. The one id given sets status 99 on the folder
        // and on its leaf, and the folder drops out of the parentFolder list.
        Assert.Equal(99, (await Folder(client, empty)).GetProperty("status").GetInt32());
        Assert.Equal(99, (await Folder(client, emptyLeaf)).GetProperty("status").GetInt32());
        var (_, roots, _) = await (await client.GetAsync("/api/cms/Archives/parentFolder/1")).ReadEnvelope();
        Assert.DoesNotContain(roots.EnumerateArray(), f => f.GetProperty("id").GetInt32() == empty);
    }

    [Fact]
    public async Task Reviewers_sign_off_in_turn_and_others_are_refused()
    {
        var owner = await Client(1);
        int folder = await owner.CreateFolder("Review folder", permissions: new[]
        {
            UserRight(1), UserRight(2, ApiEnums.DocumentUserType.CHECK1), UserRight(3, ApiEnums.DocumentUserType.CHECK2),
        });

        // Posts { id, isCheck = true } for this test's folder to the given route and returns only
        // the envelope code.
        async Task<int> SignOff(HttpClient client, string route) =>
            (await (await client.PostAsJsonAsync($"/api/cms/Archives/{route}", new { id = folder, isCheck = true })).ReadEnvelope()).code;

        // User 4 is not in the folder's list and gets 500. Then user 2 (CHECK1) and user 3
        // (CHECK2) sign on saveDataCheck, and user 2 signs again on saveDataCheckArc.
        Assert.Equal(500, await SignOff(await Client(4), "saveDataCheck"));
        Assert.Equal(200, await SignOff(await Client(2), "saveDataCheck"));
        Assert.Equal(200, await SignOff(await Client(3), "saveDataCheck"));
        Assert.Equal(200, await SignOff(await Client(2), "saveDataCheckArc"));

        // Each sign-off sets its own flag and user: isCheck1 with user 2, isCheck2 with user 3,
        // and isCheckArc1 from the archive route. No CHECK2 user took the archive route, so
        // isCheckArc2 stays null.
        var read = await Folder(owner, folder);
        Assert.True(read.GetProperty("isCheck1").GetBoolean());
        Assert.Equal(2, read.GetProperty("userCheck1").GetInt64());
        Assert.True(read.GetProperty("isCheck2").GetBoolean());
        Assert.Equal(3, read.GetProperty("userCheck2").GetInt64());
        Assert.True(read.GetProperty("isCheckArc1").GetBoolean());
        Assert.Equal(JsonValueKind.Null, read.GetProperty("isCheckArc2").ValueKind);
    }

    [Fact]
    public async Task Recounts_sum_a_folders_documents_into_it_and_its_parents()
    {
        var client = await Client(1);
        int root = await client.CreateFolder("Count root");
        int leaf = await client.CreateFolder("Count leaf", root);
        await AddDocuments(
            new Document { FileName = "a.pdf", FolderId = leaf, OcrStatus = ApiEnums.StatusOcr.Done, CheckStatus = ApiEnums.StatusCheck.Done, NumberPage = 3, Type = ApiEnums.TypeDocument.BlockRemoval },
            new Document { FileName = "b.pdf", FolderId = leaf, OcrStatus = ApiEnums.StatusOcr.Waiting, NumberPage = 2 },
            new Document { FileName = "t.docx", FolderId = leaf, OcrStatus = ApiEnums.StatusOcr.Done, NumberPage = 10, Type = ApiEnums.TypeDocument.Template });

        void AssertCounts(JsonElement f, int files, int ocr, int check, int pages)
        {
            Assert.Equal(files, f.GetProperty("numberFile").GetInt32());
            Assert.Equal(ocr, f.GetProperty("numberFileOcr").GetInt32());
            Assert.Equal(check, f.GetProperty("numberFileCheck").GetInt32());
            Assert.Equal(pages, f.GetProperty("numberPage").GetInt64());
        }

        var (code, _, body) = await (await client.PutAsync($"/api/cms/Archives/UpdateNumberFile/{leaf}", null)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Trace: a.pdf (Done, checked, 3 pages) and b.pdf (Waiting, 2 pages) count, and the
        // Template t.docx does not, which gives 2 files, 1 OCR, 1 checked and 3+2=5 pages. The
        // root holds no documents itself, so it shows the same sums.
        AssertCounts(await Folder(client, leaf), 2, 1, 1, 5);
        AssertCounts(await Folder(client, root), 2, 1, 1, 5);

        // The database function recounts every folder of the company and type at once.
        await AddDocuments(new Document { FileName = "c.pdf", FolderId = leaf, OcrStatus = ApiEnums.StatusOcr.Inprocess, NumberPage = 1 });
        (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Archives/updateChildrenFolders", new { id = root, name = "Count root", type = 1 })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // c.pdf (Inprocess, 1 page) raises the totals to 3 files, 2 OCR and 6 pages, so a document
        // in Inprocess counts toward numberFileOcr as well.
        AssertCounts(await Folder(client, leaf), 3, 2, 1, 6);
        AssertCounts(await Folder(client, root), 3, 2, 1, 6);
    }

    [Fact]
    public async Task A_wrong_folder_password_is_refused_and_the_right_one_opens_its_subfolders_too()
    {
        var client = await Client(1);
        int root = await client.CreateFolder("Locked root");
        int leaf = await client.CreateFolder("Locked leaf", root);

        // The password is set on the root, with setPasswordForSub, and then checked on the leaf,
        // so the leaf carries the root's password.
        var (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Archives/setFolderPassword",
            new { folderId = root, password = "s3cret", activePassword = true, setPasswordForSub = true })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());

        (code, _, body) = await (await client.PostAsJsonAsync("/api/cms/Archives/checkFolderPassword", new { folderId = leaf, password = "wrong" })).ReadEnvelope();
        // A wrong password gets 214 and this exact message, not a 200 with isValid false.
        Assert.Equal(214, code);
        Assert.Equal("Mật khẩu không chính xác!", body.GetProperty("meta").GetProperty("error_message").GetString());

        var (okCode, data, okBody) = await (await client.PostAsJsonAsync("/api/cms/Archives/checkFolderPassword", new { folderId = leaf, password = "s3cret" })).ReadEnvelope();
        Assert.True(okCode == 200, okBody.ToString());
        Assert.True(data.GetProperty("isValid").GetBoolean());
        // Kept salted, not as the bare MD5 of its text.
        await InDb(async db => Assert.NotEqual(Convert.ToHexString(System.Security.Cryptography.MD5.HashData("s3cret"u8)).ToLowerInvariant(),
            (await db.Archives.SingleAsync(a => a.Id == leaf)).Password));
    }

    /// <summary>
    /// Each file goes in as a "formFiles" part named by the last segment of its key, followed by a
    /// "keys" part with the full key, so files and keys are added in the same order.
    /// </summary>
    private static MultipartFormDataContent Files(params (string key, string content)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (key, content) in files)
        {
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(content)), "formFiles", Path.GetFileName(key));
            form.Add(new StringContent(key), "keys");
        }
        return form;
    }

    [Fact]
    public async Task Uploaded_files_land_in_the_bucket_and_as_documents_of_their_folders()
    {
        // A new bucket for each run, so listing it shows only this test's objects.
        string bucket = "archives-" + Guid.NewGuid().ToString("N")[..8];
        // Uses the same "test" keys that ClientFor puts in the token; path-style addressing is
        // needed to reach the local S3 server by URL.
        using var s3 = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });
        await s3.PutBucketAsync(bucket);
        var client = await Client(1, bucket);
        int root = await client.CreateFolder("Upload root");
        int leaf = await client.CreateFolder("Upload leaf", root);

        // Files uploaded to the leaf are stored under the names of its folder chain, "Upload
        // root/Upload leaf/".
        var (code, _, body) = await (await client.PostAsync($"/api/cms/Archives/UploadFile/{leaf}", Files(("a-001.pdf", "one"), ("a-002.pdf", "two")))).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Keys below the root name a new folder, made once for both files.
        (code, _, body) = await (await client.PostAsync($"/api/cms/Archives/UploadFolderToArchive/{root}", Files(("Batch/x.pdf", "x"), ("Batch/y.pdf", "y")))).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // A key that climbs out of the root is refused, and nothing of it is stored.
        Assert.Equal(400, (await (await client.PostAsync($"/api/cms/Archives/UploadFolderToArchive/{root}", Files(("../Elsewhere/z.pdf", "z")))).ReadEnvelope()).code);
        (code, _, body) = await (await client.PostAsync("/api/cms/Archives/UploadFolder/1", Files(("Loose/p.pdf", "p"), ("Loose/q.pdf", "q")))).ReadEnvelope();
        Assert.True(code == 200, body.ToString());

        // Six keys are expected: the refused "../Elsewhere/z.pdf" must not be among them, and
        // "Loose/..." sits at the top because UploadFolder/1 has no parent folder.
        var keys = (await s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket })).S3Objects.Select(o => o.Key).ToList();
        string[] expected = { "Upload root/Upload leaf/a-001.pdf", "Upload root/Upload leaf/a-002.pdf", "Upload root/Batch/x.pdf", "Upload root/Batch/y.pdf", "Loose/p.pdf", "Loose/q.pdf" };
        // Both sides are sorted with the ordinal comparer, because the test does not depend on the
        // order in which keys are listed.
        Assert.Equal(expected.OrderBy(k => k, StringComparer.Ordinal), keys.OrderBy(k => k, StringComparer.Ordinal));
        using var stored = await s3.GetObjectAsync(bucket, "Upload root/Upload leaf/a-002.pdf");
        Assert.Equal("two", await new StreamReader(stored.ResponseStream).ReadToEndAsync());

        await InDb(async db =>
        {
            // Single proves that "Batch" was made once under the root for both files, and that
            // "Loose" was made once.
            var batch = Assert.Single(await db.Archives.Where(a => a.ParentId == root && a.Name == "Batch").ToListAsync());
            var loose = Assert.Single(await db.Archives.Where(a => a.Name == "Loose").ToListAsync());
            var documents = await db.Documents.Where(d => d.FolderId == leaf || d.FolderId == batch.Id || d.FolderId == loose.Id).OrderBy(d => d.Path).ToListAsync();
            // Every stored S3 key appears as the Path of a document in the matching folder.
            Assert.Equal(expected.OrderBy(k => k, StringComparer.Ordinal), documents.Select(d => d.Path).OrderBy(k => k, StringComparer.Ordinal));
            Assert.All(documents, d => Assert.Equal(ApiFactory.CompanyId, d.CompanyId));
        });
    }
}
