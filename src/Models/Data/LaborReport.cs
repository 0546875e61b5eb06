/*
 * A per-user summary with name, id, file total and last update, plus LaborReportItems, each giving
 * a path and an optional file quantity.
 */
using System;
using System.Collections.Generic;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class LaborReport
{
	public string FullName { get; set; }

	public long UserId { get; set; }

	public int TotalFile { get; set; }

	public DateTime? UpdatedAt { get; set; }

	public List<LaborReportItem> LaborReportItems { get; set; }
}

public class LaborReportItem
{
	public string Path { get; set; }

	public int? QtyFile { get; set; }
}
