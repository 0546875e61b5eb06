/*
 * A flat export row made of a numeric STT and six string columns, each defaulting to empty so no
 * cell is null.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class DocumentLogExport
{
    public int STT { get; set; }
    public string File { get; set; } = string.Empty;
    public string Scan { get; set; } = string.Empty;
    public string OCR { get; set; } = string.Empty;
    public string NhapLieu { get; set; } = string.Empty;
    public string KiemTraLan1 { get; set; } = string.Empty;
    public string KiemTraLan2 { get; set; } = string.Empty;
}
