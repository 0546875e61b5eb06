/*
 * Drives the catalogue routes under /api/cms end to end through HTTP clients that ApiFactory signs
 * in with a user id, a set of rights and, in most tests, a company used by no other test here, so
 * their listings see only the rows that test adds. Send prefixes the route, attaches a JSON body
 * only when one is given and hands the response to ReadEnvelope, which yields a code, the data
 * part and the whole body; Get, Post and Delete only fix the verb. Each test adds rows, edits them
 * by id, reads and pages them, then deletes them, checking the code answered at each step. For
 * some catalogues a deleted row stays readable with status 99; for others it is gone and answers
 * 404.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace Api.Tests;

/// <summary>
/// The catalogue jobs: level names, physical warehouses, storage units, boxes, end-of-dossier
/// certificates, table-of-contents templates, field codes, document forms and shift unit prices.
/// </summary>
public class CatalogueTests : IClassFixture<ApiFactory>
{
    /// <summary>
    /// One ApiFactory is shared by every test in the class through IClassFixture, so the database
    /// and its rows persist from one test to the next.
    /// </summary>
    private readonly ApiFactory _factory;

    public CatalogueTests(ApiFactory factory) => _factory = factory;

    /// <summary>
    /// Every route is relative to /api/cms/; content is set only for a non-null body, so a GET
    /// carries none, while a DELETE can still send a JSON list of ids as UnitPrice/DeleteMulti
    /// needs.
    /// </summary>
    private static async Task<(int code, JsonElement data, JsonElement body)> Send(HttpClient client, HttpMethod method,
        string url, object body = null)
    {
        var request = new HttpRequestMessage(method, "/api/cms/" + url);
        if (body != null) request.Content = JsonContent.Create(body);
        var response = await client.SendAsync(request);
        return await response.ReadEnvelope();
    }

    private static Task<(int code, JsonElement data, JsonElement body)> Get(HttpClient client, string url) =>
        Send(client, HttpMethod.Get, url);

    private static Task<(int code, JsonElement data, JsonElement body)> Post(HttpClient client, string url, object body) =>
        Send(client, HttpMethod.Post, url, body);

    private static Task<(int code, JsonElement data, JsonElement body)> Delete(HttpClient client, string url, object body = null) =>
        Send(client, HttpMethod.Delete, url, body);

    /// <summary>
    /// Turns a JSON array into a list so tests can index, count and order rows; EnumerateArray
    /// throws when data is not an array, for example a null data part.
    /// </summary>
    private static List<JsonElement> Rows(JsonElement data) => data.EnumerateArray().ToList();

    [Fact]
    public async Task Level_names_are_added_edited_listed_and_deleted_and_a_level_is_unique()
    {
        // Company 31 appears in no other test here, so the final listing holds only the two levels
        // added below.
        var client = await _factory.ClientFor(301, ApiFactory.AllRights("QLKLT"), companyId: 31);

        // Levels 1 and 2 are taken first; the third post reuses level 2 under a new code X and is
        // answered 211 with an error message, so uniqueness is checked on the level, not on the
        // code.
        var (code, first, _) = await Post(client, "LevelNameArchive", new { code = "L1", headerName = "Phông", level = 1 });
        Assert.Equal(200, code);
        (code, _, _) = await Post(client, "LevelNameArchive", new { code = "L2", headerName = "Hộp", level = 2 });
        Assert.Equal(200, code);
        var (duplicate, _, body) = await Post(client, "LevelNameArchive", new { code = "X", headerName = "Lặp", level = 2 });
        Assert.Equal(211, duplicate);
        Assert.Contains("Cấp đã tồn tại", body.GetProperty("meta").GetProperty("error_message").GetString());
        // A Guid that was never saved is answered 404 on delete.
        Assert.Equal(404, (await Delete(client, "LevelNameArchive/" + Guid.NewGuid())).code);

        string id = first.GetProperty("id").GetString();
        (code, _, _) = await Post(client, "LevelNameArchive", new { id, code = "L1", headerName = "Phông lưu trữ", level = 1 });
        Assert.Equal(200, code);
        (code, _, _) = await Delete(client, "LevelNameArchive/" + Rows((await Get(client, "LevelNameArchive/GetByPage?page=1&page_size=10&query=Level%3D%3D2")).data)[0].GetProperty("id").GetString());
        Assert.Equal(200, code);

        // Ordered by Level the list still has both rows: the renamed level 1 first, then the
        // deleted level 2 with status 99, and metadata carries the total of 2, so a deleted level
        // name stays listed.
        var (_, page, listed) = await Get(client, "LevelNameArchive/GetByPage?page=1&page_size=10&order_by=Level");
        var rows = Rows(page);
        Assert.Equal(2, listed.GetProperty("metadata").GetInt32());
        Assert.Equal("Phông lưu trữ", rows[0].GetProperty("headerName").GetString());
        Assert.Equal(99, rows[1].GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task A_warehouse_keeps_its_item_tree_and_edits_add_keep_and_drop_items()
    {
        var client = await _factory.ClientFor(302, ApiFactory.AllRights("KVL"), companyId: 32);
        // The rack's id is chosen by the client so the shelf can name it as parentId in the same
        // request; the shelf's id is left to the server.
        var rack = Guid.NewGuid();
        var (code, saved, _) = await Post(client, "PhysicalWarehouse", new
        {
            code = "K1", name = "Kho 1", address = "Tầng 1",
            physicalWarehouseItems = new object[]
            {
                new { id = rack, name = "Giá A", typeLocation = 1 },
                new { name = "Ngăn A1", typeLocation = 2, parentId = rack },
            },
        });
        Assert.Equal(200, code);
        int id = saved.GetProperty("id").GetInt32();
        (code, _, _) = await Post(client, "PhysicalWarehouse", new { code = "K2", name = "Kho 2" });
        Assert.Equal(200, code);

        var (_, read, _) = await Get(client, $"PhysicalWarehouse/{id}");
        var items = Rows(read.GetProperty("physicalWarehouseItems"));
        Assert.Equal(2, items.Count);
        // The shelf is picked by name rather than by position, and its parentId must come back as
        // the rack's Guid.
        Assert.Equal(rack, items.Single(i => i.GetProperty("name").GetString() == "Ngăn A1").GetProperty("parentId").GetGuid());

        // The rack is kept and renamed, the shelf dropped, a box added.
        (code, _, _) = await Post(client, "PhysicalWarehouse", new
        {
            id, code = "K1", name = "Kho một",
            physicalWarehouseItems = new object[]
            {
                new { id = rack, name = "Giá A mới", typeLocation = 1 },
                new { name = "Hộp 1", typeLocation = 3, parentId = rack },
            },
        });
        Assert.Equal(200, code);
        (_, read, _) = await Get(client, $"PhysicalWarehouse/{id}");
        Assert.Equal("Kho một", read.GetProperty("name").GetString());
        // Names are sorted before comparing, so only the set matters: the rack under its new name
        // and the box, with the shelf that the edit left out gone.
        Assert.Equal(new[] { "Giá A mới", "Hộp 1" },
            Rows(read.GetProperty("physicalWarehouseItems")).Select(i => i.GetProperty("name").GetString()).OrderBy(n => n));

        // A deleted warehouse is removed outright: reading it and deleting it again both answer
        // 404, and the listing counts only Kho 2.
        Assert.Equal(200, (await Delete(client, $"PhysicalWarehouse/{id}")).code);
        Assert.Equal(404, (await Get(client, $"PhysicalWarehouse/{id}")).code);
        Assert.Equal(404, (await Delete(client, $"PhysicalWarehouse/{id}")).code);
        var (_, page, listed) = await Get(client, "PhysicalWarehouse/GetByPage?page=1&page_size=10");
        Assert.Equal(1, listed.GetProperty("metadata").GetInt32());
        Assert.Equal("Kho 2", Rows(page)[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task End_certificates_are_saved_edited_listed_and_deleted_within_the_company()
    {
        var client = await _factory.ClientFor(303, ApiFactory.AllRights("QLKLT"), companyId: 33);
        var unit = Guid.NewGuid();
        // Both certificates belong to one storage unit, covering pages 1–10 and 11–14.
        var (code, first, _) = await Post(client, "EndDocuments/SaveData", new { storageUnitId = unit, totalPages = 10, fromPage = 1, toPage = 10 });
        Assert.Equal(200, code);
        var (_, second, _) = await Post(client, "EndDocuments/SaveData", new { storageUnitId = unit, totalPages = 4, fromPage = 11, toPage = 14 });
        string id = first.GetProperty("id").GetString();

        (code, _, _) = await Post(client, "EndDocuments/SaveData", new { id, storageUnitId = unit, totalPages = 12, fromPage = 1, toPage = 12 });
        Assert.Equal(200, code);
        (code, _, _) = await Post(client, $"EndDocuments/SaveDataById/{second.GetProperty("id").GetString()}",
            new { storageUnitId = unit, totalPages = 5, fromPage = 11, toPage = 15, missingPages = "13" });
        Assert.Equal(200, code);

        // After the edits the totals are 12 and 5; sorting makes the check independent of the
        // order GetAll returns.
        var (_, all, _) = await Get(client, "EndDocuments/GetAll");
        Assert.Equal(new[] { 5, 12 }, Rows(all).Select(r => r.GetProperty("totalPages").GetInt32()).OrderBy(n => n));
        // The filter TotalPages>10 matches only the first certificate, at 12 pages, so a page of
        // size 1 holds it and metadata counts 1.
        var (_, page, listed) = await Get(client, "EndDocuments/GetByPage?page=1&page_size=1&query=TotalPages%3E10");
        Assert.Equal(1, listed.GetProperty("metadata").GetInt32());
        Assert.Equal(id, Rows(page)[0].GetProperty("id").GetString());

        // Another company sees none of them.
        var other = await _factory.ClientFor(304, ApiFactory.AllRights("QLKLT"), companyId: 34);
        // User 304 in company 34 has the same rights, yet deleting the first certificate is
        // answered 404 because the row lies in company 33.
        Assert.Equal(404, (await Post(other, $"EndDocuments/DeleteData/{id}", new { })).code);

        // DeleteMultiData takes a plain JSON array of ids; afterwards the first certificate is
        // still readable by id, now with status 99.
        Assert.Equal(200, (await Post(client, "EndDocuments/DeleteMultiData", new[] { id, second.GetProperty("id").GetString() })).code);
        var (_, read, _) = await Get(client, $"EndDocuments/{id}");
        Assert.Equal(99, read.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Storage_units_are_added_edited_paged_and_deleted_unless_a_box_holds_them()
    {
        var client = await _factory.ClientFor(308, ApiFactory.AllRights("QLKLT"), companyId: 38);
        // Archive ids 5 and 6 are chosen so the later filter ArchiveId>4 matches both units and
        // ArchiveId==6 only the second.
        var (code, first, _) = await Post(client, "StorageUnit", new { number = "01", name = "Hồ sơ 01", archiveId = 5, archivalFondId = 1, term = "2020", totalPages = 10 });
        Assert.Equal(200, code);
        var (_, second, _) = await Post(client, "StorageUnit", new { number = "02", name = "Hồ sơ 02", archiveId = 6, archivalFondId = 1, term = "2020" });
        string id = first.GetProperty("id").GetString(), secondId = second.GetProperty("id").GetString();
        (code, _, _) = await Post(client, "StorageUnit", new { id, number = "01", name = "Hồ sơ số 01", archiveId = 5, archivalFondId = 1, term = "2020", totalPages = 12 });
        Assert.Equal(200, code);
        // Box H1 is created holding the first unit through its storageUnitId list; this link is
        // what the read shows as documentBoxNumber and what later blocks the unit's deletion.
        Assert.Equal(200, (await Post(client, "DocumentBox", new { number = "H1", archivalFondId = 1, storageUnitId = new[] { id } })).code);

        var (_, read, _) = await Get(client, $"StorageUnit/{id}");
        Assert.Equal("Hồ sơ số 01", read.GetProperty("name").GetString());
        Assert.Equal(12, read.GetProperty("totalPages").GetInt32());
        Assert.Equal("H1", read.GetProperty("documentBoxNumber").GetString());
        // Another company's user neither reads nor edits the unit.
        var stranger = await _factory.ClientFor(309, ApiFactory.AllRights("QLKLT"), companyId: 39);
        // A stranger's read is not a 404: the call succeeds with a null data part, while an edit
        // of the same id is answered 403.
        Assert.Equal(JsonValueKind.Null, (await Get(stranger, $"StorageUnit/{id}")).data.ValueKind);
        Assert.Equal(403, (await Post(stranger, "StorageUnit", new { id, number = "01", name = "Khác", archiveId = 5, archivalFondId = 1, term = "2020" })).code);
        // Storage units page with PageIndex and PageSize and answer an object holding totalCount,
        // pageCount and the rows under data, unlike the other catalogues' page, page_size and
        // metadata; two matches at one per page give pageCount 2 and a single row.
        var (_, page, _) = await Get(client, "StorageUnit/GetByPage?PageIndex=1&PageSize=1&query=ArchiveId%3E4");
        Assert.Equal(2, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(2, page.GetProperty("pageCount").GetInt32());
        Assert.Single(Rows(page.GetProperty("data")));
        (_, page, _) = await Get(client, "StorageUnit/GetByPage?PageIndex=1&PageSize=10&query=ArchiveId%3D%3D6");
        Assert.Equal(secondId, Rows(page.GetProperty("data")).Single().GetProperty("id").GetString());

        // The first unit sits in box H1, so its deletion is refused with 500 and a message naming
        // the box; the second unit, in no box, deletes and stays readable with status 99.
        var (refused, _, body) = await Delete(client, $"StorageUnit/{id}");
        Assert.Equal(500, refused);
        Assert.Contains("Hộp", body.GetProperty("meta").GetProperty("error_message").GetString());
        Assert.Equal(200, (await Delete(client, $"StorageUnit/{secondId}")).code);
        Assert.Equal(99, (await Get(client, $"StorageUnit/{secondId}")).data.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Boxes_are_added_edited_paged_with_their_fond_name_and_deleted()
    {
        // The fond is written straight to the database in a scope of its own; its id 9 and company
        // 39 match the box posts and the client below, and every listed box takes archivalFondName
        // from it.
        using (var scope = _factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>();
            db.Add(new ArchivalFond { Id = 9, FondNumber = "09", FondName = "Phông UBND", CompanyId = 39 });
            await db.SaveChangesAsync();
        }
        var client = await _factory.ClientFor(309, ApiFactory.AllRights("QLKLT"), companyId: 39);
        // H1 lists a storage unit Guid that was never saved, and the post is still answered 200.
        var (code, first, _) = await Post(client, "DocumentBox", new { number = "H1", term = "2020", archivalFondId = 9, storageUnitId = new[] { Guid.NewGuid() } });
        Assert.Equal(200, code);
        (code, _, _) = await Post(client, "DocumentBox", new { number = "H2", term = "2021", archivalFondId = 9 });
        Assert.Equal(200, code);
        string id = first.GetProperty("id").GetString();
        (code, _, _) = await Post(client, "DocumentBox", new { id, number = "H1", term = "2020-2021", archivalFondId = 9, nameDocumentCategory = "Công văn" });
        Assert.Equal(200, code);

        var (_, read, _) = await Get(client, $"DocumentBox/{id}");
        Assert.Equal("2020-2021", read.GetProperty("term").GetString());
        Assert.Equal("Công văn", read.GetProperty("nameDocumentCategory").GetString());
        // Ordered by Number, H1 comes before H2, and each row carries the fond's name.
        var (_, page, _) = await Get(client, "DocumentBox/GetByPage?page=1&page_size=10&order_by=Number");
        Assert.Equal(new[] { "H1", "H2" }, Rows(page).Select(r => r.GetProperty("number").GetString()));
        Assert.All(Rows(page), r => Assert.Equal("Phông UBND", r.GetProperty("archivalFondName").GetString()));
        // Term=="2021", with the quotes URL-encoded, is an exact match, so H1's 2020-2021 is left
        // out and only H2 is found.
        Assert.Single(Rows((await Get(client, "DocumentBox/GetByPage?page=1&page_size=10&query=Term%3D%3D%222021%22")).data));

        // A deleted box stays readable with status 99, while a Guid never saved answers 404.
        Assert.Equal(200, (await Delete(client, $"DocumentBox/{id}")).code);
        Assert.Equal(99, (await Get(client, $"DocumentBox/{id}")).data.GetProperty("status").GetInt32());
        Assert.Equal(404, (await Get(client, $"DocumentBox/{Guid.NewGuid()}")).code);
    }

    /// <summary>
    /// Builds a template body whose path and file name derive from its name, e.g. Mục lục A gives
    /// templates/Mục lục A and Mục lục A.docx, with the given fields as its items.
    /// </summary>
    private static object Template(string name, bool confirm, params object[] items) =>
        new { name, templatePath = "templates/" + name, fileName = name + ".docx", isConfirm = confirm, sampleConfigDocumentItems = items };

    /// <summary>
    /// Builds one field of a template's tree; a null id is sent as Guid.Empty, and such fields are
    /// added as new, while a field sent with its existing id is kept. Children nest further fields
    /// the same way.
    /// </summary>
    private static object Field(string code, string name, int order, Guid? id = null, params object[] children) =>
        new { id = id ?? Guid.Empty, code, name, order, children };

    [Fact]
    public async Task Templates_save_their_field_tree_keep_history_and_revert()
    {
        var client = await _factory.ClientFor(305, ApiFactory.AllRights("QLMTL"), companyId: 35);
        // Template A has SO, holding child KH, and NGAY at the top level; every post here uses
        // route segment 3.
        var (code, saved, _) = await Post(client, "SampleConfigDocument/3",
            Template("Mục lục A", true, Field("SO", "Số", 1, null, Field("KH", "Ký hiệu", 1)), Field("NGAY", "Ngày", 2)));
        Assert.Equal(200, code);
        int id = saved.GetProperty("id").GetInt32();
        var (_, other, _) = await Post(client, "SampleConfigDocument/3", Template("Mục lục B", false, Field("TEN", "Tên", 1)));
        // A second Mục lục B under the same segment is refused with 500, even with no fields, so
        // the name is checked for uniqueness there.
        Assert.Equal(500, (await Post(client, "SampleConfigDocument/3", Template("Mục lục B", false))).code);

        var (_, read, _) = await Get(client, $"SampleConfigDocument/{id}");
        var fields = Rows(read.GetProperty("sampleConfigDocumentItems"));
        // Top-level fields come back in posted order, SO then NGAY, with KH nested under SO rather
        // than listed at the top.
        Assert.Equal(new[] { "SO", "NGAY" }, fields.Select(f => f.GetProperty("code").GetString()));
        Assert.Equal("KH", Rows(fields[0].GetProperty("children"))[0].GetProperty("code").GetString());

        // The edit keeps "SO" (by id), drops "NGAY" and its child, adds "TG".
        var so = fields[0].GetProperty("id").GetGuid();
        (code, _, _) = await Post(client, "SampleConfigDocument/3",
            new { id, name = "Mục lục A", templatePath = "templates/a", fileName = "a.docx", isConfirm = true, sampleConfigDocumentItems = new[] { Field("SO", "Số hiệu", 1, so), Field("TG", "Tác giả", 2) } });
        Assert.Equal(200, code);
        (_, read, _) = await Get(client, $"SampleConfigDocument/{id}");
        // Only SO, renamed Số hiệu, and the new TG remain, in posted order; NGAY and its child are
        // gone.
        Assert.Equal(new[] { "Số hiệu", "Tác giả" }, Rows(read.GetProperty("sampleConfigDocumentItems")).Select(f => f.GetProperty("name").GetString()));

        // The create and the edit each leave one history row; the row with the earliest time is
        // the first save, and its snapshot still holds both original top-level fields.
        var (_, history, _) = await Get(client, $"SampleConfigDocument/GetHistory/{id}");
        Assert.Equal(2, Rows(history).Count);
        var firstSave = Rows(history).OrderBy(h => h.GetProperty("time").GetDateTime()).First().GetProperty("id").GetString();
        var (_, snapshot, _) = await Get(client, $"SampleConfigDocument/GetByHistoryId/{firstSave}");
        Assert.Equal(2, Rows(snapshot.GetProperty("sampleConfigDocumentItems")).Count);

        // Reverting is a GET by history id; it brings back the first save's names and SO's child,
        // and SO keeps the same id it had before the edit.
        Assert.Equal(200, (await Get(client, $"SampleConfigDocument/RevertConfig/{firstSave}")).code);
        (_, read, _) = await Get(client, $"SampleConfigDocument/{id}");
        fields = Rows(read.GetProperty("sampleConfigDocumentItems"));
        Assert.Equal(new[] { "Số", "Ngày" }, fields.Select(f => f.GetProperty("name").GetString()));
        Assert.Equal(so, fields[0].GetProperty("id").GetGuid());
        Assert.Single(Rows(fields[0].GetProperty("children")));
        // A history id that does not exist is answered 404.
        Assert.Equal(404, (await Get(client, $"SampleConfigDocument/RevertConfig/{Guid.NewGuid()}")).code);

        // Listing under segment 3 counts both templates; under segment 1 it counts none.
        var (_, page, listed) = await Get(client, "SampleConfigDocument/GetByPage/3?page=1&page_size=10");
        Assert.Equal(2, listed.GetProperty("metadata").GetInt32());
        Assert.Equal(0, (await Get(client, "SampleConfigDocument/GetByPage/1?page=1&page_size=10")).body.GetProperty("metadata").GetInt32());

        // Deleted templates are gone: reading and deleting again both answer 404.
        Assert.Equal(200, (await Delete(client, $"SampleConfigDocument/{id}")).code);
        Assert.Equal(404, (await Get(client, $"SampleConfigDocument/{id}")).code);
        Assert.Equal(404, (await Delete(client, $"SampleConfigDocument/{id}")).code);
        // DeleteRange takes objects carrying id rather than bare ids; after it the segment-3
        // listing is empty.
        Assert.Equal(200, (await Post(client, "SampleConfigDocument/DeleteRange", new[] { new { id = other.GetProperty("id").GetInt32() } })).code);
        Assert.Equal(0, (await Get(client, "SampleConfigDocument/GetByPage/3?page=1&page_size=10")).body.GetProperty("metadata").GetInt32());
    }

    [Fact]
    public async Task Field_codes_are_added_edited_listed_by_function_and_deleted_and_a_code_is_unique()
    {
        // No company is passed, so counts below are taken relative to the total that GetData
        // reports before any deletion, not as fixed numbers.
        var client = await _factory.ClientFor(310, ApiFactory.AllRights("QLMTC"));
        var (code, added, _) = await Post(client, "TemplateCode/SaveData", new { code = "TTK", name = "Tiêu đề", functionType = "9", functionStatus = "1", dataType = "1" });
        Assert.Equal(200, code);
        int id = added.GetProperty("id").GetInt32();
        (code, added, _) = await Post(client, "TemplateCode/SaveData", new { code = "GCK", name = "Ghi chú", functionType = "9", functionStatus = "0", dataType = "1" });
        int second = added.GetProperty("id").GetInt32();
        // Both refusals with 211 leave the rows unchanged: the edits below still find TTK and GCK
        // under their ids.
        Assert.Equal(211, (await Post(client, "TemplateCode/SaveData", new { code = "TTK", name = "Lặp", functionType = "9" })).code);
        Assert.Equal(211, (await Post(client, "TemplateCode/SaveData", new { id = second, code = "SKH", functionType = "9" })).code);

        (code, _, _) = await Post(client, "TemplateCode/SaveData", new { id, code = "TTK", name = "Tiêu đề hồ sơ", functionType = "9", functionStatus = "1", dataType = "1" });
        Assert.Equal(200, code);
        (code, _, _) = await Post(client, $"TemplateCode/SaveDataById/{second}", new { code = "GCK", functionType = "9", functionStatus = "1", description = "Ghi chú cuối" });
        Assert.Equal(200, code);
        Assert.Equal(404, (await Post(client, "TemplateCode/SaveDataById/99999", new { code = "X" })).code);

        Assert.Equal("Tiêu đề hồ sơ", (await Get(client, $"TemplateCode/{id}")).data.GetProperty("name").GetString());
        // GetActiveData for function type 9 lists both codes after the second row's edit; sorting
        // removes any reliance on list order.
        var (_, active, _) = await Get(client, "TemplateCode/GetActiveData/9");
        Assert.Equal(new[] { "GCK", "TTK" }, Rows(active).Select(c => c.GetProperty("code").GetString()).OrderBy(c => c));
        int all = Rows((await Get(client, "TemplateCode/GetData")).data).Count;
        // Filtering FunctionType=="9" with one row per page gives a total of 2, and page 1 holds
        // the second code, the one saved later.
        var (_, page, listed) = await Get(client, "TemplateCode/GetByPage?page=1&page_size=1&query=FunctionType%3D%3D%229%22");
        Assert.Equal(2, listed.GetProperty("metadata").GetInt32());
        Assert.Equal(second, Rows(page)[0].GetProperty("id").GetInt32());

        // DeleteById leaves the row readable with status 99; DeleteMutilData then takes both ids,
        // the already deleted one included, answers 200, and GetData reports two rows fewer than
        // before.
        Assert.Equal(200, (await Post(client, $"TemplateCode/DeleteById/{id}", new { })).code);
        Assert.Equal(99, (await Get(client, $"TemplateCode/{id}")).data.GetProperty("status").GetInt32());
        Assert.Equal(200, (await Post(client, "TemplateCode/DeleteMutilData", new[] { id, second })).code);
        Assert.Equal(all - 2, Rows((await Get(client, "TemplateCode/GetData")).data).Count);
    }

    [Fact]
    public async Task Document_forms_start_seeded_and_are_added_edited_and_deleted()
    {
        var client = await _factory.ClientFor(306, ApiFactory.AllRights("DVBQ"));
        // The viewer holds no rights: it can read the seeded forms but saving is answered 403.
        var viewer = await _factory.ClientFor(307, Array.Empty<string>());
        var (_, all, _) = await Get(viewer, "DocumentForms/GetAll");
        // The seeded count is read rather than fixed, and form CTKT must be among the seeded rows.
        int seeded = Rows(all).Count;
        Assert.Contains(Rows(all), f => f.GetProperty("formCode").GetString() == "CTKT");
        Assert.Equal(403, (await Post(viewer, "DocumentForms/SaveData", new { formCode = "BB", formName = "Biên bản" })).code);

        var (code, added, _) = await Post(client, "DocumentForms/SaveData", new { formCode = "BB", formName = "Biên bản" });
        Assert.Equal(200, code);
        int id = added.GetProperty("id").GetInt32();
        (code, _, _) = await Post(client, "DocumentForms/SaveData", new { id, formCode = "BB", formName = "Biên bản giao nộp" });
        Assert.Equal(200, code);
        (code, _, _) = await Post(client, "DocumentForms/SaveDataById/2", new { formCode = "NH", formName = "Nhãn hộp", description = "In nhãn" });
        Assert.Equal(200, code);
        Assert.Equal(404, (await Post(client, "DocumentForms/SaveDataById/9999", new { formCode = "X" })).code);

        Assert.Equal("Biên bản giao nộp", (await Get(client, $"DocumentForms/{id}")).data.GetProperty("formName").GetString());
        Assert.Equal("In nhãn", (await Get(client, "DocumentForms/2")).data.GetProperty("description").GetString());
        // The total is the seeded count plus the one added, and the new form heads the first page
        // of two.
        var (_, page, listed) = await Get(client, "DocumentForms/GetByPage?page=1&page_size=2");
        Assert.Equal(seeded + 1, listed.GetProperty("metadata").GetInt32());
        Assert.Equal(id, Rows(page)[0].GetProperty("id").GetInt32());

        // Deleting seeded forms 1 and 2 together answers 200, a list of ids with no rows answers
        // 404, and form 1 stays readable with status 99.
        Assert.Equal(200, (await Post(client, $"DocumentForms/DeleteData/{id}", new { })).code);
        Assert.Equal(200, (await Post(client, "DocumentForms/DeleteMultiData", new[] { 1, 2 })).code);
        Assert.Equal(404, (await Post(client, "DocumentForms/DeleteMultiData", new[] { 9998, 9999 })).code);
        Assert.Equal(99, (await Get(client, "DocumentForms/1")).data.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Unit_prices_hold_shift_items_and_answer_the_prices_valid_on_a_date()
    {
        var client = await _factory.ClientFor(307, ApiFactory.AllRights("QLDG"), companyId: 37);
        // January and February windows for type 1 meet without sharing a day: 1–31 January and
        // 1–28 February.
        var (code, january, _) = await Post(client, "UnitPrice", new
        {
            type = 1, effectiveDate = "2025-01-01", expiryDate = "2025-01-31",
            unitPriceItems = new object[]
            {
                new { shift = "Sáng", shiftStart = "08:00:00", shiftEnd = "12:00:00", price = 30000, unit = "giờ" },
                new { shift = "Chiều", shiftStart = "13:00:00", shiftEnd = "17:00:00", price = 35000, unit = "giờ" },
            },
        });
        Assert.Equal(200, code);
        (code, _, _) = await Post(client, "UnitPrice", new
        {
            type = 1, effectiveDate = "2025-02-01", expiryDate = "2025-02-28",
            unitPriceItems = new object[] { new { shift = "Sáng", shiftStart = "08:00:00", shiftEnd = "12:00:00", price = 40000, unit = "giờ" } },
        });
        Assert.Equal(200, code);
        // A window that overlaps January's for the same type is refused.
        Assert.Equal(500, (await Post(client, "UnitPrice", new { type = 1, effectiveDate = "2025-01-31", expiryDate = "2025-02-10" })).code);
        (code, _, _) = await Post(client, "UnitPrice", new { type = 2, effectiveDate = "2025-01-15", expiryDate = "2025-01-20" });
        // The window refused above begins on 31 January, January's own expiry day, so a shared end
        // day counts as overlap; type 2 may take 15–20 January, so overlap is checked only within
        // one type.
        Assert.Equal(200, code);

        // January's edit keeps the morning item (new price), drops the afternoon one, adds an evening one.
        int id = january.GetProperty("id").GetInt32();
        // The morning item's id comes from the create answer, so the edit keeps that row at 32000;
        // the afternoon item, left out, is dropped, and the evening one, sent with no id, is
        // added.
        var morning = Rows(january.GetProperty("unitPriceItems")).First(i => i.GetProperty("shift").GetString() == "Sáng");
        (code, _, _) = await Post(client, "UnitPrice", new
        {
            id, type = 1, effectiveDate = "2025-01-01", expiryDate = "2025-01-31",
            unitPriceItems = new object[]
            {
                new { id = morning.GetProperty("id").GetInt32(), shift = "Sáng", shiftStart = "08:00:00", shiftEnd = "12:00:00", price = 32000, unit = "giờ" },
                new { shift = "Tối", shiftStart = "18:00:00", shiftEnd = "21:00:00", price = 50000, unit = "giờ" },
            },
        });
        Assert.Equal(200, code);

        // At 15:30 on 31 January, the expiry day, January still applies and gives morning 32000
        // then evening 50000; 1 February gives February's 40000, and 1 March, in no type-1 window,
        // gives none.
        var (_, onDay, _) = await Get(client, "UnitPrice/GetUnitPriceItemByDate?date=2025-01-31T15:30:00&type=1");
        Assert.Equal(new[] { 32000L, 50000L }, Rows(onDay).Select(i => i.GetProperty("price").GetInt64()));
        Assert.Equal(40000, Rows((await Get(client, "UnitPrice/GetUnitPriceItemByDate?date=2025-02-01&type=1")).data)[0].GetProperty("price").GetInt32());
        Assert.Empty(Rows((await Get(client, "UnitPrice/GetUnitPriceItemByDate?date=2025-03-01&type=1")).data));

        // January now holds two items, and the listing counts three windows across both types.
        var (_, read, _) = await Get(client, $"UnitPrice/{id}");
        Assert.Equal(2, Rows(read.GetProperty("unitPriceItems")).Count);
        Assert.Equal(3, (await Get(client, "UnitPrice/GetByPage?page=1&page_size=10")).body.GetProperty("metadata").GetInt32());

        // Deleting January removes it outright: reading answers 404, and 10 January has no type-1
        // prices left.
        Assert.Equal(200, (await Delete(client, $"UnitPrice/{id}")).code);
        Assert.Equal(404, (await Get(client, $"UnitPrice/{id}")).code);
        Assert.Empty(Rows((await Get(client, "UnitPrice/GetUnitPriceItemByDate?date=2025-01-10&type=1")).data));
        var (_, rest, _) = await Get(client, "UnitPrice/GetByPage?page=1&page_size=10");
        // DeleteMulti is a DELETE whose JSON body lists the remaining ids; sending January's
        // already deleted id again answers 404.
        Assert.Equal(200, (await Delete(client, "UnitPrice/DeleteMulti", Rows(rest).Select(r => r.GetProperty("id").GetInt32()).ToList())).code);
        Assert.Equal(404, (await Delete(client, "UnitPrice/DeleteMulti", new[] { id })).code);
    }
}
