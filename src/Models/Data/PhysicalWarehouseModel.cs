/*
 * Extends PhysicalWarehouse with an optional PhysicalWarehouseItems list; PhysicalWarehouseModel
 * has no members.
 */
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class PhysicalWarehouseModel
{
}

public class PhysicalWarehouseRequest : PhysicalWarehouse
{
    public List<PhysicalWarehouseItem>? PhysicalWarehouseItems { get; set; }
}
