/*
 * Manages an archive folder tree: it reads a tree through a database function, orders folder
 * names, checks and soft-deletes subtrees, pushes permissions and passwords up or down the tree,
 * and syncs the folder and document tables with an S3-compatible bucket. The sync loads the
 * caller's archives and documents, keys existing archives by their slash-joined name path and
 * documents by file name, folder id and company, and passes these lookups with empty concurrent
 * collections to BuildTreeFromS3. The same collections then go to PersistAndResolveAsync, which
 * writes them in one transaction, and a SyncHistory row is saved afterwards. The recursive
 * repository helpers only stage updates and leave saving to the caller, while the permission
 * helpers save through _context once per folder.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Services;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Minio;
using Minio.DataModel;
using Minio.DataModel.Args;
using Npgsql;
using NPOI.HSSF.Record;
using NPOI.SS.UserModel;
using Org.BouncyCastle.Utilities;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Threading.Tasks;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;
using JsonConvert = Newtonsoft.Json.JsonConvert;
namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        /// <summary>
        /// Opens its own Npgsql connection from the DefaultConnection setting and calls
        /// get_folders_v2 with the folder id, company id and user id. It reads the first column of
        /// the first row as JSON and deserializes it into one ArchiveRespone. When no row comes
        /// back, the empty ArchiveRespone created here is returned instead of null.
        /// </summary>
        private ArchiveRespone GetSubFoldersV2(int id, UserClaims userClaims)
        {
            var out1 = new ArchiveRespone();
            string connectionString = _configuration["ConnectionStrings:DefaultConnection"];
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand("select * from get_folders_v2(@p1, @p2, @p3)", connection))
                {
                    // The three values are bound as named parameters p1 to p3, which match the
                    // placeholders in the command text.
                    command.Parameters.AddWithValue("p1", id);
                    command.Parameters.AddWithValue("p2", userClaims.companyId);
                    command.Parameters.AddWithValue("p3", userClaims.userId);
                    using (var reader = command.ExecuteReader(CommandBehavior.Default))
                    {
                        // Only the first row is read, and any further rows are ignored.
                        if (reader.Read())
                        {
                            // A NULL in the first column makes GetString throw rather than return
                            // an empty result.
                            string resultJson = reader.GetString(0);
                            out1 = JsonConvert.DeserializeObject<ArchiveRespone>(resultJson);
                        }
                        return out1;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the key used to order folders by name: names starting with a digit get the prefix
        /// "0_" and all others "1_", so numbered folders come first. Example: "  10 Reports" gives
        /// "0_10 reports", and "Alpha" gives "1_alpha". The rest compares as text, so "0_10" sorts
        /// before "0_9". A null or blank name gives just "1_", which places it ahead of every
        /// lettered name.
        /// </summary>
        private string GetSortKey(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "1_";
            // Trimming and lowercasing stop case and leading spaces from affecting the order. c[0]
            // exists here because blank input has already returned.
            var c = input.Trim().ToLowerInvariant();
            if (char.IsDigit(c[0])) return "0_" + c;       // 2. Nếu là số -> Lên đầu
            return "1_" + c;   // 3. Nếu là chữ thường -> Xuống cuối
        }

        /// <summary>
        /// Searches depth-first and returns true at the first folder, this one or any descendant,
        /// that has a document, without visiting the rest. It runs one document query and one child
        /// query for each folder it visits.
        /// </summary>
        private bool HasDocumentsInThisOrChild(int archiveId)
        {
            // Kiểm tra document tồn tại trực tiếp
            bool anyDoc = _documentRepository.All(true).Any(d => d.FolderId == archiveId);
            if (anyDoc)
                return true;

            // Kiểm tra các thư mục con (đệ quy)
            var children = _archivesRepository.All(true)
                .Where(a => a.ParentId == archiveId)
                .ToList();

            foreach (var child in children)
            {
                if (HasDocumentsInThisOrChild(child.Id))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Soft-deletes every descendant of parentId by setting Status to DELETED and the audit
        /// fields, but leaves the folder parentId itself unchanged. Each child recurses before it
        /// is marked, so the deepest folders are handled first. Changes are only passed to the
        /// repository's Update, so the caller must commit them.
        /// </summary>
        private void DeleteSubFoldersRecursively(int parentId, long userId, string fullName)
        {
            var subFolders = _archivesRepository.All(true).Where(e => e.ParentId == parentId).ToList();
            if (subFolders != null)
            {
                foreach (var folder in subFolders)
                {
                    var documents = _documentRepository.All(true).Where(x => x.FolderId == folder.Id).FirstOrDefault();
                    DeleteSubFoldersRecursively(folder.Id, userId, fullName);
                    folder.Status = EntityStatus.DELETED;
                    folder.UpdatedAt = DateTime.Now;
                    folder.UpdatedById = userId;
                    folder.UpdatedBy = fullName;
                    _archivesRepository.Update(folder);
                }
            }
        }

        /// <summary>
        /// Sets a folder's PermissionUserId to the union of the current user's id and every direct
        /// child's PermissionUserId, saves it, then does the same for its parent, up to the top.
        /// Example: user 5 with children holding [7,8] and [8,9] gives [5,7,8,9]. Ids held only on
        /// the folder itself, and not by a child or the user, are dropped because the list is
        /// replaced.
        /// </summary>
        private async Task SetPermissionForParentFolder(UserClaims userClaims, int ArchiveId)
        {
            // The folder is loaded untracked, so it is attached explicitly below before saving.
            Archive parentFolders = _archivesRepository.All(true).AsNoTracking().Where(e => e.Id == ArchiveId).FirstOrDefault();
            if (parentFolders != null)
            {
                List<Archive> listChilds = _archivesRepository.All(true).AsNoTracking().Where(e => e.ParentId == ArchiveId).ToList();
                var listMain = new List<long>()
                {
                    userClaims.userId
                };
                foreach (var item in listChilds)
                {
                    if (item.PermissionUserId != null)
                    {
                        // Union removes duplicate ids, so a user listed on several children
                        // appears once.
                        listMain = listMain.Union(item.PermissionUserId).ToList();
                    }
                }
                parentFolders.PermissionUserId = listMain;

                // Any tracked Archive with the same key is detached first. EF Core cannot track
                // two instances with one key, so setting this copy to Modified would otherwise
                // throw.
                _context.ChangeTracker.Entries<Archive>().Where(e => e.Entity.Id == parentFolders.Id).ToList().ForEach(e => e.State = EntityState.Detached);
                _context.Entry(parentFolders).State = EntityState.Modified;
                await _context.SaveChangesAsync();

                // The climb stops at a folder whose ParentId is null or 0, which marks the top
                // level. Each ancestor is saved in its own SaveChangesAsync call.
                if (parentFolders.ParentId != null && parentFolders.ParentId != 0)
                {
                    await SetPermissionForParentFolder(userClaims, parentFolders.ParentId ?? -1);
                }
            }

        }

        /// <summary>
        /// Visits every descendant of ArchiveId depth-first. For each one it calls
        /// SetArchivePermissionUpdate with the request, replaces PermissionUserId with
        /// listPermissions, saves, and then recurses into that folder. Every descendant ends up
        /// with the same listPermissions, whatever list it held before.
        /// </summary>
        private async Task SetPermissionForSubFolder(ArchiveRequest entity, UserClaims userClaims, int ArchiveId, List<long> listPermissions)
        {
            var subFolders = _archivesRepository.All(true).AsNoTracking().Where(e => e.ParentId == ArchiveId).ToList();

            foreach (var folder in subFolders)
            {
                var permissionUserId = await SetArchivePermissionUpdate(userClaims, entity, folder.Id);

                folder.PermissionUserId = listPermissions;

                // As in SetPermissionForParentFolder, tracked copies with the same key are
                // detached before the untracked folder is marked Modified.
                _context.ChangeTracker.Entries<Archive>().Where(e => e.Entity.Id == folder.Id).ToList().ForEach(e => e.State = EntityState.Detached);
                _context.Entry(folder).State = EntityState.Modified;
                await _context.SaveChangesAsync();

                await SetPermissionForSubFolder(entity, userClaims, folder.Id, listPermissions);
            }
        }

        /// <summary>
        /// Role level 1 gets archives of every company, and other roles get only their own
        /// companyId. The query applies no status or type filter. Any exception becomes a 500
        /// response with the generic message.
        /// </summary>
        public async Task<DefaultResponse> DropDown(UserClaims userClaims)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                List<Archive> list = await _archivesRepository.All(true).Where(p => (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId)).ToListAsync();
                def.data = list;
                def.meta = new(200, "Thành công!");
            }
            catch (Exception)
            {
                def.meta = new(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return def;
        }

        /// <summary>
        /// Climbs from the archive through allArchivesMap, pushing each name, so popping the stack
        /// yields root-first order. Example: Root(1) &gt; Sub(2, parent 1) &gt; Leaf(parent 2)
        /// pushes Leaf, Sub, Root and returns "Root/Sub/Leaf/". The climb stops at a null ParentId
        /// or at a parent missing from the map, so the path then starts at the highest ancestor
        /// that was loaded.
        /// </summary>
        private string BuildFullPathForExistingArchive(Archive archive, Dictionary<int, Archive> allArchivesMap)
        {
            Stack<string> pathStack = new Stack<string>();
            var current = archive;

            while (current != null)
            {
                pathStack.Push(current.Name);
                if (current.ParentId.HasValue && allArchivesMap.TryGetValue(current.ParentId.Value, out var parent))
                {
                    current = parent;
                }
                else
                {
                    current = null;
                }
            }

            // Join the stack elements with '/' to form the full path, ensuring it ends with '/'.
            return string.Join("/", pathStack) + "/";
        }

        /// <summary>
        /// Resolves the bucket for this user and type, builds lookups of the existing archives and
        /// documents, and lets BuildTreeFromS3 and PersistAndResolveAsync reconcile them with the
        /// bucket. It then records a SyncHistory row. Any failure becomes a 500 response carrying
        /// the exception message, and the action is logged either way.
        /// </summary>
        public async Task<DefaultResponse> SynchronizeDataFromS3(UserClaims userClaims, byte type)
        {

            DefaultResponse def = new DefaultResponse();
            try
            {
                var configS3 = GetS3Config(userClaims, type);
                var bucketName = configS3.BucketName;
                var accessKey = configS3.AccessKey;
                var secretKey = configS3.SecretKey;
                var endpoint = configS3.EndPoint;
                // Path-style addressing places the bucket in the URL path, as S3-compatible
                // endpoints commonly expect. The 30-minute timeouts and three retries apply to
                // every call made through this client.
                var config = new AmazonS3Config
                {
                    ServiceURL = endpoint,
                    ForcePathStyle = true,
                    MaxErrorRetry = 3,
                    Timeout = TimeSpan.FromMinutes(30),
                    ReadWriteTimeout = TimeSpan.FromMinutes(30)
                };
                var client = new Amazon.S3.AmazonS3Client(configS3.AccessKey, configS3.SecretKey, config);

                // Only archives of the requested type are loaded, and role level 1 spans all
                // companies. This set defines which folders count as existing.
                List<Archive> lstArchive = await _archivesRepository.All(true).AsNoTracking().Where(p => p.Type == type && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId)).ToListAsync();
                HashSet<int> lstArchiveId = lstArchive.Select(e => e.Id).ToHashSet();

                // Documents are limited to folders in the loaded set, and for roles other than 1
                // also to the user's company.
                List<Document> lstDocument = await _documentRepository.All(true).AsNoTracking().Where(p => p.FolderId.HasValue && lstArchiveId.Contains(p.FolderId.Value)
                && (userClaims.roleLevel == 1 || p.CompanyId == userClaims.companyId)).ToListAsync();


                // 1️⃣ Khởi tạo các structure tạm cho tree FS↔DB
                // 2. Khởi tạo structure tạm
                var archiveLookup = new ConcurrentDictionary<string, TempArchiveEntry>();
                
                // Maps archive Id to archive so BuildFullPathForExistingArchive can find parents
                // without more queries.
                var allArchivesMap = lstArchive.ToDictionary(a => a.Id);
                

                foreach (var a in lstArchive)
                {
                    // Callthe function to get the full path for the current archive.
                    string fullPathKey = BuildFullPathForExistingArchive(a, allArchivesMap);

                    // Two loaded archives with the same name path, such as same-named siblings,
                    // get the same key. TryAdd keeps the first one and drops the others from the
                    // lookup.
                    TempArchiveEntry temp = new()
                    {
                        TempId = Guid.NewGuid(),
                        LookupKey = fullPathKey,
                        Archive = a,
                        IsExisting = true
                    };
                    // Use the full path as the unique key to avoid collisions.
                    archiveLookup.TryAdd(fullPathKey, temp);
                }

                var documentLookup = new ConcurrentDictionary<string, Document>();
                foreach (var d in lstDocument)
                {
                    // Example key: "scan.pdf|12|3" for file scan.pdf in folder 12 of company 3. If
                    // two documents share a key, only the first is kept.
                    string key = $"{d.FileName}|{d.FolderId}|{d.CompanyId}";
                    documentLookup.TryAdd(key, d);
                }

                // These concurrent collections start empty and are handed first to BuildTreeFromS3
                // and then to PersistAndResolveAsync.
                var tempArchivesToInsert = new ConcurrentBag<TempArchiveEntry>();
                var tempDocumentsToInsert = new ConcurrentBag<TempDocumentEntry>();
                var tempArchivePermissionsToInsert = new ConcurrentBag<PermissionArchivePair>();
                var archivesToUpdate = new ConcurrentBag<Archive>();

                // 3. Duyệt Minio
                await BuildTreeFromS3(client, bucketName, "", null, userClaims, type,
                    archiveLookup, documentLookup, tempArchivesToInsert, tempDocumentsToInsert,
                    tempArchivePermissionsToInsert, archivesToUpdate
                );

                await PersistAndResolveAsync(
                    tempArchivesToInsert, tempArchivePermissionsToInsert, tempDocumentsToInsert,
                    archiveLookup, archivesToUpdate, userClaims, type
                );

                // The history row is saved after, and outside, the persist transaction. If
                // persisting throws, the catch below runs and no history row is written.
                _context.SyncHistories.Add(new SyncHistory
                {
                    SyncDate = DateTime.Now,
                    SyncByUser = userClaims.fullName,
                    SyncByUserId = userClaims.userId,
                    CompanyId = userClaims.companyId,
                    Type = type
                });
                await _context.SaveChangesAsync();

                def.meta = new(200, "Đồng bộ hoàn tất.");
            }

            catch (Exception ex)
            {
                def.meta = new(500, "Có lỗi xảy ra: " + ex.Message);
                _logger.LogError(ex, "Error in SynchronizeDataFromS3");

            }
            // The action is logged for both success and failure, using the error_code set on
            // def.meta.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Đồng bộ dữ liệu", ApiEnums.Action.UPDATE, def.meta.error_code);
            return def;
        }


        // The archive may not exist yet (the sync passes null for a folder it has still to create):
        // the permission's ArchiveId is set once the archive is saved.
        private ArchivesPermission CreateArchivePermission(Archive archive, UserClaims userClaims, List<long> permissionTypeId)
        {
            // Both id lists are separate copies made with ToList, and a null permissionTypeId
            // leaves both null. ArchiveId is left unset here.
            var archivePermission = new ArchivesPermission
            {
                Id = Guid.NewGuid(),
                ArchivePermission = "111110000",
                DocumentPermissionsInArchive = "11011",
                PermissionType = ApiEnums.PermissionType.USER,
                DocumentUserType = ApiEnums.DocumentUserType.CREATED_BY_ME,
                PermissionUserId = permissionTypeId?.ToList(),
                PermissionTypeId = permissionTypeId?.ToList(),
                CompanyId = userClaims.companyId,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,
                CreatedById = userClaims.userId,
                UpdatedById = userClaims.userId,
                CreatedBy = userClaims.fullName,
                UpdatedBy = userClaims.fullName,
                Status = EntityStatus.ACTIVE,
            };
            return archivePermission;
        }

        /// <summary>
        /// Writes the sync results in a fixed order inside one transaction: new archives, their
        /// permissions, parent links for new archives, updates to existing archives, and then new
        /// documents. Any exception rolls everything back and is rethrown to the caller.
        /// </summary>
        private async Task PersistAndResolveAsync(
            ConcurrentBag<TempArchiveEntry> tempArchivesToInsert,
            ConcurrentBag<PermissionArchivePair> tempArchivePermissionsToInsert,
            ConcurrentBag<TempDocumentEntry> tempDocumentsToInsert,
            ConcurrentDictionary<string, TempArchiveEntry> archiveLookup,
            ConcurrentBag<Archive> archivesToUpdate,
            UserClaims userClaims,
            byte type
        )
        {
            // EF Core requires a transaction started by user code to run inside the execution
            // strategy when retries are configured. The strategy can then rerun the whole block as
            // a unit.
            var strategy = _context.Database.CreateExecutionStrategy();

            await strategy.ExecuteAsync(async () =>
            {
                using (var transaction = await _context.Database.BeginTransactionAsync())
                {
                    try
                    {
                        // === 1) Thêm các Archive mới ===
                        if (tempArchivesToInsert.Any())
                        {
                            foreach (var tempAr in tempArchivesToInsert)
                            {
                                _context.Archives.Add(tempAr.Archive);
                            }
                            // Saving here gives the new archives their generated Ids, which the
                            // permission rows and parent links below need.
                            await _context.SaveChangesAsync();

                            foreach (var pair in tempArchivePermissionsToInsert)
                            {
                                // The permission takes its archive's Id, which was assigned by the
                                // save above.
                                pair.Permission.ArchiveId = pair.ArchiveEntry.Archive.Id;
                                _context.ArchivesPermissions.Add(pair.Permission);
                            }
                            await _context.SaveChangesAsync();

                            // Parent links are set in a second pass because a parent may also be
                            // new and only has an Id after the first save. A missing parent entry,
                            // or no ParentTempId, leaves ParentId null, which makes the folder
                            // top-level.
                            foreach (var tempAr in tempArchivesToInsert)
                            {
                                int? parentDbId = null;
                                // 1. Kiểm tra parent
                                if (tempAr.ParentTempId.HasValue)
                                {
                                    // This is a linear search over every lookup entry, repeated
                                    // for each new archive.
                                    var parantT = archiveLookup.Values.FirstOrDefault(p => p.TempId == tempAr.ParentTempId);
                                    if (parantT == null)
                                    {
                                        Console.WriteLine("Warning: parant null");
                                    }
                                    parentDbId = parantT?.Archive?.Id;
                                }
                                else
                                {
                                    parentDbId = null;
                                }
                                // 2. Kiểm tra tempAr.Archive
                                if (tempAr.Archive == null)
                                {
                                    Console.WriteLine("Warning: tempAr.Archive null");
                                    continue; // bỏ qua bước updates
                                }
                                // FindAsync returns the instance already tracked from Add, so
                                // setting ParentId updates that same entity.
                                var dbArchive = await _context.Archives.FindAsync(tempAr.Archive.Id);
                                if (dbArchive != null)
                                {
                                    dbArchive.ParentId = parentDbId;
                                }
                            }
                            await _context.SaveChangesAsync();
                        }
                        // === 2) Update các archives cũ ===
                        if (archivesToUpdate.Any())
                        {
                            // Only the first instance of each Id is kept, because UpdateRange with
                            // two instances sharing a key would fail to track them.
                            var uniqueArchives = archivesToUpdate
                                .GroupBy(a => a.Id)
                                .Select(g => g.First())
                                .ToList();
                            _context.Archives.UpdateRange(uniqueArchives);
                            await _context.SaveChangesAsync();
                        }

                        // === 3) Thêm Document mới ===
                        if (tempDocumentsToInsert.Any())
                        {
                            foreach (var tempDoc in tempDocumentsToInsert)
                            {
                                // Tìm parentId từ archiveLookup nếu cần
                                var parentEntry = archiveLookup.Values.FirstOrDefault(e => e.TempId == tempDoc.FolderTempId);
                                // A FolderId already on the document is kept. A document with no
                                // FolderId and no matching entry is saved without a folder.
                                if (tempDoc.Document.FolderId == null && parentEntry != null)
                                {
                                    tempDoc.Document.FolderId = parentEntry.Archive.Id;
                                }
                                _context.Documents.Add(tempDoc.Document);
                            }
                            await _context.SaveChangesAsync();
                        }

                        // === 4) Commit ===
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        // Rethrowing makes SynchronizeDataFromS3 report a 500 and skip its history
                        // row.
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Changes a folder's password and can copy it to all descendants, committing everything in
        /// one CommitChanges call. Any exception, including the 404 and 400 thrown here, is
        /// returned as 500 with the generic message, and the action is logged in every case.
        /// </summary>
        public async Task<DefaultResponse> SetPassWord(UserClaims userClaims, SetPassWordArchiveRequest request)
        {
            DefaultResponse def = new DefaultResponse();
            try
            {
                def.meta = new(200, "Thành công!");
                var Cur = await _archivesRepository.GetByKeyAsync(request.Id, true);
                if (Cur == null)
                {
                    throw new CommonException(ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);
                }
                // The old password is checked only when one is already set. A folder without a
                // password accepts any OldPassword.
                if (!string.IsNullOrEmpty(Cur.Password) && !UtilsService.VerifyPassword(request.OldPassword, Cur.Password))
                {
                    throw new CommonException("Mật khẩu cũ không chính xác!", 400);
                }
                // An empty or null new password is stored as given, which clears protection. Any
                // other value is stored as a hash.
                Cur.Password = string.IsNullOrEmpty(request.Password) ? request.Password : UtilsService.HashPassword(request.Password);
                Cur.UpdatedBy = userClaims.fullName;
                Cur.UpdatedById = userClaims.userId;
                Cur.UpdatedAt = DateTime.Now;
                _archivesRepository.Update(Cur);

                if (request.SetPasswordForSub == true)
                {
                    // Cur.Password already holds the hash, so every descendant gets the same hash
                    // and the same plain password opens all of them.
                    SetPassWordForSub(request.Id, userClaims.userId, userClaims.fullName, Cur.Password);
                }
                _unitOfWork.CommitChanges();
            }
            catch (Exception)
            {
                def.meta = new(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Tạo mật khẩu thư mục", ApiEnums.Action.CREATE, def.meta.error_code);
            return def;
        }

        /// <summary>
        /// Works like DeleteSubFoldersRecursively: it covers descendants only, deepest first, and
        /// stages each update for the caller's commit.
        /// </summary>
        private void SetPassWordForSub(int parentId, long userId, string fullName, string password)
        {
            var subFolders = _archivesRepository.All(true).Where(e => e.ParentId == parentId).ToList();
            foreach (var folder in subFolders)
            {
                SetPassWordForSub(folder.Id, userId, fullName, password);
                folder.Password = password;
                folder.UpdatedAt = DateTime.Now;
                folder.UpdatedById = userId;
                folder.UpdatedBy = fullName;
                _archivesRepository.Update(folder);
            }
        }
    }
}
