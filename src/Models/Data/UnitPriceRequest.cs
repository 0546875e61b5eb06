/*
 * Extends UnitPrice with an optional unitPriceItems list.
 */
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class UnitPriceRequest : UnitPrice
{
    public List<UnitPriceItem>? unitPriceItems { get; set; }
}
