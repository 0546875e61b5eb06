/*
 * Returns the labour documents of the caller's company that match one type id and fall within an
 * inclusive date range, newest first, inside a response envelope. Errors are reported in the
 * envelope rather than thrown.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using AutoMapper;
using Azure;
using DevExpress.Pdf;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.Interfaces.Services;
using ALSAVAN.Shared.Common.Utils;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Queues.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Serilog;
using Minio;
using Minio.DataModel.Args;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
	{
		public async Task<DefaultResponse> ReportGetByRange(UserClaims user, DateTime fromDay, DateTime ToDay, Guid organizationId)
		{
			DefaultResponse def = new DefaultResponse();
			try
			{
				// Both bounds are inclusive, so if ToDay is a midnight value, documents later that
				// same day are excluded. Deleted records are skipped, and each item pairs the
				// entity with the type id as a string.
				var data = (from lb in _VanbantoLabourRepository.All()
							where lb.DocumentDate >= fromDay && lb.DocumentDate <= ToDay
							where lb.Status != Shared.Common.Enums.ApiEnums.EntityStatus.DELETED
							where lb.Type == organizationId
							where lb.CompanyId == user.companyId
							select new { lb, type = organizationId.ToString() })
							.OrderByDescending(e => e.lb.DocumentDate)
							.ToList();
				def.meta = new Meta(200, "Thành công!");
				def.data = data;

			}
			catch (Exception ex)
			{
				// Any exception gives a 400 meta carrying the exception message, and data is left
				// unset.
				def.meta = new Meta(400, ex.Message);
				Log.Error("SEARCH: ", ex);
			}
			return def;
		}
    }
}
