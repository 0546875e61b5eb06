/*
 * Receives callbacks under api/cms/WebHook without authentication and forwards them unchanged. OCR
 * results go to IDocumentService together with the route id, backup results go to IBackupService,
 * and TestSendNoti calls the document service's test notification. Every action returns the
 * service result in Ok without resolving claims.
 */
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms;

[AllowAnonymous]
[Route("api/cms/[controller]")]
[ApiController]
public class WebHookController : BaseController
{
    #region Properties

    private readonly IDocumentService _entityService;
    private readonly IBackupService _backupService;
    #endregion
    #region Constructor

    public WebHookController(IDocumentService entityService, IBackupService backupService)
    {
        _entityService = entityService;
        _backupService = backupService;
    }
    #endregion

    #region Methods

    [HttpPost("HandleApiOcr/{id}")]
    public async Task<IActionResult> HandleApiOcr(ResponseApi req, int id)
    {
        var response = await _entityService.HanndleApiOcr(req, id);
        return Ok(response);
    }             
    /// <summary>
    /// Same shape as HandleApiOcr but routed to HanndleApiOcrCl on the document service.
    /// </summary>
    [HttpPost("HandleApiOcrCl/{id}")]
    public async Task<IActionResult> HandleApiOcrCl(ResponseApi req, int id)
    {
        var response = await _entityService.HanndleApiOcrCl(req, id);
        return Ok(response);
    }            
    [HttpPost("TestSendNoti")]
    public async Task<IActionResult> TestSendNoti()
    {
        var response = await _entityService.TestSendNoti();
        return Ok(response);
    }         
    
    [HttpPost("HandleApiBackUp")]
    public async Task<IActionResult> HandleApiBackUp([FromBody] ResponseApiBackUp model)
    {
        var response = await _backupService.HandleApiBackUp(model);
        return Ok(response);
    }    

    #endregion
}
