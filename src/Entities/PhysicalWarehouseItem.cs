/*
 * Guid-keyed entity with a required Name; optional ParentId is a Guid like item keys,
 * PhysicalWarehouseId an int like warehouse keys.
 */
using System;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;

namespace ALSAVAN.Ocr.Api.Entities
{
    public partial class PhysicalWarehouseItem : AbstractEntity<Guid>
    {
        public int? PhysicalWarehouseId { get; set; }

        public string Name { get; set; }

        public ApiEnums.TypeLocation? TypeLocation { get; set; }

        public Guid? ParentId { get; set; }
    }
}
