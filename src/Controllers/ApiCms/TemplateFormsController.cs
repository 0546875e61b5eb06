/*
 * Exposes template-form operations for authenticated callers under api/cms/TemplateForms. Each
 * action first resolves UserClaims from the data of GetUserClaims, passing the function code and,
 * for writes, a permission flag, then delegates to ITemplateFormService. Most actions return the
 * service result unchanged inside Ok. The download and generation actions instead read a
 * DownloadFileS3Respone from the result's data and stream its bytes as a file.
 * DownloadByDocumentFormId, GenerateDoc and GenerateDocLocal return 400 when meta.error_code is
 * anything other than 200, when the file is missing, or when an exception is thrown.
 */
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms;

[Authorize]
[Route("api/cms/[controller]")]
[ApiController]
public class TemplateFormsController : BaseController
{
    /// <summary>
    /// Function code sent with every GetUserClaims call here except the one in
    /// DownloadByDocumentFormId, which passes no arguments.
    /// </summary>
    private static string functionCode = "DVBQ";
    private readonly ITemplateFormService _service;
    private readonly ILogger<TemplateFormsController> _logger;

    public TemplateFormsController(ITemplateFormService service, ILogger<TemplateFormsController> logger)
    {
        _service = service;
        _logger = logger;
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
        // Read actions pass only the function code; the write actions below add an Authorize flag
        // or, for update, an FnAction value.
        var claims = (UserClaims)GetUserClaims(functionCode).data;
        var result = await _service.GetById(claims, id);
        return Ok(result);
    }

    [HttpGet("GetAll")]
    public async Task<IActionResult> GetAll()
    {
        var claims = (UserClaims)GetUserClaims(functionCode).data;
        var result = await _service.GetAll(claims);
        return Ok(result);
    }

    [HttpPost("SaveData")]
    public async Task<IActionResult> SaveData([FromBody] TemplateForm data)
    {
        var claims = (UserClaims)GetUserClaims(functionCode, Authorize.CanInsert).data;
        var result = await _service.SaveData(claims, data);
        return Ok(result);
    }

    [HttpPost("SaveDataById/{id}")]
    public async Task<IActionResult> SaveDataById(int id, [FromBody] TemplateForm data)
    {
        // Update passes FnAction.Update cast to int, where insert, delete and print pass Authorize
        // members.
        var claims = (UserClaims)GetUserClaims(functionCode, (int)FnAction.Update).data;
        var result = await _service.SaveDataById(claims, id, data);
        return Ok(result);
    }

    [HttpPost("DeleteData/{id}")]
    public async Task<IActionResult> DeleteData(int id)
    {
        var claims = (UserClaims)GetUserClaims(functionCode, Authorize.CanDelete).data;
        var result = await _service.DeleteData(claims, id);
        return Ok(result);
    }
    
    [HttpPost("DeleteMultiData")]
    public async Task<IActionResult> DeleteMultiData([FromBody] System.Collections.Generic.List<int> ids)
    {
        // The id list comes from the JSON body and is handed to the service as it is, including
        // when it is empty.
        var claims = (UserClaims)GetUserClaims(functionCode, Authorize.CanDelete).data;
        var result = await _service.DeleteMultiData(claims, ids);
        return Ok(result);
    }

    [HttpGet("GetByDocumentFormId/{documentFormId}")]
    public async Task<IActionResult> GetByDocumentFormId(int documentFormId)
    {
        var claims = (UserClaims)GetUserClaims(functionCode).data;
        var result = await _service.GetByDocumentFormId(claims, documentFormId);
        return Ok(result);
    }
    [HttpGet("GetByDocumentFormIdv2/{documentFormId}")]
    public async Task<IActionResult> GetByDocumentFormIdv2(int documentFormId)
    {
        var claims = (UserClaims)GetUserClaims(functionCode).data;
        var result = await _service.GetByDocumentFormIdv2(claims, documentFormId);
        return Ok(result);
    }

    /// <summary>
    /// Both the file and documentFormId are read from multipart form fields, not from the route or
    /// a JSON body.
    /// </summary>
    [HttpPost("Upload")]
    public async Task<IActionResult> Upload([FromForm] IFormFile file, [FromForm] int documentFormId)
    {
        var claims = (UserClaims)GetUserClaims(functionCode, Authorize.CanInsert).data;
        var result = await _service.UploadTemplateFile(claims, file, documentFormId);
        return Ok(result);
    }

    [HttpGet("Download/{documentFormId}")]
    public async Task<IActionResult> Download(int documentFormId)
    {

        var claims = (UserClaims)GetUserClaims(functionCode).data;
        var res = await _service.DownloadTemplateFile(claims, documentFormId);
        // The service result's data is cast with as to DownloadFileS3Respone, whose Bytes,
        // ContentType and FileName become the body, content type and download name of the
        // response.
        var file = res.data as ALSAVAN.Ocr.Api.Models.Data.DownloadFileS3Respone;
        return File(file.Bytes, file.ContentType, file.FileName);
    }

    [HttpGet("DownloadByDocumentFormId/{documentFormId}")]
    public async Task<IActionResult> DownloadByDocumentFormId(int documentFormId)
    {
        try
        {
            var claims = (UserClaims)GetUserClaims().data;
            var res = await _service.DownloadTemplateFileByDocumentFormId(claims, documentFormId);

            // Any code other than 200 returns 400 with the full service result as the body, so the
            // client still receives the meta error details.
            if (res.meta.error_code != 200)
            {

                return BadRequest(res);
            }

            var file = res.data as ALSAVAN.Ocr.Api.Models.Data.DownloadFileS3Respone;
            // The as cast yields null when data is missing or is of another type, so this branch
            // covers both cases.
            if (file == null)
            {
                return BadRequest("File data is null");
            }

            return File(file.Bytes, file.ContentType, file.FileName);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Exception in DownloadByDocumentFormId for documentFormId: {DocumentFormId}", documentFormId);
            return BadRequest("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Body for GenerateDoc. With the default ApiController behaviour, Required failures are
    /// rejected with 400 before the action runs. On the int TemplateFormId, however, Required
    /// cannot reject an omitted value, which binds as 0.
    /// </summary>
    public class GenerateDocRequest
    {
        [System.ComponentModel.DataAnnotations.Required]
        public int TemplateFormId { get; set; }

        public string BeforeImageName { get; set; }
        public string AfterImageName { get; set; }
        
        /// <summary>
        /// The initializer gives an empty dictionary, so a body that omits Placeholders binds an
        /// empty map rather than null.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.Dictionary<string, string> Placeholders { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
    }

    [HttpPost("GenerateDoc")]
    public async Task<IActionResult> GenerateDoc([FromBody] GenerateDocRequest req)
    {
        try
        {
            // This is logged before the null checks, so the null-conditional operators keep the
            // line from throwing on an empty body and report a count of 0.
            _logger.LogInformation("GenerateDoc called with request: TemplateFormId={TemplateFormId}, Placeholders count={Count}", 
                req?.TemplateFormId, req?.Placeholders?.Count ?? 0);
                
            if (req == null)
            {
                _logger.LogWarning("GenerateDocRequest is null");
                return BadRequest("Request body is required");
            }
            
            if (req.Placeholders == null)
            {
                _logger.LogWarning("Placeholders is null");
                return BadRequest("Placeholders is required");
            }
            
            // Claims are resolved only after the request passes the null checks, and they are
            // requested with the CanPrint flag.
            var claims = (UserClaims)GetUserClaims(functionCode, Authorize.CanPrint).data;
            // BeforeImageName and AfterImageName are optional in the request and are forwarded
            // even when null.
            var res = await _service.GenerateDocFromTemplate(claims, req.TemplateFormId, req.Placeholders, req.BeforeImageName, req.AfterImageName);
            
            if (res.meta.error_code != 200)
            {
                _logger.LogWarning("Service error: {ErrorCode} - {ErrorMessage}", res.meta.error_code, res.meta.error_message);
                return BadRequest(res);
            }
            
            var file = res.data as ALSAVAN.Ocr.Api.Models.Data.DownloadFileS3Respone;
            if (file == null)
            {
                _logger.LogWarning("File data is null from service");
                return BadRequest("File data is null");
            }
            
            return File(file.Bytes, file.ContentType, file.FileName);
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Exception in GenerateDocLocal");
            return BadRequest("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Body for GenerateDocLocal. It carries no template id because the document form id is taken
    /// from the route.
    /// </summary>
    public class GenerateDocLocalRequest
    {
        public string BeforeImageName { get; set; }
        public string AfterImageName { get; set; }
        
        [System.ComponentModel.DataAnnotations.Required]
        public System.Collections.Generic.Dictionary<string, string> Placeholders { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
    }

    [HttpPost("GenerateDocLocal/{documentFormId}")]
    public async Task<IActionResult> GenerateDocLocal([FromBody] GenerateDocLocalRequest req, [FromRoute] int documentFormId)
    {
        try
        {
            if (req == null)
            {
                return BadRequest("Request body is required");
            }
            
            if (req.Placeholders == null)
            {
                return BadRequest("Placeholders is required");
            }
            
            var claims = (UserClaims)GetUserClaims(functionCode, Authorize.CanPrint).data;
            // Unlike GenerateDoc, the service call here takes the route's documentFormId and no
            // claims.
            var res = await _service.GenerateDocFromLocalTemplate(req.Placeholders, documentFormId, req.BeforeImageName, req.AfterImageName);

            if (res.meta.error_code != 200)
            {              
                   return BadRequest(res);
            }

            var file = res.data as ALSAVAN.Ocr.Api.Models.Data.DownloadFileS3Respone;
            if (file == null)
            {
                return BadRequest("File data is null");
            }

            return File(file.Bytes, file.ContentType, file.FileName);
        }
        catch (System.Exception ex)
        {
            // Exceptions are converted to 400 with their message, without the logging that
            // GenerateDoc does.
            return BadRequest("Error: " + ex.Message);
        }
    }
}
