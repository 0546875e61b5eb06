/*
 * Exercises the attendance sheets of one company. A sheet for a day and type is saved with its
 * items, and a second save for the same day and type is refused. An edit replaces the item set
 * with the items sent back, and single and multi delete empty the paged list. Sheets and items are
 * keyed by GUID, and each answer is read through the envelope helper.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Api.Tests;

public class AttendanceTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public AttendanceTests(ApiFactory factory) => _factory = factory;

    /// <summary>
    /// Builds the smallest save body: a work day, type 1 and any number of items; the later saves
    /// pass no items and still create a sheet.
    /// </summary>
    private static object Sheet(string day, params object[] items) => new { workDate = day, type = 1, attendanceItems = items };

    [Fact]
    public async Task Attendance_sheets_are_saved_edited_listed_and_deleted()
    {
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"));

        var (code, data, body) = await (await client.PostAsJsonAsync("/api/cms/Attendance", Sheet("2026-03-02",
            new { userId = 11, unitPriceItemId = 1, hourStart = "08:00:00", hourEnd = "17:00:00", lunchBreak = 1.0 },
            new { userId = 12, unitPriceItemId = 2, hourStart = "13:00:00", hourEnd = "17:00:00" }))).ReadEnvelope();
        // On failure the whole body is printed, so the service's error message shows in the test
        // output.
        Assert.True(code == 200, body.ToString());
        var id = data.GetProperty("id").GetGuid();
        // numberUser is 2 here, for the two items of users 11 and 12.
        Assert.Equal(2, data.GetProperty("numberUser").GetInt32());

        // The same day and type again is refused (the service's catch answers 500 with the reason).
        var (_, _, twice) = await (await client.PostAsJsonAsync("/api/cms/Attendance", Sheet("2026-03-02"))).ReadEnvelope();
        Assert.Contains("đã tồn tại", twice.GetProperty("meta").GetProperty("error_message").GetString());

        // An edit keeps the items sent back and drops the others.
        var (_, sheet, _) = await (await client.GetAsync($"/api/cms/Attendance/{id}")).ReadEnvelope();
        // The item of user 11 is sent back with its own id and the sheet's id; the item of user 12
        // is left out of the edit.
        var kept = sheet.GetProperty("attendanceItems").EnumerateArray().Single(i => i.GetProperty("userId").GetInt64() == 11);
        var (edited, _, editBody) = await (await client.PostAsJsonAsync("/api/cms/Attendance", new
        {
            id, workDate = "2026-03-02", type = 1,
            attendanceItems = new object[]
            {
                new { id = kept.GetProperty("id").GetGuid(), attendanceId = id, userId = 11, unitPriceItemId = 1,
                      hourStart = "07:30:00", hourEnd = "17:00:00", lunchBreak = 1.0, companyId = ApiFactory.CompanyId },
            },
        })).ReadEnvelope();
        Assert.True(edited == 200, editBody.ToString());
        (_, sheet, _) = await (await client.GetAsync($"/api/cms/Attendance/{id}")).ReadEnvelope();
        // Single fails unless exactly one item is left, which shows that user 12's item was
        // dropped; the new start hour shows that the edit was applied.
        var item = sheet.GetProperty("attendanceItems").EnumerateArray().Single();
        Assert.Equal("07:30:00", item.GetProperty("hourStart").GetString());

        var (_, other, _) = await (await client.PostAsJsonAsync("/api/cms/Attendance", Sheet("2026-03-03"))).ReadEnvelope();
        var (_, page, _) = await (await client.GetAsync("/api/cms/Attendance/GetByPage?page=1&page_size=10")).ReadEnvelope();
        // The page data is a bare array, here the two sheets of two different days.
        Assert.Equal(2, page.GetArrayLength());

        var (deleted, _, _) = await (await client.DeleteAsync($"/api/cms/Attendance/{id}")).ReadEnvelope();
        Assert.Equal(200, deleted);
        var (missing, _, _) = await (await client.GetAsync($"/api/cms/Attendance/{id}")).ReadEnvelope();
        Assert.Equal(404, missing);

        // The multi delete is a DELETE with a JSON array of GUIDs in its body, which
        // HttpClient.DeleteAsync cannot send, so the request is built by hand.
        var many = new HttpRequestMessage(HttpMethod.Delete, "/api/cms/Attendance/DeleteMultiData")
            { Content = JsonContent.Create(new[] { other.GetProperty("id").GetGuid() }) };
        var (deletedMany, _, _) = await (await client.SendAsync(many)).ReadEnvelope();
        Assert.Equal(200, deletedMany);
        (_, page, _) = await (await client.GetAsync("/api/cms/Attendance/GetByPage?page=1&page_size=10")).ReadEnvelope();
        // With both sheets deleted the data is still an array, now of length 0.
        Assert.Equal(0, page.GetArrayLength());
    }

    [Fact]
    public async Task Reading_an_attendance_sheet_that_does_not_exist_answers_404()
    {
        var client = await _factory.ClientFor(1, ApiFactory.AllRights("QLKLT"));

        // A new GUID matches no sheet, so the envelope carries 404.
        var (code, _, _) = await (await client.GetAsync($"/api/cms/Attendance/{Guid.NewGuid()}")).ReadEnvelope();

        Assert.Equal(404, code);
    }
}
