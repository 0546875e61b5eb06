/*
 * Implements the folder (archive) operations of the OCR API for an authenticated user: paged
 * listing of root folders, soft deletion, lookup by id, permission checks, document-count
 * refreshes and loading of root and child folder lists. Each public method builds a
 * DefaultResponse and sets a 200 success meta. Exceptions raised in its main block become a meta
 * error code instead of escaping, so callers must read meta rather than catch. Queries are scoped
 * to the caller's company id from UserClaims, except listing for roleLevel 1. Most methods finish
 * with LogAction recording the outcome code; LoadParent, LoadSub and the early return in
 * CheckPermistion skip it.
 */
using Amazon.S3;
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Producers;
using ALSAVAN.Ocr.Api.Producers.Interfaces;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Minio;
using Minio.DataModel.Args;
using Minio.Exceptions;
using Npgsql;
using Serilog;
using System.Data;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Web;
using RemoveObjectArgs = Amazon.S3.Model.DeleteObjectRequest;
using Document = ALSAVAN.Ocr.Api.Entities.Document;
using Archive = ALSAVAN.Ocr.Api.Entities.Archive;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using Microsoft.Extensions.Configuration;
using Amazon.S3.Model;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        /// <summary>
        /// Injected collaborators: repositories and the unit of work handle tracked entity changes,
        /// while _context and _configuration give raw SQL access outside the repositories.
        /// </summary>
        private readonly IMapper _mapper;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IConfiguration _configuration;
        private readonly Repositories.Interfaces.IArchiveRepository _archivesRepository;
        private readonly Repositories.Interfaces.IArchivePermissionRepository _archivesPermissionRepository;
        private readonly Repositories.Interfaces.IDocumentRepository _documentRepository;
        private readonly ILogger<ArchiveServices> _logger;
        private readonly IOcrProducer _producer;
        /// <summary>
        /// Used directly by CheckPermistion to run a PostgreSQL query against the permissions
        /// table.
        /// </summary>
        private readonly ALSAVANDbContext _context;
        /// <summary>
        /// Only stores the injected dependencies and does no work of its own.
        /// </summary>
        public ArchiveServices(IMapper mapper, IUnitOfWork unitOfWork, IHttpContextAccessor httpContextAccessor,
            IConfiguration configuration,
            Repositories.Interfaces.IArchivePermissionRepository archivesPermissionRepository,
            Repositories.Interfaces.IArchiveRepository archivesRepository,
            Repositories.Interfaces.IDocumentRepository documentRepository,
            ILogger<ArchiveServices> logger,
            IOcrProducer producer, ALSAVANDbContext context)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _contextAccessor = httpContextAccessor;
            _configuration = configuration;
            _archivesRepository = archivesRepository;
            _archivesPermissionRepository = archivesPermissionRepository;
            _documentRepository = documentRepository;
            _logger = logger;
            _producer = producer;
            _context = context;
        }

        /// <summary>
        ///     Lấy danh sách thư mục
        /// </summary>
        /// <param name="user"></param>
        /// <param name="paging"></param>
        /// <param name="type"></param>
        /// <returns>danh sách thư mục</returns>
        /// <exception cref="CommonException"></exception>
        public async Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging, byte type)
        {
            var def = new DefaultResponse();

            try
            {
                // A null paging throws here, but the catch below rewrites it to a 500 meta with
                // the exception message, so the 400 code does not reach the caller.
                if (paging == null)
                    throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, 400);
                def.meta = new Meta(200, "Thành công!");
                // Only root folders of the requested type match, with ParentId null or 0. For
                // roleLevel 1 the role test is always true, so that user sees folders of every
                // company; any other user sees only their own company's folders.
                var data = _archivesRepository.All(true)
                    .Where(p => p.Type == type && (p.ParentId == null || p.ParentId == 0)
                    && (user.roleLevel == 1 ? user.roleLevel == 1 : p.CompanyId == user.companyId)
                    );
                if (paging.query != null)
                {
                    // The query arrives URL-encoded and is decoded before System.Linq.Dynamic.Core
                    // parses it as a predicate string.
                    paging.query = HttpUtility.UrlDecode(paging.query);
                }

                // With no query, "1=1" is used as a predicate that matches every row.
                data = data.Where(paging.query ?? "1=1");
                // The count is taken before ordering and paging, so metadata holds the total
                // number of matches, not the size of the returned page.
                def.metadata = data.Count();
                // Page numbers are 1-based: page 3 with page_size 20 skips 40 rows and takes 20. A
                // page_size of 0 or less returns every match, ordered but not paged.
                if (paging.page_size > 0)
                {
                    if (paging.order_by != null)
                    {
                        data = data.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                    }
                    else
                    {
                        // Without an order_by, rows come newest-id first so pages stay stable
                        // between requests.
                        data = data.OrderBy("Id desc").Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                    }
                }
                else
                {
                    if (paging.order_by != null)
                    {
                        data = data.OrderBy(paging.order_by);
                    }
                    else
                    {
                        data = data.OrderBy("Id desc");
                    }
                }

                if (paging.select != null && paging.select != "")
                {
                    // A select such as "Id,Name" becomes "new(Id,Name)", a dynamic projection that
                    // returns anonymous objects instead of mapped ArchiveRespone items.
                    paging.select = "new(" + paging.select + ")";
                    paging.select = HttpUtility.UrlDecode(paging.select);
                    def.data = data.Select(paging.select);
                }
                else
                {
                    // Without a projection, the full entities are loaded and mapped to
                    // ArchiveRespone.
                    var res = _mapper.Map<List<ArchiveRespone>>(data.ToList());
                    foreach (var archive in res)
                    {
                    }
                    def.data = res;
                }
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
            }
            // The error code from meta, 200 or 500, is logged with the action so failures are
            // recorded too.
            LogAction(user.userId, user.fullName, user.companyId, "Xem danh sách thư mục", ApiEnums.Action.View, def.meta.error_code);
            return def;
        }

        /// <summary>
        ///     Xóa thư mục
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        /// <exception cref="CommonException"></exception>
        public async Task<DefaultResponse> DeleteMultilData(UserClaims userClaims, List<int> ids)
        {
            // These credentials from the claims are only defaults; each archive's type replaces
            // them inside the loop.
            var bucketName = userClaims.bucketName;
            var accessKey = userClaims.accessKey;
            var secretKey = userClaims.secretKey;
            var endpoint = userClaims.endpoint;

            // ForcePathStyle puts the bucket name in the URL path, the form S3-compatible
            // endpoints addressed by a ServiceURL commonly expect.
            AmazonS3Config config = new()
            {
                ServiceURL = endpoint,
                ForcePathStyle = true
            };

            AmazonS3Client clientAmazon = new(accessKey, secretKey, config);
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");
                var lst = _archivesRepository.All(true).Where(e => e.CompanyId == userClaims.companyId).ToList();
                // Ids are processed in order and each one is committed on its own. The first
                // missing or non-empty folder throws and stops the loop, but the ids already
                // handled stay deleted.
                foreach (var id in ids)
                {

                    // Filtering on CompanyId as well means an id from another company is reported
                    // as not found.
                    var entity = await _archivesRepository.All(true).Where(e => e.Id == id && e.CompanyId == userClaims.companyId).FirstOrDefaultAsync();
                    if (entity == null)
                    {
                        _logger.LogWarning("Archive {ArchiveId} not found for deletion", id);
                        throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE, 404);
                    }
                    // A null Type falls back to 1 when picking the storage configuration for this
                    // archive.
                    var configS3 = GetS3Config(userClaims, (byte)(entity.Type ?? 1));
                    bucketName = configS3.BucketName;
                    accessKey = configS3.AccessKey;
                    secretKey = configS3.SecretKey;
                    endpoint = configS3.EndPoint;
                    var checkItemExist = _documentRepository.All(true).Where(f => f.FolderId == id).FirstOrDefault();
                    //find all child sub and check .
                    if (HasDocumentsInThisOrChild(id))
                    {
                        _logger.LogWarning("Archive {ArchiveId} cannot be deleted because it contains files", id);
                        throw new CommonException("Thư mục không thể xóa do đã có tài liệu được lưu trữ trong thư mục!", 211);
                    }
                    // Deletion is soft: the row stays and only its status and audit fields change.
                    entity.UpdatedAt = DateTime.Now;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.Status = ApiEnums.EntityStatus.DELETED;
                    _archivesRepository.Update(entity);
                    // Child folders are marked with the same user, then the commit below saves
                    // parent and children together for this id.
                    DeleteSubFoldersRecursively(entity.Id, userClaims.userId, userClaims.fullName);
                    await _unitOfWork.CommitChangesAsync();
                }
            }
            catch (Exception ex)
            {
                // The whole id list is logged, since the failing id is not tracked separately.
                _logger.LogError(ex, "Error deleting archive {ArchiveId} for user {UserId}", ids, userClaims.userId);
                def.meta = new Meta(500, ex.Message);
                Log.Error("DELETE: ", ex);
            }
            // Runs on both the success and failure paths, after the loop has ended.
            await _unitOfWork.CommitChangesAsync();
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Xóa thư mục", ApiEnums.Action.Delete, def.meta.error_code);
            return def;
        }


        /// <summary>
        ///     Xem chi tiết thư mục
        /// </summary>
        /// <param name="claims"></param>
        /// <param name="id"></param>
        /// <returns>thư mục</returns>
        /// <exception cref="CommonException"></exception>
        public async Task<DefaultResponse> GetById(UserClaims claims, int id)
        {
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");
                var entity = await _archivesRepository.All(true).Where(e => e.Id == id && e.CompanyId == claims.companyId).FirstOrDefaultAsync();
                if (entity == null)
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);

                def.data = entity;
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
            }
            LogAction(claims.userId, claims.fullName, claims.companyId, "Lấy thư mục theo ID", ApiEnums.Action.View, def.meta.error_code);
            return def;
        }

        /// <summary>
        /// check quyền với thư mục
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="folderId"></param>
        /// <returns></returns>
        /// <exception cref="CommonException"></exception>
        public async Task<DefaultResponse> CheckPermistion(UserClaims userClaims, int folderId)
        {
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");
                // FromSqlInterpolated sends the interpolated values as SQL parameters.
                // ANY(permissionuserid) checks whether the user id appears in that array column.
                // Rows with status 99 are excluded.
                var entities = await _context.ArchivesPermissions
                .FromSqlInterpolated(
                                    $@"
                SELECT * 
                FROM archivespermissions
                WHERE archiveid = {folderId}
                  AND companyid = {userClaims.companyId}
                  AND {userClaims.userId} = ANY(permissionuserid)
                  AND status != 99")
                .ToListAsync();
                // An empty result is a normal outcome, reported with code 223 and returned early,
                // so this path records no LogAction.
                if (entities == null || !entities.Any())
                {
                    def.meta = new Meta(223, "Bạn không có quyền với thư mục này");
                    return def;
                }
                def.data = entities;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting archive {ArchiveId} for user {UserId}", folderId, userClaims.userId);
                def.meta = new Meta(500, ex.Message);
            }
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Kiểm tra thư mục", ApiEnums.Action.View, def.meta.error_code);
            return def;
        }

        /// <summary>
        ///     Cập nhật số lượng tài liệu vào các thư mục
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="folder"></param>
        /// <exception cref="CommonException"></exception>
        public async Task<DefaultResponse> UpdateChildrenFolders(UserClaims userClaims, ArchiveRespone folder)
        {
            DefaultResponse def = new DefaultResponse();
            {
                try
                {
                    def.meta = new Meta(200, "Thành công!");
                    if (folder == null)
                        throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);

                    try
                    {
                        // The connection and command are opened directly with Npgsql, outside the
                        // unit of work, and closed by the using blocks.
                        string connectionString = _configuration["ConnectionStrings:DefaultConnection"];
                        using (var conn = new NpgsqlConnection(connectionString))
                        {
                            conn.Open();
                            // The database function receives only the company id and folder type,
                            // not the folder itself, so the recount covers the company's folders
                            // of that type.
                            using (var cmd = new NpgsqlCommand("SELECT update_folder_document_counts_recursive_bycompany_v2(@p1, @p2)", conn))
                            {
                                cmd.Parameters.AddWithValue("p1", userClaims.companyId);
                                // A null Type is sent as 1, the same default DeleteMultilData
                                // uses.
                                cmd.Parameters.AddWithValue("p2", folder.Type ?? 1);

                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures of the recount are only logged. The response still reports 200
                        // and returns the folder.
                        _logger.LogError(ex, "Error updating folder document");
                    }

                    def.data = folder;
                    // metadata 1 marks that one folder was handled; it is not a count from the
                    // database.
                    def.metadata = 1;
                }
                catch (Exception ex)

                {
                    def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
                }
            }
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Cập nhật thư mục con", ApiEnums.Action.Edit, def.meta.error_code);
            return def;
        }

        /// <summary>
        ///     Cập nhật số lượng tài liệu vào thư mục cha
        /// </summary>
        /// <param name="userClaims"></param>
        /// <param name="folder"></param>
        /// <exception cref="CommonException"></exception>
        public async Task<DefaultResponse> UpdateParentFolders(UserClaims userClaims, ArchiveRespone folder)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");

                if (folder == null)
                {
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);
                }

                // The ArchiveRespone is cast to the entity type for the private overload. Any
                // exception from the cast or the update yields the generic 500 message, and the
                // exception detail is not kept.
                await UpdateParentFolders((Archive)folder, userClaims);
                def.data = folder;
                def.metadata = 1;
            }
            catch (Exception)
            {
                def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Cập nhật thư mục cha", ApiEnums.Action.Edit, def.meta.error_code);
            return def;
        }

        /// <summary>
        /// Loads the root-level folders of the given type by passing 0 as the parent id, matching
        /// GetByPage, which also treats 0 as having no parent.
        /// </summary>
        public async Task<DefaultResponse> LoadParent(UserClaims userClaims, byte type)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");
                var listFolders = GetSubFolders(0, type, userClaims);
                if (listFolders == null)
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);

                def.data = listFolders;
                // metadata carries the number of root folders returned.
                def.metadata = listFolders.Count;
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Loads the folders under ParentId through GetSubFoldersV2. Unlike LoadParent, it takes no
        /// type filter.
        /// </summary>
        public async Task<DefaultResponse> LoadSub(UserClaims userClaims, int ParentId)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Thành công!");
                var folders = GetSubFoldersV2(ParentId, userClaims);
                if (folders == null)
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);

                def.data = folders;
            }
            catch (Exception ex)
            {
                // The caller gets only the generic error text; the exception message goes to the
                // log.
                def.meta = new Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
                _logger.LogError("LoadSub Erot " + ex.Message);
            }
            return def;
        }
    }
}
