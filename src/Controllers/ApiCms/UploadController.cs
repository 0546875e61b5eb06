/*
 * Accepts multipart uploads under api/cms/Upload for authenticated callers. Each request's form
 * file collection goes to IUploadService, with one service method per kind (image, JSON or
 * template), and the result is returned in Ok. No claims are resolved, and each action raises its
 * request size limit to long.MaxValue.
 */
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms;

[Authorize]
[Route("api/cms/[controller]")]
[ApiController]
public class UploadController : BaseController
{
    #region Properties
    private readonly IUploadService _entityService;
    #endregion

    #region Constructor
    public UploadController(IUploadService entityService)
    {
        _entityService = entityService;
    }
    #endregion

    #region Methods

    [RequestSizeLimit(long.MaxValue)]
    [HttpPost("UploadImage")]
    public async Task<IActionResult> UploadImage()
    {
        // Files are read from Request.Form instead of bound parameters, so every file in the form,
        // under any field name, reaches the service.
        IFormFileCollection httpRequest = Request.Form.Files;
        var response = await _entityService.UploadImage(httpRequest);
        return Ok(response);
    }
    [RequestSizeLimit(long.MaxValue)]
    [HttpPost("UploadJson")]
    public async Task<IActionResult> UploadJson()
    {
        IFormFileCollection httpRequest = Request.Form.Files;
        var response = await _entityService.UploadJson(httpRequest);
        return Ok(response);
    }
    [RequestSizeLimit(long.MaxValue)]
    [HttpPost("UploadTemplate")]
    public async Task<IActionResult> UploadTemplate()
    {
        IFormFileCollection httpRequest = Request.Form.Files;
        var response = await _entityService.UploadTemplate(httpRequest);
        return Ok(response);
    }

    #endregion
}
