/*
 * Guid-keyed entity tied to an optional int SampleConfigDocumentId; the context requires Code and
 * Name, caps both at 250 characters and stores the FieldType Type by its number.
 */
using System;
using ALSAVAN.Ocr.Api.Entities;
using System.ComponentModel.DataAnnotations;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;

namespace ALSAVAN.Ocr.Api.Entities
{
    public partial class SampleConfigItemDocument : AbstractEntity<Guid>
    {
        public int? SampleConfigDocumentId { get; set; }

        public string Code { get; set; }

        public string Name { get; set; }

        public int? Order { get; set; }

        public ApiEnums.FieldType Type { get; set; }

        public string Note { get; set; }

        public Guid? GroupId { get; set; }

        /// <summary>
        /// Required and IsSearch start true on new objects, and that value is saved since no
        /// database default exists.
        /// </summary>
        public bool Required { get; set; } = true;

        public bool IsSearch { get; set; } = true;

        public int Source { get; set; }

        public int Col { get; set; }

        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
    }
}
