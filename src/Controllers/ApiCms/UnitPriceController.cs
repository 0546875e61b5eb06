/*
 * Serves unit-price records under api/cms/UnitPrice for authenticated callers. Each action
 * resolves UserClaims under the class function code, passes them with the request input to
 * IUnitPriceService and returns its result in Ok. Reads send no action type, saving sends
 * actionType 1 and both deletes send 3.
 */
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms;

[Authorize]
[Route("api/cms/[controller]")]
[ApiController]
public class UnitPriceController : BaseController
{
    #region Properties

    private static string functionCode = "QLDG";
    private readonly IUnitPriceService _entityService;
    #endregion
    #region Constructor

    public UnitPriceController(IUnitPriceService unitPriceService)
    {
        _entityService = unitPriceService;
    }
    #endregion
    #region Methods
    [HttpGet("GetByPage")]
    public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
    {
        var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
        var response = await _entityService.GetByPage(userClaims, paging);
        return Ok(response);
    }
    [HttpGet("{id}")]
    public async Task<IActionResult> GetData(int id)
    {
        var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
        var response = await _entityService.GetById(userClaims, id);
        return Ok(response);
    }
    /// <summary>
    /// Both date and type come from the query string; a type value outside 0 to 255 cannot bind to
    /// the byte parameter.
    /// </summary>
    [HttpGet("GetUnitPriceItemByDate")]
    public async Task<IActionResult> GetUnitPriceItemByDate([FromQuery] DateTime date, [FromQuery] byte type)
    {
        var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
        var response = await _entityService.GetUnitPriceItemByDate(userClaims, date, type);
        return Ok(response);
    }

    /// <summary>
    /// With no source attribute, UnitPriceRequest is bound from the JSON body, as ApiController
    /// infers for complex types.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> SaveData(UnitPriceRequest data)
    {
        // Claims are resolved before the ModelState check, so the claims lookup runs even for an
        // invalid payload, which then raises CommonException with status 400.
        var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, actionType: 1).data;
        if (!ModelState.IsValid)
        {
            throw new CommonException("Không hợp lệ!", 400);
        }
        var response = await _entityService.SaveData(userClaims, data);
        return Ok(response);
    }
    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteData(int id)
    {
        var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, actionType: 3).data;
        var response = await _entityService.DeleteData(userClaims, id);
        return Ok(response);
    }
    /// <summary>
    /// The id list is read from the body of a DELETE request, so clients must send a JSON array
    /// body with it.
    /// </summary>
    [HttpDelete("DeleteMulti")]
    public async Task<IActionResult> DeleteMultiData([FromBody] List<int> ids)
    {
        var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, actionType: 3).data;
        var response = await _entityService.DeleteMultiData(userClaims, ids);
        return Ok(response);
    }
    #endregion
}
