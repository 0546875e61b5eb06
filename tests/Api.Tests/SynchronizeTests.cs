/*
 * Integration tests that seed an S3-compatible bucket with object keys, point an authenticated API
 * client at it for one company, call the synchronize routes, and check the resulting folder tree
 * through the API and the stored rows through the database context. Each test uses its own company
 * id and a freshly named bucket, so row counts filtered by company see only that test's data.
 * Running a sync a second time and comparing counts shows that already imported keys are not
 * imported again.
 */
using System.Text.Json;
using ALSAVAN.Ocr.Api.Persistence;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Api.Tests;

public class SynchronizeTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public SynchronizeTests(ApiFactory factory) => _factory = factory;

    /// <summary>A new bucket holding the given keys (a key ending in '/' is a folder marker).</summary>
    private static async Task<string> Bucket(params string[] keys)
    {
        // The name is "sync-" plus the first 8 hex characters of a new GUID, so each call gets a
        // separate bucket.
        string bucket = "sync-" + Guid.NewGuid().ToString("N")[..8];
        using var s3 = S3();
        await s3.PutBucketAsync(bucket);
        await Put(bucket, keys);
        return bucket;
    }

    /// <summary>
    /// ForcePathStyle puts the bucket name in the URL path, so every request goes to the single
    /// ServiceURL host.
    /// </summary>
    private static AmazonS3Client S3() =>
        new("test", "test", new AmazonS3Config { ServiceURL = ApiFactory.S3Url, ForcePathStyle = true });

    private static async Task Put(string bucket, params string[] keys)
    {
        using var s3 = S3();
        // Folder markers get an empty body; every other object gets its own key as content.
        foreach (var key in keys)
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = key.EndsWith("/") ? "" : key });
    }

    /// <summary>
    /// A new DI scope per call gives each check its own DbContext, so no entities tracked by an
    /// earlier check are reused.
    /// </summary>
    private async Task<T> InDb<T>(Func<ALSAVANDbContext, Task<T>> work)
    {
        using var scope = _factory.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>());
    }

    /// <summary>
    /// Returns the archive and document counts for one company as a tuple, so a whole before and
    /// after state compares with one Assert.Equal.
    /// </summary>
    private Task<(int archives, int documents)> Counts(int companyId) => InDb(async db =>
        (await db.Archives.CountAsync(a => a.CompanyId == companyId), await db.Documents.CountAsync(d => d.CompanyId == companyId)));

    /// <summary>
    /// Single throws if the name is missing or appears more than once, so this lookup also asserts
    /// that the name is unique.
    /// </summary>
    private static int IdOf(JsonElement folders, string name) =>
        folders.EnumerateArray().Single(f => f.GetProperty("name").GetString() == name).GetProperty("id").GetInt32();

    [Fact]
    public async Task Archives_route_rebuilds_nested_folders_and_ordered_documents_once()
    {
        const int company = 21;
        // page10 and page2 sit in the same folder to test ordering: an ordinal string sort would
        // put page10 first, but the test expects page2 as order 1 and page10 as order 2.
        string bucket = await Bucket("Box A/", "Box A/Box B/", "Box A/Box B/page10.pdf", "Box A/Box B/page2.pdf", "Box A/cover.pdf");
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), company, bucket);

        var (code, _, body) = await (await client.GetAsync("/api/cms/Archives/SynchronizeData/1")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());

        var (_, roots, _) = await (await client.GetAsync("/api/cms/Archives/parentFolder/1")).ReadEnvelope();
        int boxA = IdOf(roots, "Box A");
        var (_, sub, _) = await (await client.GetAsync($"/api/cms/Archives/SubFolder/{boxA}")).ReadEnvelope();
        var boxB = Assert.Single(sub.GetProperty("subFolder").EnumerateArray());
        Assert.Equal("Box B", boxB.GetProperty("name").GetString());
        Assert.Equal(boxA, boxB.GetProperty("parentId").GetInt32());

        int boxBId = boxB.GetProperty("id").GetInt32();
        var documents = await InDb(db => db.Documents.Where(d => d.CompanyId == company)
            .OrderBy(d => d.OrderNumber).Select(d => new { d.FolderId, d.FileName, d.OrderNumber, d.Path }).ToListAsync());
        Assert.Equal(new[] { ("page2.pdf", 1, "Box A/Box B/page2.pdf"), ("page10.pdf", 2, "Box A/Box B/page10.pdf") },
            documents.Where(d => d.FolderId == boxBId).Select(d => (d.FileName, d.OrderNumber ?? 0, d.Path)));
        // cover.pdf gets order 1 inside Box A, so order numbers start again in each folder.
        Assert.Equal(("cover.pdf", 1), documents.Where(d => d.FolderId == boxA).Select(d => (d.FileName, d.OrderNumber ?? 0)).Single());
        // Three documents from five keys: the two folder markers do not become documents.
        Assert.Equal(3, documents.Count);

        var before = await Counts(company);
        (code, _, body) = await (await client.GetAsync("/api/cms/Archives/SynchronizeData/1")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        Assert.Equal(before, await Counts(company));
        // Two runs leave two history rows, even though the second run added nothing.
        Assert.Equal(2, await InDb(db => db.SyncHistories.CountAsync(h => h.CompanyId == company)));
    }

    [Fact]
    public async Task SynchronizeData_routes_import_the_bucket_or_one_folder_without_repeats()
    {
        const int company = 22;
        // These keys have no folder markers, so both shelves can only come from the key prefixes.
        string bucket = await Bucket("Shelf C/Shelf D/file1.pdf", "Shelf C/Shelf D/file2.pdf", "Shelf C/note.pdf");
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), company, bucket);

        // Folder id 0 makes this sync cover the whole bucket.
        var (code, _, body) = await (await client.PostAsync("/api/SynchronizeData/SynchronizeData/0", null)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());

        var (_, tree, _) = await (await client.GetAsync("/api/SynchronizeData/GetData")).ReadEnvelope();
        var shelfC = tree.EnumerateArray().Single(f => f.GetProperty("name").GetString() == "Shelf C");
        var shelfD = Assert.Single(shelfC.GetProperty("subFolder").EnumerateArray());
        Assert.Equal("Shelf D", shelfD.GetProperty("name").GetString());
        Assert.True(shelfD.GetProperty("isChildren").GetBoolean());
        int shelfDId = shelfD.GetProperty("id").GetInt32();

        // Ordering by Id follows insertion order, which here matches the order of the keys.
        var inD = await InDb(db => db.Documents.Where(d => d.FolderId == shelfDId).OrderBy(d => d.Id).Select(d => d.Path).ToListAsync());
        Assert.Equal(new[] { "Shelf C/Shelf D/file1.pdf", "Shelf C/Shelf D/file2.pdf" }, inD);

        var before = await Counts(company);
        (code, _, body) = await (await client.PostAsync("/api/SynchronizeData/SynchronizeData/0", null)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        Assert.Equal(before, await Counts(company));

        // One folder: what is new under its prefix goes into the folders below it.
        await Put(bucket, "Shelf C/Shelf D/file3.pdf");
        (code, _, body) = await (await client.PostAsync($"/api/SynchronizeData/SynchronizeData/{shelfC.GetProperty("id").GetInt32()}", null)).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Syncing Shelf C by its id adds exactly one document and no archive row.
        Assert.Equal((before.archives, before.documents + 1), await Counts(company));
        // file3 joins the existing Shelf D folder, not a newly created copy.
        Assert.Equal(3, await InDb(db => db.Documents.CountAsync(d => d.FolderId == shelfDId)));
    }
}
