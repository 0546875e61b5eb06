/*
 * A named code/value pair whose Required flag is true unless set otherwise.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class GeneralData
{
    public string Code { get; set; } = null!;
    public string? Value { get; set; }
    public string Name { get; set; } = null!;
    public bool Required { get; set; } = true;
}
