/*
 * Loads one archive folder together with its permission rows, and deletes a batch of folders once
 * it has checked that neither they nor any non-deleted descendant holds a shared document. GetById
 * projects the entity into an ArchiveRequest, sets an HTTP-style status in meta for each outcome
 * and logs the action on every path. DeleteArchives uses GetArchivesByParentRecursive to gather
 * descendants for that check. It then deletes the found archives and their permission links inside
 * one transaction, commits, and afterwards stores a sync event and an action log. Exceptions are
 * caught and turned into a 500 response rather than rethrown.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Entities.SystemFramework;
using ALSAVAN.Ocr.Api.Enums.FormTypes;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Helpers;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues.Interfaces.Event;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog;
using System.Linq.Expressions;
using System.Net;
namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        public async Task<DefaultResponse> GetById(int id, UserClaims claims)
        {
            DefaultResponse response = new DefaultResponse();

            try
            {
                // OK is set first; the not-found and error branches overwrite it, so it stands
                // only when a row is returned.
                response.meta = new Meta(System.Net.HttpStatusCode.OK, "Thành công!");
                // The archive's permission rows, matched on ArchiveId, are gathered inside the
                // same projection into listArchivesPermission.
                var archive = await _archivesRepository
                    .All(true)
                    .Where(e => e.Id == id)
                    .Select(e => new ArchiveRequest
                    {
                        Id = e.Id,
                        Name = e.Name,
                        ParentId = e.ParentId,
                        Note = e.Note,
                        IsChildren = e.IsChildren,
                        IsArc = e.IsArc,
                        PhysicalWareHouseId = e.PhysicalWareHouseId,
                        DataStoredOn = e.DataStoredOn,
                        Status = e.Status,
                        CompanyId = e.CompanyId,
                        Password = e.Password,
                        Level = e.Level,
                        IsCheck1 = e.IsCheck1,
                        Type = e.Type,
                        FolderClId = e.FolderClId,
                        CreatedById = e.CreatedById,
                        UpdatedById = e.UpdatedById,
                        CreatedBy = e.CreatedBy,
                        UpdatedBy = e.UpdatedBy,
                        CreatedAt = e.CreatedAt,
                        UpdatedAt = e.UpdatedAt,
                        listArchivesPermission = _archivesPermissionRepository.All(true).Where(p => p.ArchiveId == e.Id).ToList(),
                    }).FirstOrDefaultAsync();
                // FirstOrDefaultAsync yields null when no archive has this id.
                if (archive == null)
                {
                    _logger.LogWarning("Archive with ID {ArchiveId} not found for user {UserId}", id, claims.userId);
                    response.meta = new Meta(System.Net.HttpStatusCode.NotFound, Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_VIEW_MESSAGE);
                }
                else
                {
                    response.data = archive;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting archive {ArchiveId} for user {UserId}", id, claims.userId);
                response.meta = new Meta(System.Net.HttpStatusCode.InternalServerError, Shared.Common.Constants.ApiConstants.MessageResource.ERROR_500_MESSAGE);

            }

            // Placed after the try/catch so that success, not-found and error are all logged,
            // using meta's status code as the result.
            LogAction(claims.userId, claims.fullName, claims.companyId, "Xem chi tiết thư mục", Shared.Common.Enums.ApiEnums.Action.R, (int?)response.meta.error_code);
            return response;
        }

        /// <summary>
        /// Walks the tree one level per call: it fetches the direct, non-deleted children of
        /// parentIds and then recurses with their ids. The empty-list check ends the recursion. For
        /// example, parents [1] with children [4,5] and grandchild [9] gives [4,5,9]. The parents
        /// themselves are not included.
        /// </summary>
        public async Task<List<Archive>> GetArchivesByParentRecursive(List<int> parentIds)
        {
            if (parentIds == null || parentIds.Count == 0)
                return new List<Archive>();
            // The null test on ParentId must come before the cast so that root folders are
            // skipped.
            var query = _archivesRepository.FindByCondition(e => e.ParentId != null && parentIds.Contains((int)e.ParentId) && e.Status != ApiEnums.EntityStatus.DELETED, true);

            var result = await query.ToListAsync();
            var childIds = result.Select(e => e.Id).ToList();

            var childResult = await GetArchivesByParentRecursive(childIds);
            result.AddRange(childResult);
            return result;
        }

        public async Task<DefaultResponse> DeleteArchives(List<ArchiveRequest> requests, UserClaims claims)
        {
            DefaultResponse response = new DefaultResponse();
            try
            {
                // A return that comes before CommitAsync leaves the transaction uncommitted when
                // it is disposed at the end of the scope.
                using var transaction = await _unitOfWork.BeginTransactionAsync();
                response.meta = new Meta(System.Net.HttpStatusCode.OK, Shared.Common.Constants.ApiConstants.MessageResource.DELETE_SUCCESS_MESSAGE);

                // Requested ids with no matching row are silently dropped; only the archives found
                // go on to be deleted.
                List<Archive> archives = _archivesRepository.FindByCondition(e => requests.Select(e => e.Id).Contains(e.Id)).ToList();
                if (archives == null || archives.Count == 0)
                {
                    _logger.LogWarning("No archives found for deletion by user {UserId}", claims.userId);
                    response.meta = new Meta(System.Net.HttpStatusCode.NotFound, Shared.Common.Constants.ApiConstants.MessageResource.NO_DATA_MESSAGE);
                    return response;
                }

                List<int> parentIds = archives.Select(e => e.Id).ToList();
                List<Archive> listArchiveRecursive = await GetArchivesByParentRecursive(parentIds);
                // The requested archives are added so that the share check covers them as well as
                // their descendants.
                listArchiveRecursive.AddRange(archives);
                bool checkHaveChildShareDocument = _documentShareRepository
                    .FindByCondition(e => listArchiveRecursive
                    .Select(item => item.Id).Contains((int)e.ArchiveId))
                    .Any();
                // A single shared document anywhere in the combined set blocks the whole batch.
                if (checkHaveChildShareDocument)
                {
                    _logger.LogWarning("Cannot delete archive {ArchiveId} - has document", string.Join(", ", archives.Select(e => e.Id).ToList()));
                    response.meta = new Meta(System.Net.HttpStatusCode.BadRequest, Shared.Common.Constants.ApiConstants.MessageResource.ARCHIVE_HAVE_FILE_MESSAGE, Shared.Common.Constants.ErrorCodes.ARCHIVE_HAVE_FILE_MESSAGE);
                    return response;
                }

                // Every Permission row is loaded and handed to the batch permission delete
                // together with the archive ids.
                List<Permission> permissions = await _kcPermissionRepository.All(true).ToListAsync();
                // Only the directly requested archives are passed here; the descendants collected
                // above are used only for the share check.
                await _archivesRepository.DeleteBatchAsync(archives, claims.userId, claims.fullName);
                List<int> ids = archives.Select(e => e.Id).ToList();
                await _archivesPermissionRepository.DeleteBatchArchivePermissionAsync(permissions, ids, claims.fullName, claims.userId);
                // Committing comes before the sync event and the action log, so a failure in
                // either of those still returns 500 even though the deletion has already been
                // committed.
                await transaction.CommitAsync();

                List<DataEvent> listdataEvent = new List<DataEvent>
                {
                    new DataEvent
                    {
                        // CompanyId is serialized as null for admin callers and as the caller's
                        // company otherwise.
                        Event = "Iface_archive_v3_onDeletedList_push",
                        Data = JsonConvert.SerializeObject(new
                        {
                            ListIds = ids,
                            CompanyId = claims.IsAdmin == true ? null : claims.companyId,
                        }),
                        TypeFromDevice = Shared.Common.Enums.Sync.TypeFromDevice.iOS
                    }
                };

                await _dataEventRepository.AddMultipleDataEvent(listdataEvent);
                await LogActionBatchAsync(claims.userId, claims.fullName, claims.companyId, "Xóa nhiều thư mục", Shared.Common.Enums.ApiEnums.Action.D, (int)response.meta.error_code);

                // The response carries the archive entities that were found and deleted.
                response.data = archives;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting archive by user {UserId}", claims.userId);
                response.meta = new Meta(System.Net.HttpStatusCode.InternalServerError, Shared.Common.Constants.ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return response;
        }
    }
}
