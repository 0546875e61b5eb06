/*
 * Guid-keyed box record with a number, a term, an int ArchivalFondId and a list of Guid
 * StorageUnitId values.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public class DocumentBox : AbstractEntity<Guid>
    {
        public string Number { get; set; }
        public List<Guid> StorageUnitId { get; set; }
        /// <summary>
        /// NameDocumentCategory is set to null explicitly.
        /// </summary>
        public string NameDocumentCategory { get; set; } = null;
        public int ArchivalFondId { get; set; }
        public string Term { get; set; }
    }
}
