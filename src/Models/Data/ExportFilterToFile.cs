namespace ALSAVAN.Ocr.Api.Models.Data;

/// <summary>Where the export service writes one part (type 1 summary, 2 detail) of a statement.</summary>
public class ExportFilterToFile
{
    public int document_id { get; set; }
    public int export_excel_id { get; set; }
    public int type { get; set; }
    public string? sheet_name { get; set; }
    public int? template_id { get; set; }
}
