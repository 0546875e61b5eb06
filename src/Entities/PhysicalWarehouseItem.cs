using System;

namespace ALSAVAN.Ocr.Api.Entities;

public partial class PhysicalWarehouseItem
{
    public Guid Id { get; set; }

    /// <summary>
    /// rack, shelf, box
    /// </summary>
    public int? TypeLocation { get; set; }

    public string Name { get; set; } = null!;

    /// <summary>
    /// Points at another item's uuid Id. This links racks, shelves and boxes into a tree, and null
    /// marks a top-level item.
    /// </summary>
    public Guid? ParentId { get; set; }

    /// <summary>
    /// Links to PhysicalWarehouse.Id by value only, with no foreign key in the model.
    /// </summary>
    public int? PhysicalWarehouseId { get; set; }

    public int Status { get; set; }


    public int? CompanyId { get; set; }

    public DateTime CreatedAt { get; set; }

    public string? CreatedBy { get; set; }

    public long? CreatedById { get; set; }

    public DateTime UpdatedAt { get; set; }

    public string? UpdatedBy { get; set; }

    public long? UpdatedById { get; set; }
}
