// The first copy of ArchiveServices.BuildTreeFromS3, split out of ArchiveServices.TreeAndSync.cs. It stays out
// of the build (src/Api.csproj, README "Left out of the build"): the copy in ArchiveServices.BuildTreeFromS3.cs is
// built; this one is written against members that exist nowhere (TempArchiveEntry.TempParentTempId and
// UserPermissions, PermissionArchivePair.PermissionModel and userId, Document.TempFolderId,
// DbSet UserGroupWhitelistFolder).
namespace ALSAVAN.Ocr.Api.Services
{
    public partial class ArchiveServices
    {
        private async Task BuildTreeFromS3(
    Amazon.S3.AmazonS3Client client,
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
    ConcurrentBag<Archive> archivesToUpdate
)
        {
            // Liệt kê folder/file ở prefix hiện tại
            var request = new ListObjectsV2Request
            {
                BucketName = bucketName,
                Prefix = prefix,
                Delimiter = "/"
            };
            var response = await client.ListObjectsV2Async(request);

            // 1) Xử lý thư mục con
            foreach (var subFolder in response.CommonPrefixes)
            {
                string folderName = subFolder.TrimEnd('/').Split('/').Last();
                // 1.1) Nếu folderName là GUID => bỏ qua, không tạo thư mục
                if (Guid.TryParse(folderName, out _))
                {
                    continue;
                }
                string fullPath = subFolder.TrimEnd('/') + "/";

                // Check trong dictionary
                if (archiveLookup.TryGetValue(fullPath, out var foundEntry))
                {
                    if (foundEntry.IsExisting)
                    {
                        var existingArchive = foundEntry.Archive;
                        bool changed = false;
                        if (existingArchive.Name != folderName)
                        {
                            existingArchive.Name = folderName;
                            changed = true;
                        }
                        if (changed)
                        {
                            archivesToUpdate.Add(existingArchive);
                        }
                    }
                    else
                    {
                        var archiveNew = foundEntry.Archive;
                        if (archiveNew != null)
                        {
                            archiveNew.Name = folderName;
                        }
                    }
                }
                else
                {
                    Dictionary<long, List<long>> userPermission = new Dictionary<long, List<long>>();
                    var permissionArchive = CreateArchivePermission(null, userClaims, [userClaims.userId]);
                    var userGroup = await _context.UserGroups.Where(e => e.UserIds.Contains(userClaims.userId)).FirstOrDefaultAsync();
                    userPermission.Add(userClaims.userId, new List<long>()
                    {
                        userClaims.userId
                    });
                    if (userGroup != null)
                    {
                        // Add quyền cho thư mục cho nhóm

                        foreach (var groupUserId in userGroup.UserIds)
                        {
                            if (groupUserId != userClaims.userId)
                            {
                                var permissionPersonGroup = CreateArchivePermission(null, userClaims, [groupUserId]);
                                tempArchivePermissionsToInsert.Add(new PermissionArchivePair { PermissionModel = permissionPersonGroup, userId = groupUserId });
                                userPermission.Add(groupUserId, new List<long>() { groupUserId });
                            }
                        }
                        var userWhiteListFolder = await _context.UserGroupWhitelistFolder
                            .Where(e => e.Status == EntityStatus.ACTIVE && e.GroupId == userGroup.Id && e.Type == type && e.IsAll == false).Select(e => e.ArchiveId).FirstOrDefaultAsync();
                        if (userWhiteListFolder != null)
                        {
                            if (userWhiteListFolder.Contains(fullPath))
                            {
                                // Add quyền cho thư mục cho nhóm
                                foreach (var groupUserId in userGroup.UserIds)
                                {
                                    if (groupUserId != userClaims.userId)
                                    {
                                        var permissionPersonGroup = CreateArchivePermission(null, userClaims, [groupUserId]);
                                        tempArchivePermissionsToInsert.Add(new PermissionArchivePair { PermissionModel = permissionPersonGroup, userId = groupUserId });
                                        userPermission.Add(groupUserId, new List<long>() { groupUserId });
                                    }
                                }
                                userPermission[userClaims.userId].AddRange(userGroup.UserIds);
                            }
                        }
                        userPermission[userClaims.userId] = userPermission[userClaims.userId].GroupBy(e => e).Select(e => e.Key).ToList();
                    }


                    // Tạo entry mới
                    var newTempArchive = new TempArchiveEntry
                    {
                        TempId = Guid.NewGuid(),
                        LookupKey = fullPath,
                        Archive = new Archive
                        {
                            Name = folderName,
                            CompanyId = userClaims.companyId,
                            Code = folderName,

                            // parent => nếu có parentTempId, chúng ta sẽ tìm entry cha
                            ParentId = null, // Tạm để null, hoặc sẽ thiết lập tạm
                            Type = type,
                            Status = EntityStatus.ACTIVE,
                            Password = "Abc@1234",
                            CreatedById = userClaims.userId,
                            CreatedBy = userClaims.fullName,
                            CreatedAt = DateTime.Now,
                            UpdatedById = userClaims.userId,
                            UpdatedBy = userClaims.fullName,
                            UpdatedAt = DateTime.Now,
                            ArchivePermissionId = permissionArchive.Id,
                        },
                        IsExisting = false,
                        TempParentTempId = parentTempId,  // Gán luôn TempParentTempId
                        UserPermissions = userPermission
                    };

                    // Gán Level
                    if (parentTempId == null)
                    {
                        newTempArchive.Archive.Level = 1;
                    }
                    else
                    {
                        // tìm trong lookup
                        var parentEntry = archiveLookup.Values.FirstOrDefault(e => e.TempId == parentTempId);
                        if (parentEntry != null)
                        {
                            newTempArchive.Archive.Level = (parentEntry.Archive.Level ?? 0) + 1;
                        }
                    }

                    if (!archiveLookup.TryAdd(fullPath, newTempArchive))
                    {
                        if (archiveLookup.TryGetValue(fullPath, out var existingEntry))
                        {
                            _logger.LogError($"[SyncData] Duplicate or hash collision with path: {fullPath}");
                            Console.WriteLine("Duplicate or hash issue with key: " + fullPath);
                        }
                        continue;
                    }
                    tempArchivesToInsert.Add(newTempArchive);


                    // Xây luôn quan hệ parent (liên kết DB) bằng TempId
                    // Vì lần sau (khi insert DB), EF sẽ sort sao cho parent có ID trước child,
                    // nên set parentEntry.Archive.Id là ok
                    if (parentTempId != null)
                    {
                        // Tìm parentEntry
                        var parentEntry = archiveLookup.Values.FirstOrDefault(e => e.TempId == parentTempId);
                        if (parentEntry != null)
                        {
                            // parentEntry có thể chưa Save => Id=0 => nhưng EF sẽ fix-tool
                            // Tạm gán 1 cái property Child => EF Navigation
                            parentEntry.Archive.Children.Add(newTempArchive.Archive);
                        }
                    }
                }

                // 1.2) Đệ quy scanning sub-prefix
                await BuildTreeFromS3(
                    client,
                    bucketName,
                    subFolder, // sub prefix
                    archiveLookup[fullPath].TempId, // parentTempId
                    userClaims,
                    type,
                    archiveLookup,
                    documentLookup,
                    tempArchivesToInsert,
                    tempDocumentsToInsert,
                    tempArchivePermissionsToInsert,
                    archivesToUpdate
                );
            }

            // 2) Xử lý file ở prefix hiện tại
            var lstFile = response.S3Objects
                .Where(e => !e.Key.EndsWith("/"))
                .Select(e => e.Key.Split("/").Last())
                .ToList();

            foreach (var fileName in lstFile)
            {
                // Bỏ qua file .meta
                if (fileName.Contains(".meta"))
                {
                    continue;
                }

                // Stored documents are keyed by their folder's Id (SynchronizeDataFromS3); a new folder has only its TempId.
                var folderEntry = archiveLookup[prefix];
                string key = $"{fileName}|{(folderEntry.IsExisting ? folderEntry.Archive.Id.ToString() : folderEntry.TempId.ToString())}|{userClaims.companyId}";
                if (!documentLookup.ContainsKey(key))
                {
                    // Tạo TempDocumentEntry -> push vào ConcurrentBag
                    var newTempDoc = new TempDocumentEntry
                    {
                        Document = new Document
                        {
                            FileName = fileName,
                            FileUrl = "",
                            CompanyId = userClaims.companyId,
                            FolderId = null,       // Tạm null, sẽ gán ID khi persist
                            TempFolderId = parentTempId, // parentTempId chính là archiveLookup[prefix].TempId
                            Source = Source.SYSTEM,
                            Status = DocumentStatus.UPLOAD,
                            Version = 1,
                            CreatedById = userClaims.userId,
                            CreatedBy = userClaims.fullName,
                            CreatedAt = DateTime.Now,
                            UpdatedById = userClaims.userId,
                            UpdatedBy = userClaims.fullName,
                            UpdatedAt = DateTime.Now,
                            BoxId = default
                        }
                    };

                    tempDocumentsToInsert.Add(newTempDoc);
                    // Lưu key tạm để tránh insert lặp (nếu cần)
                    documentLookup.TryAdd(key, newTempDoc.Document);
                }
            }
        }
    }
}
