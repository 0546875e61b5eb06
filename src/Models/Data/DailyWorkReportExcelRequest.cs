using ALSAVAN.Ocr.Api.Entities;
namespace ALSAVAN.Ocr.Api.Models.Data;
/// <summary>
/// Ids and ListUser start out as empty lists.
/// </summary>
public class DailyWorkReportExcelRequest
{
    public List<int> Ids { get; set; } = new List<int>();
    public List<DailyWorkReportIdNameUser> ListUser { get; set; } = new List<DailyWorkReportIdNameUser>();
}
public class DailyWorkReportIdNameUser
{
    public long Id { get; set; }
    public string FullName { get; set; }
}
