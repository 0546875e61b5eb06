namespace ALSAVAN.Ocr.Api.Models.Data;

/// <summary>
/// One row of the dossier catalogue (MLHS) workbook, in the order of its columns.
/// </summary>
public class StorageUnitExport
{
    public string BoxNumber { get; set; }
    public string Number { get; set; }
    public string Name { get; set; }
    public string TimeRange { get; set; }
    public int? TotalPages { get; set; }
    public int? TotalDocuments { get; set; }
    public string StoragePeriod { get; set; }
    public string Notes { get; set; }
}
