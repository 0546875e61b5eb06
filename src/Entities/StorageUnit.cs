/*
 * Guid-keyed storage unit tied to an int ArchiveId and ArchivalFondId. It has descriptive strings,
 * optional page and document totals, and an optional start and end date.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public class StorageUnit : AbstractEntity<Guid>
    {
        public string Number { get; set; }

        public int ArchiveId { get; set; }

        public string Name { get; set; }

        public int ArchivalFondId { get; set; }

        public string Term { get; set; }

        public string StoragePeriod { get; set; }

        /// <summary>
        /// Totals and dates are nullable, so they may be left unset.
        /// </summary>
        public int? TotalPages { get; set; }

        public int? TotalDocuments { get; set; }

        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public string IndexNumber { get; set; }

        /// <summary>
        /// The link to DocumentBox runs the other way, through DocumentBox.StorageUnitId; BoxNumber
        /// and Box are plain strings.
        /// </summary>
        public string BoxNumber { get; set; }

        public string Box { get; set; }

        public string ConvertCodeFindFile { get; set; }
    }
}
