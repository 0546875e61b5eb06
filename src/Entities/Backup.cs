/*
 * Int-keyed record of one backup run. It holds the execution date, status strings, the file
 * location and extension, and boolean flags named for backup and clear steps.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
    public class Backup : AbstractEntity<int>
    {
        public DateTime ExecutionDate { get; set; }

        public string BackupStatus { get; set; }

        public string ClearStatus { get; set; }

        public string FileLocation { get; set; }

        public string FileExtension { get; set; }

        /// <summary>
        /// Every flag is a non-nullable bool, so a flag that is never set reads as false.
        /// </summary>
        public bool IsBackupMinio { get; set; }

        public bool IsBackupDatabase { get; set; }

        /// <summary>
        /// Each IsClear flag is a separate column, so each can be set on its own.
        /// </summary>
        public bool IsClearMinio { get; set; }

        public bool IsClearTemplateForm { get; set; }

        public bool IsClearEmployee { get; set; }

        public bool IsClearCL { get; set; }

        public bool IsClearSH { get; set; }

        public bool IsClearAttendance { get; set; }

        public bool IsClearFunctionRole { get; set; }

        public bool IsClearDepartment { get; set; }

        public bool IsClearPosition { get; set; }

        public bool IsClearPhysicalWarehouse { get; set; }

        public bool IsClearUnitPrice { get; set; }
    }
}
