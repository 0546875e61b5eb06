/*
 * Serves list, save and delete operations for level name archive records scoped by company,
 * wrapping every outcome in a DefaultResponse whose meta carries a status code and message. Reads
 * go through the repository's All query, which is filtered by the caller's company unless their
 * roleLevel is 1. That query is then shaped by dynamic LINQ strings taken from the pagination
 * object. Writes stage entity changes through the repository and persist them by committing the
 * unit of work. Each method catches all exceptions and records them in meta rather than
 * rethrowing, so callers inspect meta instead of catching.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.ViewModels.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Serilog;

namespace ALSAVAN.Ocr.Api.Services
{
    public class LevelNameArchiveService : ILevelNameArchiveService
    {
        private readonly IMapper _mapper;
        /// <summary>
        /// Repository calls only stage changes; nothing is persisted until CommitChangesAsync is
        /// called on this unit of work.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IConfiguration _configuration;
        private readonly ILevelNameArchiveRepository _levelNameArchiveRepository;
        public LevelNameArchiveService(IMapper mapper, IUnitOfWork unitOfWork, IHttpContextAccessor httpContextAccessor, IConfiguration configuration, ILevelNameArchiveRepository levelNameArchiveRepository)
        {
            _mapper = mapper;
            _unitOfWork = unitOfWork;
            _contextAccessor = httpContextAccessor;
            _configuration = configuration;
            _levelNameArchiveRepository = levelNameArchiveRepository;
        }

        /// <summary>
        /// Builds a filtered, sorted and optionally paged list. The method awaits nothing, so it
        /// completes synchronously. A null paging object is reported as a 400 in meta.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                if (paging != null)
                {
                    def.meta = new Meta(200, "Thành công!");
                    // A roleLevel of 1 makes the predicate true for every row, so such users see
                    // all companies; anyone else sees only rows whose CompanyId matches their own.
                    var data = _levelNameArchiveRepository.All(true).Where(p => user.roleLevel == 1 ? user.roleLevel == 1 : p.CompanyId == user.companyId);
                    if (paging.query != null)
                    {
                        // The query arrives URL-encoded and is decoded before
                        // System.Linq.Dynamic.Core parses it as a predicate string; when it is
                        // null, the always-true "1=1" keeps every row.
                        paging.query = HttpUtility.UrlDecode(paging.query);
                    }
                    data = data.Where(paging.query ?? "1=1");

                    // The total is counted after filtering but before paging, so clients get the
                    // full match count alongside a single page of rows.
                    def.metadata = data.Count();
                    // A page_size of zero or less skips paging and returns every filtered row,
                    // still sorted.
                    if (paging.page_size > 0)
                    {
                        if (paging.order_by != null)
                        {
                            // Page numbers start at 1: page 3 with page_size 20 skips 40 rows and
                            // takes 20.
                            data = data.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                        }
                        else
                        {
                            // Without order_by, newest Id first is the default ordering, the same
                            // in the paged and unpaged branches.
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
                        // A projection list such as "Id,Level" becomes "new(Id,Level)", so dynamic
                        // LINQ builds an anonymous object per row; this result stays an
                        // unmaterialized query, while the other branch returns a list.
                        paging.select = "new(" + paging.select + ")";
                        paging.select = HttpUtility.UrlDecode(paging.select);
                        def.data = data.Select(paging.select);
                    }
                    else
                    {
                        def.data = data.ToList();
                    }

                }
                else
                {
                    throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, 400);
                }
            }
            catch (Exception ex)
            {
                // A CommonException keeps its own status code and message; any other exception
                // becomes a 500 carrying the exception message.
                def.meta = ex is CommonException common ? new Meta(common.StatusCode, common.Message) : new Meta(500, ex.Message);
            }

            return def;
        }

        /// <summary>
        /// Upserts by Id: a stored row with that Id is updated, otherwise the entity is inserted.
        /// Level must be unique within the caller's company, and a clash is reported with status
        /// 211.
        /// </summary>
        public async Task<DefaultResponse> SaveData(UserClaims userClaims, LevelNameArchive entity)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                var curEntity = await _levelNameArchiveRepository.GetByKeyAsync(entity.Id, true);
                if (curEntity != null)
                {
                    // Updates are refused with 400 when the stored row belongs to another company;
                    // unlike reads and deletes, roleLevel 1 gets no exception here.
                    if (curEntity.CompanyId != userClaims.companyId)
                    {
                        throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, 400);
                    }
                    def.meta = new Meta(200, "Sửa thông tin thành công!");
                    // The entity's own Id is excluded, so keeping its current Level is not counted
                    // as a duplicate.
                    var checkExist = _levelNameArchiveRepository.All(true).Where(f => f.Level == entity.Level && f.Id != entity.Id && f.CompanyId == userClaims.companyId)
                            .FirstOrDefault();
                    if (checkExist != null)
                    {
                        throw new CommonException("Cấp đã tồn tại", 211);
                    }
                    // Status and creation audit fields are copied from the stored row, so the
                    // posted entity cannot change them; update audit fields and CompanyId come
                    // from the caller's claims.
                    entity.Status = curEntity.Status;
                    entity.CreatedById = curEntity.CreatedById;
                    entity.CreatedBy = curEntity.CreatedBy;
                    entity.CreatedAt = curEntity.CreatedAt;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CompanyId = userClaims.companyId;
                    _levelNameArchiveRepository.Update(entity);
                }
                else
                {
                    def.meta = new Meta(200, "Thêm mới thành công!");

                    var checkItemExist = _levelNameArchiveRepository.All(true).Where(f => f.Level == entity.Level && f.CompanyId == userClaims.companyId)
                            .FirstOrDefault();

                    if (checkItemExist != null)
                    {
                        throw new CommonException("Cấp đã tồn tại!", 211);
                    }
                    // New rows always start ACTIVE and are stamped with the caller's company,
                    // replacing any CompanyId sent in.
                    entity.Status = Shared.Common.Enums.ApiEnums.EntityStatus.ACTIVE;

                    entity.CreatedById = userClaims.userId;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CreatedAt = DateTime.Now;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CompanyId = userClaims.companyId;

                    await _levelNameArchiveRepository.AddAsync(entity);
                    await _unitOfWork.CommitChangesAsync();
                }

                // Commits the update staged above; on the insert path this runs a second commit
                // after the one that saved the insert.
                await _unitOfWork.CommitChangesAsync();
                // The returned data is the entity with its server-set audit fields filled in.
                def.data = entity;
            }
            catch (Exception ex)
            {
                def.meta = ex is CommonException common ? new Meta(common.StatusCode, common.Message) : new Meta(500, ex.Message);
            }

            return def;
        }

        /// <summary>
        /// Soft-deletes: the row stays stored, with Status set to DELETED and its update audit
        /// fields refreshed. A missing row and a row from another company (unless roleLevel is 1)
        /// both report 404.
        /// </summary>
        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, Guid id)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                // Meta is set to success first and is overwritten by the catch block if any later
                // step throws.
                def.meta = new Meta(200, "Thành công!");

                var entity = await _levelNameArchiveRepository.GetByKeyAsync(id, true);
                if (entity == null || (userClaims.roleLevel != 1 && entity.CompanyId != userClaims.companyId))
                {
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE, 404);
                }

                entity.UpdatedAt = DateTime.Now;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedBy = userClaims.fullName;
                entity.Status = Shared.Common.Enums.ApiEnums.EntityStatus.DELETED;

                _levelNameArchiveRepository.Update(entity);
                await _unitOfWork.CommitChangesAsync();
            }
            catch (Exception ex)
            {
                def.meta = ex is CommonException common ? new Meta(common.StatusCode, common.Message) : new Meta(500, ex.Message);
                // Failures here are also logged; the other methods only record them in meta.
                Log.Error("DELETE: ", ex);
            }

            // This commit runs after the try/catch, so it executes on both the success and failure
            // paths.
            await _unitOfWork.CommitChangesAsync();
            return def;
        }
    }
}
