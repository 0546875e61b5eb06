/*
 * Serves paging, lookup, save, delete and configuration-history endpoints for sample config
 * documents under api/cms/SampleConfigDocument. Every action first resolves UserClaims through
 * GetUserClaims with function code QLMTL, and only then calls ISampleConfigDocumentService. Saving
 * passes action id 1, and deletion and all history operations pass 3, while plain reads pass none.
 * Documents are addressed by int ids and history entries by Guid ids.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    [Authorize]
    [Route("api/cms/[controller]")]
    [ApiController]
    public class SampleConfigDocumentController : BaseController
    {
        private readonly ISampleConfigDocumentService _entityService;
        private static string functionCode = "QLMTL";

        public SampleConfigDocumentController(ISampleConfigDocumentService entityService)
        {
            _entityService = entityService;
        }


        /// <summary>
        /// The type route segment binds to the TypeDocument enum, and paging fields come from the
        /// query string.
        /// </summary>
        [HttpGet("GetByPage/{type}")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging, ApiEnums.TypeDocument type)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
            var response = await _entityService.GetByPage(userClaims, paging, type);
            return Ok(response);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetData(int id)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
            var response = await _entityService.GetById(userClaims, id);
            return Ok(response);
        }

        [HttpPost("{type}")]
        public async Task<IActionResult> SaveData(SampleConfigDocumentRequest data, ApiEnums.TypeDocument type)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 1).data;
            // Validation runs after claims are resolved. An invalid model throws a 400
            // CommonException before the service is called.
            if (!ModelState.IsValid)
            {
                throw new CommonException("Không hợp lệ!", 400);
            }
            var response = await _entityService.SaveData(userClaims, data, type);
            return Ok(response);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteData(int id)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 3).data;
            var response = await _entityService.DeleteData(userClaims, id);
            return Ok(response);
        }
        /// <summary>
        /// This read-only history call still requires action id 3. The claims are resolved but not
        /// passed to the service.
        /// </summary>
        [HttpGet("GetHistory/{id}")]
        public async Task<IActionResult> GetHistory(int id)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 3).data;
            var response = await _entityService.GetHistory(id);
            return Ok(response);
        }
        /// <summary>
        /// This is a GET, and its Guid id names a history entry rather than a document id.
        /// </summary>
        [HttpGet("RevertConfig/{id}")]
        public async Task<IActionResult> RevertConfig(Guid id)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 3).data;
            var response = await _entityService.Revert(userClaims, id);
            return Ok(response);
        }
        [HttpGet("GetByHistoryId/{id}")]
        public async Task<IActionResult> GetByHistoryId(Guid id)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 3).data;
            var response = await _entityService.GetByHistoryId(userClaims, id);
            return Ok(response);
        }
        /// <summary>
        /// The documents to delete arrive as full entities in the body, and the whole list is
        /// passed to the service in one call.
        /// </summary>
        [HttpPost("DeleteRange")]
        public async Task<IActionResult> DeleteRange(List<SampleConfigDocument> sampleConfigDocuments)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 3).data;
            var response = await _entityService.DeleteRange(userClaims, sampleConfigDocuments);
            return Ok(response);
        }
    }
}
