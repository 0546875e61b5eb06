/*
 * Manages level name archive records under api/cms/LevelNameArchive with a paged listing, save and
 * delete. Each action resolves UserClaims for function code QLKLT before calling
 * ILevelNameArchiveService. Saving is posted to the controller root, and deletion uses HTTP DELETE
 * with the id in the route.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Mvc;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    [Route("api/cms/[controller]")]
    [ApiController]
    public class LevelNameArchiveController : BaseController
    {
        private readonly ILevelNameArchiveService _entityService;
        private static string functionCode = "QLKLT";
        public LevelNameArchiveController(ILevelNameArchiveService entityService)
        {
            _entityService = entityService;
        }

        [HttpGet("GetByPage")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
           
            var result = await _entityService.GetByPage(userClaims, paging);
            return Ok(result);
        }
        [HttpPost]
        public async Task<IActionResult> SaveData(LevelNameArchive data)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanInsert).data as UserClaims;
            // GetUserClaims runs before validation. A model that fails validation raises
            // CommonException with status 400 instead of reaching the service.
            if (!ModelState.IsValid)
            {
                throw new CommonException("Không hợp lệ!", 400);
            }
            var result = await _entityService.SaveData(userClaims, data);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteData(Guid id)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanDelete).data as UserClaims;
            var result = await _entityService.DeleteData(userClaims, id);
            return Ok(result);
        }

    }
}
