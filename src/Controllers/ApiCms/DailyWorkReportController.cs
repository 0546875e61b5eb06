/*
 * Serves daily work reports under api/cms/DailyWorkReport: paged listing, lookup by id, save,
 * delete and Excel export. Each action gets UserClaims for the shared functionCode with the right
 * it needs, then delegates to IDailyWorkReportService. Both export actions call the same
 * ExportExcel and differ only in how they package the returned byte arrays into responses.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
  [Authorize]
  [Route("api/cms/[controller]")]
  [ApiController]
  public class DailyWorkReportController : BaseController
  {
    private readonly IDailyWorkReportService _service;
    private static string functionCode = "QLKLT";
    public DailyWorkReportController(IDailyWorkReportService service)
    {
      _service = service;
    }

    [HttpGet("GetByPage")]
    public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanView);
      var userClaims = (UserClaims)authorize.data;
      var result = await _service.GetByPage(userClaims, paging);
      return Ok(result);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanView);

      var userClaims = (UserClaims)authorize.data;
      var result = await _service.GetById(userClaims, id);
      return Ok(result);
    }

    /// <summary>
    /// Save is a plain POST to the controller route, and delete is an HTTP DELETE on {id}, unlike
    /// the POST-based deletes in BackupController.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SaveData([FromBody] DailyWorkReportDto request)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanInsert);
      var userClaims = (UserClaims)authorize.data;
      var result = await _service.SaveData(userClaims, request);
      return Ok(result);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteData(int id)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanDelete);
      var userClaims = (UserClaims)authorize.data;
      var result = await _service.DeleteData(userClaims, id);
      return Ok(result);
    }

    [HttpPost("ExportMultiDaily")]
    public async Task<List<FileContentResult>> ExportMultiDailyExcel([FromBody] DailyWorkReportExcelRequest request)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanExport);

      var userClaims = (UserClaims)authorize.data;

      var files = await _service.ExportExcel(userClaims, request);
      var result = new List<FileContentResult>();
      var index = 1;

      // Each byte array becomes one .xlsx file result, named with the current time to the second
      // and a 1-based index. Three arrays give names ending _1, _2 and _3, and the timestamp is
      // read again for each file, so the names can carry different seconds.
      foreach (var fileBytes in files)
      {
        var fileName = $"BaoCaoCongViec_{DateTime.Now:yyyyMMddHHmmss}_{index}.xlsx";
        result.Add(File(fileBytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName));
        index++;
      }

      return result;
    }

    [HttpPost("ExportDaily")]
    public async Task<IActionResult> ExportDailyExcel([FromBody] DailyWorkReportExcelRequest request)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanExport);

      var userClaims = (UserClaims)authorize.data;
      var files = await _service.ExportExcel(userClaims, request);

      var fileName = $"BaoCaoCongViec_{DateTime.Now:yyyyMMddHHmmss}.xlsx";
      // Only the first array from ExportExcel is sent, so this action expects the service to
      // return at least one file for the request.
      return File(files[0], "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName);
    }
  }
}
