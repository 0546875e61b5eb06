using System;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class PhysicalWarehouseItem
{
}
