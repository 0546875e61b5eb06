/*
 * Exposes create, read, update and delete endpoints for ArchivalFond records under
 * api/cms/ArchivalFonds. Each action follows the same two steps: it asks GetUserClaims for the
 * caller's claims under the shared function code at one permission level, then passes those claims
 * with its input to IArchivalFondService. Every action returns the service's DefaultResponse
 * unchanged inside a 200 result.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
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
    public class ArchivalFondsController : BaseController
    {
        /// <summary>
        /// GetUserClaims receives this function code on every request. The archive and attendance
        /// controllers pass the same value.
        /// </summary>
        private static string functionCode = "QLKLT";
        private readonly IArchivalFondService _service;
        public ArchivalFondsController(IArchivalFondService service)
        {
            _service = service;
        }

        [HttpGet("GetByPage")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
        {
            // Only the data part of GetUserClaims' result is kept and passed on. Both read actions
            // ask for the view level.
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _service.GetByPage(userClaims, paging);
            return Ok(res);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _service.GetById(userClaims, id);
            return Ok(res);
        }

        [HttpPost("SaveData")]
        public async Task<IActionResult> SaveData([FromBody] ArchivalFond data)
        {
            // Creating through this route asks for the update level, while SaveDataById below asks
            // for add. Changing either level changes which callers may use that route.
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.update).data;
            DefaultResponse res = await _service.SaveData(userClaims, data);
            return Ok(res);
        }

        [HttpPost("SaveDataById/{id}")]
        public async Task<IActionResult> SaveDataById(int id, [FromBody] ArchivalFond data)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.add).data;
            DefaultResponse res = await _service.SaveDataById(userClaims, id, data);
            return Ok(res);
        }

        /// <summary>
        /// Single and batch deletes both use POST rather than DELETE, and both ask for the delete
        /// level.
        /// </summary>
        [HttpPost("DeleteData/{id}")]
        public async Task<IActionResult> DeleteData(int id)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.delete).data;
            DefaultResponse res = await _service.DeleteData(userClaims, id);
            return Ok(res);
        }

        /// <summary>
        /// The id list comes from the JSON body, for example [3, 7], and is passed whole to the
        /// service in one call.
        /// </summary>
        [HttpPost("DeleteMultiData")]
        public async Task<IActionResult> DeleteMultiData([FromBody] List<int> ids)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.delete).data;
            DefaultResponse res = await _service.DeleteMultiData(userClaims, ids);
            return Ok(res);
        }
    }
}
