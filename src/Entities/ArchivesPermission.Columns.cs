/*
 * Guid-keyed permission record that ties an int ArchiveId to permission strings, a PermissionType
 * and lists of long ids.
 */
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Entities
{
    public partial class ArchivesPermission : AbstractEntity<Guid>
    {
        public int ArchiveId { get; set; }
        public string ArchivePermission { get; set; }
        public string DocumentPermissionsInArchive { get; set; }
        public PermissionType PermissionType { get; set; }
        /// <summary>
        /// Neither id list has an initialiser, so both stay null until they are set.
        /// </summary>
        public List<long> PermissionTypeId { get; set; }
        public List<long> PermissionUserId { get; set; }
        public DocumentUserType? DocumentUserType { get; set; }
    }
}
