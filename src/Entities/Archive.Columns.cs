/*
 * Column part of the partial Archive entity, keyed by int. It holds a nullable ParentId, file and
 * page counters, a list of user ids and two parallel groups of check fields.
 */
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;

namespace ALSAVAN.Ocr.Api.Entities
{
    public partial class Archive : AbstractEntity<int>
    {
        public string Name { get; set; }
        public int? ParentId { get; set; }
        public string Note { get; set; }
        public int? PhysicalWareHouseId { get; set; }

        public ApiEnums.DateStoredOn? DataStoredOn { get; set; }
        public string Password { get; set; }
        public int? NumberFile { get; set; }
        public int? NumberFileOcr { get; set; }
        public int? NumberFileCheck { get; set; }
        public long? NumberPage { get; set; }
        public long? ConfigParamId { get; set; }

        public bool? IsArc { get; set; }

        /// <summary>
        /// This is the only plain bool here; the other flags are nullable. It starts as false, so a
        /// new Archive has a value without setting it.
        /// </summary>
        public bool IsChildren { get; set; } = false;

        /// <summary>
        /// There is no initialiser, so the list stays null until it is assigned.
        /// </summary>
        public List<long> PermissionUserId { get; set; }

        /// <summary>
        /// Check fields come in pairs numbered 1 and 2, each with a flag, a long user id, a string
        /// and a date. The Arc group repeats the same shape.
        /// </summary>
        public bool? IsCheck1 { get; set; }
        public bool? IsCheck2 { get; set; }
        public bool? IsCheckArc1 { get; set; }
        public bool? IsCheckArc2 { get; set; }

        public long? UserCheck1 { get; set; }

        public long? UserCheck2 { get; set; }

        public string? UserCheckBy1 { get; set; }

        public string? UserCheckBy2 { get; set; }

        public DateTime? DateCheck1 { get; set; }

        public DateTime? DateCheck2 { get; set; }

        public long? UserCheckArc1 { get; set; }

        public long? UserCheckArc2 { get; set; }

        public string? UserCheckByArc1 { get; set; }

        public string? UserCheckByArc2 { get; set; }

        public DateTime? DateCheckArc1 { get; set; }

        public DateTime? DateCheckArc2 { get; set; }

        public byte? Type { get; set; }

        public int? FolderClId { get; set; }
    }
}
