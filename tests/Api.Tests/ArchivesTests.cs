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

public class ArchivesTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public ArchivesTests(ApiFactory factory) => _factory = factory;

    private Task<HttpClient> Client(long userId, string bucket = null) =>
        _factory.ClientFor(userId, ApiFactory.AllRights("QLKLT"), bucket: bucket);

    private static async Task<int> CreateFolder(HttpClient client, string name, int parentId = 0, object permissions = null)
    {
        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/Archives/1",
            new { name, parentId, listArchivesPermission = permissions })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        return data.GetProperty("id").GetInt32();
    }

    private static async Task<JsonElement> Folder(HttpClient client, int id)
    {
        var (code, data, body) = await (await client.GetAsync($"/api/cms/Archives/{id}")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        return data;
    }

    private async Task InDb(Func<ALSAVANDbContext, Task> work)
    {
        using var scope = _factory.Services.CreateScope();
        await work(scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>());
    }

    private Task AddDocuments(params Document[] documents) => InDb(db =>
    {
        foreach (var d in documents) d.CompanyId = ApiFactory.CompanyId;
        db.Documents.AddRange(documents);
        return db.SaveChangesAsync();
    });

    [Fact]
    public async Task Two_nested_folders_read_back_as_a_tree()
    {
        var client = await Client(1);
        int root = await CreateFolder(client, "Tree root");
        int child = await CreateFolder(client, "Tree child", root);

        var (_, page, _) = await (await client.GetAsync("/api/cms/Archives/GetByPage/1?page=1&page_size=50")).ReadEnvelope();
        Assert.Contains(page.EnumerateArray(), f => f.GetProperty("id").GetInt32() == root);
        Assert.DoesNotContain(page.EnumerateArray(), f => f.GetProperty("id").GetInt32() == child);

        var (_, parents, _) = await (await client.GetAsync("/api/cms/Archives/parentFolder/1")).ReadEnvelope();
        Assert.Contains(parents.EnumerateArray(), f => f.GetProperty("id").GetInt32() == root);

        var (code, sub, body) = await (await client.GetAsync($"/api/cms/Archives/SubFolder/{root}")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        Assert.Equal(root, sub.GetProperty("id").GetInt32());
        Assert.Equal(child, Assert.Single(sub.GetProperty("subFolder").EnumerateArray()).GetProperty("id").GetInt32());

        Assert.Equal(root, (await Folder(client, child)).GetProperty("parentId").GetInt32());
        var (_, dropdown, _) = await (await client.GetAsync("/api/cms/Archives/Dropdown")).ReadEnvelope();
        Assert.Contains(dropdown.EnumerateArray(), f => f.GetProperty("id").GetInt32() == child);
    }
}
