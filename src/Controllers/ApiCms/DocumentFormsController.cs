/*
 * Exposes CMS endpoints for listing, reading, saving and deleting DocumentForm records, each
 * forwarding to IDocumentFormService and returning its result in a 200 OK. The three write actions
 * call GetUserClaims with the shared function code and an insert, update or delete permission
 * before calling the service, while the read actions make no such call.
 */
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Ocr.Api.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    [Authorize]
    [Route("api/cms/[controller]")]
    [ApiController]
    public class DocumentFormsController : BaseController
    {
        // Document forms are the forms of the template files (TemplateForms), under their function.
        private static string functionCode = "DVBQ";
        /// <summary>
        /// Set once by the constructor through dependency injection and shared by every action.
        /// </summary>
        private readonly IDocumentFormService _service;
        public DocumentFormsController(IDocumentFormService service)
        {
            _service = service;
        }

        [HttpGet("GetByPage")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
        {
            var result = await _service.GetByPage(paging);
            return Ok(result);
        }

        /// <summary>
        /// Literal routes such as GetByPage and GetAll take precedence over this parameter route,
        /// so they never reach this action.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _service.GetById(id);
            return Ok(result);
        }

        [HttpGet("GetAll")]
        public async Task<IActionResult> GetAll()
        {
            var result = await _service.GetAll();
            return Ok(result);
        }

        [HttpPost("SaveData")]
        public async Task<IActionResult> SaveData([FromBody] DocumentForm data)
        {
            // The claim check comes before the service call, so nothing is written when the check
            // stops the request.
            GetUserClaims(functionCode, Authorize.CanInsert);
            var result = await _service.SaveData(data);
            return Ok(result);
        }

        /// <summary>
        /// The id from the route and the body are both passed to the service.
        /// </summary>
        [HttpPost("SaveDataById/{id}")]
        public async Task<IActionResult> SaveDataById(int id, [FromBody] DocumentForm data)
        {
            GetUserClaims(functionCode, (int)FnAction.Update);
            var result = await _service.SaveDataById(id, data);
            return Ok(result);
        }

        [HttpPost("DeleteData/{id}")]
        public async Task<IActionResult> DeleteData(int id)
        {
            GetUserClaims(functionCode, Authorize.CanDelete);
            var result = await _service.DeleteData(id);
            return Ok(result);
        }

        [HttpPost("DeleteMultiData")]
        public async Task<IActionResult> DeleteMultiData([FromBody] List<int> ids)
        {
            // The whole id list goes to the service in one call, after a single claim check.
            GetUserClaims(functionCode, Authorize.CanDelete);
            var result = await _service.DeleteMultiData(ids);
            return Ok(result);
        }
    }
}
