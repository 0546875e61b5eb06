/*
 * Exposes the archive folder API under api/cms/Archives: listing, tree navigation, saving,
 * deleting, uploads, synchronisation and folder passwords. Every action first resolves the
 * caller's claims for the shared function code at a chosen permission level (view, add, update or
 * delete). It then hands those claims and the bound input to IArchiveService and returns the
 * service's DefaultResponse. The byte type parameter in several routes is forwarded untouched, so
 * it scopes listing, parent lookup, saving, syncing and folder upload to one kind of archive. Some
 * actions also check ModelState and stop with CommonException status 400 before the service is
 * reached.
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
    public class ArchivesController : BaseController
    {
        private static string functionCode = "QLKLT";
        private readonly IArchiveService _entityService;

        public ArchivesController(IArchiveService entityService)
        {
            _entityService = entityService;
        }
        /// <summary>
        /// The type segment binds to a byte, so only 0–255 can reach the service. The paging filter
        /// comes from the query string.
        /// </summary>
        [HttpGet("GetByPage/{type}")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging, byte type)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.GetByPage(userClaims, paging, type);
            return Ok(res);
        }

        /// <summary>
        /// Literal GET routes such as Dropdown and GetByPage are preferred over this {id} template
        /// during routing. An id segment that is not an integer does not bind here.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.GetById(userClaims, id);
            return Ok(res);
        }

        /// <summary>
        /// Asks for the delete level and forwards the whole id list to DeleteMultilData in a single
        /// call.
        /// </summary>
        [HttpPost("DeleteMultipleData")]
        public async Task<IActionResult> DeleteMultipleData(List<int> ids)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.delete).data;
            DefaultResponse res = await _entityService.DeleteMultilData(userClaims, ids);
            return Ok(res);
        }

        [HttpGet("checkPermistion/{id}")]
        public async Task<IActionResult> CheckPermistion(int id)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.CheckPermistion(userClaims, id);
            return Ok(res);
        }

        /// <summary>
        /// The folder update routes, CheckPermistion and the tree loaders all ask only for the view
        /// level. The posted ArchiveRespone is passed whole to the service.
        /// </summary>
        [HttpPost("updateChildrenFolders")]
        public async Task<IActionResult> UpdateChildrenFolders(ArchiveRespone folder)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.UpdateChildrenFolders(userClaims, folder);
            return Ok(res);
        }

        [HttpPost("updateParentFolders")]
        public async Task<IActionResult> UpdateParentFolders(ArchiveRespone folder)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.UpdateParentFolders(userClaims, folder);
            return Ok(res);
        }

        /// <summary>
        /// Returns the top-level folders for one archive type. GetSubFolder below returns the
        /// children of a given ParentId, so a client can walk the tree level by level.
        /// </summary>
        [HttpGet("parentFolder/{type}")]
        public async Task<IActionResult> GetParentFolder(byte type)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.LoadParent(userClaims, type);
            return Ok(res);
        }

        [HttpGet("SubFolder/{ParentId}")]
        public async Task<IActionResult> GetSubFolder(int ParentId)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.LoadSub(userClaims, ParentId);
            return Ok(res);
        }

        [HttpGet("Dropdown")]
        public async Task<IActionResult> DropDown()
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.DropDown(userClaims);
            return Ok(res);
        }

        /// <summary>
        /// Claims are fetched before the model check here. An invalid ArchiveRequest raises
        /// CommonException with status 400 instead of being saved. Routing prefers the literal
        /// saveDataCheck and saveDataCheckArc segments over this {type} template, so those posts
        /// never land here.
        /// </summary>
        [HttpPost("{type}")]
        public async Task<IActionResult> SaveData(ArchiveRequest data, byte type)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.add).data;
            if (ModelState.IsValid == false) { throw new CommonException("Không hợp lệ!", 400); }
            DefaultResponse res = await _entityService.SaveData(userClaims, data, type);
            return Ok(res);
        }
        /// <summary>
        /// Both check endpoints take the same ArchiveCheck model and the add level. They differ
        /// only in the service method they call.
        /// </summary>
        [HttpPost("saveDataCheck")]
        public async Task<IActionResult> SaveDataCheck(ArchiveCheck data)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.add).data;
            if (ModelState.IsValid == false) { throw new CommonException("Không hợp lệ!", 400); }
            DefaultResponse res = await _entityService.SaveDataCheck(userClaims, data);
            return Ok(res);
        }
        [HttpPost("saveDataCheckArc")]
        public async Task<IActionResult> SaveDataCheckArc(ArchiveCheck data)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.add).data;
            if (ModelState.IsValid == false) { throw new CommonException("Không hợp lệ!", 400); }
            DefaultResponse res = await _entityService.SaveDataCheckArc(userClaims, data);
            return Ok(res);
        }
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteData(int id)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.delete).data;
            DefaultResponse res = await _entityService.DeleteData(userClaims, id);
            return Ok(res);
        }

        /// <summary>
        /// A GET with update permission that starts SynchronizeDataFromS3 for the given type.
        /// Whatever the sync changes is done by the service.
        /// </summary>
        [HttpGet("SynchronizeData/{type}")]
        public async Task<IActionResult> SynchronizeDataFromS3(byte type)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.update).data;
            DefaultResponse res = await _entityService.SynchronizeDataFromS3(userClaims, type);
            return Ok(res);
        }
        /// <summary>
        /// Request.Form.Files is read before the claims lookup. All uploaded files in the form are
        /// passed as one collection for archive id.
        /// </summary>
        [HttpPost("UploadFile/{id}")]
        public async Task<IActionResult> UploadFile(int id)
        {
            var httpRequest = Request.Form.Files;
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.update).data;
            DefaultResponse res = await _entityService.UploadFile(userClaims, id, httpRequest);
            return Ok(res);
        }

        /// <summary>
        /// Files and key strings both come from multipart form fields, and rootId comes from the
        /// route. Any pairing of keys with files is left to the service. The DefaultResponse is
        /// returned directly and serialised with status 200.
        /// </summary>
        [HttpPost("UploadFolderToArchive/{rootId}")]
        public async Task<DefaultResponse> UploadFolderToArchive([FromForm] IFormFileCollection formFiles, [FromForm] List<string> keys, int rootId)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.update).data;
            return await _entityService.UploadFolderToArchive(userClaims, rootId, formFiles, keys);
        }

        /// <summary>
        /// Takes the same form fields as UploadFolderToArchive but is scoped by archive type
        /// instead of a root folder id.
        /// </summary>
        [HttpPost("UploadFolder/{type}")]
        public async Task<DefaultResponse> UploadFolder([FromForm] IFormFileCollection formFiles, [FromForm] List<string> keys, byte type)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.update).data;
            return await _entityService.UploadFolder(userClaims, formFiles, keys, type);
        }

        /// <summary>
        /// Uses PUT with only the route id and no body, and asks for the add level.
        /// </summary>
        [HttpPut("UpdateNumberFile/{id}")]
        public async Task<DefaultResponse> UpdateNumberFile(int id)
        {
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.add).data;
            return await _entityService.UpdateNumberFile(userClaims, id);
        }

        /// <summary>
        /// The model check runs before the claims lookup in these password actions and in
        /// RemoveUserPermission, which is the reverse of the save actions. Setting a password needs
        /// only the view level.
        /// </summary>
        [HttpPost("setFolderPassword")]
        public async Task<ActionResult> SetFolderPassword([FromBody] FolderPasswordDto data)
        {
            if (ModelState.IsValid == false) { throw new CommonException("Không hợp lệ!", 400); }
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.SetFolderPassword(userClaims, data);
            return Ok(res);
        }

        [HttpPost("checkFolderPassword")]
        public async Task<ActionResult> CheckFolderPassword([FromBody] CheckFolderPasswordDto data)
        {
            if (ModelState.IsValid == false) { throw new CommonException("Không hợp lệ!", 400); }
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.view).data;
            DefaultResponse res = await _entityService.CheckFolderPassword(userClaims, data);
            return Ok(res);
        }

        /// <summary>
        /// Removing a user's permission asks for the add level. The validated request is passed
        /// unchanged to the service.
        /// </summary>
        [HttpPost("removeUserPermission")]
        public async Task<IActionResult> RemoveUserPermission([FromBody] RemoveUserPermissionRequest request)
        {
            if (ModelState.IsValid == false) { throw new CommonException("Không hợp lệ!", 400); }
            UserClaims userClaims = GetUserClaims(functionCode, (int)functionPers.add).data;
            DefaultResponse res = await _entityService.RemoveUserPermission(userClaims, request);
            return Ok(res);
        }
    }
}
