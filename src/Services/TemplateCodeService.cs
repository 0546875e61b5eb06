/*
 * Handles paged querying, lookup, saving and deletion of template code records, and wraps each
 * outcome in a DefaultResponse whose meta carries a status code and message instead of letting
 * exceptions escape. Reads start from _entityRepo.All(true); writes stage changes with the
 * repository's Update, AddAsync or DeleteRange and then persist them with
 * _unitOfWork.CommitChangesAsync. GetByPage builds its query from caller-supplied dynamic LINQ
 * strings for filter, ordering and projection. SaveData decides between insert and update by
 * whether the incoming Id matches a stored row, and it rejects duplicate codes with status 211.
 * DeleteById only marks a row DELETED, while DeleteMutilData removes rows outright.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models;
using ALSAVAN.Ocr.Api.Repositories;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Web;

namespace ALSAVAN.Ocr.Api.Services
{
    public class TemplateCodeService : ITemplateCodeService
    {
        /// <summary>
        /// Persists whatever has been staged through _entityRepo; every write path below calls it
        /// after staging.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly ITemplateCodeRepository _entityRepo;
        private readonly ILogger<DocumentService> _logger;

        public TemplateCodeService(IUnitOfWork unitOfWork, ITemplateCodeRepository entityRepo, ILogger<DocumentService> logger)
        {
            _unitOfWork = unitOfWork;
            _entityRepo = entityRepo;
            _logger = logger;
        }

        /// <summary>
        /// Filters, counts, orders, then pages and projects the rows, in that order. Example: page
        /// 3 with page_size 20 skips 40 rows and takes 20. A page_size of zero or less returns
        /// every matching row, still ordered.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(FilteredPagination paging)
        {
            var def = new DefaultResponse();
            try
            {
                // A null paging object throws inside the try, so the catch replaces it with meta
                // 500 carrying the bad-request message.
                if (paging != null)
                {
                    def.meta = new Meta(200, "Thành công!");
                    if (paging.query != null)
                    {
                        // The filter arrives URL-encoded and must be decoded before Dynamic LINQ
                        // parses it, e.g. "%3D" becomes "=".
                        paging.query = HttpUtility.UrlDecode(paging.query);
                    }
                    //Lấy toàn bộ dữ liệu từ repository
                    var data = _entityRepo.All(true).Where(paging.query == null ? "1=1" : paging.query);
                    // Counting before Skip/Take makes metadata the total number of matching rows,
                    // not the size of the returned page.
                    def.metadata = data.Count();
                    if (paging.page_size > 0)
                    {
                        if (paging.order_by != null)
                        {
                            // page is 1-based: page 1 gives Skip(0).
                            data = data.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                        }
                        else
                        {
                            // Without an explicit order, the highest Id comes first, which gives
                            // Skip/Take a stable sequence.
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
                        // Turns a comma-separated field list into a Dynamic LINQ projection, e.g.
                        // "Id,Code" becomes "new(Id,Code)". Decoding happens after wrapping.
                        paging.select = "new(" + paging.select + ")";
                        paging.select = HttpUtility.UrlDecode(paging.select);
                        def.data = data.Select(paging.select);
                    }
                    else { def.data = data.ToList(); }
                }
                else
                {
                    throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, (int)HttpStatusCode.BadRequest);
                }
            }
            catch (Exception ex)
            {
                // Any parse error in query, order_by or select also ends up here as status 500
                // with the exception text.
                def.meta = new Meta(500, ex.Message);
            }

            return def;
        }

        /// <summary>
        /// Returns every record from the repository with no filter or paging.
        /// </summary>
        public async Task<DefaultResponse> GetAll()
        {
            var def = new DefaultResponse();
            try
            {
                var result = _entityRepo.All(true);
                def.data = await result.ToListAsync();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when get template code", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> GetById(int id)
        {
            var def = new DefaultResponse();
            try
            {
                // When no row has this id, data is null and meta is still 200.
                var result = await _entityRepo.All(true).Where(x => x.Id == id).FirstOrDefaultAsync();
                def.data = result;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error when get template code by id {id}", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> GetActiveData(string functionType)
        {
            var def = new DefaultResponse();
            try
            {
                // Keeps only rows whose FunctionStatus is the string "1" and whose FunctionType
                // equals the argument exactly.
                var result = await _entityRepo.All(true).Where(x => x.FunctionStatus == "1" && x.FunctionType == functionType).ToListAsync();
                def.data = result;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when get active template codes", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> SaveData(UserClaims userClaims, TemplateCode templateCode)
        {
            var def = new DefaultResponse();
            try
            {
                // Any Id with no stored row sends the call down the insert branch.
                var curEntity = await _entityRepo.GetByKeyAsync(templateCode.Id, true);

                if (curEntity != null)
                {
                    // The existing row is excluded from the check, so re-saving a record with its
                    // own code passes. The incoming code is trimmed before the comparison. A null
                    // Code throws here and is reported as 500.
                    bool isExist = await _entityRepo.All(true).AsNoTracking().AnyAsync(x => x.Code == templateCode.Code.Trim() && x.Id != curEntity.Id);
                    if (isExist)
                    {
                        def.meta = new Meta(211, "Đã tồn tại mã trường.");
                        return def;
                    }
                    def.meta = new Meta(200, "Sửa thông tin thành công!");
                    // The incoming object replaces the stored one, so Status and the creation
                    // audit fields are copied from the stored row so that values sent by the
                    // client cannot change them.
                    templateCode.Status = curEntity.Status;
                    templateCode.CreatedAt = curEntity.CreatedAt;
                    templateCode.CreatedBy = curEntity.CreatedBy;
                    templateCode.CreatedById = curEntity.CreatedById;
                    templateCode.UpdatedById = userClaims.userId;
                    templateCode.UpdatedBy = userClaims.fullName;
                    templateCode.UpdatedAt = DateTime.Now;
                    // CompanyId is taken from the caller's claims and not from the payload.
                    templateCode.CompanyId = userClaims.companyId;
                    _entityRepo.Update(templateCode);
                }
                else
                {
                    // For inserts, any existing row with the same trimmed code blocks the save.
                    bool isExist = await _entityRepo.All(true).AsNoTracking().AnyAsync(x => x.Code == templateCode.Code.Trim());
                    if (isExist)
                    {
                        def.meta = new Meta(211, "Đã tồn tại mã trường.");
                        return def;
                    }

                    def.meta = new Meta(200, "Thêm mới thành công!");
                    // New records always start as ACTIVED, and their CreatedAt and UpdatedAt are
                    // both stamped with the current time.
                    templateCode.Status = Shared.Common.Enums.ApiEnums.EntityStatus.ACTIVED;
                    templateCode.CreatedById = userClaims.userId;
                    templateCode.UpdatedAt = DateTime.Now;
                    templateCode.CreatedAt = DateTime.Now;
                    templateCode.CreatedBy = userClaims.fullName;
                    templateCode.CompanyId = userClaims.companyId;
                    await _entityRepo.AddAsync(templateCode);
                    await _unitOfWork.CommitChangesAsync();
                }
                // This commit persists the Update staged in the edit branch.
                await _unitOfWork.CommitChangesAsync();
                // The returned data is the saved object itself, with its audit fields filled in.
                def.data = templateCode;
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
            }

            return def;
        }

        /// <summary>
        /// Unlike SaveData, this loads the tracked row and copies only Code, FunctionStatus,
        /// FunctionType and Description onto it, so Status, company and audit fields keep their
        /// stored values.
        /// </summary>
        public async Task<DefaultResponse> SaveDataById(int id, TemplateCode templateCode)
        {
            var def = new DefaultResponse();
            try
            {
                var existingTemplateCode = await _entityRepo.All(true).FirstOrDefaultAsync(x => x.Id == id);
                if (existingTemplateCode == null)
                {
                    // A missing id is reported as 404 in meta, not as an exception.
                    def.meta = new Meta(404, "Template code not found");
                    return def;
                }

                // Cập nhật 4 trường
                existingTemplateCode.Code = templateCode.Code;
                existingTemplateCode.FunctionStatus = templateCode.FunctionStatus;
                existingTemplateCode.FunctionType = templateCode.FunctionType;
                existingTemplateCode.Description = templateCode.Description;

                _entityRepo.Update(existingTemplateCode);
                await _unitOfWork.CommitChangesAsync();

                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error when update template code by id {id}", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Soft delete: the row stays in storage with Status set to DELETED and the update audit
        /// fields stamped from the caller's claims.
        /// </summary>
        public async Task<DefaultResponse> DeleteById(UserClaims userClaims, int id)
        {
            var def = new DefaultResponse();
            try
            {
                var templateCode = await _entityRepo.All(true).FirstOrDefaultAsync(x => x.Id == id);
                if (templateCode == null)
                {
                    def.meta = new Meta(404, "Template code not found");
                    return def;
                }

                templateCode.UpdatedAt = DateTime.Now;
                templateCode.UpdatedById = userClaims.userId;
                templateCode.UpdatedBy = userClaims.fullName;
                templateCode.Status = Shared.Common.Enums.ApiEnums.EntityStatus.DELETED;

                _entityRepo.Update(templateCode);
                await _unitOfWork.CommitChangesAsync();

                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                def.meta = new Meta(500, ex.Message);
                Log.Error("DELETE: ", ex);
            }
            return def;
        }

        /// <summary>
        /// Hard delete: rows whose Id is in ids are removed. Ids with no matching row are ignored,
        /// so [1, 999] deletes only row 1 if 999 does not exist.
        /// </summary>
        public async Task<DefaultResponse> DeleteMutilData(List<int> ids)
        {
            var def = new DefaultResponse();
            try
            {
                var templateCodes = await _entityRepo.All(true).Where(x => ids.Contains(x.Id)).ToListAsync();
                // The call returns 211 only when none of the ids match; a partial match still
                // deletes the rows that were found.
                if (templateCodes == null || !templateCodes.Any())
                {
                    def.meta = new Meta(211, "Template codes not found");
                    return def;
                }

                _entityRepo.DeleteRange(templateCodes);
                await _unitOfWork.CommitChangesAsync();

                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when delete multiple template codes", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }
    }
}
