/*
 * Manages archival fonds for a caller described by UserClaims, and returns every outcome as a
 * DefaultResponse whose meta carries an HTTP-style code and message. A roleLevel of 1 can reach
 * every fond, and any other caller is limited to fonds whose CompanyId matches their companyId.
 * The list and detail reads add per-fond totals taken from the document box and storage unit
 * repositories. Writes are staged on the fond repository and then saved with one unit-of-work
 * commit. Deletes only set the status to DECACTIVE, and each method turns an exception into a 500
 * response.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using System.Linq.Dynamic.Core;
using System.Web;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Services;

/// <summary>
/// Each public method catches its own exceptions, so callers read the result from def.meta and do
/// not need to handle thrown errors.
/// </summary>
public class ArchivalFondService : IArchivalFondService
{
    private readonly IArchivalFondRepository _repository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<DocumentService> _logger;
    /// <summary>
    /// Read only to count the boxes that belong to each fond.
    /// </summary>
    private readonly IDocumentBoxRepository _documentBoxRepository;
    /// <summary>
    /// Read only to count units and to sum their page and document totals for each fond.
    /// </summary>
    private readonly IStorageUnitRepository _storageUnitRepository;

    public ArchivalFondService(
        IArchivalFondRepository repository,
        IUnitOfWork unitOfWork,
        ILogger<DocumentService> logger,
        IDocumentBoxRepository documentBoxRepository,
        IStorageUnitRepository storageUnitRepository)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
        _logger = logger;
        _documentBoxRepository = documentBoxRepository;
        _storageUnitRepository = storageUnitRepository;
    }

    /// <summary>
    /// Filters, counts, sorts and optionally pages fonds, then attaches aggregate totals. A null
    /// paging object returns 400 before any query runs.
    /// </summary>
    public async Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging)
    {
        var def = new DefaultResponse();
        try
        {
            if (paging == null)
            {
                def.meta = new Meta(400, ApiConstants.MessageResource.BAD_REQUEST_MESSAGE);
                return def;
            }

            def.meta = new Meta(200, "Thành công!");

            // Scope rule: for roleLevel 1 the predicate is always true, and for any other role
            // only rows with the caller's CompanyId remain.
            var data = _repository
                .All()
                .Where(p => user.roleLevel == 1 ? user.roleLevel == 1 : p.CompanyId == user.companyId);

            if (paging.query != null)
            {
                // The query text comes URL-encoded and must be decoded before the dynamic LINQ
                // parser reads it.
                paging.query = HttpUtility.UrlDecode(paging.query);
            }

            // A string predicate parsed by System.Linq.Dynamic.Core. With no query, "1=1" keeps
            // every scoped row, and a malformed expression throws into the catch and gives a 500.
            data = data.Where(paging.query ?? "1=1");
            // The total is counted after filtering but before paging, so clients get the full
            // match count for their pager.
            def.metadata = data.Count();

            // Example: page 3 with page_size 20 skips 40 rows and takes 20. Sorting comes first so
            // that the page boundaries stay stable.
            if (paging.page_size > 0)
            {
                data = !string.IsNullOrEmpty(paging.order_by)
                    ? data.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size)
                    : data.OrderBy("Id desc").Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
            }
            else
            {
                // A page_size of zero or less turns paging off and returns every matching fond,
                // still sorted.
                data = !string.IsNullOrEmpty(paging.order_by)
                    ? data.OrderBy(paging.order_by)
                    : data.OrderBy("Id desc");
            }

            var fondsList = data.ToList();
            var fondIds = fondsList.Select(f => f.Id).ToList();

            // Boxes and units for the whole page are loaded in one query each through Contains
            // over the page's ids, instead of one query per fond.
            var boxes = _documentBoxRepository.All().Where(b => fondIds.Contains(b.ArchivalFondId)).ToList();
            var units = _storageUnitRepository.All().Where(u => fondIds.Contains(u.ArchivalFondId)).ToList();

            // Totals are worked out in memory for each fond, and a null TotalPages or
            // TotalDocuments counts as 0. Example: unit TotalPages of 10, null and 5 give 15.
            var result = fondsList.Select(f => new
            {
                Id = f.Id,
                FondNumber = f.FondNumber,
                FondName = f.FondName,
                TotalBoxes = boxes.Count(b => b.ArchivalFondId == f.Id),
                TotalUnits = units.Count(u => u.ArchivalFondId == f.Id),
                TotalPages = units.Where(u => u.ArchivalFondId == f.Id).Sum(u => u.TotalPages ?? 0),
                TotalDocuments = units.Where(u => u.ArchivalFondId == f.Id).Sum(u => u.TotalDocuments ?? 0)
            }).ToList();

            def.data = result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error when paging archival fonds");
            // The raw exception message goes back to the client in meta.
            def.meta = new Meta(500, ex.Message);
        }

        return def;
    }

    /// <summary>
    /// Returns one fond with the same totals as a GetByPage row. A fond that does not exist and one
    /// owned by another company both give 404.
    /// </summary>
    public async Task<DefaultResponse> GetById(UserClaims user, int id)
    {
        var def = new DefaultResponse();
        try
        {
            // The scope check sits in the same predicate as the id, so no out-of-scope row is ever
            // loaded.
            var fond = await _repository.All()
                .Where(x => x.Id == id && (user.roleLevel == 1 || x.CompanyId == user.companyId))
                .FirstOrDefaultAsync();

            if (fond == null)
            {
                def.meta = new Meta(404, "Không tìm thấy phông");
                return def;
            }

            var boxes = await _documentBoxRepository.All().Where(b => b.ArchivalFondId == id).ToListAsync();
            var units = await _storageUnitRepository.All().Where(u => u.ArchivalFondId == id).ToListAsync();

            var result = new
            {
                Id = fond.Id,
                FondNumber = fond.FondNumber,
                FondName = fond.FondName,
                TotalBoxes = boxes.Count,
                TotalUnits = units.Count,
                TotalPages = units.Sum(u => u.TotalPages ?? 0),
                TotalDocuments = units.Sum(u => u.TotalDocuments ?? 0)
            };

            def.data = result;
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error when get archival fond by id {id}", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }

    /// <summary>
    /// Upsert keyed on entity.Id. The update path runs only when a stored row is found and the id
    /// is positive, and in every other case the entity is inserted as a new fond.
    /// </summary>
    public async Task<DefaultResponse> SaveData(UserClaims userClaims, ArchivalFond entity)
    {
        var def = new DefaultResponse();
        try
        {
            var curEntity = await _repository.GetByKeyAsync(entity.Id);
            if (curEntity != null && entity.Id > 0)
            {
                // A stored fond that belongs to another company returns 404, the same as a missing
                // one, so its existence is not revealed.
                if (userClaims.roleLevel != 1 && curEntity.CompanyId != userClaims.companyId)
                {
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                    return def;
                }

                def.meta = new Meta(200, "Sửa thông tin thành công!");
                // Status, creation audit fields and CompanyId are copied from the stored row, so
                // the incoming entity cannot change them on update.
                entity.Status = curEntity.Status;
                entity.CreatedAt = curEntity.CreatedAt;
                entity.CreatedBy = curEntity.CreatedBy;
                entity.CreatedById = curEntity.CreatedById;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedBy = userClaims.fullName;
                entity.UpdatedAt = DateTime.Now;
                entity.CompanyId = curEntity.CompanyId;
                _repository.Update(entity);
            }
            else
            {
                def.meta = new Meta(200, "Thêm mới thành công!");
                // New fonds start ACTIVE and are tied to the caller's company whatever CompanyId
                // the client sent.
                entity.Status = ApiEnums.EntityStatus.ACTIVE;
                entity.CreatedById = userClaims.userId;
                entity.UpdatedAt = DateTime.Now;
                entity.CreatedAt = DateTime.Now;
                entity.CreatedBy = userClaims.fullName;
                entity.CompanyId = userClaims.companyId;
                await _repository.AddAsync(entity);
            }

            // The commit comes after either path has staged its change, and nothing is saved until
            // this call.
            await _unitOfWork.CommitChangesAsync();
            def.data = entity;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error when add template code", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }

    /// <summary>
    /// Soft delete: the row stays and only its status and update audit fields change, so later
    /// reads still return it unless a query filters on status.
    /// </summary>
    public async Task<DefaultResponse> DeleteData(UserClaims userClaims, int id)
    {
        var def = new DefaultResponse();
        try
        {
            var fond = await _repository.All().Where(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId)).FirstOrDefaultAsync();
            if (fond == null)
            {
                def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                return def;
            }

            fond.UpdatedAt = DateTime.Now;
            fond.UpdatedById = userClaims.userId;
            fond.UpdatedBy = userClaims.fullName;
            fond.Status = ApiEnums.EntityStatus.DECACTIVE;
            _repository.Update(fond);
            await _unitOfWork.CommitChangesAsync();
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error when delete template code by id {id}", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }

        return def;
    }

    /// <summary>
    /// Deactivates every listed fond the caller can reach. Ids that do not exist or are out of
    /// scope are skipped without notice. Example: for ids [1,2,3] with only 1 and 3 visible, two
    /// fonds change and the result is 200. The result is 404 only when nothing matches, and an
    /// empty list also gives 404.
    /// </summary>
    public async Task<DefaultResponse> DeleteMultiData(UserClaims userClaims, List<int> ids)
    {
        var def = new DefaultResponse();
        try
        {
            var fonds = await _repository.All().Where(x => ids.Contains(x.Id) && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId)).ToListAsync();
            if (fonds == null || !fonds.Any())
            {
                def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                return def;
            }

            foreach (var fond in fonds)
            {
                fond.UpdatedAt = DateTime.Now;
                fond.UpdatedById = userClaims.userId;
                fond.UpdatedBy = userClaims.fullName;
                fond.Status = ApiEnums.EntityStatus.DECACTIVE;
            }

            // Every matched fond is saved in one commit, so either all of them are deactivated or
            // none are.
            _repository.UpdateRange(fonds);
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

    /// <summary>
    /// Partial update by route id. Only FondName and FondNumber are taken from the body, and the
    /// other incoming fields, including Id, Status and CompanyId, are ignored.
    /// </summary>
    public async Task<DefaultResponse> SaveDataById(UserClaims userClaims, int id, ArchivalFond entity)
    {
        var def = new DefaultResponse();
        try
        {
            var existing = await _repository.All().Where(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId)).FirstOrDefaultAsync();
            if (existing == null)
            {
                def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                return def;
            }

            existing.FondName = entity.FondName;
            existing.FondNumber = entity.FondNumber;
            existing.UpdatedAt = DateTime.Now;
            existing.UpdatedById = userClaims.userId;
            existing.UpdatedBy = userClaims.fullName;

            _repository.Update(existing);
            await _unitOfWork.CommitChangesAsync();
            // Unlike SaveData, the updated entity is not returned in def.data, and only meta is
            // set.
            def.meta = new Meta(200, "Sửa thông tin thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error when update template code by id {id}", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }
}
