/*
 * Serves labor report endpoints under api/cms/LaborReport: a paged listing, an Excel download and
 * four report queries. Each one resolves UserClaims for function code QLBCNC before calling
 * ILaborReportService. The listing and the export take userId and archiveType as strings and parse
 * both the same way into nullable ints. The service therefore gets null for a filter that is
 * missing, is the literal text null, or is not an integer. The export alone requires the export
 * action; every other endpoint uses the view action.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    [Authorize]
    [Route("api/cms/[controller]")]
    [ApiController]
    public class LaborReportController : BaseController
    {
        private readonly ILaborReportService _entityService;
        private static string functionCode = "QLBCNC";
        public LaborReportController(ILaborReportService entityService)
        {
            _entityService = entityService;
        }

        [HttpGet("GetByPage")]
        public async Task<IActionResult> GetByPage(
            [FromQuery] FilteredPaginationWithDate paging, 
            [FromQuery] string? userId = null,
            [FromQuery] string? archiveType = null)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
            int? userIdValue = null;
            // Example: "42" becomes 42. "", "NULL" and "Null" stay null, because ToLower makes the
            // comparison case-insensitive. "abc" also stays null, because TryParse fails without
            // raising an error.
            if (!string.IsNullOrEmpty(userId) && userId.ToLower() != "null")
            {
                if (int.TryParse(userId, out int parsed))
                {
                    userIdValue = parsed;
                }
            }
            int? archiveTypeValue = null;
            // Same rules as userId, so a non-numeric archive type drops the filter instead of
            // rejecting the request.
            if (!string.IsNullOrEmpty(archiveType) && archiveType.ToLower() != "null")
            {
                if (int.TryParse(archiveType, out int parsedType))
                {
                    archiveTypeValue = parsedType;
                }
            }
            var result = await _entityService.GetByPage(userClaims, paging, userIdValue, archiveTypeValue);
            return Ok(result);
        }
        //xuất excel
        [HttpPost("ExportExcel")]
        public async Task<IActionResult> DocumentRenderingExcel(string dateStart, string dateEnd, string? userId = null, string? archiveType = null)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanExport).data as UserClaims;
            int? userIdValue = null;
            if (!string.IsNullOrEmpty(userId) && userId.ToLower() != "null")
            {
                if (int.TryParse(userId, out int parsed))
                {
                    userIdValue = parsed;
                }
            }
            int? archiveTypeValue = null;
            if (!string.IsNullOrEmpty(archiveType) && archiveType.ToLower() != "null")
            {
                if (int.TryParse(archiveType, out int parsedType))
                {
                    archiveTypeValue = parsedType;
                }
            }
            // The export passes the same nullable filters as GetByPage, so a listing and its
            // export with the same inputs are filtered alike.
            var result = await _entityService.ExportExcel(userClaims, dateStart, dateEnd, userIdValue, archiveTypeValue);

            // Local server time as 14 digits, year through second, so two downloads get the same
            // file name only when they fall in the same second.
            string DateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The service's result is converted with ToArray and sent as a file attachment whose
            // name carries the timestamp.
            return new FileContentResult(result.ToArray(), "application/vnd.ms-excel")
            {
                FileDownloadName = $"BaoCaoNhanCong_{DateTimeString}.xlsx"
            };
        }

        [HttpPost("GetCheckedReportDocument")]
        public async Task<IActionResult> GetCheckedReportDocument([FromBody] CheckedReportDocumentRequest request)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
            var result = await _entityService.GetCheckedReportDocument(request, userClaims);
            return Ok(result);
        }

        [HttpPost("GetDocumentCheckedResult")]
        public async Task<IActionResult> GetDocumentCheckedResult([FromBody] DocumentCheckedResultRequest request)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
            var result = await _entityService.GetDocumentCheckedResult(request, userClaims);
            return Ok(result);
        }
        [HttpPost("GetAverageProdution")]
        public async Task<IActionResult> GetAverageProdution(GetAverageProdution request)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
            var result = await _entityService.GetAverageProdution(request, userClaims);
            return Ok(result);
        }
        [HttpPost("GetLaborReport")]
        public async Task<IActionResult> GetLaborReport(GetLaborReport request)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
            var result = await _entityService.GetLaborReport(request, userClaims);
            return Ok(result);
        }
    }
}
