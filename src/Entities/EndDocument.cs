/*
 * Guid-keyed closing record for a StorageUnit. It holds a nullable page total, its words form, a
 * page range, and duplicate, missing and index pages kept as strings.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public class EndDocument : AbstractEntity<Guid>
    {
        public Guid StorageUnitId { get; set; }

        public int? TotalPages { get; set; }

        public string TotalPagesInWords { get; set; }

        /// <summary>
        /// FromPage and ToPage are required ints, while TotalPages may be null.
        /// </summary>
        public int FromPage { get; set; }

        public int ToPage { get; set; }

        public string DuplicatePages { get; set; }

        public string MissingPages { get; set; }

        public string IndexPages { get; set; }

        public string PhysicalCondition { get; set; }
    }
}
