/*
 * Holds helpers shared by the archive service. The main ones are a natural-order string comparer,
 * a recursive password copy to subfolders, a folder password check, and the removal of one user
 * from every permission array in a company. CheckFolderPassword and RemoveUserPermission both
 * report to LogAction, which reads the caller's address through GetClientIpAddress and then queues
 * the entry on a pool thread. GetS3Config picks storage credentials out of the user's claims. The
 * nested entry classes pair archives, documents and permissions with GUIDs and lookup keys.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Producers.Interfaces;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues.DtoQueues;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Data;
using Amazon.S3;
using Amazon.S3.Model;
using ALSAVAN.Ocr.Api.Producers.Interfaces;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using System.Linq.Expressions;
using System.Security.AccessControl;
using ALSAVAN.Ocr.Api.Repositories;
using ALSAVAN.Shared.Common.Services;
using System.Collections.Concurrent;
using System.Linq;
using static Microsoft.Extensions.Logging.LoggerExtensions;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        /// <summary>
        /// Pairs an Archive with a generated TempId and an optional ParentTempId, so entries can
        /// point at a parent entry by GUID instead of by database Id. Archive starts unset despite
        /// the null! marker and must be assigned before use.
        /// </summary>
        private class TempArchiveEntry
        {
            public Guid TempId { get; set; } = Guid.NewGuid();
            public Guid? ParentTempId { get; set; }
            public Archive Archive { get; set; } = null!;
            public string LookupKey { get; set; } = ""; // S3 folder path
            public bool IsExisting { get; set; } = false;
        }
        /// <summary>
        /// Pairs a Document with a folder GUID and a lookup key. Document starts unset and must be
        /// assigned before use.
        /// </summary>
        private class TempDocumentEntry
        {
            public Document Document { get; set; } = null!;
            public Guid FolderTempId { get; set; }
            public string LookupKey { get; set; } = ""; // S3 document path
        }
        /// <summary>
        /// Links an ArchivesPermission to a TempArchiveEntry. Both start unset and must be
        /// assigned.
        /// </summary>
        private class PermissionArchivePair
        {
            public ArchivesPermission Permission { get; set; } = null!;
            public TempArchiveEntry ArchiveEntry { get; set; } = null!;
        }
        // Comparer dùng StrCmpLogicalW của Win32 để sort giống Explorer (có fallback tự cài đặt)
        public class NaturalStringComparer : IComparer<string>
        {
            /// <summary>
            /// shlwapi.dll exists only on Windows. Elsewhere the call throws DllNotFoundException,
            /// which Compare catches.
            /// </summary>
            [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
            private static extern int StrCmpLogicalW(string psz1, string psz2);

            /// <summary>
            /// Nulls sort after every non-null string: Compare(null, "a") returns 1 and
            /// Compare("a", null) returns -1.
            /// </summary>
            public int Compare(string x, string y)
            {
                if (x == null && y == null) return 0;
                if (x == null) return 1;
                if (y == null) return -1;

                // Any exception from the native call, not only a missing library, routes the
                // comparison to CompareNatural.
                try
                {
                    return StrCmpLogicalW(x, y);
                }
                catch
                {
                    // Fallback manual implementation
                    return CompareNatural(x, y);
                }
            }

            /// <summary>
            /// Walks both strings together, comparing runs of digits as numbers and other
            /// characters after ToUpperInvariant. For example, with "file2" and "file10" the
            /// letters match, then 2 is compared with 10, so "file2" sorts first, whereas an
            /// ordinal comparison would put "file10" first.
            /// </summary>
            private int CompareNatural(string x, string y)
            {
                if (string.IsNullOrEmpty(x) && string.IsNullOrEmpty(y)) return 0;
                if (string.IsNullOrEmpty(x)) return -1; // Empty strings come first
                if (string.IsNullOrEmpty(y)) return 1;

                // Two separate indexes are needed because equal numbers can have different digit
                // counts, as in "a01" and "a1".
                int i = 0, j = 0;
                while (i < x.Length && j < y.Length)
                {
                    // Nếu ký tự tại vị trí hiện tại là số trong cả hai chuỗi
                    if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                    {
                        long numX = GetNumber(x, ref i);
                        long numY = GetNumber(y, ref j);

                        // Equal values do not end the loop. With "a01b" and "a1b", 1 equals 1, b
                        // equals b, and the final length test (4 against 3) puts "a01b" after
                        // "a1b".
                        int numCompare = numX.CompareTo(numY);
                        if (numCompare != 0) return numCompare;
                    }
                    else
                    {
                        // So sánh từng ký tự thông thường (không phân biệt hoa thường)
                        int charCompare = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                        if (charCompare != 0) return charCompare;
                        i++;
                        j++;
                    }
                }

                // Nếu sau khi so sánh các ký tự đầu tiên mà hết một trong các chuỗi
                return x.Length.CompareTo(y.Length);
            }

            /// <summary>
            /// Reads the digit run starting at index and leaves index just past it, so the caller's
            /// loop resumes at the next non-digit.
            /// </summary>
            private long GetNumber(string str, ref int index)
            {
                long num = 0;
                while (index < str.Length && char.IsDigit(str[index]))
                {
                    // For "42" this gives 0*10+4 = 4, then 4*10+2 = 42.
                    num = (num * 10) + (str[index] - '0');
                    index++;
                }
                return num;
            }
        }

        /// <summary>
        /// Walks the tree depth-first, giving every descendant the same password value. It only
        /// marks rows through the repository, so nothing is stored until the caller commits.
        /// </summary>
        private async Task SetPasswordForSubFolders(UserClaims userClaims, int parentId, String password)
        {
            var subFolders = _archivesRepository.All(true).Where(e => e.ParentId == parentId).ToList();
            foreach (var folder in subFolders)
            {
                folder.Password = password;
                folder.UpdatedAt = DateTime.Now;
                folder.UpdatedById = userClaims.userId;
                folder.UpdatedBy = userClaims.fullName;
                _archivesRepository.Update(folder);
                // Đệ quy để xử lý tất cả thư mục con
                await SetPasswordForSubFolders(userClaims, folder.Id, password);
            }
        }
        /// <summary>
        /// Result codes stay in meta rather than becoming 500: 404 when the folder is not found,
        /// 213 when it has no password, 214 on a wrong password.
        /// </summary>
        public async Task<DefaultResponse> CheckFolderPassword(UserClaims userClaims, CheckFolderPasswordDto data)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new(200, "Thành công!");
                var folder = await _archivesRepository.All(true).Where(e => e.Id == data.FolderId && e.CompanyId == userClaims.companyId).FirstOrDefaultAsync();
                // Role level 1 replaces the company-scoped result with a lookup by Id alone, so
                // these users can check a folder of any company. The first query's result is then
                // discarded.
                if (userClaims.roleLevel == 1)
                {
                    folder = await _archivesRepository.All(true).Where(e => e.Id == data.FolderId).FirstOrDefaultAsync();
                }
                if (folder == null)
                {
                    throw new CommonException("Không tìm thấy!", 404);
                }
                // A folder with a null or empty password fails with 213 instead of accepting any
                // input.
                if (string.IsNullOrEmpty(folder.Password))
                {
                    throw new CommonException("Thư mục này không có mật khẩu!", 213);
                }
                // So sánh với mật khẩu đã băm khi lưu
                if (!UtilsService.VerifyPassword(data.Password, folder.Password))
                {
                    throw new CommonException("Mật khẩu không chính xác!", 214);
                }

                // data is set only on success. A failed check returns the response with data left
                // at its default.
                def.data = new
                {
                    folderId = folder.Id,
                    folderName = folder.Name,
                    isValid = true
                };

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking password for folder {FolderId}", data.FolderId);
                // A CommonException keeps its own status code and message. Any other exception
                // becomes 500.
                def.meta = ex is CommonException common ? new(common.StatusCode, common.Message) : new(500, ex.Message);
            }
            // Placed after the catch, so every call, successful or not, is sent to the action log
            // with the final error_code.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Kiểm tra mật khẩu thư mục", ApiEnums.Action.View, def.meta.error_code);
            return def;
        }
        /// <summary>
        /// Returns as soon as the task is queued. The caller never waits for the log, and it never
        /// sees a failure to send it.
        /// </summary>
        public void LogAction(long userId, string userName, int companyId, string title, ApiEnums.Action action, int actionStatus)
        {
            // The request is read here: the task below may run after the response has started.
            var ipAddress = GetClientIpAddress();
            Task.Run(async () =>
            {
                try
                {
                    var log = new DtoNotificationLogActionQueue
                    {
                        Id = Guid.NewGuid(),
                        ActionName = title,
                        ActionType = action,
                        ActionStatus = actionStatus,
                        Status = ApiEnums.EntityStatus.ACTIVE,
                        IpAddress = ipAddress,
                        CreatedById = userId,
                        CreatedBy = userName,
                        CompanyId = companyId,
                        CreatedAt = DateTime.Now,
                        UpdatedById = userId,
                        UpdatedBy = userName,
                        UpdatedAt = DateTime.Now
                    };
                    // Any exception here is swallowed by the empty catch, so a failed send leaves
                    // no trace.
                    await _producer.SendLogSystem(log);
                }
                catch (Exception)
                {
                }
            });
        }
        /// <summary>
        /// Starts from the claims' default bucket and keys. listStorages holds entries joined by
        /// ";;", each shaped type::bucket::access::secret. For "1::b1::k1::s1;;2::b2::k2::s2" and
        /// type 2, the loop skips the first entry and returns bucket b2 with keys k2 and s2. The
        /// endpoint always comes from the claims.
        /// </summary>
        public S3Config GetS3Config(UserClaims userClaims, int type)
        {
            var config = new S3Config
            {
                BucketName = userClaims.bucketName,
                AccessKey = userClaims.accessKey,
                SecretKey = userClaims.secretKey,
                EndPoint = userClaims.endpoint,
            };
            try
            {
                var list = userClaims.listStorages.Split(";;");
                for (int i = 0; i < list.Length; i++)
                {
                    var config1 = list[i].Split("::");
                    // Entries without exactly four parts are skipped. A four-part entry whose
                    // first part is not an integer makes int.Parse throw, and that throw ends the
                    // whole lookup with a 500.
                    if (config1.Length == 4 && int.Parse(config1[0]) == type)
                    {
                        config = new S3Config
                        {
                            BucketName = config1[1],
                            AccessKey = config1[2],
                            SecretKey = config1[3],
                            EndPoint = userClaims.endpoint,
                        };
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A null listStorages also ends up here through Split, so the caller gets the
                // generic 500 instead of the default config.
                _logger.LogError("Error in GetS3Config : {0}", ex.Message);
                throw new CommonException(ApiConstants.MessageResource.ERROR_500_MESSAGE, 500);
            }
            return config;
        }
        /// <summary>
        /// Tries X-Forwarded-For first, then X-Real-IP, then the socket address. With no
        /// HttpContext, for example on a background thread, it returns an empty string.
        /// </summary>
        string GetClientIpAddress()
        {
            var context = _contextAccessor.HttpContext;
            if (context == null) return string.Empty;

            var xForwardedFor = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(xForwardedFor))
            {
                var ip = xForwardedFor
                    .Split(',', StringSplitOptions.None)
                    .Select(s => s.Trim())
                    .FirstOrDefault();
                if (!string.IsNullOrEmpty(ip)) return ip;
            }

            var xRealIp = context.Request.Headers["X-Real-IP"].FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(xRealIp)) return xRealIp;

            return context.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? string.Empty;
        }
        /// <summary>
        /// Makes two passes, over archives and then over permission rows, saves both in one
        /// SaveChangesAsync, and then recomputes the parents of the changed archives. The response
        /// reports how many rows of each kind changed.
        /// </summary>
        public async Task<DefaultResponse> RemoveUserPermission(UserClaims userClaims, RemoveUserPermissionRequest request)
        {
            DefaultResponse def = new DefaultResponse();
            int archivesUpdated = 0;
            int permissionsUpdated = 0;

            try
            {
                def.meta = new(200, "Thành công!");

                // Lấy tất cả Archives có chứa userId trong PermissionUserId
                var archives = await _archivesRepository.All(true)
                    .Where(a => a.CompanyId == userClaims.companyId
                        && a.PermissionUserId != null
                        && a.PermissionUserId.Any(id => id == request.UserId)
                        && a.Status != Shared.Common.Enums.ApiEnums.EntityStatus.DELETED)
                    .ToListAsync();

                // Track parent IDs để cập nhật quyền sau
                var parentIds = new HashSet<int>();

                // Xóa userId khỏi PermissionUserId của từng Archive
                foreach (var archive in archives)
                {
                    // Repeats in memory the database filter above, so only rows that really hold
                    // the user are counted and changed.
                    if (archive.PermissionUserId != null && archive.PermissionUserId.Contains(request.UserId))
                    {
                        // A new list replaces the stored one. For ids [5, 7] and a UserId of 7,
                        // the result is [5].
                        archive.PermissionUserId = archive.PermissionUserId
                            .Where(id => id != request.UserId)
                            .ToList();
                        
                        // Nếu mảng rỗng, set thành null
                        if (archive.PermissionUserId.Count == 0)
                        {
                            // An emptied array becomes null, so later queries that require
                            // PermissionUserId != null skip this archive.
                            archive.PermissionUserId = null;
                        }
                        
                        archive.UpdatedAt = DateTime.Now;
                        archive.UpdatedById = userClaims.userId;
                        archive.UpdatedBy = userClaims.fullName;
                        
                        // Clear EF tracking trước để tránh duplicate tracking
                        _context.ChangeTracker.Entries<Archive>()
                            .Where(e => e.Entity.Id == archive.Id)
                            .ToList()
                            .ForEach(e => e.State = EntityState.Detached);
                        
                        // Re-attaching as Modified marks every column for update, not just the
                        // ones changed above. The detach loop may have detached this very
                        // instance.
                        _context.Entry(archive).State = EntityState.Modified;
                        archivesUpdated++;

                        // Track parent ID nếu có
                        if (archive.ParentId.HasValue && archive.ParentId.Value != 0)
                        {
                            // The HashSet means a parent with several affected children is
                            // recomputed only once.
                            parentIds.Add(archive.ParentId.Value);
                        }
                    }
                }

                // Lấy tất cả ArchivesPermission có chứa userId trong PermissionUserId
                var archivePermissions = await _archivesPermissionRepository.All(true)
                    .Where(ap => ap.CompanyId == userClaims.companyId
                        && ap.PermissionUserId != null
                        && ap.PermissionUserId.Any(id => id == request.UserId)
                        && ap.Status != Shared.Common.Enums.ApiEnums.EntityStatus.DELETED)
                    .ToListAsync();

                // Xóa userId khỏi PermissionUserId của từng ArchivesPermission
                foreach (var permission in archivePermissions)
                {
                    // Follows the same removal rules as the archive loop, but parents of
                    // permission rows are not collected.
                    if (permission.PermissionUserId != null && permission.PermissionUserId.Contains(request.UserId))
                    {
                        permission.PermissionUserId = permission.PermissionUserId
                            .Where(id => id != request.UserId)
                            .ToList();
                        
                        // Nếu mảng rỗng, set thành null
                        if (permission.PermissionUserId.Count == 0)
                        {
                            permission.PermissionUserId = null;
                        }
                        
                        permission.UpdatedAt = DateTime.Now;
                        permission.UpdatedById = userClaims.userId;
                        permission.UpdatedBy = userClaims.fullName;
                        
                        // Clear EF tracking trước để tránh duplicate tracking
                        _context.ChangeTracker.Entries<ArchivesPermission>()
                            .Where(e => e.Entity.Id == permission.Id)
                            .ToList()
                            .ForEach(e => e.State = EntityState.Detached);
                        
                        _context.Entry(permission).State = EntityState.Modified;
                        permissionsUpdated++;
                    }
                }

                // Lưu thay đổi
                await _context.SaveChangesAsync();

                // Cập nhật quyền cho các folder cha
                foreach (var parentId in parentIds)
                {
                    // Runs only after both passes have been saved. If a parent update throws, the
                    // removals are already stored and the caller still receives a 500.
                    await SetPermissionForParentFolder(userClaims, parentId);
                }

                // The counts are rows changed, not users. A user listed on three archives gives
                // archivesUpdated = 3.
                def.data = new
                {
                    archivesUpdated,
                    permissionsUpdated
                };

                // Ghi log
                LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId,
                    $"Xóa quyền user {request.UserId} khỏi archives", ApiEnums.Action.Delete, def.meta.error_code);
            }
            catch (Exception ex)
            {
                // Unlike CheckFolderPassword, LogAction is called only inside the try, so a failed
                // removal never reaches the action log. Every error becomes 500, with the
                // exception message appended to the text.
                _logger.LogError(ex, "Error removing user permission for userId {UserId}", request.UserId);
                def.meta = new(500, "Có lỗi xảy ra: " + ex.Message);
            }

            return def;
        }
    }
}
