/*
 * Int-keyed price table of a byte Type, with an EffectiveDate and an ExpiryDate.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities;

public class UnitPrice : AbstractEntity<int>
{
    public byte Type { get; set; }
    public DateTime EffectiveDate { get; set; }
    public DateTime ExpiryDate { get; set; }
}
