/*
 * Recursively walks an S3 bucket one folder level at a time, turning each sub-prefix into a
 * pending archive (folder) entry and each plain object into a pending document entry. Everything
 * goes into concurrent collections shared with the caller and with every recursive call.
 * archiveLookup, keyed by full prefix, keeps one entry per folder and gives it a TempId. The bags
 * collect new archives, their permissions, new documents and existing archives to update. Children
 * point to parents through TempId rather than database Id, because new archives have no Id yet. At
 * each level, subfolders are handled and fully recursed before that level's files.
 */
using System.Collections.Concurrent;
using Amazon.S3;
using Amazon.S3.Model;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices : IArchiveService
    {
        /// <summary>
        /// parentTempId is the TempId of the entry for prefix itself, and the files listed under
        /// prefix are attached to it. Each recursive call passes the entry it just found or
        /// created.
        /// </summary>
        private async Task BuildTreeFromS3(AmazonS3Client client,
        string bucketName,
        string prefix,
        Guid? parentTempId,
        UserClaims userClaims,
        byte type,
        ConcurrentDictionary<string, TempArchiveEntry> archiveLookup,
        ConcurrentDictionary<string, Document> documentLookup,
        ConcurrentBag<TempArchiveEntry> tempArchivesToInsert,
        ConcurrentBag<TempDocumentEntry> tempDocumentsToInsert,
        ConcurrentBag<PermissionArchivePair> tempArchivePermissionsToInsert,
        ConcurrentBag<Archive> archivesToUpdate)
        {
            try
            {
                // Every archive created in this call gets this same list instance as
                // PermissionUserId, and it is also passed to CreateArchivePermission.
                var archivePerms = new List<long> { userClaims.userId };

                // With Delimiter "/", S3 returns only direct children and collapses deeper keys
                // into CommonPrefixes. For example, prefix "a/" with key "a/b/c.pdf" yields the
                // common prefix "a/b/". MaxKeys caps each page at 1000.
                var request = new ListObjectsV2Request
                {
                    BucketName = bucketName,
                    Prefix = prefix,
                    Delimiter = "/",
                    MaxKeys = 1000
                };

                var allObjects = new List<S3Object>();
                var allCommonPrefixes = new List<string>();
                ListObjectsV2Response response;

                // The continuation token is fed back until IsTruncated is false, so both lists
                // hold the whole level before any processing starts.
                do
                {
                    response = await client.ListObjectsV2Async(request);

                    // Lưu lại những object và prefix con
                    allObjects.AddRange(response.S3Objects);
                    allCommonPrefixes.AddRange(response.CommonPrefixes);

                    request.ContinuationToken = response.NextContinuationToken;

                } while (response.IsTruncated);

                // ========================================
                // PHẦN A: XỬ LÝ CÁC THƯ MỤC CON (Archives)
                // ========================================
                foreach (var commonPrefix in allCommonPrefixes)
                {
                    // commonPrefix có dạng "ArchiveTypeId/uuid1/uuid2/..."

                    // Tách lấy tên thực tế (Last segment)
                    var segments = commonPrefix.TrimEnd('/').Split('/');
                    // For example, "1/x/y/" is trimmed to "1/x/y" and gives "y".
                    var displayName = segments.Last(); // Tên User nhập khi tạo folder

                    // The key keeps the full path and the trailing slash, so folders with the same
                    // name under different parents get separate entries.
                    var key = commonPrefix;

                    // A hit means this prefix already has an entry, so it takes the update branch
                    // instead of creating a duplicate.
                    if (!archiveLookup.TryGetValue(key, out var archiveEntry))
                    {
                        // Tạo mới entry
                        var tempEntry = new TempArchiveEntry
                        {
                            TempId = Guid.NewGuid(),
                            LookupKey = key,
                            Archive = new Archive
                            {
                                // QUAN TRỌNG: Không gán Id.
                                // Để DB tự sinh ID bảng Archives tương ứng.
                                // UUID trên S3 chỉ dùng để lưu file, không map vào ID này.
                                Name = displayName,
                                ParentId = null, // Sẽ update sau khi insert
                                Level = commonPrefix.Count(c => c == '/'),
                                IsArc = false,
                                Status = EntityStatus.Active,
                                CreatedAt = DateTime.Now,
                                CreatedBy = userClaims.fullName,
                                CreatedById = userClaims.userId,
                                CompanyId = userClaims.companyId,
                                Type = type,
                                PermissionUserId = archivePerms
                            },
                            ParentTempId = parentTempId,
                            IsExisting = false
                        };

                        // Thử add vào cache
                        if (archiveLookup.TryAdd(key, tempEntry))
                        {
                            // Nếu add thành công (Luồng này là người tạo), thêm vào bag insert
                            archiveEntry = tempEntry;
                            tempArchivesToInsert.Add(archiveEntry);

                            var permission = CreateArchivePermission(archiveEntry.Archive, userClaims, archivePerms);
                            tempArchivePermissionsToInsert.Add(new PermissionArchivePair
                            {
                                Permission = permission,
                                ArchiveEntry = archiveEntry
                            });
                        }
                    }
                    else
                    {
                        // Level is the number of '/' in the prefix, so "1/x/y/" gives 3, the same
                        // rule used when creating.
                        var existingArc = archiveEntry.Archive;

                        // Lưu lại trạng thái
                        var isChanged = false;

                        // Update Level nếu cần (thường ít thay đổi nhưng cứ check for safety)
                        var level = commonPrefix.Count(c => c == '/');
                        if (existingArc.Level != level)
                        {
                            existingArc.Level = level;
                            isChanged = true;
                        }

                        // Copying the list means the membership check and the union work on a
                        // separate list. The union adds the current user without creating a
                        // duplicate id.
                        var deletePermission = existingArc.PermissionUserId?.ToList() ?? new List<long>();

                        if (!deletePermission.Contains(userClaims.userId))
                        {
                            existingArc.PermissionUserId = deletePermission.Union(archivePerms).ToList();
                            isChanged = true;
                        }

                        // Only archives whose level or permissions actually changed are queued for
                        // update.
                        if (isChanged)
                        {
                            archivesToUpdate.Add(existingArc);
                        }
                    }

                    // LƯU Ý QUAN TRỌNG VỀ ĐỆ QUY:
                    // Phải lấy TempId của Archive HIỆN TẠI (vừa tạo hoặc vừa tìm thấy)
                    // để truyền xuống đệ quy cho con của nó.
                    if (archiveEntry != null)
                    {
                        // The recursion is awaited before the next sibling prefix, so the tree is
                        // walked depth-first in listing order.
                        await BuildTreeFromS3(client, bucketName, commonPrefix, archiveEntry.TempId, userClaims, type, archiveLookup, documentLookup,
                            tempArchivesToInsert, tempDocumentsToInsert, tempArchivePermissionsToInsert, archivesToUpdate);
                    }
                }

                // ========================================================
                // PHẦN B: XỬ LÝ FILE DOCUMENT
                // ========================================================
                var folder = archiveLookup.Values.FirstOrDefault(e => e.TempId == parentTempId);

                // The folder is found by a scan over all lookup values for the matching TempId.
                // For a non-empty prefix with no matching entry, this level's files are skipped.
                if (folder == null && !string.IsNullOrEmpty(prefix))
                {
                    return;
                }

                var realFolderId = folder?.Archive.Id;

                // TempId is a non-null Guid, so a found folder means parentTempId has a value.
                // That is why parentTempId.Value below cannot fail. When both are null, this
                // level's files are not recorded.
                if (realFolderId != null || parentTempId != null)
                {
                    // Lọc ra các file thuần (không lấy object đại diện thư mục) và áp dụng Natural Sort
                    var sortedFiles = allObjects
                        .Where(o => !o.Key.EndsWith("/"))
                        .OrderBy(o => Path.GetFileName(o.Key), new NaturalStringComparer())
                        .ToList();

                    // Natural sort puts "file2" before "file10", and OrderNumber follows this
                    // order, starting at 1 for each folder.
                    int fCount = 1;
                    foreach (var obj in sortedFiles)
                    {
                        var docName = Path.GetFileName(obj.Key);

                        // For example, "a.pdf" in folder 42 for company 7 gives "a.pdf|42|7". This
                        // method only reads documentLookup and never adds to it.
                        var docKey = $"{docName}|{realFolderId ?? 0}|{userClaims.companyId}";
                        if (documentLookup.ContainsKey(docKey)) continue;

                        // The database is checked only for folders that already exist, since a
                        // folder created in this walk cannot yet have stored documents. The check
                        // runs one query per file.
                        if (folder != null && folder.IsExisting)
                        {
                            var docExist = await _documentRepository.All(true)
                                .AnyAsync(x => x.FileName == docName && x.FolderId == realFolderId && x.CompanyId == userClaims.companyId);

                            if (docExist)
                            {
                                continue;
                            }
                        }

                        // Path keeps the full S3 key, and the document type is derived from the
                        // file name.
                        var document = new Document
                        {
                            FileName = docName,
                            Path = obj.Key,
                            Size = obj.Size,
                            Type = GetDocumentType(docName),
                            Status = EntityStatus.Active,
                            OcrStatus = StatusOcr.noOcr,
                            CreatedAt = DateTime.Now,
                            CreatedBy = userClaims.fullName,
                            CreatedById = userClaims.userId,
                            CompanyId = userClaims.companyId,
                            OrderNumber = fCount++ // Auto incremental
                        };

                        // FolderTempId links the document to its archive entry, so it can be
                        // resolved to a real folder id once the archives are inserted.
                        tempDocumentsToInsert.Add(new TempDocumentEntry
                        {
                            LookupKey = docKey,
                            Document = document,
                            FolderTempId = parentTempId.Value
                        });
                    }
                }

                // Auto updates
                if (folder != null && folder.Archive.IsChildren == false && allObjects.Any(obj => !obj.Key.EndsWith("/")))
                {
                    // The flag is raised when this level holds at least one file object. A new
                    // folder is already in the insert bag, so only an existing one is queued for
                    // update.
                    folder.Archive.IsChildren = true;
                    
                    if (folder.IsExisting)
                    {
                        archivesToUpdate.Add(folder.Archive);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with its prefix and rethrown unchanged. A failure deep
                // in the tree is therefore logged again at each enclosing level on the way up.
                _logger.LogError(ex, "Error in BuildTreeFromS3 for prefix: {Prefix}", prefix);

                throw;
            }
        }
    }
}
