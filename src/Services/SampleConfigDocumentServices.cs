/*
 * Manages sample config document templates and their items: paged listing, lookup by id with items
 * nested under their group parents, soft deletion, and viewing or restoring history snapshots.
 * Most public interface methods forward to helpers in this class. Revert reuses the save path that
 * SaveData uses, feeding it a request rebuilt from a history entry's JSON. Deletion only touches
 * templates of the caller's company. History lookup admits entries of that company, or any entry
 * when the role level is 1. The methods shown set meta to an HTTP status code with a message and
 * put any payload in data.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Reflection.Metadata.Ecma335;
using System.Threading.Tasks;
using ALSAVAN.Ocr.Api.Data;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class SampleConfigDocumentServices : ISampleConfigDocumentService
    {
        /// <summary>
        /// DeleteRange changes entities loaded through the repositories, then calls
        /// CommitChangesAsync on this to save all of those changes together.
        /// </summary>
        private readonly IUnitOfWork _unitOfWork;
        private readonly ISampleConfigDocumentRepository _sampleConfigDocumentRepository;
        private readonly ISampleConfigItemDocumentRepository _sampleConfigDocumentItemRepository;
        /// <summary>
        /// Source of history entries; each holds a saved template request as ConfigJson and the id
        /// of the template it belongs to.
        /// </summary>
        private readonly IHistorySampleConfigDocumentRepository _historySampleDocRepository;

        public SampleConfigDocumentServices(IUnitOfWork unitOfWork,
            ISampleConfigDocumentRepository sampleConfigDocumentRepository,
            ISampleConfigItemDocumentRepository sampleConfigDocumentItemRepository,
            IHistorySampleConfigDocumentRepository historySampleDocRepository)
        {
            _unitOfWork = unitOfWork;
            _sampleConfigDocumentRepository = sampleConfigDocumentRepository;
            _sampleConfigDocumentItemRepository = sampleConfigDocumentItemRepository;
            _historySampleDocRepository = historySampleDocRepository;
        }

        /// <summary>
        /// Paging, filtering and document type are handed on unchanged to Get.
        /// </summary>
        public Task<DefaultResponse> GetByPage(UserClaims userClaims, FilteredPagination paging, ApiEnums.TypeDocument type)
            => Get(userClaims, paging, type);

        /// <summary>
        /// userClaims is not passed on, so the lookup uses the id alone.
        /// </summary>
        public Task<DefaultResponse> GetById(UserClaims userClaims, int id) => getById(id);

        /// <summary>
        /// The helper takes its arguments in a different order (entity, claims, type); Revert also
        /// saves through this helper.
        /// </summary>
        public Task<DefaultResponse> SaveData(UserClaims userClaims, SampleConfigDocumentRequest entity, ApiEnums.TypeDocument type)
            => AddSampleConfigDocumentAsync(entity, userClaims, type);

        /// <summary>
        /// DeleteRange reads nothing but Id from its input, so a stub entity holding only the id is
        /// enough; an unknown id, or one from another company, yields 404.
        /// </summary>
        public Task<DefaultResponse> DeleteData(UserClaims user, int id)
            => DeleteRange(user, new List<SampleConfigDocument> { new SampleConfigDocument { Id = id } });

        /// <summary>
        /// Marks the caller's company's templates and their items deleted, in one commit; 404 when
        /// none of the ids is found.
        /// </summary>
        public async Task<DefaultResponse> DeleteRange(UserClaims userClaims, List<SampleConfigDocument> sampleConfigDocuments)
        {
            DefaultResponse res = new DefaultResponse();
            try
            {
                res.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                // A null list is treated as empty, which matches nothing and ends in the 404
                // below. Meta is set to success first and is overwritten on not-found or error.
                var ids = (sampleConfigDocuments ?? new List<SampleConfigDocument>()).Select(p => p.Id).ToList();
                // The company filter silently drops ids that belong to other companies. With ids
                // {5, 9} where only 5 is the caller's, just 5 is deleted and the response is still
                // 200.
                var documents = await _sampleConfigDocumentRepository.All()
                    .Where(p => ids.Contains(p.Id) && p.CompanyId == userClaims.companyId).ToListAsync();
                if (!documents.Any())
                {
                    res.meta = new Meta(StatusCodes.Status404NotFound, ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE);
                    return res;
                }
                // The cast to int? lets Contains compare against the nullable
                // SampleConfigDocumentId of the items.
                var documentIds = documents.Select(p => (int?)p.Id).ToList();
                var items = await _sampleConfigDocumentItemRepository.All()
                    .Where(p => documentIds.Contains(p.SampleConfigDocumentId)).ToListAsync();
                // This is a soft delete: rows stay with status DELETED and stamped audit fields.
                // Nothing is saved until the commit below.
                foreach (var entity in documents)
                {
                    entity.Status = ApiEnums.EntityStatus.DELETED;
                    entity.UpdatedAt = DateTime.Now;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedById = userClaims.userId;
                }
                foreach (var item in items)
                {
                    item.Status = ApiEnums.EntityStatus.DELETED;
                    item.UpdatedAt = DateTime.Now;
                    item.UpdatedBy = userClaims.fullName;
                    item.UpdatedById = userClaims.userId;
                }
                // Documents and items are saved by this single commit; if it throws, the catch
                // replaces meta with a 500.
                await _unitOfWork.CommitChangesAsync();
            }
            catch (Exception e)
            {
                // Any exception, from the queries or the commit, becomes the same generic 500
                // response.
                res.meta = new Meta(StatusCodes.Status500InternalServerError, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return res;
        }

        /// <summary>
        /// The template as a history entry saved it (the request that was confirmed).
        /// </summary>
        public async Task<DefaultResponse> GetByHistoryId(UserClaims userClaims, Guid Id)
        {
            DefaultResponse res = new DefaultResponse();
            // Access rules come from GetHistorySnapshot. A missing entry and an entry from another
            // company both give 404, unless the caller's role level is 1.
            var snapshot = await GetHistorySnapshot(userClaims, Id);
            if (snapshot == null)
            {
                res.meta = new Meta(StatusCodes.Status404NotFound, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                return res;
            }
            res.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
            res.data = snapshot;
            return res;
        }

        /// <summary>
        /// Saves the history entry's snapshot over its template: items kept by id, the others added
        /// or removed.
        /// </summary>
        public async Task<DefaultResponse> Revert(UserClaims userClaims, Guid Id)
        {
            var snapshot = await GetHistorySnapshot(userClaims, Id);
            if (snapshot == null)
            {
                return new DefaultResponse { meta = new Meta(StatusCodes.Status404NotFound, ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE) };
            }
            // The template's current Type wins. snapshot.Type is used only when the template row
            // is missing or its Type is null, and the enum's default when both are null. For
            // example, a current Type A with a snapshot Type B saves with A.
            var type = await _sampleConfigDocumentRepository.All().Where(p => p.Id == snapshot.Id).Select(p => p.Type).FirstOrDefaultAsync();
            return await AddSampleConfigDocumentAsync(snapshot, userClaims, type ?? snapshot.Type ?? default);
        }

        private async Task<SampleConfigDocumentRequest> GetHistorySnapshot(UserClaims userClaims, Guid id)
        {
            // A role level of 1 bypasses the company filter. AsNoTracking fits because the entry
            // is only read.
            var history = await _historySampleDocRepository.All()
                .Where(p => p.Id == id && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId))
                .AsNoTracking().FirstOrDefaultAsync();
            if (history == null) return null;
            // ConfigJson holds a serialized SampleConfigDocumentRequest; System.Text.Json matches
            // property names case-sensitively by default.
            var snapshot = System.Text.Json.JsonSerializer.Deserialize<SampleConfigDocumentRequest>(history.ConfigJson);
            // Id is replaced with the owning template's id, so saving the snapshot targets that
            // template rather than whatever Id the JSON held.
            snapshot.Id = history.SampleConfigDocumentId;
            return snapshot;
        }

        public async Task<DefaultResponse> getById(
            int id
        )
        {
            DefaultResponse res = new DefaultResponse();
            try
            {
                res.meta = new Meta(StatusCodes.Status200OK, "Thành công!");
                // Only rows whose Status equals the integer 1 are returned, and the anonymous
                // projection fixes the response shape. Items form two levels: top-level items have
                // a null GroupId, and each one's Children are the items whose GroupId equals its
                // Id. Deeper nesting is not loaded. Both levels sort by Order, then by UpdatedAt
                // to break ties.
                var data = await _sampleConfigDocumentRepository.All(true)
                    .Where(e => e.Id == id && (int)e.Status == 1)
                    .Select(c => new {
                        c.Id,
                        c.Name,
                        c.Note,
                        c.Status,
                        c.TemplatePath,
                        c.FileName,
                        c.IsConfirm,
                        c.Type,
                        c.SampleConfigDocumentStatus,
                        c.PortraitTemplateFileName,
                        c.LandscapeTemplateFileName,
                        c.TemplateType,
                        c.FolderStructure,
                        c.FileNameStructure,
                        SampleConfigDocumentItems = _sampleConfigDocumentItemRepository.All(true)
                            .Where(e => e.SampleConfigDocumentId == c.Id && e.GroupId == null)
                            .Select(e => new {e.Order, e.Id, e.Required, e.Code, e.Name, e.Note, e.Type, e.SampleConfigDocumentId,
                                e.UpdatedAt, e.Source, e.Col, e.MinLength, e.MaxLength,
                                Percent = "",
                                Children = _sampleConfigDocumentItemRepository.All(true)
                                    .Where(p => p.GroupId == e.Id)
                                    .Select(x => new {x.Id, x.Code, x.Name, x.Order, x.Required, x.Type, x.Note, x.Source, x.Col, x.UpdatedAt, x.MinLength, x.MaxLength})
                                    .OrderBy(o => o.Order)
                                    .ThenBy(o => o.UpdatedAt)
                                    .ToList()
                            })
                            .OrderBy(p => p.Order)
                            .ThenBy(p => p.UpdatedAt)
                            .ToList(),
                        c.CreatedAt,
                        c.UpdatedAt,
                        c.CreatedBy,
                        c.UpdatedBy,
                    })
                    .FirstOrDefaultAsync();
                // No match gives 404 with data left unset; this includes an existing row whose
                // status is not 1.
                if (data == null)
                {
                    res.meta = new Meta(StatusCodes.Status404NotFound, ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                }
                else
                {
                    res.data = data;
                }
            }
            catch (Exception e)
            {
                // Query failures become a generic 500, replacing the success meta set earlier.
                res.meta = new Meta(StatusCodes.Status500InternalServerError, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return res;
        }
    }
}
