/*
 * Serves two authenticated endpoints under api/SynchronizeData that build a UserClaims object
 * directly from the caller's token claims and hand it to ISynchronizeDataService. One endpoint
 * reads data and the other synchronizes the record with a given id. Unlike the CMS controllers,
 * neither action calls GetUserClaims with a function code; each reads the claims itself, fills the
 * numeric fields with int.Parse and fixed defaults, and copies the raw Authorization header into
 * Token. Both actions build the object in the same way, so a change to the claim mapping has to be
 * made in both places.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Dto;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;

using Serilog;

using System.Security.Claims;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    /// <summary>
    /// The framework refuses requests without an authenticated user before either action runs.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class SynchronizeDataController : BaseController
    {
        readonly ISynchronizeDataService _entityService;
        public SynchronizeDataController(ISynchronizeDataService entityService)
        {
            _entityService = entityService;
        }

        [HttpGet("GetData")]
        public async Task<IActionResult> GetData()
        {
            var identity = User.Identity as ClaimsIdentity;

            // Each claim is looked up with SingleOrDefault, which gives null when the claim is
            // absent but throws InvalidOperationException if the token carries two claims of that
            // type. Missing AccessKey and Name become empty strings, while the storage fields stay
            // null. Numeric claims fall back to 0, except RoleMax and Type, which fall back to
            // 9999, and int.Parse throws FormatException on any non-numeric value. For example, a
            // token without RoleMax gives roleMax 9999, and one without CompanyId gives companyId
            // 0.
            var user_info = new UserClaims
            {
                User = User,
                Identity = identity, // Lưu trữ thêm thông tin Claims nếu cần
                access_key = identity.Claims.Where(c => c.Type == "AccessKey").Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                bucketName = identity.Claims.Where(c => c.Type == "BucketNameS3").Select(c => c.Value).SingleOrDefault(),
                accessKey = identity.Claims.Where(c => c.Type == "AccessKeyS3").Select(c => c.Value).SingleOrDefault(),
                secretKey = identity.Claims.Where(c => c.Type == "SecretKeyS3").Select(c => c.Value).SingleOrDefault(),
                endpoint = identity.Claims.Where(c => c.Type == "EndPointS3").Select(c => c.Value).SingleOrDefault(),
                fullName = identity.Claims.Where(c => c.Type == "Name").Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                userId = int.Parse(identity.Claims.Where(c => c.Type == "UserId").Select(c => c.Value).SingleOrDefault() ?? "0"),
                userMapId = int.Parse(identity.Claims.Where(c => c.Type == "UserMapId").Select(c => c.Value).SingleOrDefault() ?? "0"),
                roleMax = int.Parse(identity.Claims.Where(c => c.Type == "RoleMax").Select(c => c.Value).SingleOrDefault() ?? "9999"),
                type = int.Parse(identity.Claims.Where(c => c.Type == "Type").Select(c => c.Value).SingleOrDefault() ?? "9999"),
                companyId = int.Parse(identity.Claims.Where(c => c.Type == "CompanyId").Select(c => c.Value).SingleOrDefault() ?? "0"),
                roleLevel = int.Parse(identity.Claims.Where(c => c.Type == "RoleLevel").Select(c => c.Value).SingleOrDefault() ?? "0"),
                Token = Request.Headers[HeaderNames.Authorization],
            };
            // The service receives the claims object only, with no function-code permission lookup
            // beyond the class-level [Authorize].
            var result = await _entityService.GetData(user_info);
            return Ok(result);
        }


        /// <summary>
        /// The record id comes from the route and is passed to the service unchanged, next to the
        /// claims.
        /// </summary>
        [HttpPost("SynchronizeData/{id}")]
        public async Task<IActionResult> SynchronizeData(int id)
        {
            var identity = User.Identity as ClaimsIdentity;

            // Built the same way as in GetData, including the 9999 defaults for RoleMax and Type.
            // Token holds the Authorization header exactly as sent, with its scheme prefix.
            var user_info = new UserClaims
            {
                User = User,
                Identity = identity, // Lưu trữ thêm thông tin Claims nếu cần
                access_key = identity.Claims.Where(c => c.Type == "AccessKey").Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                bucketName = identity.Claims.Where(c => c.Type == "BucketNameS3").Select(c => c.Value).SingleOrDefault(),
                accessKey = identity.Claims.Where(c => c.Type == "AccessKeyS3").Select(c => c.Value).SingleOrDefault(),
                secretKey = identity.Claims.Where(c => c.Type == "SecretKeyS3").Select(c => c.Value).SingleOrDefault(),
                endpoint = identity.Claims.Where(c => c.Type == "EndPointS3").Select(c => c.Value).SingleOrDefault(),
                fullName = identity.Claims.Where(c => c.Type == "Name").Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                userId = int.Parse(identity.Claims.Where(c => c.Type == "UserId").Select(c => c.Value).SingleOrDefault() ?? "0"),
                userMapId = int.Parse(identity.Claims.Where(c => c.Type == "UserMapId").Select(c => c.Value).SingleOrDefault() ?? "0"),
                roleMax = int.Parse(identity.Claims.Where(c => c.Type == "RoleMax").Select(c => c.Value).SingleOrDefault() ?? "9999"),
                type = int.Parse(identity.Claims.Where(c => c.Type == "Type").Select(c => c.Value).SingleOrDefault() ?? "9999"),
                companyId = int.Parse(identity.Claims.Where(c => c.Type == "CompanyId").Select(c => c.Value).SingleOrDefault() ?? "0"),
                roleLevel = int.Parse(identity.Claims.Where(c => c.Type == "RoleLevel").Select(c => c.Value).SingleOrDefault() ?? "0"),
                Token = Request.Headers[HeaderNames.Authorization],
            };
            var result = await _entityService.SynchronizeData(user_info, id);
            return Ok(result);
        }
       
    }
}
