/*
 * Line of a daily report, linked by a long ReportId, with content, unit, int quantity and a note.
 */
using ALSAVAN.Shared.Common.Bases;

namespace ALSAVAN.Ocr.Api.Entities
{
	public class DailyWorkReportItem : AbstractEntity
	{
		public long ReportId { get; set; }
        public long ReporterId { get; set; }
		public string Content { get; set; }
        public string Unit { get; set; }
        public int Quantity { get; set; }
		public int? Type { get; set; }
        public string Note { get; set; }
		/// <summary>
		/// ContentOrder and ItemOrder are kept as two separate int values.
		/// </summary>
		public int ContentOrder { get; set; }
		public int ItemOrder { get; set; }
	}
}
