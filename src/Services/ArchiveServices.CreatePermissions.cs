/*
 * Writes the permission rows for an archive and collects the ids of users who gain access to it.
 * SetArchivePermissionCreate walks the request's permission entries. For each entry it looks for a
 * row with the same archive, permission type, type ids and company, updates that row in place or
 * inserts a new one, and then commits through the unit of work. An entry with no type ids, or a
 * User entry with an empty list, becomes a default row for the logged-in user. A request with no
 * entries at all gets one default row for that user.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        /// <summary>
        /// Never returns null despite the nullable return type, because the result is always built
        /// from the non-null set. Each entry is committed on its own, so if a later entry throws,
        /// the rows written for earlier entries stay saved.
        /// </summary>
        private async Task<List<long>?> SetArchivePermissionCreate(UserClaims userClaims, ArchiveRequest archive)
        {
            // A set so that a user granted access by several entries is returned once: entries
            // giving users {5, 7} and {7, 9} yield 5, 7 and 9.
            HashSet<long>
                permissionUserId = new();
            // A null or empty list skips the loop and falls through to the single default row for
            // the caller further down.
            if (archive.listArchivesPermission != null && archive.listArchivesPermission.Count > 0)
            {
                
                foreach (var entity in archive.listArchivesPermission)
                {
                    // Null type ids send an entry of any type here, but an empty list does so only
                    // for User entries. A non-User entry with an empty list goes to the general
                    // branch and is stored with that empty list.
                    if (entity.PermissionTypeId == null ||
                        (entity.PermissionTypeId.Count == 0 &&
                         entity.PermissionType == PermissionType.User))
                    {
                        // default permitted for user login
                        string archivePermission = "111110000";
                        string documentPermissionsInArchive = "111110000";
                        List<long> permissionTypeId = new() { userClaims.userId };
                        // The lookup matches on the entry's type and type ids as they were sent,
                        // not on the caller-only list built just above.
                        var archivesPermission = _archivesPermissionRepository.All(true)
                            .Where(p => p.ArchiveId == archive.Id &&
                                        p.PermissionType == entity.PermissionType &&
                                        p.PermissionTypeId == entity.PermissionTypeId &&
                                        p.CompanyId == userClaims.companyId).FirstOrDefault();
                        if (archivesPermission != null)
                        {
                            archivesPermission.ArchivePermission = archivePermission;
                            archivesPermission.DocumentPermissionsInArchive = documentPermissionsInArchive;
                            archivesPermission.PermissionTypeId = permissionTypeId;
                            archivesPermission.PermissionUserId = permissionTypeId;
                            // Whatever the entry asked for, the row gets the fixed default
                            // strings, the caller as its only user, and the Editor role.
                            archivesPermission.DocumentUserType = DocumentUserType.Editor;
                            archivesPermission.UpdatedAt = DateTime.Now;
                            archivesPermission.UpdatedById = userClaims.userId;
                            archivesPermission.UpdatedBy = userClaims.fullName;
                            archivesPermission.Status = EntityStatus.ACTIVE;
                            // Detaching every tracked entry with this Id and then marking this
                            // instance Modified attaches it as the one tracked copy. It also
                            // avoids a duplicate-key tracking conflict, and EF Core then writes
                            // all of its properties on commit.
                            _context.ChangeTracker.Entries<ArchivesPermission>().Where(e => e.Entity.Id == archivesPermission.Id).ToList().ForEach(e => e.State = EntityState.Detached);
                            _context.Entry(archivesPermission).State = EntityState.Modified;
                        }
                        else
                        {
                            ArchivesPermission item = new ArchivesPermission();
                            item.Id = Guid.NewGuid();
                            item.ArchiveId = archive.Id;
                            item.ArchivePermission = archivePermission;
                            item.DocumentPermissionsInArchive = documentPermissionsInArchive;
                            // An inserted default row is always typed User, even when the entry
                            // that had no type ids carried another type.
                            item.PermissionType = PermissionType.User;
                            item.DocumentUserType = DocumentUserType.Editor;
                            item.PermissionTypeId = permissionTypeId;
                            item.PermissionUserId = permissionTypeId;
                            item.CompanyId = userClaims.companyId;
                            item.CreatedAt = DateTime.Now;
                            item.UpdatedAt = DateTime.Now;
                            item.CreatedById = userClaims.userId;
                            item.UpdatedById = userClaims.userId;
                            item.CreatedBy = userClaims.fullName;
                            item.UpdatedBy = userClaims.fullName;
                            item.Status = EntityStatus.ACTIVE;
                            await _archivesPermissionRepository.AddAsync(item);
                        }

                        

                        // Saving after every entry means a later lookup in the same loop sees rows
                        // that earlier entries inserted.
                        await _unitOfWork.CommitChangesAsync();
                        // Adds the caller's id, so a default entry always contributes exactly the
                        // logged-in user.
                        permissionUserId.UnionWith(permissionTypeId);
                    }
                    else
                    {
                        var archivesPermission = _archivesPermissionRepository.All(true)
                            .Where(p => p.ArchiveId == archive.Id &&
                                        p.PermissionType == entity.PermissionType &&
                                        p.PermissionTypeId == entity.PermissionTypeId &&
                                        p.CompanyId == userClaims.companyId).FirstOrDefault();
                        if (archivesPermission != null)
                        {
                            // Any part the entry leaves null falls back to the default permission
                            // string or to the Editor role, in the same way as on insert.
                            archivesPermission.ArchivePermission = entity.ArchivePermission ?? "111110000";
                            archivesPermission.DocumentPermissionsInArchive =
                                entity.DocumentPermissionsInArchive ?? "111110000";
                            archivesPermission.DocumentUserType = entity.DocumentUserType ?? DocumentUserType.Editor;
                            archivesPermission.PermissionTypeId = entity.PermissionTypeId;
                            // For User entries the users with access are the type ids themselves.
                            // Other types take the user ids as sent, even when null, unlike on insert.
                            archivesPermission.PermissionUserId = archivesPermission.PermissionType == PermissionType.User ? entity.PermissionTypeId : entity.PermissionUserId;
                            archivesPermission.UpdatedAt = DateTime.Now;
                            archivesPermission.UpdatedById = userClaims.userId;
                            archivesPermission.UpdatedBy = userClaims.fullName;
                            archivesPermission.Status = EntityStatus.ACTIVE;
                            // Same detach-then-modify step as in the default branch.
                            _context.ChangeTracker.Entries<ArchivesPermission>().Where(e => e.Entity.Id == archivesPermission.Id).ToList().ForEach(e => e.State = EntityState.Detached);
                            _context.Entry(archivesPermission).State = EntityState.Modified;
                        }
                        else
                        {
                            ArchivesPermission item = new ArchivesPermission();
                            item.Id = Guid.NewGuid();
                            item.ArchiveId = archive.Id;
                            item.ArchivePermission = entity.ArchivePermission ?? "111110000";
                            item.DocumentPermissionsInArchive = entity.DocumentPermissionsInArchive ?? "111110000";
                            item.PermissionType = entity.PermissionType;
                            item.DocumentUserType = entity.DocumentUserType ?? DocumentUserType.Editor;
                            item.PermissionTypeId = entity.PermissionTypeId;
                            // The ?? operator binds tighter than ?:, so the caller fallback
                            // applies only to non-User entries whose user ids are null. User
                            // entries always take their type ids.
                            item.PermissionUserId = item.PermissionType == PermissionType.User ? entity.PermissionTypeId : entity.PermissionUserId ?? new() { userClaims.userId };
                            item.CompanyId = userClaims.companyId;
                            item.CreatedAt = DateTime.Now;
                            item.UpdatedAt = DateTime.Now;
                            item.CreatedById = userClaims.userId;
                            item.UpdatedById = userClaims.userId;
                            item.CreatedBy = userClaims.fullName;
                            item.UpdatedBy = userClaims.fullName;
                            item.Status = EntityStatus.ACTIVE;
                            await _archivesPermissionRepository.AddAsync(item);
                            // In this branch the returned set grows only when a row is inserted;
                            // updating an existing row adds nothing to it. The fallback mirrors
                            // the one already applied on the row.
                            permissionUserId.UnionWith(item.PermissionUserId ?? new() { userClaims.userId });
                            
                        }

                        // Commits this entry's insert or update before the loop moves on.
                        await _unitOfWork.CommitChangesAsync();
                        
                    }


                }
            }
            else
            {
                // The archive string matches the loop's default, but the document string used here
                // is "11011", not the longer default.
                string archivePermission = "111110000";
                string documentPermissionsInArchive = "11011";
                List<long> permissionTypeId = new() { userClaims.userId };

                // When no entries were sent, the lookup is fixed to a User row whose type ids are
                // a one-item list holding the caller's id.
                var archivesPermission = _archivesPermissionRepository.All(true).Where(p =>
                    p.ArchiveId == archive.Id &&
                    p.PermissionType == PermissionType.User &&
                    p.PermissionTypeId == new List<long>() { userClaims.userId } &&
                    p.CompanyId == userClaims.companyId).FirstOrDefault();
                if (archivesPermission != null)
                {
                    archivesPermission.ArchivePermission = archivePermission;
                    archivesPermission.DocumentPermissionsInArchive = documentPermissionsInArchive;
                    archivesPermission.PermissionTypeId = permissionTypeId;
                    archivesPermission.PermissionUserId = permissionTypeId;
                    archivesPermission.DocumentUserType = DocumentUserType.Editor;
                    archivesPermission.UpdatedAt = DateTime.Now;
                    archivesPermission.UpdatedById = userClaims.userId;
                    archivesPermission.UpdatedBy = userClaims.fullName;
                    archivesPermission.Status = EntityStatus.ACTIVE;
                    // Same detach-then-modify step, so this row replaces any tracked copy with its
                    // Id.
                    _context.ChangeTracker.Entries<ArchivesPermission>().Where(e => e.Entity.Id == archivesPermission.Id).ToList().ForEach(e => e.State = EntityState.Detached);
                    _context.Entry(archivesPermission).State = EntityState.Modified;
                }
                else
                {
                    ArchivesPermission item = new ArchivesPermission();
                    item.Id = Guid.NewGuid();
                    item.ArchiveId = archive.Id;
                    item.ArchivePermission = archivePermission;
                    item.DocumentPermissionsInArchive = documentPermissionsInArchive;
                    item.PermissionType = PermissionType.User;
                    item.DocumentUserType = DocumentUserType.Editor;
                    item.PermissionTypeId = permissionTypeId;
                    item.PermissionUserId = permissionTypeId;
                    item.CompanyId = userClaims.companyId;
                    item.CreatedAt = DateTime.Now;
                    item.UpdatedAt = DateTime.Now;
                    item.CreatedById = userClaims.userId;
                    item.UpdatedById = userClaims.userId;
                    item.CreatedBy = userClaims.fullName;
                    item.UpdatedBy = userClaims.fullName;
                    item.Status = EntityStatus.ACTIVE;
                    await _archivesPermissionRepository.AddAsync(item);
                }

                await _unitOfWork.CommitChangesAsync();
                // In this case the caller's id is the only one returned.
                permissionUserId.UnionWith(permissionTypeId);
            }

            // The list holds each collected id once, but a HashSet gives no guaranteed order, so
            // callers should not rely on it.
            return permissionUserId.ToList();
        }
    }
}
