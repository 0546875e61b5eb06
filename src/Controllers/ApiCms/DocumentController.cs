/*
 * Exposes the CMS document endpoints under api/cms/Document: listing, uploads, deletion, moves,
 * identification runs, saves, statistics and Excel or file downloads. Each action reads its inputs
 * from the route, query string, body or multipart form. It then asks the base controller for the
 * caller's claims under the shared function code and one FnAction, casts the returned data to
 * UserClaims, and forwards everything to IDocumentService. The controller holds no state beyond
 * the injected service and the function code. Results go back as 200 OK or as a file; admin
 * statistics go through RequireAdmin, and ProcessIdCardOcr makes no claim lookup at all.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms;
/// <summary>
/// Every action except ProcessIdCardOcr hands GetUserClaims an FnAction (Read, Insert, Update,
/// Delete, Identification or Export) together with functionCode, so the action code chosen in each
/// method is what the lookup receives for that endpoint.
/// </summary>
[Route("api/cms/[controller]")]
[ApiController]
[Authorize]
public class DocumentController(IDocumentService entityService) : BaseController
{
    private readonly IDocumentService _entityService = entityService;
    /// <summary>
    /// Function code sent with every claim lookup in this controller; it is static and not
    /// readonly, so a single assignment would change it for all requests.
    /// </summary>
    private static string functionCode = "QLKLT";

    [HttpGet("GetByPage/{id}")]
    public async Task<IActionResult> GetByPage([FromQuery] FilteredPaginationWithDate paging, int id)
    {
        // The claims travel to the service together with the paging filter from the query string
        // and the id from the route, so the service sees who is asking.
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetByPage(userClaims, paging, id);
        return Ok(result);
    }

    [HttpPost("UploadDocumentSoHoa/{id}")]
    public async Task<IActionResult> UploadDocumentSoHoa(int id)
    {
        // The whole form file collection is forwarded without checks, so an empty upload still
        // reaches the service, unlike ChangeDocument, which insists on at least one file.
        var httpRequest = Request.Form.Files;
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Insert).data;
        var result = await _entityService.UploadDocumentSoHoa(userClaims, httpRequest, id);
        return Ok(result);
    }

    [HttpPost("UploadDocument")]
    public async Task<IActionResult> UploadDocument([FromQuery] UploadDocumentRequest request)
    {
        // The upload settings come from the query string because of [FromQuery] on a complex type,
        // while the files come from the multipart form of the same request.
        var httpRequest = Request.Form.Files;
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Insert).data;
        var result = await _entityService.UploadDocument(userClaims, httpRequest, request);
        return Ok(result);
    }

    [HttpPost("UploadArchiveDocument/{id}")]
    public async Task<IActionResult> UploadArchiveDocument(int id)
    {
        // Same shape as UploadDocumentSoHoa: files from the form, id from the route, and the
        // Insert action for the lookup.
        var httpRequest = Request.Form.Files;
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Insert).data;
        var result = await _entityService.UploadArchiveDocument(userClaims, httpRequest, id);
        return Ok(result);
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteData(int id)
    {
        // This delete takes a single id from the route; DeleteMultipleData below takes full
        // Document objects instead.
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Delete).data;
        var result = await _entityService.DeleteData(userClaims, id);
        return Ok(result);
    }

    [HttpPost("DeleteMultipleData")]
    public async Task<IActionResult> DeleteMultipleData(List<Document> data)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Delete).data;
        // The model check comes after the claim lookup; an invalid list raises CommonException
        // with status 400 instead of reaching the service.
        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }
        var result = await _entityService.DeleteMultipleData(userClaims, data);
        return Ok(result);
    }

    [HttpPost("MoveData/{id}")]
    public async Task<IActionResult> MoveData(List<Document> data, int id)
    {
        // The body list holds the documents to move, and the route id is handed to the service
        // alongside them under the Update action.
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Update).data;
        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }
        var result = await _entityService.MoveData(userClaims, data, id);
        return Ok(result);
    }

    [HttpPost("IdentificationAllData/{typeF}/{id}/{type}")]
    public async Task<IActionResult> IdentificationAllData(int id, int type, int typeF)
    {
        // Route values bind by name, not by position: POST IdentificationAllData/2/15/3 gives
        // typeF = 2, id = 15 and type = 3, and the service receives them in the order (id, type,
        // typeF).
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Identification).data;

        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }
        var result = await _entityService.IdentificationAllData(userClaims, id, type, typeF);
        return Ok(result);
    }

    [HttpPost("IdentificationAllDataV2/{typeF}/{idt}/{type}")]
    public async Task<IActionResult> IdentificationAllDataV2(int idt, int type, int typeF, [FromBody] List<int> ids)
    {
        // The ids come from the JSON body and the other three values from the route, and the
        // service takes ids first and idt last: IdentificationAllDataV2/1/7/2 with body [4,5]
        // reaches the service as (claims, [4,5], 2, 1, 7).
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Identification).data;

        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }
        var result = await _entityService.IdentificationAllDataV2(userClaims, ids, type, typeF, idt);
        return Ok(result);
    }

    [HttpPost("IdentificationFolderData/{idf}/{idt}/{type}")]
    public async Task<IActionResult> IdentificationFolderData(int idf, int idt, int type)
    {
        // Takes a single idf from the route; IdentificationFoldersData below takes a list of them
        // from the body with the same idt and type.
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Identification).data;
        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }
        var result = await _entityService.IdentificationFolderData(userClaims, idf, idt, type);
        return Ok(result);
    }

    [HttpPost("IdentificationFoldersData/{idt}/{type}")]
    public async Task<IActionResult> IdentificationFoldersData(List<int> idfs, int idt, int type)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Identification).data;
        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }
        var result = await _entityService.IdentificationFoldersData(userClaims, idfs, idt, type);
        return Ok(result);
    }

    [HttpPost("IdentificationData/{id}/{type}")]
    public async Task<IActionResult> IdentificationData(List<Document> data, int id, int type)
    {
        // Here the documents themselves arrive in the body, with id and type from the route.
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Identification).data;
        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }
        var result = await _entityService.IdentificationData(userClaims, data, id, type);
        return Ok(result);
    }

    [HttpPost("Save")]
    public async Task<IActionResult> Save(DocumentRequest doc)
    {
        // Save and SaveArc take the same DocumentRequest under the same Update action and differ
        // only in which service method handles it.
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Update).data;
        var result = await _entityService.Save(userClaims, doc);
        return Ok(result);
    }

    [HttpPost("SaveArc")]
    public async Task<IActionResult> SaveArc(DocumentRequest doc)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Update).data;
        var result = await _entityService.SaveArc(userClaims, doc);
        return Ok(result);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
        // Claims are looked up for the Read action, but neither GetById nor GetDocumentArc passes
        // them on; the service gets only the ids.
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetDocumentById(id);
        return Ok(result);
    }
    [HttpGet("getDocumentArc/{id}/{idt}")]
    public async Task<IActionResult> GetDocumentArc(int id, int idt)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetDocumentArc(id, idt);
        return Ok(result);
    }

    [HttpGet("GetHeader/{id}")]
    public async Task<IActionResult> GetHeader(int id)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetHeader(userClaims, id);
        return Ok(result);
    }


    [HttpPost("GetValue/{type}")]
    public async Task<IActionResult> GetValue(CheckDocumentRequest request, byte type)
    {
        // type is a byte, so a non-numeric route value or one outside 0 to 255 fails model
        // binding.
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetValue(userClaims, request, type);
        return Ok(result);
    }

    [HttpPut("ChangeDocument/{id}")]
    public async Task<IActionResult> ChangeDocument(int id)
    {
        var httpRequest = Request.Form.Files;
        // Only the first uploaded file is used and any others are ignored; a form with no file
        // raises 400 before the claim lookup.
        var file = httpRequest.FirstOrDefault() ?? throw new CommonException("Không tìm thấy file", 400);
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Update).data;
        var result = await _entityService.ChangeDocument(userClaims, id, file);
        return Ok(result);
    }

    [HttpGet("tableOfContents/{idf}")]
    public async Task<IActionResult> GetTableOfContents(int idf)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetTableOfContents(userClaims, idf);
        return Ok(result);
    }

    [HttpPost("GetDataByElasticsearch")]
    public async Task<IActionResult> GetDataByElasticsearch(SearchQuery query)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetDataByElasticsearch(userClaims, query);
        return Ok(result);
    }

    [HttpPost("DocumentRenderingExcel")]
    public async Task<IActionResult> DocumentRenderingExcel(DocsRenderingExportRequest request)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Export).data;
        var result = await _entityService.DocumentRenderingExcel(userClaims, request);
        // The file name is stamped with the server's local time as 14 digits, year through second,
        // so two exports in the same second get the same name.
        string DateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");
        return File(result.ToArray(), "application/vnd.ms-excel", $"KetXuatTaiLieu_{DateTimeString}.xlsx");
    }

    [HttpPost("DocumentRenderingExcel2")]
    public async Task<IActionResult> DocumentRenderingExcel2(DocsRenderingExportRequest2 request)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Export).data;
        // Unlike DocumentRenderingExcel, only the request goes to the service; the claims are
        // fetched but not passed on.
        var result = await _entityService.DocumentRenderingExcel2(request);
        string DateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");
        return File(result.ToArray(), "application/vnd.ms-excel", $"KetXuatTaiLieu_{DateTimeString}.xlsx");
    }


    [HttpPost("ExportExcelCheckDocs/{id}/{idt}")]
    public async Task<IActionResult> ExportExcelCheckDocs(DynamicTableResponse request, int id, int idt)
    {

        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Export).data;
        // The table arrives in the body, with id and idt from the route, and the claims are not
        // handed on; the All variant below sends the route values plus claims, and V2 sends the
        // claims alone.
        var result = await _entityService.ExportExcelCheckDocs(request, id, idt);
        string DateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");
        return File(result.ToArray(), "application/vnd.ms-excel", $"KetXuatTaiLieu_{DateTimeString}.xlsx");
    }

    [HttpPost("ExportExcelCheckDocsAll/{id}/{idt}")]
    public async Task<IActionResult> ExportExcelCheckDocsAll(int id, int idt)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Export).data;
        var result = await _entityService.ExportExcelCheckDocsAll(userClaims, id, idt);
        string DateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");
        return File(result.ToArray(), "application/vnd.ms-excel", $"KetXuatTaiLieu_{DateTimeString}.xlsx");
    }

    [HttpPost("ExportExcelCheckDocsAllV2")]
    public async Task<IActionResult> ExportExcelCheckDocsAllV2()
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Export).data;
        var result = await _entityService.ExportExcelCheckDocsAllV2(userClaims);
        string DateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");
        return File(result.ToArray(), "application/vnd.ms-excel", $"KetXuatTaiLieu_{DateTimeString}.xlsx");
    }



    [HttpGet("GetHistory/{id}")]
    public async Task<IActionResult> GetHistory(int id)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Export).data;
        // History uses the Export action code rather than Read, and only the id reaches the
        // service.
        var result = await _entityService.GetHistory(id);
        return Ok(result);
    }

    [HttpPost("ReplaceDocument")]
    public async Task<IActionResult> ReplaceDocument([FromBody] ReplaceDocumentModel replaceDocumentModel)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Update).data;
        var result = await _entityService.ReplaceDocument(userClaims, replaceDocumentModel);
        return Ok(result);
    }

    [HttpPost("DownloadMultiFile")]
    public async Task<IActionResult> DownloadMultiFile(List<Document> documents)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Export).data;
        var res = await _entityService.DownloadMultiFile(userClaims, documents);
        // The service result supplies the bytes, content type and file name, which go straight
        // into the response, so the download name and type are whatever the service chose.
        return File(res.Bytes, res.ContentType, res.FileName);
    }

    [HttpPost("CropImageAndSendToOcr")]
    public async Task<IActionResult> CropImageAndSendToOcr([FromBody] CropImageRequest cropRequest)
    {
        // Here the model check runs before the claim lookup, the reverse of the other actions, so
        // an invalid crop request gets a 400 without any lookup.
        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }

        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Update).data;
        var result = await _entityService.CropImageAndSendToOcr(userClaims, cropRequest);
        return Ok(result);
    }

    [HttpGet("GetDocumentStatistics")]
    public async Task<IActionResult> GetDocumentStatistics()
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetDocumentStatistics(userClaims);
        return Ok(result);
    }

    [HttpGet("GetStorageStatistics")]
    public async Task<IActionResult> GetStorageStatistics()
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetStorageStatistics(userClaims);
        return Ok(result);
    }

    [HttpGet("GetDocumentRecognitionMonthlyStats")]
    public async Task<IActionResult> GetDocumentRecognitionMonthlyStats(int year)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetDocumentRecognitionMonthlyStats(userClaims, year);
        return Ok(result);
    }

    [HttpGet("GetStorageUsageMonthlyStats")]
    public async Task<IActionResult> GetStorageUsageMonthlyStats(int year)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        var result = await _entityService.GetStorageUsageMonthlyStats(userClaims, year);
        return Ok(result);
    }

    [HttpPost("ProcessIdCardOcr")]
    public async Task<IActionResult> ProcessIdCardOcr([FromBody] OcrCCCDRequest request)
    {
         // Only the class-level [Authorize] applies here, and the request goes to CallOcrService
         // with no caller claims.
         var result = await _entityService.CallOcrService(request);
         return Ok(result);
    }

    [HttpGet("GetStorageStatisticsAd")]
    public async Task<IActionResult> GetStorageStatisticsAd([FromQuery] DateTime? dateStart, [FromQuery] DateTime? dateEnd)
    {
        // RequireAdmin throws before the service is called; only the date range reaches the
        // service, and either end is null when it is left out of the query.
        RequireAdmin();
        var result = await _entityService.GetStorageStatisticsAd(dateStart, dateEnd);
        return Ok(result);
    }

    [HttpGet("GetDocumentRecognitionMonthlyStatsAd")]
    public async Task<IActionResult> GetDocumentRecognitionMonthlyStatsAd(int year)
    {
        RequireAdmin();
        // year comes from the query string and is a plain int, so a request without it binds as 0.
        var result = await _entityService.GetDocumentRecognitionMonthlyStatsAd(year);
        return Ok(result);
    }

    [HttpGet("GetStorageUsageMonthlyStatsAd")]
    public async Task<IActionResult> GetStorageUsageMonthlyStatsAd(int year)
    {
        RequireAdmin();
        var result = await _entityService.GetStorageUsageMonthlyStatsAd(year);
        return Ok(result);
    }

    /// <summary>
    /// The figures of every company are for the super-admin (roleLevel 1) alone, who also needs the
    /// view right.
    /// </summary>
    private void RequireAdmin()
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        if (userClaims.roleLevel != 1)
            throw new CommonException(ApiConstants.MessageResource.UNAUTHORIZED_ERROR_MESSAGE, 403);
    }

    [HttpGet("GetListDocumentLog")]
    public async Task<IActionResult> GetListDocumentLog([FromQuery] FilteredPaginationWithDate paging)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Read).data;
        // Here paging is bound from the query string, but ExportDocumentLog reads the same filter
        // type from the JSON body, so a client must send the filter in different places for the
        // list and the export.
        var result = await _entityService.GetListDocumentLog(userClaims, paging);
        return Ok(result);
    }

    [HttpPost("ExportDocumentLog")]
    public async Task<IActionResult> ExportDocumentLog([FromBody] FilteredPaginationWithDate paging)
    {
        var userClaims = (UserClaims)base.GetUserClaims(functionCode, (int)FnAction.Export).data;
        var result = await _entityService.ExportDocumentLog(userClaims, paging);

        string DateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");
        // Unlike the other exports, the service result is passed to File as it is, without
        // ToArray, and the file name carries its own prefix.
        return File(result, "application/vnd.ms-excel", $"NhatKyTaiLieu_{DateTimeString}.xlsx");
    }
}
