/*
 * Drives the fond endpoints through the API's response envelope. One test walks a fond through
 * create, paged list, read, change, and single and multi delete. The other checks that a second
 * company can neither see nor touch the first company's fond. The exact counts hold only while no
 * other test in the same factory writes fonds for companies 11, 21 or 22.
 */
using System.Net.Http.Json;

namespace Api.Tests;

public class ArchivalFondsTests : IClassFixture<ApiFactory>
{
    private const string Route = "/api/cms/ArchivalFonds";
    private readonly ApiFactory _factory;

    public ArchivalFondsTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task Fonds_are_created_listed_read_changed_and_deleted()
    {
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), companyId: 11);
        var ids = new List<int>();
        foreach (var number in new[] { "P01", "P02", "P03" })
        {
            // The tuple holds the envelope's code, its data and the whole body; each new fond's id
            // is kept for the calls below.
            var (code, data, _) = await (await client.PostAsJsonAsync(Route + "/SaveData",
                new { fondNumber = number, fondName = "Phông " + number })).ReadEnvelope();
            Assert.Equal(200, code);
            ids.Add(data.GetProperty("id").GetInt32());
        }

        var (listCode, list, page) = await (await client.GetAsync(Route + "/GetByPage?page=1&page_size=10")).ReadEnvelope();
        Assert.Equal(200, listCode);
        // metadata in the whole body carries the total count, which is 3 for the three saves.
        Assert.Equal(3, page.GetProperty("metadata").GetInt32());
        // The page comes newest first: the saves ran P01, P02, P03 and the page reads P03, P02,
        // P01.
        Assert.Equal(new[] { "P03", "P02", "P01" }, list.EnumerateArray().Select(f => f.GetProperty("fondNumber").GetString()));

        var (changeCode, _, _) = await (await client.PostAsJsonAsync($"{Route}/SaveDataById/{ids[0]}",
            new { fondNumber = "P01-A", fondName = "Phông mới" })).ReadEnvelope();
        Assert.Equal(200, changeCode);
        var (readCode, fond, _) = await (await client.GetAsync($"{Route}/{ids[0]}")).ReadEnvelope();
        Assert.Equal(200, readCode);
        Assert.Equal("P01-A", fond.GetProperty("fondNumber").GetString());
        Assert.Equal("Phông mới", fond.GetProperty("fondName").GetString());

        // The first fond is deleted by its route id and the other two by posting their ids as a
        // JSON array; after that the count is 0 and reading the first fond answers 404 in the
        // envelope.
        Assert.Equal(200, (await (await client.PostAsync($"{Route}/DeleteData/{ids[0]}", null)).ReadEnvelope()).code);
        Assert.Equal(200, (await (await client.PostAsJsonAsync(Route + "/DeleteMultiData", ids.Skip(1))).ReadEnvelope()).code);
        var (_, _, empty) = await (await client.GetAsync(Route + "/GetByPage?page=1&page_size=10")).ReadEnvelope();
        Assert.Equal(0, empty.GetProperty("metadata").GetInt32());
        Assert.Equal(404, (await (await client.GetAsync($"{Route}/{ids[0]}")).ReadEnvelope()).code);
    }

    [Fact]
    public async Task A_fond_of_another_company_is_neither_listed_nor_read_nor_changed()
    {
        var owner = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"), companyId: 21);
        var other = await _factory.ClientFor(2, ApiFactory.AllRights("QLKLT"), companyId: 22);
        var (_, created, _) = await (await owner.PostAsJsonAsync(Route + "/SaveData", new { fondNumber = "C1", fondName = "Own" })).ReadEnvelope();
        int id = created.GetProperty("id").GetInt32();

        var (_, _, page) = await (await other.GetAsync(Route + "/GetByPage?page=1&page_size=10")).ReadEnvelope();
        Assert.Equal(0, page.GetProperty("metadata").GetInt32());
        // A list, read, change or delete of another company's fond all give the same 404 as an id
        // that does not exist.
        Assert.Equal(404, (await (await other.GetAsync($"{Route}/{id}")).ReadEnvelope()).code);
        Assert.Equal(404, (await (await other.PostAsJsonAsync($"{Route}/SaveDataById/{id}", new { fondNumber = "X" })).ReadEnvelope()).code);
        Assert.Equal(404, (await (await other.PostAsync($"{Route}/DeleteData/{id}", null)).ReadEnvelope()).code);
    }
}
