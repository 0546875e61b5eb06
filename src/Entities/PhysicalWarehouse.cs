using System;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class PhysicalWarehouse
{
}
