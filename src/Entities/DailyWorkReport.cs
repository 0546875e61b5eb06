/*
 * Report entity for one ReportDate and a team lead id, with a note.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
	public class DailyWorkReport : AbstractEntity
	{
		public DateTime ReportDate { get; set; }
		public long TeamLeadId { get; set; }
		public string Note { get; set; }
	}
}
