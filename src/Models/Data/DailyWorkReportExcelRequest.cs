using ALSAVAN.Ocr.Api.Entities;
namespace ALSAVAN.Ocr.Api.Models.Data;
/// <summary>
/// Ids and ListUser are public fields, not properties, and they start out as empty lists.
/// </summary>
public class DailyWorkReportExcelRequest
{
    public List<int> Ids = new List<int>();
    public List<DailyWorkReportIdNameUser> ListUser = new List<DailyWorkReportIdNameUser>();
}
public class DailyWorkReportIdNameUser
{
    public long Id { get; set; }
    public string FullName { get; set; }
}
