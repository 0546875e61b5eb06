/*
 * Seeds one company's report data once per factory, then checks several reports against counts
 * worked out by hand from that data. The reports are the labour report, checker report,
 * corrected-document report, productivity and pay, plus the create, list, export and delete cycle
 * of daily work reports. Folders and documents go straight into the database, while unit prices
 * and attendance go through the API, so shifts and hours are stored the way the API stores them.
 * Every test starts with Seeded(), which returns a client for user 1 and seeds only on its first
 * successful call, so all expectations assume one fixed data set.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Persistence;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace Api.Tests;

/// <summary>
/// Two data-entry users (11, 12) and two checkers (21, 22) of company 7, all working today:
/// documents of two folders, and unit prices and the users' attendance put in through the API.
/// </summary>
public class ReportFactory : ApiFactory
{
    /// <summary>
    /// These ids match the "User 11" and "Checker 21" names written on the documents, and the
    /// export rows show those names.
    /// </summary>
    public const long Entry1 = 11, Entry2 = 12, Checker1 = 21, Checker2 = 22;
    /// <summary>
    /// The gate and the flag keep seeding to one run even when Seeded is called concurrently.
    /// _seeded is set only after Seed returns, so a failed seed is tried again on the next call.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _seeded;

    /// <summary>
    /// The value is read anew on each use, so seeds and queries all use the local current day.
    /// </summary>
    public static DateTime Today => DateTime.Today;

    public async Task<HttpClient> Seeded()
    {
        // A new client is made on every call; only the seeding is guarded.
        var client = await ClientFor(1, AllRights("QLKLT", "QLBCNC", "QLDG"));
        await _gate.WaitAsync();
        try
        {
            if (!_seeded) await Seed(client);
            _seeded = true;
        }
        finally { _gate.Release(); }
        return client;
    }

    private async Task Seed(HttpClient client)
    {
        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ALSAVANDbContext>();
            // The folders are saved before the documents so that the database assigns the Ids that
            // Doc copies into FolderId.
            var hs01 = new Archive { Name = "HS01", Type = 1, IsChildren = true, CompanyId = CompanyId,
                UserCheck1 = Checker1, DateCheck1 = DateTime.Now, IsCheckArc1 = true };
            var hs02 = new Archive { Name = "HS02", Type = 1, IsChildren = true, CompanyId = CompanyId,
                UserCheck1 = Checker2, DateCheck1 = DateTime.Now, IsCheckArc1 = true };
            db.Archives.AddRange(hs01, hs02);
            await db.SaveChangesAsync();

            Document Doc(Archive folder, long user, TypeDocument type, string name, string checkedBy = null) => new()
            {
                FolderId = folder.Id, FileName = name, Path = $"Kho/{folder.Name}/{name}", Type = type,
                CheckStatus = StatusCheck.Approved, OcrStatus = StatusOcr.SUCCESS, CompanyId = CompanyId,
                UpdatedById = user, UpdatedBy = "User " + user, UserCheckBy1 = checkedBy,
            };
            // Entry1 has four Excel files and a tracking book in HS01 plus one Word file in HS02,
            // six in all. Entry2 has two Word files and two letters in HS02, four in all. Only
            // so1.pdf and cv1.pdf carry a checker's name.
            db.Documents.AddRange(
                Doc(hs01, Entry1, TypeDocument.Exel, "a1.xlsx"),
                Doc(hs01, Entry1, TypeDocument.Exel, "a2.xlsx"),
                Doc(hs01, Entry1, TypeDocument.Exel, "a3.xlsx"),
                Doc(hs01, Entry1, TypeDocument.Exel, "BIA_01.xlsx"),
                Doc(hs01, Entry1, TypeDocument.SoTheoDoi, "so1.pdf", "Checker 21"),
                Doc(hs02, Entry1, TypeDocument.Word, "b1.docx"),
                Doc(hs02, Entry2, TypeDocument.Word, "b2.docx"),
                Doc(hs02, Entry2, TypeDocument.Word, "b3.docx"),
                Doc(hs02, Entry2, TypeDocument.CongVanDi, "cv1.pdf", "Checker 22"),
                Doc(hs02, Entry2, TypeDocument.CongVanDen, "cv2.pdf"));
            await db.SaveChangesAsync();
        }

        // The price is valid from 30 days ago to 30 days ahead, so today falls inside it. Both
        // shifts start at 08:00 and are told apart by the item ids returned.
        var (priced, prices, priceBody) = await (await client.PostAsJsonAsync("/api/cms/UnitPrice", new
        {
            type = 1, effectiveDate = Today.AddDays(-30).ToString("yyyy-MM-dd"), expiryDate = Today.AddDays(30).ToString("yyyy-MM-dd"),
            unitPriceItems = new[]
            {
                new { shift = "Ca ngày", shiftStart = "08:00:00", shiftEnd = "18:00:00", price = 30000, unit = "giờ" },
                new { shift = "Ca sáng", shiftStart = "08:00:00", shiftEnd = "12:00:00", price = 40000, unit = "giờ" },
            },
        })).ReadEnvelope();
        Assert.True(priced == 200, priceBody.ToString());
        // Shift names must be unique for ToDictionary to succeed.
        var shifts = prices.GetProperty("unitPriceItems").EnumerateArray()
            .ToDictionary(i => i.GetProperty("shift").GetString(), i => i.GetProperty("id").GetInt32());
        int dayShift = shifts["Ca ngày"], morningShift = shifts["Ca sáng"];

        // Entry1 works 08:00 to 18:00 with a one-hour lunch, that is 9 hours on the 30000 shift.
        // Entry2 works 08:00 to 12:00 with no break, that is 4 hours on the 40000 shift.
        var saved = await client.PostAsJsonAsync("/api/cms/Attendance", new
        {
            workDate = Today.ToString("yyyy-MM-dd"), type = 1,
            attendanceItems = new object[]
            {
                new { userId = Entry1, unitPriceItemId = dayShift, hourStart = "08:00:00", hourEnd = "18:00:00", lunchBreak = 1.0 },
                new { userId = Entry2, unitPriceItemId = morningShift, hourStart = "08:00:00", hourEnd = "12:00:00" },
            },
        });
        var (code, _, body) = await saved.ReadEnvelope();
        Assert.True(code == 200, body.ToString());
    }
}

/// <summary>
/// All tests share one seeded factory and change no seeded rows; the daily report test deletes only
/// what it created.
/// </summary>
public class ReportTests : IClassFixture<ReportFactory>
{
    private readonly ReportFactory _factory;

    public ReportTests(ReportFactory factory) => _factory = factory;

    /// <summary>
    /// The same ISO day is used for both ends of each range, so every report covers today only.
    /// </summary>
    private static string Day => ReportFactory.Today.ToString("yyyy-MM-dd");

    [Fact]
    public async Task Labour_report_counts_each_users_files_per_folder_and_exports_them()
    {
        var client = await _factory.Seeded();

        var (code, data, body) = await (await client.GetAsync($"/api/cms/LaborReport/GetByPage?dateStart={Day}&dateEnd={Day}")).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        var rows = data.EnumerateArray().ToDictionary(r => r.GetProperty("userId").GetInt64());
        // Of Entry1's six documents, four are expected: the three aN.xlsx files in HS01 and
        // b1.docx in HS02, without BIA_01.xlsx and the tracking book. For Entry2 only the two Word
        // files count.
        Assert.Equal(4, rows[ReportFactory.Entry1].GetProperty("totalFile").GetInt32());
        Assert.Equal(2, rows[ReportFactory.Entry2].GetProperty("totalFile").GetInt32());
        var items = rows[ReportFactory.Entry1].GetProperty("laborReportItems").EnumerateArray()
            .Select(i => (i.GetProperty("path").GetString(), i.GetProperty("qtyFile").GetInt32())).ToList();
        Assert.Equal(new[] { ("Kho/HS01", 3), ("Kho/HS02", 1) }, items);

        // userId narrows the result to that one user's row.
        var (_, one, _) = await (await client.GetAsync($"/api/cms/LaborReport/GetByPage?dateStart={Day}&dateEnd={Day}&userId={ReportFactory.Entry2}")).ReadEnvelope();
        Assert.Equal(ReportFactory.Entry2, one.EnumerateArray().Single().GetProperty("userId").GetInt64());

        // The export takes the dates with slashes (yyyy/MM/dd), unlike the query above.
        var export = await client.PostAsync($"/api/cms/LaborReport/ExportExcel?dateStart={Day.Replace('-', '/')}&dateEnd={Day.Replace('-', '/')}", null);
        Assert.Equal("application/vnd.ms-excel", export.Content.Headers.ContentType?.MediaType);
        var sheet = new XSSFWorkbook(await export.Content.ReadAsStreamAsync()).GetSheetAt(0);
        // Range(4, LastRowNum - 3) yields rows 4 through LastRowNum. Each row becomes its first
        // three cells joined by "|", so every cell up to column 2 must exist.
        var text = Enumerable.Range(4, sheet.LastRowNum - 3)
            .Select(r => string.Join("|", Enumerable.Range(0, 3).Select(c => sheet.GetRow(r).GetCell(c).ToString()))).ToList();
        // The first row is the total, 4 + 2 = 6. Then comes one row per user, each followed by one
        // row per folder showing index, count and path, six rows in all.
        Assert.Equal("Tổng|6|", text[0]);
        Assert.Contains("User 11|4|", text);
        Assert.Contains("1|3|Kho/HS01", text);
        Assert.Contains("User 12|2|", text);
        Assert.Contains("1|2|Kho/HS02", text);
        Assert.Equal(6, text.Count);
    }

    [Fact]
    public async Task Checker_report_counts_tracking_books_and_letters_per_checker()
    {
        var client = await _factory.Seeded();

        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/LaborReport/GetCheckedReportDocument",
            new { startDate = Day, endDate = Day, checkNumber = "1", type = 1 })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        var rows = data.EnumerateArray().ToDictionary(r => r.GetProperty("id").GetInt64(),
            r => (r.GetProperty("tongSSo").GetInt32(), r.GetProperty("tongSoCongVan").GetInt32()));
        // so1 is Entry1's tracking book in HS01. Both letters sit in HS02, whose first checker is
        // Checker2, even though only cv1 names a checker, which gives (1, 0) and (0, 2).
        Assert.Equal((1, 0), rows[ReportFactory.Checker1]);
        Assert.Equal((0, 2), rows[ReportFactory.Checker2]);
    }

    [Fact]
    public async Task Corrected_documents_report_counts_each_updaters_checked_documents()
    {
        var client = await _factory.Seeded();

        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/LaborReport/GetDocumentCheckedResult",
            new { startDate = Day, endDate = Day })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        var rows = data.EnumerateArray().ToDictionary(r => r.GetProperty("updatedById").GetInt64(),
            r => (r.GetProperty("totalDocuments").GetInt32(), r.GetProperty("fixedDocumentCount").GetInt32()));
        // The totals are five and four against six and four seeded documents. A fixed count of one
        // per user lines up with so1.pdf and cv1.pdf, the only documents seeded with a checker's
        // name.
        Assert.Equal((5, 1), rows[ReportFactory.Entry1]);
        Assert.Equal((4, 1), rows[ReportFactory.Entry2]);
    }

    [Fact]
    public async Task Average_productivity_is_documents_per_worked_hour()
    {
        var client = await _factory.Seeded();

        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/LaborReport/GetAverageProdution",
            new { startDate = Day, endDate = Day, orderType = "2" })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // 5 / 9 = 0.555… is expected rounded to 0.56. With orderType "2", the higher average,
        // Entry2's 1.0, comes first.
        var rows = data.EnumerateArray().Select(r => (r.GetProperty("userId").GetInt64(), r.GetProperty("average").GetDouble())).ToList();
        // 4 documents in 4 hours, then 5 documents in 9 hours (08:00-18:00, one hour's break).
        Assert.Equal(new[] { (ReportFactory.Entry2, 1.0), (ReportFactory.Entry1, 0.56) }, rows);
    }

    [Fact]
    public async Task Labour_and_pay_sheet_gives_each_users_documents_hours_and_pay_per_day()
    {
        var client = await _factory.Seeded();

        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/LaborReport/GetLaborReport",
            new { startDate = Day, endDate = Day })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        // Each user's userData is keyed by day in dd/MM/yyyy form.
        var key = ReportFactory.Today.ToString("dd/MM/yyyy");
        var days = data.EnumerateArray().ToDictionary(r => r.GetProperty("userId").GetInt64(), r => r.GetProperty("userData").GetProperty(key));

        var first = days[ReportFactory.Entry1];
        Assert.Equal(5, first.GetProperty("totalDocuments").GetInt32());
        Assert.Equal(1, first.GetProperty("fixedDocumentCount").GetInt32());
        // Ten hours less the one-hour lunch gives 9 hours, and 9 × 30000 = 270000 at the day-shift
        // price.
        Assert.Equal(9.0, first.GetProperty("totalHours").GetDouble());
        Assert.Equal("Ca ngày", first.GetProperty("shift").GetString());
        Assert.Equal(270000.0, first.GetProperty("totalAmount").GetDouble());

        var second = days[ReportFactory.Entry2];
        Assert.Equal(4, second.GetProperty("totalDocuments").GetInt32());
        // With no break the hours are 4, and 4 × 40000 = 160000 at the morning-shift price.
        Assert.Equal(4.0, second.GetProperty("totalHours").GetDouble());
        Assert.Equal(40000, second.GetProperty("unitPrice").GetInt64());
        Assert.Equal(160000.0, second.GetProperty("totalAmount").GetDouble());
    }

    [Fact]
    public async Task Daily_work_reports_are_kept_and_exported_one_workbook_each()
    {
        var client = await _factory.Seeded();

        // There are two items for Entry1 and one for Entry2, and their types 1 and 2 are shown by
        // name in the export.
        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/DailyWorkReport", new
        {
            reportDate = Day, teamLeadId = 5, note = "Tổ 1",
            items = new object[]
            {
                new { reporterId = ReportFactory.Entry1, content = "Nhập liệu hồ sơ", unit = "hồ sơ", quantity = 40, type = 1, contentOrder = 1, itemOrder = 1, note = "Đủ" },
                new { reporterId = ReportFactory.Entry1, content = "Kiểm tra", unit = "hồ sơ", quantity = 10, type = 2, contentOrder = 2, itemOrder = 1 },
                new { reporterId = ReportFactory.Entry2, content = "Scan", unit = "trang", quantity = 300, type = 1, contentOrder = 1, itemOrder = 2 },
            },
        })).ReadEnvelope();
        Assert.True(code == 200, body.ToString());
        int id = data.GetProperty("id").GetInt32();

        var (_, page, _) = await (await client.GetAsync("/api/cms/DailyWorkReport/GetByPage?page=1&page_size=10")).ReadEnvelope();
        // The report is found by id on the first page of ten, with its three items.
        Assert.Equal(3, page.EnumerateArray().Single(r => r.GetProperty("id").GetInt32() == id).GetProperty("items").GetArrayLength());
        var (_, one, _) = await (await client.GetAsync($"/api/cms/DailyWorkReport/{id}")).ReadEnvelope();
        Assert.Equal(5, one.GetProperty("teamLeadId").GetInt64());

        // listUser supplies display names by id. Id 12 is left out, so that reporter shows as the
        // bare id.
        var request = new { ids = new[] { id }, listUser = new[] { new { id = 5, fullName = "Trưởng nhóm A" }, new { id = 11, fullName = "Nguyễn B" } } };
        var export = await client.PostAsJsonAsync("/api/cms/DailyWorkReport/ExportDaily", request);
        Assert.True(export.IsSuccessStatusCode, await export.Content.ReadAsStringAsync());
        var sheet = new XSSFWorkbook(await export.Content.ReadAsStreamAsync()).GetSheetAt(0);
        // Row 2 holds the report date in dd/MM/yyyy and, in column 3, the name listUser gives for
        // team lead id 5.
        Assert.Equal($"Ngày báo cáo: {ReportFactory.Today:dd/MM/yyyy}", sheet.GetRow(2).GetCell(1).StringCellValue);
        Assert.Equal("Trưởng nhóm A", sheet.GetRow(2).GetCell(3).StringCellValue);
        // Reading starts at row 4. Missing rows are skipped and only existing cells are joined, so
        // reporter header rows end in empty cells.
        var cells = Enumerable.Range(4, sheet.LastRowNum - 3).Select(r => sheet.GetRow(r))
            .Where(r => r != null).Select(r => string.Join("|", r.Cells.Select(c => c.ToString()))).ToList();
        // Each reporter gets a numbered header row, followed by that reporter's items numbered
        // from 1. Type 1 is expected as "Số hóa" and type 2 as "Chỉnh lý".
        Assert.Contains("1|Người báo cáo: Nguyễn B||||", cells);
        Assert.Contains("1|Nhập liệu hồ sơ|hồ sơ|40|Số hóa", cells);
        Assert.Contains("2|Kiểm tra|hồ sơ|10|Chỉnh lý", cells);
        Assert.Contains("2|Người báo cáo: 12||||", cells);
        Assert.Contains("1|Scan|trang|300|Số hóa", cells);

        // The same request to ExportMultiDaily returns a JSON array with one file per report id,
        // its contents in base64.
        var many = await client.PostAsJsonAsync("/api/cms/DailyWorkReport/ExportMultiDaily", request);
        var files = await many.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(1, files.GetArrayLength());
        Assert.NotNull(new XSSFWorkbook(new MemoryStream(files[0].GetProperty("fileContents").GetBytesFromBase64())).GetSheetAt(0));

        // After deletion, the report must no longer appear on the first page.
        var (deleted, _, _) = await (await client.DeleteAsync($"/api/cms/DailyWorkReport/{id}")).ReadEnvelope();
        Assert.Equal(200, deleted);
        var (_, after, _) = await (await client.GetAsync("/api/cms/DailyWorkReport/GetByPage?page=1&page_size=10")).ReadEnvelope();
        Assert.DoesNotContain(after.EnumerateArray(), r => r.GetProperty("id").GetInt32() == id);
    }
}
