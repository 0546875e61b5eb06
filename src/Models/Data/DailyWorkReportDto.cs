/*
 * Daily work report header with date, team lead id and optional note, plus its item entities;
 * Items starts as an empty list.
 */
using ALSAVAN.Ocr.Api.Entities;
namespace ALSAVAN.Ocr.Api.Models.Data;
public class DailyWorkReportDto
{
    public int Id { get; set; }
    public DateTime ReportDate { get; set; }
    public long TeamLeadId { get; set; }
    public string? Note { get; set; }
    public List<DailyWorkReportItem> Items { get; set; } = new();
}
