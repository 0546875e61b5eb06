/*
 * Saves archive folders and records review checks on them. SaveData creates or edits a folder
 * inside a serializable transaction. It rejects a duplicate name among siblings of the same
 * company and type, and requires any parent to belong to the caller's company and hold no
 * documents. It then writes the folder and spreads permissions through SetArchivePermissionCreate
 * or SetArchivePermissionUpdate, SetPermissionForParentFolder and SetPermissionForSubFolder.
 * SaveDataCheck and SaveDataCheckArc read the caller's permission rows with a raw SQL query and
 * record a first or second check stage, each on its own set of fields. All three methods turn any
 * exception into a 500 meta instead of throwing.
 */
using System.Data;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Services;

public partial class ArchiveServices : IArchiveService
{
    /// <summary>
    /// Creates a folder when Id &lt;= 0 and edits it otherwise. The type argument is stored on the
    /// folder and also scopes the duplicate-name check, so one name can exist once per parent,
    /// company and type.
    /// </summary>
    public async Task<DefaultResponse> SaveData(UserClaims userClaims, ArchiveRequest entity, byte type)
    {
        var def = new DefaultResponse();
        try
        {
            // Captured before any insert, so the log text and action after the commit reflect the
            // branch that was taken.
            var isNew = entity.Id <= 0;
            // The duplicate check, the parent update and the insert or edit all share this
            // transaction, and the catch block rolls it back on any failure.
            _unitOfWork.BeginTransaction(IsolationLevel.Serializable);
            // A missing parent becomes 0, so the sibling lookup compares against 0 for root
            // folders; for example, a null ParentId matches other folders stored with ParentId 0.
            // After this line the null tests below only take effect through the != 0 part.
            entity.ParentId = entity.ParentId ?? 0;

            if (entity.Id <= 0)
            {
                // Set before the work because LogAction later receives def.meta.error_code as the
                // logged result.
                def.meta = new Meta(200, "Thêm mới thành công!");

                // Kiểm tra trùng tên archive
                var checkItemExist = await _archivesRepository.All()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(f =>
                        f.Name == entity.Name &&
                        f.ParentId == entity.ParentId &&
                        f.CompanyId == userClaims.companyId && 
                        f.Type == (int)type);
                // The 211 code does not reach the caller: the catch below replaces it with
                // Meta(500, message), as it does for the 404 and 405 errors.
                if (checkItemExist != null)
                {
                    _logger.LogWarning("Archive name {ArchiveName} already exists", entity.Name);
                    throw new CommonException("Tên kho lưu trữ đã tồn tại!", 211);
                }
                
                if (entity.ParentId != null && entity.ParentId != 0)
                {
                    // A parent from another company is reported the same way as a missing one.
                    var parentEntity = await _archivesRepository.GetByKeyAsync(entity.ParentId!.Value, true);
                    if (parentEntity == null || parentEntity.CompanyId != userClaims.companyId)
                    {
                        throw new CommonException("Không tìm thấy thư mục cha!", 404);
                    }

                    // A parent may hold either documents or subfolders, not both. All of its
                    // documents are loaded only to test whether the count is zero.
                    var docInParent = await _documentRepository.All()
                        .Where(x => x.FolderId == parentEntity.Id)
                        .ToListAsync();

                    if (docInParent.Count == 0)
                    {
                        // The parent now has a child folder, so its IsChildren is set to false. On
                        // create, its Type is also overwritten with the new folder's type, which
                        // the edit branch does not do.
                        parentEntity.IsChildren = false;
                        parentEntity.UpdatedById = userClaims.userId;
                        parentEntity.Type = type;
                        parentEntity.UpdatedBy = userClaims.fullName;
                        parentEntity.UpdatedAt = DateTime.Now;
                        parentEntity.CompanyId = userClaims.companyId;

                        _archivesRepository.Update(parentEntity);
                    }
                    else
                    {
                        throw new CommonException("Thư mục cha đã có tài liệu không thể tạo thư mục con!", 405);
                    }
                }
                
                // A new folder starts with IsChildren true and ACTIVE status, and a null
                // FolderClId is stored as 0.
                entity.IsChildren = true;
                entity.Status = ApiEnums.EntityStatus.ACTIVE;
                entity.CreatedById = userClaims.userId;
                entity.UpdatedAt = DateTime.Now;
                entity.CreatedAt = DateTime.Now;
                entity.CreatedBy = userClaims.fullName;
                entity.CompanyId = userClaims.companyId;
                entity.Type = type;
                entity.FolderClId = entity.FolderClId ?? 0;
                await _archivesRepository.AddAsync(entity);
                // Commits the insert before the permissions are set, so the entity.Id passed to
                // the permission helpers refers to the saved row. The permission user id they
                // return is then saved by the second commit.
                await _unitOfWork.CommitChangesAsync();
                
                var permissionUserId = await SetArchivePermissionCreate(userClaims, entity);
                entity.PermissionUserId = permissionUserId;
                await _unitOfWork.CommitChangesAsync();
                
                // Set quyền cho thư mục cha nếu có
                if (entity.ParentId != null && entity.ParentId != 0)
                {
                    // Parent permissions are refreshed first, then the new folder's subfolders get
                    // the permission user id.
                    await SetPermissionForParentFolder(userClaims, entity.ParentId.Value);
                }
                
                await SetPermissionForSubFolder( entity, userClaims, entity.Id, permissionUserId);
            }
            else
            {
                def.meta = new Meta(200, "Sửa thông tin thành công!");
                // Kiểm tra trùng tên archive khác ID
                var checkExist = _archivesRepository.All()
                    .FirstOrDefault(f => f.Name == entity.Name && f.Id != entity.Id &&
                                         f.ParentId == entity.ParentId &&
                                         f.CompanyId == userClaims.companyId &&
                                         f.Type == (int?)type);
                if (checkExist != null)
                {
                    _logger.LogWarning("Archive name {ArchiveName} already exists for different ID", entity.Name);
                    throw new CommonException("Tên kho lưu trữ đã tồn tại!", 211);
                }
                
                // Applies the same parent rules as create, including rejecting a parent that holds
                // documents.
                if (entity.ParentId != null && entity.ParentId != 0)
                {
                    var parentEntity = await _archivesRepository.GetByKeyAsync(entity.ParentId!.Value, true);
                    if (parentEntity == null || parentEntity.CompanyId != userClaims.companyId)
                    {
                        throw new CommonException("Không tìm thấy thư mục cha!", 404);
                    }

                    var docInParent = await _documentRepository.All()
                        .Where(x => x.FolderId == parentEntity.Id)
                        .ToListAsync();

                    if (docInParent.Count == 0)
                    {
                        parentEntity.IsChildren = false;
                        parentEntity.UpdatedById = userClaims.userId;
                        parentEntity.UpdatedBy = userClaims.fullName;
                        parentEntity.UpdatedAt = DateTime.Now;
                        parentEntity.CompanyId = userClaims.companyId;

                        _archivesRepository.Update(parentEntity);
                    }
                    else
                    {
                        throw new CommonException("Thư mục cha đã có tài liệu không thể tạo thư mục con!", 405);
                    }
                }

                // The request object is never attached. Its fields are copied onto the stored row,
                // so CompanyId, CreatedAt, CreatedBy and Type keep their stored values, while
                // IsChildren is taken from the request unchanged.
                var curEntity = await _archivesRepository.GetByKeyAsync(entity.Id, true);
                if (curEntity == null || curEntity.CompanyId != userClaims.companyId)
                {
                    _logger.LogWarning("Archive {ArchiveId} not found for update", entity.Id);
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);
                }
                
                curEntity.Name = entity.Name;
                curEntity.ParentId = entity.ParentId;
                curEntity.Note = entity.Note;
                curEntity.IsChildren = entity.IsChildren;
                curEntity.DataStoredOn = entity.DataStoredOn;
                curEntity.PhysicalWareHouseId = entity.PhysicalWareHouseId;
                curEntity.Password = entity.Password;
                curEntity.Level = entity.Level;
                // A null FolderClId is saved as 0.
                curEntity.FolderClId = entity.FolderClId.GetValueOrDefault();
                curEntity.Status = curEntity.Status;
                curEntity.UpdatedById = userClaims.userId;
                curEntity.UpdatedBy = userClaims.fullName;
                curEntity.UpdatedAt = DateTime.Now;
                // Computed before Update, so the new permission user id goes out in the same
                // commit as the edited fields.
                var permissionUserId = await SetArchivePermissionUpdate(userClaims, entity, curEntity.Id);
                curEntity.PermissionUserId = permissionUserId;
                _archivesRepository.Update(curEntity);
                await _unitOfWork.CommitChangesAsync();
                
                // Set quyền cho thư mục cha nếu có
                if (curEntity.ParentId != null && curEntity.ParentId != 0)
                {
                    await SetPermissionForParentFolder(userClaims, curEntity.ParentId.Value);
                }
                
                await SetPermissionForSubFolder( entity, userClaims, curEntity.Id, permissionUserId);
            }
            // Flushes any changes left by the permission helpers, then commits the transaction.
            // LogAction runs only after a successful commit, so failed saves are logged as errors
            // and not as actions.
            await _unitOfWork.CommitChangesAsync();
            _unitOfWork.CommitTransaction();
            // Ghi log
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, isNew ? "Thêm mới thư mục" : "Sửa thư mục",
                isNew ? Shared.Common.Enums.ApiEnums.Action.ADD : Shared.Common.Enums.ApiEnums.Action.EDIT, def.meta.error_code);
            // The response carries the request object, not curEntity, including in the edit
            // branch.
            def.data = entity;
        }
        catch (Exception ex)
        {
            // Every exception, including the CommonException validation errors above, becomes a
            // 500 with the exception message, and the transaction is rolled back.
            _logger.LogError(ex, "Error saving archive data for user {UserId}", userClaims.userId);
            def.meta = new Meta(500, ex.Message);
            _unitOfWork.RollbackTransaction();
        }
        return def;
    }
    
        /// <summary>
        /// Records the first or second check on a folder for a user who holds a CHECK1 or CHECK2
        /// permission on it. No transaction is opened here; the single commit below writes the
        /// change.
        /// </summary>
        public async Task<DefaultResponse> SaveDataCheck(UserClaims userClaims, ArchiveCheck entity)
        {
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Sửa thông tin thành công!");

                var curEntity = await _archivesRepository.GetByKeyAsync(entity.Id, true);
                if (curEntity == null)
                {
                    _logger.LogWarning("Archive {ArchiveId} not found for update", entity.Id);
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);
                }
                // Lay role
                def.meta = new Meta(200, "Thành công!");
                // FromSqlInterpolated sends the interpolated values as parameters. The query
                // matches rows for this archive and the caller's company whose permissionuserid
                // array contains the user id (PostgreSQL ANY), excluding rows with status 99.
                var userRoles = await _context.ArchivesPermissions
                    .FromSqlInterpolated($@"
                        SELECT * 
                        FROM archivespermissions
                        WHERE archiveid = {entity.Id}
                          AND companyid = {userClaims.companyId}
                          AND {userClaims.userId} = ANY(permissionuserid)
                          AND status != 99")
                    .ToListAsync();
                // check role
                if (userRoles == null || !userRoles.Any())
                {
                    throw new CommonException("Bạn không có quyền với thư mục này", 403);
                }
                // Only check permissions count; other permission types on the folder give a 403
                // here.
                var validRole = userRoles.Where(r => r.DocumentUserType == ApiEnums.DocumentUserType.CHECK1 || r.DocumentUserType == ApiEnums.DocumentUserType.CHECK2).ToList();
                if (!validRole.Any())
                {
                    throw new CommonException("Bạn không có quyền kiểm tra thư mục này", 403);
                }
                // Ghi kiem tra 
                if (validRole.Any(x => x.DocumentUserType == ApiEnums.DocumentUserType.CHECK1) && curEntity.IsCheck1 != true)
                {
                    // The first stage is written while IsCheck1 is null or false, so a CHECK1
                    // holder can resubmit after a false result. A user holding both roles always
                    // lands here until IsCheck1 becomes true.
                    curEntity.IsCheck1 = entity.IsCheck;
                    curEntity.UserCheck1 = userClaims.userId;
                    curEntity.UserCheckBy1 = userClaims.fullName;
                    curEntity.DateCheck1 =  DateTime.Now;
                }
                else if (validRole.Any(x => x.DocumentUserType == ApiEnums.DocumentUserType.CHECK2) && curEntity.IsCheck1 == true)
                {
                    // The second stage opens only after the first stage was recorded as true. A
                    // CHECK2-only user whose folder has IsCheck1 not true changes nothing, yet the
                    // call still reports success.
                    curEntity.IsCheck2 = entity.IsCheck;
                    curEntity.UserCheck2 = userClaims.userId;
                    curEntity.UserCheckBy2 = userClaims.fullName;
                    curEntity.DateCheck2 =  DateTime.Now;
                }
                
                // Runs even when neither branch changed the entity.
                _archivesRepository.Update(curEntity);
                await _unitOfWork.CommitChangesAsync();
                
                // Ghi log
                LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, entity.Id < 0 ? "Thêm mới thư mục" : "Sửa thư mục",
                    entity.Id < 0 ? Shared.Common.Enums.ApiEnums.Action.ADD : Shared.Common.Enums.ApiEnums.Action.EDIT, def.meta.error_code);
                // Returns the request, not the updated folder.
                def.data = entity;
            }
            catch (Exception ex)
            {
                // Errors, including the 403 and 404 CommonExceptions, are returned as 500 with
                // their message.
                _logger.LogError(ex, "Error saving archive data for user {UserId}", userClaims.userId);
                def.meta = new Meta(500, ex.Message);
            }
            return def;
        }
        
        /// <summary>
        /// Follows the same role query and two-stage rule as SaveDataCheck, but writes the separate
        /// Arc fields, so this pair of checks moves independently of IsCheck1 and IsCheck2. The
        /// meta message stays the edit-success text.
        /// </summary>
        public async Task<DefaultResponse> SaveDataCheckArc(UserClaims userClaims, ArchiveCheck entity)
        {
            var def = new DefaultResponse();
            try
            {
                def.meta = new Meta(200, "Sửa thông tin thành công!");

                var curEntity = await _archivesRepository.GetByKeyAsync(entity.Id, true);
                if (curEntity == null)
                {
                    _logger.LogWarning("Archive {ArchiveId} not found for update", entity.Id);
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);
                }
                // Lay role
                var userRoles = await _context.ArchivesPermissions
                    .FromSqlInterpolated($@"
                            SELECT * 
                            FROM archivespermissions
                            WHERE archiveid = {entity.Id}
                              AND companyid = {userClaims.companyId}
                              AND {userClaims.userId} = ANY(permissionuserid)
                              AND status != 99")
                    .ToListAsync();
                // check role
                if (userRoles == null || !userRoles.Any())
                {
                    throw new CommonException("Bạn không có quyền với thư mục này", 403);
                }
                var checkRoles = userRoles.Where(r => r.DocumentUserType == ApiEnums.DocumentUserType.CHECK1 || r.DocumentUserType == ApiEnums.DocumentUserType.CHECK2).ToList();
                if (!checkRoles.Any())
                {
                    throw new CommonException("Bạn không có quyền kiểm tra thư mục này", 403);
                }
                // Ghi kiem tra 
                if (checkRoles.Any(r => r.DocumentUserType == ApiEnums.DocumentUserType.CHECK1) && curEntity.IsCheckArc1 != true)
                {
                    // Written while IsCheckArc1 is not yet true, so a CHECK1 holder can overwrite
                    // a false result.
                    curEntity.IsCheckArc1 = entity.IsCheck;
                    curEntity.UserCheckArc1 = userClaims.userId;
                    curEntity.UserCheckByArc1 = userClaims.fullName;
                    curEntity.DateCheckArc1 =  DateTime.Now;
                }
                else if (checkRoles.Any(r => r.DocumentUserType == ApiEnums.DocumentUserType.CHECK2) && curEntity.IsCheckArc1 == true)
                {
                    // Written only once IsCheckArc1 is true. Otherwise the call succeeds without
                    // changing any field.
                    curEntity.IsCheckArc2 = entity.IsCheck;
                    curEntity.UserCheckArc2 = userClaims.userId;
                    curEntity.UserCheckByArc2 = userClaims.fullName;
                    curEntity.DateCheckArc2 =  DateTime.Now;
                }
                
                _archivesRepository.Update(curEntity);
                await _unitOfWork.CommitChangesAsync();
                
                // Ghi log
                LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, entity.Id < 0 ? "Thêm mới thư mục" : "Sửa thư mục",
                    entity.Id < 0 ? Shared.Common.Enums.ApiEnums.Action.ADD : Shared.Common.Enums.ApiEnums.Action.EDIT, def.meta.error_code);
                def.data = entity;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving archive data for user {UserId}", userClaims.userId);
                def.meta = new Meta(500, ex.Message);
                _unitOfWork.RollbackTransaction();
            }
            return def;
        }
}
