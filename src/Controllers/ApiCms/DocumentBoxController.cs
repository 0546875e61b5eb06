/*
 * Manages document boxes under api/cms/DocumentBox, keyed by Guid, and builds a markdown table and
 * a printable PDF from them. Every action gets UserClaims for the shared functionCode with a
 * matching right and hands them, with the request data, to IDocumentBoxService. PrintDocumentBox
 * also turns the service's bytes into a PDF download.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
  [Route("api/cms/[controller]")]
  [ApiController]
  public class DocumentBoxController : BaseController
  {
    private readonly IDocumentBoxService _entityService;

    private static string functionCode = "QLKLT";
    /// <summary>
    /// Dependency injection through constructor.
    /// </summary>
    /// <param name="entityService"></param>
    public DocumentBoxController(IDocumentBoxService entityService)
    {
      _entityService = entityService;
    }
    [HttpGet("GetByPage")]
    public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanView);
      var userClaims = (UserClaims)authorize.data;

      var result = await _entityService.GetByPage(userClaims, paging);

      return Ok(result);
    }
    [HttpGet("{id}")]
    public async Task<IActionResult> GetData(Guid id)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanView);
      var userClaims = (UserClaims)authorize.data;

      var result = await _entityService.GetById(userClaims, id);

      return Ok(result);
    }
    [HttpPost]
    public async Task<IActionResult> SaveData(DocumentBox data)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanInsert);
      var userClaims = (UserClaims)authorize.data;

      // Model validation is checked only after the claims are obtained. An invalid model ends the
      // request with a CommonException carrying status 400, before the service is called.
      if (!ModelState.IsValid)
      {
        throw new CommonException("Không hợp lệ!", StatusCodes.Status400BadRequest);
      }

      var result = await _entityService.SaveData(userClaims, data);

      return Ok(result);
    }
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteData(Guid id)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanDelete);
      var userClaims = (UserClaims)authorize.data;

      var result = await _entityService.DeleteData(userClaims, id);

      return Ok(result);
    }
    /// <summary>
    /// Building the markdown table only reads data, so it needs CanView. It is still a POST and
    /// takes the storage unit ids from the JSON body.
    /// </summary>
    [HttpPost("GenerateMarkdownTable")]
    public async Task<IActionResult> GenerateMarkdownTable([FromBody] List<Guid> storageUnitIds)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanView);
      var userClaims = (UserClaims)authorize.data;

      var result = await _entityService.GenerateMarkdownTable(userClaims, storageUnitIds);

      return Ok(result);
    }

    [HttpPost("PrintDocumentBox")]
    public async Task<IActionResult> PrintDocumentBox([FromBody] List<DocumentBoxRequest> request)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanPrint);
      var userClaims = (UserClaims)authorize.data;

      var result = await _entityService.PrintDocumentBox(userClaims, request);
      // A null result from the service becomes a 404. Otherwise the bytes are returned as a PDF
      // whose name carries the date and time to the second, in yyyyMMdd_HHmmss form.
      if (result == null) return NotFound();

      return File(result, "application/pdf", $"DanhSachTenHo_{DateTime.Now:yyyyMMdd_HHmmss}.pdf");
    }
  }
}
