/*
 * Exposes HTTP endpoints for backup records and storage maintenance under api/cms/Backup, and
 * forwards each request to IBackupService. Every action runs in the same order. It asks the base
 * controller for claims on functionCode with a specific right, casts the returned data to
 * UserClaims, passes those claims and the request data to the service, and wraps the service
 * result in a 200 response. Viewing uses CanView, saving and running a backup use CanInsert, and
 * every delete or clear uses CanDelete.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Services;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
  [Authorize]
  [Route("api/cms/[controller]")]
  [ApiController]
  public class BackupController : BaseController
  {
    private readonly IBackupService _service;
    /// <summary>
    /// Permission code checked by every action in this controller. The other CMS controllers here
    /// use the same value, so they share one set of rights. Because it is static and not readonly,
    /// reassigning it changes the code for every instance.
    /// </summary>
    private static string functionCode = "QLKLT";
    /// <summary>
    /// Dependency injection through constructor.
    /// </summary>
    /// <param name="service"></param>
    public BackupController(IBackupService service)
    {
      _service = service;
    }

    [HttpGet("GetByPage")]
    public async Task<IActionResult> GetByPage([FromQuery] FilteredPagination paging)
    {
      // The claims are read from authorize.data rather than from a typed property, so the cast
      // works only if GetUserClaims puts a UserClaims object there.
      var authorize = GetUserClaims(functionCode, Authorize.CanView);
      var userClaims = (UserClaims)authorize.data;

      var result = await _service.GetByPage(userClaims, paging);

      return Ok(result);
    }

    [HttpGet("GetAll")]
    public async Task<IActionResult> GetAll()
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanView);
      var userClaims = (UserClaims)authorize.data;

      var result = await _service.GetAll(userClaims);

      return Ok(result);
    }



    [HttpPost("SaveData")]
    public async Task<IActionResult> SaveData([FromBody] Backup data)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanInsert);
      var userClaims = (UserClaims)authorize.data;

      var result = await _service.SaveData(userClaims, data);

      return Ok(result);
    }

    /// <summary>
    /// Deletion uses POST with the id in the path, not an HTTP DELETE route.
    /// </summary>
    [HttpPost("DeleteData/{id}")]
    public async Task<IActionResult> DeleteData(int id)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanDelete);
      var userClaims = (UserClaims)authorize.data;

      var result = await _service.DeleteData(userClaims, id);

      return Ok(result);
    }

    /// <summary>
    /// The id list is bound from the JSON body and passed to the service unchanged, so any handling
    /// of empty or repeated ids happens in the service.
    /// </summary>
    [HttpPost("DeleteMultiData")]
    public async Task<IActionResult> DeleteMultiData([FromBody] List<int> ids)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanDelete);
      var userClaims = (UserClaims)authorize.data;
      var result = await _service.DeleteMultiData(userClaims, ids);

      return Ok(result);
    }

    [HttpPost("Backup")]
    public async Task<IActionResult> Backup([FromBody] BackupModel model)
    {
      // Running a backup needs CanInsert, the same right as saving a record.
      var authorize = GetUserClaims(functionCode, Authorize.CanInsert);
      var userClaims = (UserClaims)authorize.data;
      var result = await _service.Backup(userClaims, model);
      return Ok(result);
    }

    /// <summary>
    /// Clearing file storage requires CanDelete, since it removes stored objects
    /// rather than adding them.
    /// </summary>
    [HttpPost("ClearMinio")]
    public async Task<IActionResult> ClearMinio([FromBody] ClearMinioModel model)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanDelete);
      var userClaims = (UserClaims)authorize.data;
      var result = await _service.ClearMinio(userClaims, model);
      return Ok(result);
    }

    /// <summary>
    /// Selective database clearing uses the same CanDelete right as ClearMinio; the service decides
    /// which data the model selects.
    /// </summary>
    [HttpPost("ClearPostgresSelective")]
    public async Task<IActionResult> ClearPostgresSelective([FromBody] ClearPostgresSelectiveModel model)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanDelete);
      var userClaims = (UserClaims)authorize.data;
      var result = await _service.ClearPostgresSelective(userClaims, model);
      return Ok(result);
    }

    /// <summary>
    /// In attribute routing, literal segments such as GetAll and GetByPage take precedence over
    /// this parameter route, so those requests never reach GetById.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(int id)
    {
      var authorize = GetUserClaims(functionCode, Authorize.CanView);
      var userClaims = (UserClaims)authorize.data;

      var rs = await _service.GetById(userClaims, id);
      return Ok(rs);
    }
  }
}
