/*
 * Holds optional base64 strings named front_id_base64 and back_id_base64.
 */
namespace ALSAVAN.Ocr.Api.Models.Data
{
    public class OcrCCCDRequest
    {
        public string? front_id_base64 { get; set; }
        public string? back_id_base64 { get; set; }
    }
}
