/*
 * Exposes create, read, update and soft-delete operations on EndDocument records, each returning a
 * DefaultResponse whose meta carries a status code and message. Lookups are limited to the
 * caller's company unless the caller's roleLevel is 1, in which case every company's records are
 * visible. Reads start from the repository's All(true) query. Writes stage changes on the
 * repository and persist them with one CommitChangesAsync call on the unit of work. Exceptions are
 * caught, logged and turned into a 500 meta, so callers always get a response object back.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Dynamic.Core;
using System.Web;

namespace ALSAVAN.Ocr.Api.Services;

/// <summary>
/// Each public method builds its own DefaultResponse and shares no per-call state, only the
/// injected repository, unit of work and logger.
/// </summary>
public class EndDocumentService : IEndDocumentService
{
    private readonly IEndDocumentRepository _repository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<EndDocumentService> _logger;

    public EndDocumentService(
        IEndDocumentRepository repository,
        IUnitOfWork unitOfWork,
        ILogger<EndDocumentService> logger)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    /// <summary>
    /// Builds a filtered, counted, ordered and optionally paged and projected list from
    /// client-supplied Dynamic LINQ strings.
    /// </summary>
    public async Task<DefaultResponse> GetByPage(UserClaims user, FilteredPagination paging)
    {
        var def = new DefaultResponse();
        try
        {
            if (paging == null)
            {
                def.meta = new Meta(400, Shared.Common.Constants.ApiConstants.MessageResource.BAD_REQUEST_MESSAGE);
                return def;
            }

            // Success is set before querying; a failure in any later step overwrites it with 500
            // in the catch block.
            def.meta = new Meta(200, "Thành công!");

            var data = _repository.All(true)
                .Where(p => user.roleLevel == 1 || p.CompanyId == user.companyId);

            // The query string arrives URL-encoded, so it is decoded before Dynamic LINQ parses it
            // as a predicate; a null query becomes the always-true "1=1".
            if (paging.query != null)
            {
                paging.query = HttpUtility.UrlDecode(paging.query);
            }
            data = data.Where(paging.query ?? "1=1");
            // The total is counted after filtering but before Skip/Take, so metadata holds the
            // number of matching rows across all pages.
            def.metadata = data.Count();

            // Ordering comes before Skip/Take so each page is cut from a fixed sequence; with no
            // order_by it falls back to newest Id first. For example, page 3 with page_size 20
            // skips 40 rows and takes 20. A page_size of zero or less returns the whole ordered
            // set.
            if (paging.page_size > 0)
            {
                if (!string.IsNullOrEmpty(paging.order_by))
                    data = data.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                else
                    data = data.OrderBy("Id desc").Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
            }
            else
                data = !string.IsNullOrEmpty(paging.order_by) ? data.OrderBy(paging.order_by) : data.OrderBy("Id desc");

            // A select such as "Id,TotalPages" becomes "new(Id,TotalPages)", giving dynamic
            // objects with just those fields. The wrapper adds no escaped characters, so decoding
            // after wrapping gives the same text as decoding first.
            if (!string.IsNullOrEmpty(paging.select))
            {
                paging.select = "new(" + paging.select + ")";
                paging.select = HttpUtility.UrlDecode(paging.select);
                // The projection is assigned as a query without ToList, unlike the else branch.
                def.data = data.Select(paging.select);
            }
            else
            {
                def.data = data.ToList();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error when paging end documents");
            def.meta = new Meta(500, ex.Message);
        }
        return def;
    }

    /// <summary>
    /// A missing id and an id owned by another company both return 200 with null data.
    /// </summary>
    public async Task<DefaultResponse> GetById(UserClaims user, Guid id)
    {
        var def = new DefaultResponse();
        try
        {
            def.data = await _repository.All(true)
                .Where(x => x.Id == id && (user.roleLevel == 1 || x.CompanyId == user.companyId))
                .FirstOrDefaultAsync();
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error when get end document by id {id}", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }

    public async Task<DefaultResponse> GetAll(UserClaims user)
    {
        var def = new DefaultResponse();
        try
        {
            def.data = await _repository.All(true)
                .Where(x => user.roleLevel == 1 || x.CompanyId == user.companyId)
                .ToListAsync();
            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error when get all end documents", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }

    /// <summary>
    /// Inserts or updates depending on whether a record with entity.Id already exists. An empty Id
    /// always takes the insert path.
    /// </summary>
    public async Task<DefaultResponse> SaveData(UserClaims userClaims, EndDocument entity)
    {
        var def = new DefaultResponse();
        try
        {
            var curEntity = await _repository.GetByKeyAsync(entity.Id, true);
            // An existing record outside the caller's company is reported as not found, and
            // nothing is written.
            if (curEntity != null && entity.Id != Guid.Empty
                && !(userClaims.roleLevel == 1 || curEntity.CompanyId == userClaims.companyId))
            {
                def.meta = new Meta(404, Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                return def;
            }
            if (curEntity != null && entity.Id != Guid.Empty)
            {
                // Only the client's editable fields are taken from entity. Status, creation audit
                // fields and CompanyId are copied back from the stored record so an update cannot
                // change them.
                def.meta = new Meta(200, "Sửa thông tin thành công!");
                entity.Status = curEntity.Status;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedBy = userClaims.fullName;
                entity.UpdatedAt = DateTime.Now;
                entity.CreatedAt = curEntity.CreatedAt;
                entity.CreatedById = curEntity.CreatedById;
                entity.CreatedBy = curEntity.CreatedBy;
                entity.CompanyId = curEntity.CompanyId;
                _repository.Update(entity);
            }
            else
            {
                // A new record always starts ACTIVE and belongs to the caller's company, whatever
                // CompanyId the client sent.
                def.meta = new Meta(200, "Thêm mới thành công!");
                entity.Status = Shared.Common.Enums.ApiEnums.EntityStatus.ACTIVE;
                entity.CreatedById = userClaims.userId;
                entity.UpdatedAt = DateTime.Now;
                entity.CreatedAt = DateTime.Now;
                entity.CreatedBy = userClaims.fullName;
                entity.CompanyId = userClaims.companyId;
                await _repository.AddAsync(entity);
            }
            // Meta is already set above. If the commit throws, the catch replaces it with 500, and
            // data is never assigned.
            await _unitOfWork.CommitChangesAsync();
            def.data = entity;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error when save end document", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }

    /// <summary>
    /// Deletion is soft: the row stays and only its Status and update audit fields change. Not
    /// found and another company's record both give 404.
    /// </summary>
    public async Task<DefaultResponse> DeleteData(UserClaims userClaims, Guid id)
    {
        var def = new DefaultResponse();
        try
        {
            var endDocument = await _repository.All(true)
                .Where(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                .FirstOrDefaultAsync();
            if (endDocument == null)
            {
                def.meta = new Meta(404, Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                return def;
            }

            endDocument.UpdatedAt = DateTime.Now;
            endDocument.UpdatedById = userClaims.userId;
            endDocument.UpdatedBy = userClaims.fullName;
            endDocument.Status = Shared.Common.Enums.ApiEnums.EntityStatus.DELETED;

            _repository.Update(endDocument);
            await _unitOfWork.CommitChangesAsync();

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error when delete end document by id {id}", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }

    /// <summary>
    /// Ids that do not exist or belong to another company are skipped silently. For example, with
    /// three ids where one is another company's, two rows are marked DELETED and the call returns
    /// 200. A 404 comes only when none match.
    /// </summary>
    public async Task<DefaultResponse> DeleteMultiData(UserClaims userClaims, List<Guid> ids)
    {
        var def = new DefaultResponse();
        try
        {
            var endDocuments = await _repository.All(true)
                .Where(x => ids.Contains(x.Id) && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                .ToListAsync();

            if (endDocuments == null || !endDocuments.Any())
            {
                def.meta = new Meta(404, Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                return def;
            }

            foreach (var endDocument in endDocuments)
            {
                endDocument.UpdatedAt = DateTime.Now;
                endDocument.UpdatedById = userClaims.userId;
                endDocument.UpdatedBy = userClaims.fullName;
                endDocument.Status = Shared.Common.Enums.ApiEnums.EntityStatus.DELETED;
            }

            // All matched rows are saved in one commit, so either all of them are marked deleted
            // or, if the commit throws, none are.
            _repository.UpdateRange(endDocuments);
            await _unitOfWork.CommitChangesAsync();

            def.meta = new Meta(200, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error when delete multiple end documents", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }

    /// <summary>
    /// Updates the record addressed by id rather than entity.Id. Only the listed page and storage
    /// fields are copied, so status, company and creation data stay as stored.
    /// </summary>
    public async Task<DefaultResponse> SaveDataById(UserClaims userClaims, Guid id, EndDocument entity)
    {
        var def = new DefaultResponse();
        try
        {
            var existing = await _repository.All(true)
                .Where(x => x.Id == id && (userClaims.roleLevel == 1 || x.CompanyId == userClaims.companyId))
                .FirstOrDefaultAsync();

            if (existing == null)
            {
                def.meta = new Meta(404, Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                return def;
            }

            existing.StorageUnitId = entity.StorageUnitId;
            existing.TotalPages = entity.TotalPages;
            existing.TotalPagesInWords = entity.TotalPagesInWords;
            existing.FromPage = entity.FromPage;
            existing.ToPage = entity.ToPage;
            existing.DuplicatePages = entity.DuplicatePages;
            existing.MissingPages = entity.MissingPages;
            existing.IndexPages = entity.IndexPages;
            existing.PhysicalCondition = entity.PhysicalCondition;
            existing.UpdatedAt = DateTime.Now;
            existing.UpdatedById = userClaims.userId;
            existing.UpdatedBy = userClaims.fullName;

            _repository.Update(existing);
            await _unitOfWork.CommitChangesAsync();

            // On success only meta is set; data stays unassigned, unlike SaveData, which returns
            // the entity.
            def.meta = new Meta(200, "Sửa thông tin thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error when update end document by id {id}", ex);
            def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }
        return def;
    }
}
