/*
 * Exposes end-document endpoints under api/cms/EndDocuments. Each action first asks the base
 * controller for the caller's UserClaims, using function code QLKLT and the action the endpoint
 * needs. It then passes those claims and the request data to IEndDocumentService and returns the
 * service's result as 200 OK. The controller keeps no state besides the injected service. Reads
 * use the view action, creation the insert action, updates the update action, and both deletes the
 * delete action.
 */
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    [Authorize]
    [Route("api/cms/[controller]")]
    [ApiController]
    public class EndDocumentsController : BaseController
    {
        private readonly IEndDocumentService _service;
        /// <summary>
        /// LevelNameArchiveController passes this same function code, QLKLT, to GetUserClaims.
        /// </summary>
        private static string functionCode = "QLKLT";
        public EndDocumentsController(IEndDocumentService service)
        {
            _service = service;
        }

        [HttpGet("GetByPage")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
        {
            // The as cast gives null instead of throwing when data is not UserClaims, so the
            // service can receive null claims.
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
            var result = await _service.GetByPage(userClaims, paging);
            return Ok(result);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(Guid id)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
            var result = await _service.GetById(userClaims, id);
            return Ok(result);
        }

        [HttpGet("GetAll")]
        public async Task<IActionResult> GetAll()
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanView).data as UserClaims;
            var result = await _service.GetAll(userClaims);
            return Ok(result);
        }

        [HttpPost("SaveData")]
        public async Task<IActionResult> SaveData([FromBody] EndDocument data)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanInsert).data as UserClaims;
            var result = await _service.SaveData(userClaims, data);
            return Ok(result);
        }

        [HttpPost("SaveDataById/{id}")]
        public async Task<IActionResult> SaveDataById(Guid id, [FromBody] EndDocument data)
        {
            // Unlike the other actions, this passes FnAction.Update cast to int rather than an
            // Authorize member.
            var userClaims = GetUserClaims(functionCode, (int)FnAction.Update).data as UserClaims;
            var result = await _service.SaveDataById(userClaims, id, data);
            return Ok(result);
        }

        [HttpPost("DeleteData/{id}")]
        public async Task<IActionResult> DeleteData(Guid id)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanDelete).data as UserClaims;
            var result = await _service.DeleteData(userClaims, id);
            return Ok(result);
        }
        [HttpPost("DeleteMultiData")]
        public async Task<IActionResult> DeleteMultiData([FromBody] List<Guid> ids)
        {
            var userClaims = GetUserClaims(functionCode, Authorize.CanDelete).data as UserClaims;
            // The ids come from the JSON body and go to the service in a single call, so empty or
            // duplicate lists are handled there.
            var result = await _service.DeleteMultiData(userClaims, ids);
            return Ok(result);
        }
    }
}
