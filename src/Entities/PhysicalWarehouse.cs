/*
 * Int-keyed entity with required Code and Name and optional Address and Img, all unbounded text
 * columns.
 */
using System;
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public partial class PhysicalWarehouse : AbstractEntity<int>
    {
        public string Code { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public string Img { get; set; }
    }
}
