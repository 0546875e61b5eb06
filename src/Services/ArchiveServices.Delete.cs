/*
 * Archive permission syncing and archive deletion for the partial ArchiveServices class, both
 * working through the shared _context and _unitOfWork. SetArchivePermissionUpdate compares the
 * permission entries in a request with those stored for one archive. It updates or inserts the
 * requested entries and soft-deletes stored entries the request no longer lists, then returns
 * every user id the kept entries grant access to. DeleteData soft-deletes one archive of the
 * caller's company and its subfolders, unless any folder in that tree holds documents. It reports
 * failures through the returned response's meta instead of throwing them.
 */
using Amazon.S3;
using Amazon.S3.Model;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        /// <summary>
        /// Walks the request's permission entries against the stored ones for archiveId and returns
        /// the distinct user ids collected from each kept or added entry. If listArchivesPermission
        /// is null, nothing is changed and the list is empty. Only entries matched by Id end up as
        /// saved by the closing SaveChangesAsync. The other two branches commit as they go.
        /// </summary>
        async private Task<List<long>> SetArchivePermissionUpdate(UserClaims userClaims, ArchiveRequest archive, int archiveId)
        {
            // A set, so a user named by several entries is returned once; entries [5,7] and [7,9]
            // yield 5, 7 and 9.
            var permissionUserId = new HashSet<long>();

            // ================================
            // 2. Update phân quyền
            // ================================
            if (archive.listArchivesPermission != null)
            {
                // Load toàn bộ permission hiện tại
                var listArchivesPermission = await _archivesPermissionRepository.All(true)
                    .AsNoTracking()
                    .Where(x => x.ArchiveId == archiveId)
                    .ToListAsync();

                // Each request entry takes exactly one of three paths: matched by Id among the
                // loaded rows, personal default when it lists no targets, or lookup by type and
                // targets.
                foreach (var entity in archive.listArchivesPermission)
                {
                    // Matching is against the untracked snapshot loaded above, so a request Id
                    // that belongs to another archive is not found here and falls through to the
                    // other branches.
                    var permissionExist = listArchivesPermission
                        .Where(x => x.Id == entity.Id)
                        .FirstOrDefault();

                    // --------------------------------
                    // Nếu đã tồn tại => UPDATE
                    // --------------------------------
                    if (permissionExist != null)
                    {
                        // A null permission string from the request falls back to the fixed
                        // default string, here and in every branch below.
                        permissionExist.ArchivePermission = entity.ArchivePermission ?? "111110000";
                        permissionExist.DocumentPermissionsInArchive = entity.DocumentPermissionsInArchive ?? "111110000";
                        permissionExist.PermissionTypeId = entity.PermissionTypeId;

                        // For a personal entry the targets are themselves the users, so
                        // PermissionTypeId [5,7] makes PermissionUserId [5,7]. Otherwise a missing
                        // user list falls back to just the current user.
                        if (entity.PermissionType == PermissionType.Personal)
                            permissionExist.PermissionUserId = entity.PermissionTypeId;
                        else
                            permissionExist.PermissionUserId = entity.PermissionUserId ?? new List<long> { userClaims.userId };

                        permissionExist.DocumentUserType = entity.DocumentUserType ?? DocumentUserType.Viewer;
                        permissionExist.UpdatedAt = DateTime.Now;
                        permissionExist.UpdatedById = userClaims.userId;
                        permissionExist.UpdatedBy = userClaims.fullName;
                        permissionExist.Status = EntityStatus.ACTIVE;

                        // The loaded row is untracked, and the context can track only one instance
                        // per key. Any tracked copy with the same Id is detached first so that
                        // attaching this instance as Modified does not throw.
                        _context.ChangeTracker.Entries<ArchivesPermission>()
                            .Where(e => e.Entity.Id == permissionExist.Id)
                            .ToList()
                            .ForEach(e => e.State = EntityState.Detached);

                        // Marking the whole entity Modified writes every column on the next save,
                        // not only the fields set above.
                        _context.Entry(permissionExist).State = EntityState.Modified;

                        permissionUserId.UnionWith(permissionExist.PermissionUserId ?? new List<long> { userClaims.userId });

                        // Taking the row out of the snapshot keeps it from being soft-deleted by
                        // the loop after this one.
                        listArchivesPermission.Remove(permissionExist);
                    }

                    // --------------------------------
                    // Nếu PermissionTypeId rỗng => chỉ cho userClaims
                    // --------------------------------
                    else if (entity.PermissionTypeId == null || entity.PermissionTypeId.Count == 0)
                    {
                        // An entry with no targets becomes a personal entry for the calling user
                        // with the default permission strings, whatever the request asked for.
                        string archivePermission = "111110000";
                        string documentPermissionsInArchive = "111110000";
                        var permissionTypeId = new List<long> { userClaims.userId };

                        // Looks up an existing row with the same type and the same empty or null
                        // target list in this company and archive, so repeating the request
                        // updates that row instead of adding another.
                        var archivesPermission = _archivesPermissionRepository.All(true)
                            .AsNoTracking()
                            .Where(p => p.PermissionType == entity.PermissionType
                                && p.PermissionTypeId == entity.PermissionTypeId
                                && p.CompanyId == userClaims.companyId
                                && p.ArchiveId == archiveId)
                            .FirstOrDefault();

                        // Nếu đã có => UPDATE
                        if (archivesPermission != null)
                        {
                            archivesPermission.ArchivePermission = archivePermission;
                            archivesPermission.DocumentPermissionsInArchive = documentPermissionsInArchive;
                            archivesPermission.PermissionTypeId = permissionTypeId;
                            // Target and user lists both become the single-element list of the
                            // current user id.
                            archivesPermission.PermissionUserId = permissionTypeId;
                            archivesPermission.DocumentUserType = DocumentUserType.Viewer;
                            archivesPermission.UpdatedAt = DateTime.Now;
                            archivesPermission.UpdatedById = userClaims.userId;
                            archivesPermission.UpdatedBy = userClaims.fullName;
                            archivesPermission.Status = EntityStatus.ACTIVE;

                            // Same detach-then-attach step as in the first branch, needed because
                            // this row was also read without tracking.
                            _context.ChangeTracker.Entries<ArchivesPermission>()
                                .Where(e => e.Entity.Id == archivesPermission.Id)
                                .ToList()
                                .ForEach(e => e.State = EntityState.Detached);

                            _context.Entry(archivesPermission).State = EntityState.Modified;

                            // Remove khỏi danh sách update nếu có trong listArchivesPermission
                            var permissionExist1 = listArchivesPermission
                                .FirstOrDefault(x => x.Id == archivesPermission.Id);
                            // The row may also be in the snapshot under its own Id. Removing it
                            // there keeps the soft-delete loop from undoing this update.
                            if (permissionExist1 != null)
                            {
                                listArchivesPermission.Remove(permissionExist1);
                            }
                        }
                        // Nếu chưa có => INSERT
                        else
                        {
                            // The insert always uses PermissionType.Personal. The update above
                            // leaves the stored type unchanged.
                            var archivePermissionNew = new ArchivesPermission
                            {
                                Id = Guid.NewGuid(),
                                ArchiveId = archiveId,
                                ArchivePermission = archivePermission,
                                DocumentPermissionsInArchive = documentPermissionsInArchive,
                                PermissionType = PermissionType.Personal,
                                DocumentUserType = DocumentUserType.Viewer,
                                PermissionTypeId = permissionTypeId,
                                PermissionUserId = permissionTypeId,
                                CompanyId = userClaims.companyId,
                                CreatedAt = DateTime.Now,
                                UpdatedAt = DateTime.Now,
                                CreatedById = userClaims.userId,
                                UpdatedById = userClaims.userId,
                                CreatedBy = userClaims.fullName,
                                UpdatedBy = userClaims.fullName,
                                Status = EntityStatus.ACTIVE
                            };

                            await _archivesPermissionRepository.AddAsync(archivePermissionNew);
                        }

                        // Commits right away, so this entry is saved even if a later entry fails.
                        await _unitOfWork.CommitChangesAsync();

                        // Adds only the current user id to the result for this branch.
                        permissionUserId.UnionWith(permissionTypeId);
                    }

                    // --------------------------------
                    // Nếu PermissionTypeId có giá trị => INSERT hoặc UPDATE
                    // --------------------------------
                    else
                    {
                        // This query tracks its result, unlike the ones above. A row with the same
                        // type, targets, company and archive is reused instead of duplicated.
                        var existingPermission = await _archivesPermissionRepository.All(true)
                            .FirstOrDefaultAsync(p => p.PermissionType == entity.PermissionType
                                && p.PermissionTypeId == entity.PermissionTypeId
                                && p.CompanyId == userClaims.companyId
                                && p.ArchiveId == archiveId);

                        if (existingPermission != null)
                        {
                            existingPermission.ArchivePermission = entity.ArchivePermission ?? "111110000";
                            existingPermission.DocumentPermissionsInArchive = entity.DocumentPermissionsInArchive ?? "111110000";
                            existingPermission.PermissionTypeId = entity.PermissionTypeId;
                            // Same personal-versus-group rule as in the first branch: personal
                            // targets are the users, and otherwise a null user list becomes the
                            // current user alone.
                            existingPermission.PermissionUserId = entity.PermissionType == PermissionType.Personal
                                ? entity.PermissionTypeId
                                : entity.PermissionUserId ?? new List<long> { userClaims.userId };
                            existingPermission.DocumentUserType = entity.DocumentUserType ?? DocumentUserType.Viewer;
                            existingPermission.UpdatedAt = DateTime.Now;
                            existingPermission.UpdatedById = userClaims.userId;
                            existingPermission.UpdatedBy = userClaims.fullName;
                            existingPermission.Status = EntityStatus.ACTIVE;

                            // The row is already tracked by this query, so detaching and
                            // re-attaching it as Modified keeps the same instance and forces all
                            // columns to be written.
                            _context.ChangeTracker.Entries<ArchivesPermission>()
                                .Where(e => e.Entity.Id == existingPermission.Id)
                                .ToList()
                                .ForEach(e => e.State = EntityState.Detached);

                            _context.Entry(existingPermission).State = EntityState.Modified;

                            // A reused row that is also in the snapshot is taken out, so it is not
                            // soft-deleted after the loop.
                            var permissionExist1 = listArchivesPermission
                                .FirstOrDefault(x => x.Id == existingPermission.Id);

                            if (permissionExist1 != null)
                            {
                                listArchivesPermission.Remove(permissionExist1);
                            }
                        }
                        else
                        {
                            // A new row keeps the request's own type and targets, with the same
                            // defaults as the update path.
                            var archivePermissionNew = new ArchivesPermission
                            {
                                Id = Guid.NewGuid(),
                                ArchiveId = archiveId,
                                ArchivePermission = entity.ArchivePermission ?? "111110000",
                                DocumentPermissionsInArchive = entity.DocumentPermissionsInArchive ?? "111110000",
                                PermissionType = entity.PermissionType,
                                DocumentUserType = entity.DocumentUserType ?? DocumentUserType.Viewer,
                                PermissionTypeId = entity.PermissionTypeId,
                                PermissionUserId = entity.PermissionType == PermissionType.Personal
                                    ? entity.PermissionTypeId
                                    : entity.PermissionUserId ?? new List<long> { userClaims.userId },
                                CompanyId = userClaims.companyId,
                                CreatedAt = DateTime.Now,
                                UpdatedAt = DateTime.Now,
                                CreatedById = userClaims.userId,
                                UpdatedById = userClaims.userId,
                                CreatedBy = userClaims.fullName,
                                UpdatedBy = userClaims.fullName,
                                Status = EntityStatus.ACTIVE
                            };

                            await _archivesPermissionRepository.AddAsync(archivePermissionNew);
                        }

                        // Commits this entry before the next one is processed.
                        await _unitOfWork.CommitChangesAsync();

                        // This branch adds the same user list that was stored for the entry.
                        permissionUserId.UnionWith(entity.PermissionType == PermissionType.Personal
                            ? entity.PermissionTypeId
                            : entity.PermissionUserId ?? new List<long> { userClaims.userId });
                    }
                }

                // Loại bỏ những record bị remove
                foreach (var item in listArchivesPermission)
                {
                    // Stored rows the request did not match are soft-deleted by status, not
                    // removed. They are written by the final SaveChangesAsync below.
                    item.Status = EntityStatus.DELETED;

                    _context.ChangeTracker.Entries<ArchivesPermission>()
                        .Where(e => e.Entity.Id == item.Id)
                        .ToList()
                        .ForEach(e => e.State = EntityState.Detached);

                    _context.Entry(item).State = EntityState.Modified;
                }
            }

            // ================================
            // 4. Final save
            // ================================
            await _context.SaveChangesAsync();

            // The order follows the set, not the order of the request entries.
            return permissionUserId.ToList();
        }

        /// <summary>
        /// Soft-deletes archive id within the caller's company after checking that no documents sit
        /// in it or below it. The audit action is logged with the resulting code whether or not the
        /// delete succeeded.
        /// </summary>
        public async Task<DefaultResponse> DeleteData(UserClaims userClaims, int id)
        {
            var bucketName = userClaims.bucketName;
            var accessKey = userClaims.accessKey;
            var secretKey = userClaims.secretKey;
            var endpoint = userClaims.endpoint;

            // Path-style addressing puts the bucket name in the URL path, as needed by endpoints
            // that do not use bucket subdomains.
            AmazonS3Config config = new AmazonS3Config
            {
                ServiceURL = endpoint,
                ForcePathStyle = true
            };
            AmazonS3Client client = new AmazonS3Client(accessKey, secretKey, config);
            DefaultResponse def = new DefaultResponse();
            // meta starts as success and is overwritten only by the catch block, which keeps a
            // CommonException's code.
            try
            {
                // Set before any check runs, so reaching the end of the try keeps the success
                // meta.
                def.meta = new Meta(200, "Thành công!");
                var lst = _archivesRepository.All(true).Where(e => e.CompanyId == userClaims.companyId).ToList();
                // Filtering by CompanyId as well as Id means an id from another company is treated
                // the same as a missing one.
                var entity = await _archivesRepository.All(true).Where(e => e.Id == id && e.CompanyId == userClaims.companyId).FirstOrDefaultAsync();
                if (entity == null)
                {
                    _logger.LogWarning("Archive {ArchiveId} not found for deletion", id);
                    // Example: an unknown id yields meta code 404 with the not-found message, and
                    // LogAction records that code.
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_DELETE_MESSAGE, 404);
                }

                // An archive with a null Type is treated as Type 1 when its storage settings are
                // chosen.
                S3Config configS3 = GetS3Config(userClaims, entity.Type ?? 1);
                bucketName = configS3.BucketName;
                accessKey = configS3.AccessKey;
                secretKey = configS3.SecretKey;
                endpoint = configS3.EndPoint;

                var checkItemExist = _documentRepository.All(true).Where(f => f.FolderId == id).FirstOrDefault();

                // The check covers the folder and its descendants, so a document deep in the tree
                // blocks the whole delete. The catch block below answers with the code 211 that is
                // passed to CommonException.
                if (HasDocumentsInThisOrChild(id))
                {
                    _logger.LogWarning("Archive {ArchiveId} cannot be deleted because it contains files", id);
                    throw new CommonException("Thư mục không thể xóa do đã có tài liệu được lưu trữ trong thư mục!", 211);
                }
                // The archive is only marked DELETED with audit fields, so its row stays in the
                // table.
                entity.UpdatedAt = DateTime.Now;
                entity.UpdatedById = userClaims.userId;
                entity.UpdatedBy = userClaims.fullName;
                entity.Status = EntityStatus.DELETED;
                _archivesRepository.Update(entity);
                // Called with the archive's id and the acting user before the commit, so the
                // subfolder changes it makes through the same context can be saved in that commit.
                DeleteSubFoldersRecursively(entity.Id, userClaims.userId, userClaims.fullName);
                await _unitOfWork.CommitChangesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting archive {ArchiveId} for user {UserId}", id, userClaims.userId);
                // Any other exception becomes code 500 carrying the raw exception message, and it
                // is not rethrown to the caller.
                def.meta = ex is CommonException common ? new Meta(common.StatusCode, common.Message) : new Meta(500, ex.Message);
                Serilog.Log.Error("DELETE: ", ex);
            }
            // Runs after both success and failure, so changes already pending in the context are
            // committed even when the catch block ran.
            await _unitOfWork.CommitChangesAsync();
            // The audit entry carries the meta code, so a failed delete is recorded with its error
            // code rather than skipped.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Xóa thư mục", ApiEnums.Action.Delete, def.meta.error_code);
            // Callers must read def.meta to learn the outcome, because failures inside the try
            // come back as a normal response.
            return def;
        }
    }
}
