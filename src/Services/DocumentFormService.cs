/*
 * Provides create, read, update and soft-delete operations for DocumentForm records, and wraps
 * every result in a DefaultResponse whose Meta carries a status code and message. Reads start from
 * the repository's All(true) queryable and then filter, sort or project it. Writes are staged on
 * the repository and reach the store only when the unit of work's CommitChangesAsync runs.
 * Deleting sets Status to DELETED and stamps UpdatedAt instead of removing rows. Each method
 * catches its own exceptions, logs them and returns a 500 Meta that holds the exception message.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;
using System.Web;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    public class DocumentFormService : IDocumentFormService
    {
        /// <summary>
        /// Supplies the queryable used by every read and stages the updates and inserts.
        /// </summary>
        private readonly IDocumentFormRepository _repository;
        /// <summary>
        /// Persists the staged repository changes; none of the writes take effect until
        /// CommitChangesAsync is called on it.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;

        private readonly ILogger<DocumentFormService> _logger;

        public DocumentFormService(
            IDocumentFormRepository repository,
            IUnitOfWork unitOfWork,

            ILogger<DocumentFormService> logger)
        {
            _repository = repository;
            _unitOfWork = unitOfWork;

            _logger = logger;
        }

        /// <summary>
        /// Builds a query step by step: dynamic filter, total count, ordering, optional paging,
        /// then an optional dynamic projection.
        /// </summary>
        public async Task<DefaultResponse> GetByPage(FilteredPagination paging)
        {
            var def = new DefaultResponse();
            try
            {
                if (paging == null)
                {
                    def.meta = new Meta(400, ApiConstants.MessageResource.BAD_REQUEST_MESSAGE);
                    return def;
                }

                // The success Meta is set before the query runs, so a later exception replaces it
                // with the 500 Meta in the catch block.
                def.meta = new Meta(200, "Thành công!");
                var data = _repository.All(true);

                if (paging.query != null)
                {
                    paging.query = HttpUtility.UrlDecode(paging.query);
                }
                // The query is a System.Linq.Dynamic.Core expression string; a null query becomes
                // "1=1", which matches every row.
                data = data.Where(paging.query ?? "1=1");
                // The count is taken after filtering but before Skip/Take, so metadata holds the
                // total number of matches rather than the size of this page.
                def.metadata = data.Count();

                // Example: page 3 with page_size 20 skips 40 rows and takes 20. A page_size of
                // zero or less returns all matches, only sorted, with "Id desc" as the default
                // order.
                if (paging.page_size > 0)
                {
                    if (!string.IsNullOrEmpty(paging.order_by))
                        data = data.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                    else
                        data = data.OrderBy("Id desc").Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                }
                else
                    data = string.IsNullOrEmpty(paging.order_by) ? data.OrderBy("Id desc") : data.OrderBy(paging.order_by);


                // Thực hiện query            
                if (!string.IsNullOrEmpty(paging.select))
                {
                    // A list such as "Id,FormName" becomes "new(Id,FormName)", a dynamic
                    // projection into anonymous objects. Decoding after the wrap leaves the added
                    // "new(" and ")" unchanged.
                    paging.select = "new(" + paging.select + ")";
                    paging.select = HttpUtility.UrlDecode(paging.select);
                    // def.data receives the projected query itself, not a materialised list.
                    def.data = data.Select(paging.select);
                }
                else
                {
                    def.data = data.ToList();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when paging document forms");
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> GetById(int id)
        {
            var def = new DefaultResponse();
            try
            {
                // Soft-deleted rows can match here too. An unknown id yields null data with a 200
                // Meta, not a 404.
                def.data = await _repository.All(includeDeleted: true)
                    .Where(x => x.Id == id).FirstOrDefaultAsync();

                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error when get document form by id {id}", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> GetAll()
        {
            var def = new DefaultResponse();
            try
            {
                // Returns every row, deleted ones included.
                def.data = await _repository.All(includeDeleted: true).ToListAsync();
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when get all document forms", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> SaveData(DocumentForm entity)
        {
            var def = new DefaultResponse();
            try
            {
                // Upsert: a positive Id with a stored row is updated. Otherwise, including a
                // positive Id with no stored row, the entity is inserted.
                DocumentForm curEntity = await _repository.GetByKeyAsync(entity.Id, true);
                if (curEntity != null && entity.Id > 0)
                {
                    def.meta = new Meta(200, "Sửa thông tin thành công!");
                    // The stored Status and CreatedAt overwrite the incoming values, so callers
                    // cannot change them through this path. UpdatedAt is kept exactly as the
                    // caller sent it.
                    entity.Status = curEntity.Status;
                    entity.CreatedAt = curEntity.CreatedAt;
                    _repository.Update(entity);
                }
                else
                {
                    def.meta = new Meta(200, "Thêm mới thành công!");
                    entity.Status = EntityStatus.ACTIVE;
                    entity.UpdatedAt = DateTime.Now;
                    entity.CreatedAt = DateTime.Now;
                    await _repository.AddAsync(entity);
                }
                // A single commit persists whichever branch ran, and the saved entity is returned
                // as data.
                await _unitOfWork.CommitChangesAsync();

                def.data = entity;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when save document form", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> DeleteData(int id)
        {
            var def = new DefaultResponse();
            try
            {
                // The lookup includes deleted rows, so deleting an already deleted form succeeds
                // again and only refreshes UpdatedAt.
                DocumentForm entity = await _repository.All(true)
                        .FirstOrDefaultAsync(x => x.Id == id);
                if (entity == null)
                {
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                    return def;
                }

                entity.UpdatedAt = DateTime.Now;
                entity.Status = EntityStatus.DELETED;

                _repository.Update(entity);
                await _unitOfWork.CommitChangesAsync();

                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error when delete document form by id {id}", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        public async Task<DefaultResponse> DeleteMultiData(List<int> ids)
        {
            var def = new DefaultResponse();
            try
            {
                // Ids with no matching row are skipped silently, and repeated ids match a row only
                // once. The 404 below is returned only when none of the ids match.
                var entities = await _repository.All(true)
                    .Where(x => ids.Contains(x.Id)).ToListAsync();
                if (entities == null || !entities.Any())
                {
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                    return def;
                }

                foreach (var entity in entities)
                {
                    entity.UpdatedAt = DateTime.Now;
                    entity.Status = EntityStatus.DELETED;
                }

                // All marked rows go into one commit, so they are saved together.
                _repository.UpdateRange(entities);
                await _unitOfWork.CommitChangesAsync();

                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error when delete multiple document forms", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }

        /// <summary>
        /// Updates only FormCode, FormName and Description, plus UpdatedAt. The id argument picks
        /// the row, and entity.Id, Status and CreatedAt are left as they are.
        /// </summary>
        public async Task<DefaultResponse> SaveDataById(int id, DocumentForm entity)
        {
            var def = new DefaultResponse();
            try
            {
                var existing = await _repository.All(true).FirstOrDefaultAsync(x => x.Id == id);
                if (existing == null)
                {
                    def.meta = new Meta(404, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                    return def;
                }

                // Update properties
                existing.FormCode = entity.FormCode;
                existing.FormName = entity.FormName;
                existing.Description = entity.Description;

                existing.UpdatedAt = DateTime.Now;

                _repository.Update(existing);
                await _unitOfWork.CommitChangesAsync();

                // Unlike SaveData, no entity is returned in data.
                def.meta = new Meta(200, "Sửa thông tin thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error when update document form by id {id}", ex);
                def.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return def;
        }
    }
}
