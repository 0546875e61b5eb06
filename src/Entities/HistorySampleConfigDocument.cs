/*
 * Entity keyed by Guid holding a ConfigJson string, capped at 5000 characters by the mapping, per
 * SampleConfigDocumentId.
 */
using System;
using ALSAVAN.Ocr.Api.Entities;
using System.ComponentModel.DataAnnotations;
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public partial class HistorySampleConfigDocument : AbstractEntity<Guid>
    {
        public int SampleConfigDocumentId { get; set; }

        public string ConfigJson { get; set; }
    }
}
