/*
 * Priced shift that belongs to a UnitPrice through UnitPriceId. It has non-nullable start and end
 * TimeSpans, a long price and a unit string.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

public class UnitPriceItem : AbstractEntity<int>
{
    public int UnitPriceId { get; set; }
    public string Shift { get; set; }
    public TimeSpan ShiftStart { get; set; }
    public TimeSpan ShiftEnd { get; set; }
    public long Price { get; set; }
    public string Unit { get; set; }
}
