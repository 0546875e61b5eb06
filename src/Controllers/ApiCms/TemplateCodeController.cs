/*
 * Serves endpoints under api/cms/TemplateCode for listing, reading, saving and deleting template
 * codes, all behind [Authorize]. Insert, update and delete actions ask the base controller for
 * claims under function code QLMTC with a permission argument. Reading by id and listing all look
 * up claims without one, while GetByPage and GetActiveData call the service with no claims lookup
 * at all. Only SaveData and DeleteById pass the claims on to ITemplateCodeService; the other
 * actions pass just ids, paging, the function type or the entity.
 */
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

using Serilog;


namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    [Authorize]
    [Route("api/cms/[controller]")]
    [ApiController]
    public class TemplateCodeController : BaseController
    {
        static string functionCode = "QLMTC";
        readonly ITemplateCodeService _entityService;
        public TemplateCodeController(ITemplateCodeService entityService)
        {
            _entityService = entityService;
        }

        /// <summary>
        /// No claims lookup runs here, so only the class-level [Authorize] applies.
        /// </summary>
        [HttpGet("GetByPage")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
        {
            var result = await _entityService.GetByPage(paging);
            return Ok(result);
        }

        [HttpGet("GetData")]
        public async Task<IActionResult> GetData()
        {
            // GetUserClaims runs for this function code before the list is read, although GetAll
            // itself takes no claims.
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode).data;
            var result = await _entityService.GetAll();
            return Ok(result);
        }


        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode).data;
            var result = await _entityService.GetById(id);
            return Ok(result);
        }

        /// <summary>
        /// functionType is taken from the route as a string and passed through unchanged, with no
        /// claims lookup.
        /// </summary>
        [HttpGet("GetActiveData/{functionType}")]
        public async Task<IActionResult> GetActiveData(string functionType)
        {
            var result = await _entityService.GetActiveData(functionType);
            return Ok(result);
        }

        [HttpPost("SaveData")]
        public async Task<IActionResult> SaveData([FromBody] Entities.TemplateCode templateCode)
        {
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanInsert).data;
            if (!ModelState.IsValid)
            {
                throw new CommonException("Không hợp lệ!", 400);
            }
            var result = await _entityService.SaveData(userClaims, templateCode);
            return Ok(result);
        }

        [HttpPost("SaveDataById/{id}")]
        public async Task<IActionResult> SaveDataById(int id, [FromBody] Entities.TemplateCode templateCode)
        {
            // The permission argument here is (int)FnAction.Update rather than an Authorize flag
            // as in the other write actions.
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, (int)FnAction.Update).data;
            if (!ModelState.IsValid)
            {
                throw new CommonException("Không hợp lệ!", 400);
            }
            // The route id and the body entity are passed separately, and nothing in this action
            // checks that they refer to the same record.
            var result = await _entityService.SaveDataById(id, templateCode);
            return Ok(result);
        }

        [HttpPost("DeleteById/{id}")]
        public async Task<IActionResult> DeleteById(int id)
        {
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanDelete).data;
            var result = await _entityService.DeleteById(userClaims, id);
            return Ok(result);
        }

        /// <summary>
        /// ids carries no [FromBody], but under [ApiController] a complex parameter such as
        /// List&lt;int&gt; is inferred to come from the request body.
        /// </summary>
        [HttpPost("DeleteMutilData")]
        public async Task<IActionResult> DeleteMutilData(List<int> ids)
        {
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanDelete).data;
            // The list goes to the service as received, so how null or empty input is handled is
            // left to DeleteMutilData.
            var result = await _entityService.DeleteMutilData(ids);
            return Ok(result);
        }

    }
}
