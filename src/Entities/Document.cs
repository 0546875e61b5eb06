using System;
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class Document
{
    // ocr

    public int? PhysicalWarehouseId { get; set; }
}
