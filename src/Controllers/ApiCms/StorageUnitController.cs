/*
 * Serves HTTP endpoints under api/cms/StorageUnit for listing, reading, saving and deleting
 * storage units, printing three kinds of name lists as PDF, exporting a file list as Excel,
 * building a markdown table and processing an uploaded file. Each action first asks the base
 * controller for the caller's claims under one function code, adding a permission flag for
 * inserts, deletes, prints and exports. It then passes those claims and the request data to the
 * injected IStorageUnitService and wraps the result. The list-based print and export actions
 * reject a null or empty id list with 400 before claims are read, and answer a null service result
 * with 404.
 */
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    [Route("api/cms/[controller]")]
    [ApiController]
    public class StorageUnitController : BaseController
    {
        /// <summary>
        /// Function code passed to every GetUserClaims call in this controller, so every action is
        /// checked against the same permission entry.
        /// </summary>
        static string functionCode = "QLKLT";
        readonly IStorageUnitService _entityService;
        public StorageUnitController(IStorageUnitService entityService)
        {
            _entityService = entityService;
        }

        [HttpGet("GetByPage")]
        public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
        {
            // The claims come back in the untyped data member and are cast to UserClaims, so a
            // different runtime type there would throw InvalidCastException. The read actions pass
            // no permission flag.
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode).data;
            var result = await _entityService.GetByPage(userClaims, paging);
            return Ok(result);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetData(Guid id)
        {
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode).data;
            var result = await _entityService.GetById(userClaims, id);
            return Ok(result);
        }

        [HttpPost]
        public async Task<IActionResult> SaveData(Api.Entities.StorageUnit data)
        {
            // The permission lookup with CanInsert runs before ModelState is inspected, so it is
            // applied even to a request whose body failed binding.
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanInsert).data;
            if (!ModelState.IsValid)
            {
                // Invalid binding is reported as a CommonException carrying status 400.
                throw new CommonException("Không hợp lệ!", 400);
            }
            var result = await _entityService.SaveData(userClaims, data);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteData(Guid id)
        {
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanDelete).data;
            var result = await _entityService.DeleteData(userClaims, id);
            return Ok(result);
        }


        /// <summary>
        /// Xuất danh sách tên đơn vị bảo quản ra file PDF
        /// </summary>
        /// <param name="storageUnitIds">Danh sách ID đơn vị bảo quản cần xuất</param>
        /// <returns>File PDF</returns>
        [HttpPost("PrintStorageUnitName")]
        public async Task<IActionResult> PrintStorageUnitName([FromBody] List<Guid> storageUnitIds)
        {
            // This emptiness check comes before the claims lookup, so an empty or missing list
            // fails with 400 whatever the caller's print permission.
            if (storageUnitIds == null || !storageUnitIds.Any())
                throw new CommonException("Danh sách StorageUnitId không được để trống", 400);

            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanPrint).data;

            var result = await _entityService.PrintStorageUnitNameAsync(userClaims, storageUnitIds);
            // Only a null byte array becomes 404; an empty array is still sent back as a
            // zero-length PDF.
            if (result == null) return NotFound();
            // The download name embeds local server time in yyyyMMdd_HHmmss form, so a request at
            // 14:05:09 gets a name ending in _140509.pdf after the eight-digit date part.
            return File(result, "application/pdf", $"DanhSachTenDVBQ_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        }

        /// <summary>
        /// Xuất danh sách cơ quan lưu trữ ra file PDF
        /// </summary>
        /// <param name="storageUnitIds">Danh sách ID đơn vị bảo quản cần xuất</param>
        /// <returns>File PDF</returns>
        [HttpPost("PrintArchiveName")]
        public async Task<IActionResult> PrintArchiveName([FromBody] List<Guid> storageUnitIds)
        {
            if (storageUnitIds == null || !storageUnitIds.Any())
                throw new CommonException("Danh sách StorageUnitId không được để trống", 400);

            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanPrint).data;

            // Same list check, CanPrint lookup and null-to-404 handling as PrintStorageUnitName;
            // only the service method and the file-name prefix differ.
            var result = await _entityService.PrintArchiveNameAsync(userClaims, storageUnitIds);
            if (result == null) return NotFound();
            return File(result, "application/pdf", $"ArchiveName_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        }


        /// <summary>
        /// Xuất danh sách phông lưu trữ ra file PDF
        /// </summary>
        /// <param name="storageUnitIds">Danh sách ID đơn vị bảo quản cần xuất</param>
        /// <returns>File PDF</returns>
        [HttpPost("PrintArchivalFondNameTerm")]
        public async Task<IActionResult> PrintArchivalFondNameTerm([FromBody] List<Guid> storageUnitIds)
        {

            if (storageUnitIds == null || !storageUnitIds.Any())
                throw new CommonException("Danh sách StorageUnitId không được để trống", 400);

            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanPrint).data;
            // Follows the same pattern again, with its own service method and the
            // ArchivalFondNameTerm file-name prefix.
            var result = await _entityService.PrintArchivalFondNameTermAsync(userClaims, storageUnitIds);
            if (result == null) return NotFound();
            return File(result, "application/pdf", $"ArchivalFondNameTerm_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
        }

        [HttpGet("GenerateMarkdownTable/{id}")]
        public async Task<IActionResult> GenerateMarkdownTable(int id)
        {

            // Unlike the other print actions, this one takes a single int id from the route rather
            // than a Guid list, and returns the service result through Ok instead of as a file
            // download.
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanPrint).data;
            var result = await _entityService.GenerateMarkdownTable(userClaims, id);
            return Ok(result);
        }

        /// <summary>
        /// Xuất Mục lục hồ sơ (MSVCN_H20) ra file Excel
        /// </summary>
        /// <param name="storageUnitIds">Danh sách ID đơn vị bảo quản cần xuất</param>
        /// <returns>File Excel</returns>
        [HttpPost("ExportMLHS")]
        public async Task<IActionResult> ExportMLHS([FromBody] List<Guid> storageUnitIds)
        {
            if (storageUnitIds == null || !storageUnitIds.Any())
                throw new CommonException("Danh sách StorageUnitId không được để trống", 400);

            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanExport).data;

            // Only the service call and the building of the response sit inside this try. An
            // exception there becomes a 400 whose text includes the exception message, while the
            // list check and GetUserClaims above run outside it.
            try
            {
                var excelBytes = await _entityService.ExportMLHS(userClaims, storageUnitIds);

                // Here an empty array is treated like null and answered with 404 and a text
                // message, whereas the PDF actions check only for null.
                if (excelBytes == null || excelBytes.Length == 0)
                {
                    return NotFound("Không thể tạo file Excel");
                }

                string fileName = $"MucLucHoSo_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                // The content type is the standard OpenXML spreadsheet type that matches the .xlsx
                // extension in fileName.
                return File(
                    excelBytes,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    fileName
                );
            }
            catch (Exception ex)
            {
                return BadRequest($"Có lỗi xảy ra khi xuất Excel: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets this action's request body size limit to long.MaxValue so that large uploads are
        /// not refused by the default body limit.
        /// </summary>
        [RequestSizeLimit(long.MaxValue)]
        [HttpPost("ProcessHoSoVietTay")]
        public async Task<IActionResult> ProcessHoSoVietTay(IFormFile upload_file)
        {
            // The CanInsert permission is looked up here; the service then receives only the
            // uploaded file, which model binding leaves null when no form field named upload_file
            // is sent.
            var userClaims = (Shared.Common.ViewModels.Dto.UserClaims)GetUserClaims(functionCode, Authorize.CanInsert).data;
            var result = await _entityService.ProcessHoSoVietTay(upload_file);
            return Ok(result);
        }



    }


}
