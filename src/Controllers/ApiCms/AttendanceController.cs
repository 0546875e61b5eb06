/*
 * Provides attendance endpoints under api/cms/Attendance that list, read, save and delete records
 * keyed by Guid. Each action resolves the caller's claims for the shared function code at a view,
 * update or delete level, then passes them with its input to IAttendanceService. The service's
 * DefaultResponse is wrapped in a 200 result. Saving first checks ModelState and stops with
 * CommonException status 400 when the body is invalid.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Utilities;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    [Authorize]
    [Route("api/cms/[controller]")]
    [ApiController]
    public class AttendanceController : BaseController
    {
        private static string functionCode = "QLKLT";
        private readonly IAttendanceService _entityService;

        public AttendanceController(IAttendanceService attendanceService)
        {
            _entityService = attendanceService;
        }

        [HttpGet("GetByPage")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.GetByPage(userClaims, paging);
            return Ok(res);
        }

        /// <summary>
        /// The id segment must parse as a Guid to bind. The literal GetByPage route is matched
        /// ahead of this {id} template.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetData(Guid id)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.GetById(userClaims, id);
            return Ok(res);
        }

        /// <summary>
        /// Claims at the update level are fetched before model validation. An invalid
        /// AttendanceRequest raises CommonException with status 400, so the service is not called.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> SaveData(AttendanceRequest data)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.update).data;
            if (ModelState.IsValid == false) { throw new CommonException("Không hợp lệ!", 400); }
            DefaultResponse res = await _entityService.SaveData(userClaims, data);
            return Ok(res);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteData(Guid id)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.delete).data;
            DefaultResponse res = await _entityService.DeleteData(userClaims, id);
            return Ok(res);
        }

        /// <summary>
        /// Sends the Guid list in the body of an HTTP DELETE. The literal DeleteMultiData segment
        /// takes precedence over the {id} template of DeleteData.
        /// </summary>
        [HttpDelete("DeleteMultiData")]
        public async Task<IActionResult> DeleteMultiData([FromBody] List<Guid> ids)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.delete).data;
            DefaultResponse res = await _entityService.DeleteMultiData(userClaims, ids);
            return Ok(res);
        }
    }
}
