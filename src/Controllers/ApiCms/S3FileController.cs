/*
 * Exposes POST endpoints under api/cms/S3File that list buckets and objects, upload, download,
 * view, delete and move files in S3-style storage, handing each request to IS3Service. Most
 * actions first get the caller's UserClaims from the base controller's GetUserClaims with the
 * QLKLT function code. Upload, download and delete also pass an action id. The claims then go to
 * GetS3Config, which picks bucket credentials for a numeric storage type before the service call.
 * The create-bucket, create-folder, folder-upload and move actions skip that path and build the
 * S3Config straight from four claims on the signed-in identity.
 */
using Amazon.S3;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Controllers.ApiCms
{
    /// <summary>
    /// The class-level Authorize attribute means every action, GetS3Config included, needs an
    /// authenticated caller.
    /// </summary>
    [Authorize]
    [Route("api/cms/[controller]")]
    [ApiController]
    public class S3FileController : BaseController
    {
        private readonly IConfiguration _configuration;
        private readonly IS3Service _entityService;
        /// <summary>
        /// Every GetUserClaims call in this controller passes this function code. It is static and
        /// not readonly, so it is shared by all instances.
        /// </summary>
        private static string functionCode = "QLKLT";
        public S3FileController(IS3Service entityService, IConfiguration configuration)
        {
            _entityService = entityService;
            _configuration = configuration;
        }


        /// <summary>
        /// Builds credentials for one storage type from the caller's claims. It starts from the
        /// claims' default bucket, access key and secret key. It then walks listStorages, which
        /// holds entries separated by ";;" with fields separated by "::", and takes the first entry
        /// that has exactly four fields and whose first field parses to the requested type. For
        /// example, with entries "1::a::k1::s1;;3::b::k3::s3" and type 3, the second entry wins.
        /// The endpoint always comes from userClaims.endpoint. If no entry matches, the defaults
        /// are returned.
        /// </summary>
        [HttpPost("GetS3Config")]
        public S3Config GetS3Config(UserClaims userClaims, int type)
        {
            var s3 = new S3Config() { BucketName = userClaims.bucketName, AccessKey = userClaims.accessKey, SecretKey = userClaims.secretKey, EndPoint = userClaims.endpoint };
            try
            {
                // A null listStorages throws here. A four-field entry whose first field is not
                // numeric makes int.Parse throw. Both cases land in the catch and become a 500
                // CommonException.
                var arrs3 = userClaims.listStorages.Split(";;");
                for (int i = 0; i < arrs3.Length; i++)
                {
                    var arr = arrs3[i].Split("::");
                    // The Length check runs first, so int.Parse only ever sees entries with four
                    // fields.
                    if(arr.Length ==4 && int.Parse(arr[0]) == type)
                    {
                        s3 = new S3Config() { BucketName = arr[1], AccessKey = arr[2], SecretKey = arr[3], EndPoint = userClaims.endpoint };
                        // Stopping here means that when several entries share a type, the earliest
                        // one is used.
                        break;
                    }
                }
            } catch (Exception ex)
            {
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, StatusCodes.Status500InternalServerError);
            }
       
            return s3;
        }

        [HttpPost("GetListBucketByPage")]
        public async Task<IActionResult> GetListBucketByPage(FilteredPagination pagination)
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
            // Listing always uses storage type 1, whatever storages the caller has.
            var s3Config = GetS3Config(userClaims, 1);
            var response = await _entityService.GetListBucketByPage(pagination, s3Config);
            return Ok(response);
        }
        [HttpPost("GetListObjectsByPage")]
        public async Task<IActionResult> GetListObjectsByPage(AWS3Pagination pagination)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
            var s3Config = GetS3Config(userClaims, 1);
            var response = await _entityService.GetListObjectsByPage(pagination, s3Config);
            return Ok(response);
        }
        [HttpPost("UploadFileToS3/{type}")]
        public async Task<IActionResult> UploadFileToS3( int type)
        {
            // Action id 4 goes along with the function code for uploads.
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 4).data;
            var s3Config = GetS3Config(userClaims, type);
            // The files come straight from the multipart form rather than from a bound parameter.
            // The route segment chooses the storage type.
            var httpRequest = Request.Form.Files;
            var response = await _entityService.UploadFileToS3(httpRequest , s3Config);
            return Ok(response);
        }
        [HttpPost("DownloadFileFromS3")]
        public async Task<IActionResult> DownloadFileFromS3(RequestS3 req)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 5).data;
            // A request without a Type falls back to storage type 1.
            var s3Config = GetS3Config(userClaims, req.Type ?? 1);
            var res = await _entityService.DownloadFileFromS3(req,s3Config);
            return File(res.Bytes, res.ContentType, res.FileName);
        }
        [HttpPost("DownloadFileFromS3ByBucket")]
        public async Task<IActionResult> DownloadFileFromS3ByBucket(RequestS3 req)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 5).data;
            // When AppSettings:bucketKySoS3 is missing or 0, the client's Type is overwritten with
            // 3. For example, with the setting absent and req.Type = 2, storage 3 is used. With
            // the setting at 1 and Type null, storage 1 is used.
            var bucketKySoS3 = _configuration.GetValue<int?>("AppSettings:bucketKySoS3") ?? 0;
            if (bucketKySoS3== 0) req.Type = 3;
            var s3Config = GetS3Config(userClaims, req.Type ?? 1);
            // This service method also receives the user claims, unlike the plain download.
            var res = await _entityService.DownloadFileFromS3ByBucket(userClaims, req, s3Config);
            return File(res.Bytes, res.ContentType, res.FileName);
        }

        [HttpPost("DownloadMultiFileFromS3")]
        public async Task<IActionResult> DownloadMultiFileFromS3(List<RequestS3> req)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 5).data;
            var s3Config = GetS3Config(userClaims, 1);
            // The service combines the requested files into one result that is returned as a
            // single file. All of them are read from storage type 1.
            var res = await _entityService.DownloadMultiFileFromS3(req, s3Config);
            return File(res.Bytes, res.ContentType, res.FileName);
        }
        [HttpPost("DeleteFileFromS3")]
        public async Task<IActionResult> DeleteFileFromS3(RequestS3 req)
        {
            // Deletion uses action id 3 and always targets storage type 1.
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode, functionActionId: 3).data;
            var s3Config = GetS3Config(userClaims, 1);
            var response = await _entityService.DeleteFileFromS3(req,s3Config);
            return Ok(response);
        }
        [HttpPost("ViewFileFromS3/{type}")]
        public async Task<IActionResult> ViewFileFromS3(RequestS3 req, int type)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
            var s3Config = GetS3Config(userClaims, type);
            var response = await _entityService.ViewFileFromS3(req, s3Config);
            return Ok(response);
        }
        [HttpPost("ViewFileFromS3ByBucket")]
        public async Task<IActionResult> ViewFileFromS3ByBucket(RequestS3 req)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
            var bucketKySoS3 = _configuration.GetValue<int?>("AppSettings:bucketKySoS3") ?? 0;
            // This applies the same override as the download-by-bucket action: if the setting is
            // absent or 0, the request is forced to type 3.
            if (bucketKySoS3== 0) req.Type = 3;
            var s3Config = GetS3Config(userClaims, req.Type ?? 1);
            var response = await _entityService.ViewFileFromS3ByBucket(req, s3Config);
            return Ok(response);
        }
        [HttpPost("ViewFileFromS3On/{type}")]
        public async Task<IActionResult> ViewFileFromS3On(RequestS3 req, int type)
        {
            var userClaims = (UserClaims)GetUserClaims(functionCode: functionCode).data;
            var s3Config = GetS3Config(userClaims, type);
            var response = await _entityService.ViewFileFromS3On(req, s3Config);
            // The service result's data is assumed to be a byte array; any other type throws
            // InvalidCastException here. The response is always labelled PDF and named after
            // req.FileName, whatever the stored object is.
            var fileBytes = (byte[])response.data;
            var contentType = "application/pdf";
            return File(fileBytes, contentType, req.FileName);
        }
        [HttpPost("CreateBucketToS3")]
        public async Task<IActionResult> CreateBucketToS3(RequestS3 req)
        {
            // This action skips GetUserClaims, so no function code or action id goes with it.
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            // Each field takes the single claim of its type. A missing claim gives an empty
            // string. A duplicated claim makes SingleOrDefault throw InvalidOperationException. If
            // the identity is not a ClaimsIdentity, identity is null and this throws.
            var s3Config = new S3Config()
            {
                BucketName = identity.Claims
                             .Where(c => c.Type == "BucketNameS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                AccessKey = identity.Claims
                             .Where(c => c.Type == "AccessKeyS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                SecretKey = identity.Claims
                             .Where(c => c.Type == "SecretKeyS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                EndPoint = identity.Claims
                             .Where(c => c.Type == "EndPointS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
            };
            var response = await _entityService.CreateBucketToS3(req, s3Config);
            return Ok(response);
        }

        [HttpPost("CreateFolderToS3")]
        public async Task<IActionResult> CreateFolderToS3(RequestS3 req)
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            // The credentials are built from identity claims in the same way as in
            // CreateBucketToS3, with the same empty-string and duplicate-claim behaviour.
            var s3Config = new S3Config()
            {
                BucketName = identity.Claims
                             .Where(c => c.Type == "BucketNameS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                AccessKey = identity.Claims
                             .Where(c => c.Type == "AccessKeyS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                SecretKey = identity.Claims
                             .Where(c => c.Type == "SecretKeyS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                EndPoint = identity.Claims
                             .Where(c => c.Type == "EndPointS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
            };
            var response = await _entityService.CreateFolderToS3(req, s3Config);
            return Ok(response);
        }

        [HttpPost("UploadFolderToS3")]
        public async Task<IActionResult> UploadFolderToS3([FromForm] List<string> keys)
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var s3Config = new S3Config()
            {
                BucketName = identity.Claims
                             .Where(c => c.Type == "BucketNameS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                AccessKey = identity.Claims
                             .Where(c => c.Type == "AccessKeyS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                SecretKey = identity.Claims
                             .Where(c => c.Type == "SecretKeyS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                EndPoint = identity.Claims
                             .Where(c => c.Type == "EndPointS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
            };
            // The form files go to the service together with the keys list bound from the same
            // form, along with credentials from the identity claims.
            var httpRequest = Request.Form.Files;
            var response = await _entityService.UploadFolderToS3(httpRequest, keys , s3Config );
            return Ok(response);
        }

        /// <summary>
        /// With ApiController and no route placeholders, oldKey and newKey bind from the query
        /// string.
        /// </summary>
        [HttpPost("MoveFileInS3")]
        public async Task<IActionResult> MoveFileInS3Async(string oldKey, string newKey)
        {
            var identity = HttpContext.User.Identity as ClaimsIdentity;
            var s3Config = new S3Config()
            {
                BucketName = identity.Claims
                             .Where(c => c.Type == "BucketNameS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                AccessKey = identity.Claims
                             .Where(c => c.Type == "AccessKeyS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                SecretKey = identity.Claims
                             .Where(c => c.Type == "SecretKeyS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
                EndPoint = identity.Claims
                             .Where(c => c.Type == "EndPointS3")
                             .Select(c => c.Value).SingleOrDefault() ?? string.Empty,
            };
            // Both keys are handed unchanged to the service, together with the claim-built
            // credentials.
            var response = await _entityService.MoveFileInS3Async(oldKey, newKey, s3Config);
            return Ok(response);
        }
    }
}
