/*
 * Walks an S3-compatible bucket folder by folder and turns its folder prefixes into Archive rows,
 * its files into Document rows, and its per-folder permission files into ArchivesPermission rows
 * for one account, then writes them all in one database transaction. ScanBucketSaveToDb clears
 * existing data when any is present, loads permission definitions, and starts
 * ProcessArchivesConcurrently at the bucket root. That method calls itself for every child prefix
 * and runs siblings as parallel tasks. All calls share one prefix lookup, a content-type cache and
 * four concurrent bags. Rows are linked by Guid temp ids until SaveChanges assigns real ids, so
 * archives must be saved before parents, permissions and documents are linked to them.
 */
using Amazon.S3;
using Amazon.S3.Model;
using ALSAVAN.Ocr.Api.DbContexts;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Entities.Inflow.DocType;
using ALSAVAN.Ocr.Api.Exceptions;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.Utilities;
using ALSAVAN.Shared.Common;
using ALSAVAN.Shared.Common.Constants.Exceptions;
using ALSAVAN.Shared.Common.Extensions;
using ALSAVAN.Shared.Common.Helpers;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Shared.Queues.Batches;
using ALSAVAN.Shared.Queues.ProducerImplementations;
using MassTransit;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Services;

public partial class ArchiveServices : IArchiveService
{
    /// <summary>
    /// Set on every ScanBucketSaveToDb call and read by the root level of the walk. A null or empty
    /// list means no type folder is skipped.
    /// </summary>
    private List<int>? _requiredTypes;

    /// <summary>
    /// Rebuilds the archive tables from the bucket. It clears, then loads permission definitions,
    /// then walks the bucket, then saves, strictly in that order, because saving needs the complete
    /// collections the walk fills.
    /// </summary>
    public async Task ScanBucketSaveToDb(List<int>? requiredTypes)
    {
        _requiredTypes = requiredTypes;

        // ForcePathStyle makes the SDK put the bucket name in the URL path instead of the host
        // name, the form the configured S3-compatible server is addressed with. The client is
        // disposed in the finally block even if cleaning, the walk or the save throws.
        var client = new AmazonS3Client(
            _globalConfiguration["S3Config:MinioUser"],
            _globalConfiguration["S3Config:MinioPassword"],
            new AmazonS3Config()
            {
                ServiceURL = _globalConfiguration["S3Config:BaseUrl"],
                ForcePathStyle = true
            });

        // archiveLookup is keyed by S3 prefix, with the empty string for the root. documentLookup
        // caches one resolved document type per Content-Type header, so later files of the same
        // type reuse the first one's Id.
        var archiveLookup = new ConcurrentDictionary<string, TempArchiveEntry>();
        var documentLookup = new ConcurrentDictionary<string, Document>();

        // Bags are used because the parallel recursive tasks add to them at the same time. Their
        // contents are only read after the whole walk has been awaited.
        var tempArchivesToInsert = new ConcurrentBag<TempArchiveEntry>();
        var tempDocumentsToInsert = new ConcurrentBag<TempDocumentEntry>();
        var tempArchivePermissionsToInsert = new ConcurrentBag<PermissionArchivePair>();
        var archivesToUpdate = new ConcurrentBag<Archive>();

        try
        {
            // A row in any one of the four tables triggers a full clean, so a scan always replaces
            // existing data and never merges into it.
            var needClean = _context.Archives.Any() ||
                _context.Documents.Any() ||
                _context.Permissions.Any() ||
                _context.ArchivesPermissions.Any();

            if (needClean)
            {
                await EmergencyDataCleaningUtil.CleanAllSourceArchiveAndDocument(_context);
            }

            await ReadXEdmsArchivePermissionsFromJsonFile();
            await ReadPermissionsFromFile(CommonConstants.PermissionJsonFilesPath.PERMISSION_DEFINITION_SYSTEM_DEFAULT);
            await ReadPermissionsFromFile(CommonConstants.PermissionJsonFilesPath.PERMISSION_DEFINITION_SOURCE_ARCHIVE);
            await ReadPermissionsFromFile(CommonConstants.PermissionJsonFilesPath.PERMISSION_DEFINITION_EDMS28_FULL);

            // A null prefix and a null parent temp id mark the root call. The type starts at 0,
            // and the source admin account's claims are used for every permission check in the
            // tree.
            await ProcessArchivesConcurrently(
                client,
                _globalConfiguration["S3Config:SourceArchiveRootBucketName"]!,
                null,
                null,
                _sourceAdminAccountUserClaims,
                0,
                archiveLookup,
                documentLookup,
                tempArchivesToInsert,
                tempDocumentsToInsert,
                tempArchivePermissionsToInsert,
                archivesToUpdate);

            // With a retrying EF Core execution strategy, a user-started transaction must run
            // inside ExecuteAsync so that the whole unit can be replayed as one block.
            var strategy = _context.Database.CreateExecutionStrategy();

            await strategy.ExecuteAsync(async () =>
            {
                using (var transaction = await _context.Database.BeginTransactionAsync())
                {
                    try
                    {
                        // Insert all archives, with all ParentId set to null

                        if (tempArchivesToInsert.Any())
                        {
                            // Archives are saved once with ParentId unset so the database assigns
                            // their Ids. Each ParentTempId is then matched against the lookup and
                            // a second save writes ParentId. Example: the root entry has TempId A;
                            // a child whose ParentTempId is A gets ParentId equal to the root's
                            // new Id.
                            var archivesToInsert = tempArchivesToInsert.Select(t => t.Archive).ToList();
                            await _context.Archives.AddRangeAsync(archivesToInsert);

                            await _context.SaveChangesAsync();

                            foreach (var tempEntry in tempArchivesToInsert)
                            {
                                if (tempEntry.ParentTempId.HasValue)
                                {
                                    // This is a linear search over every entry for each archive,
                                    // so the cost grows with the square of the folder count.
                                    var parentEntry = archiveLookup.Values.FirstOrDefault(e => e.TempId == tempEntry.ParentTempId.Value);
                                    if (parentEntry is not null)
                                        tempEntry.Archive.ParentId = parentEntry.Archive.Id;
                                }
                            }

                            // The same tracked objects are marked modified so that the second
                            // SaveChanges writes the ParentId values just filled in.
                            _context.Archives.UpdateRange(archivesToInsert);

                            await _context.SaveChangesAsync();
                        }

                        // Insert ArchivesPermissions
                        if (tempArchivePermissionsToInsert.Any())
                        {
                            foreach (var tempPermissionArchivePair in tempArchivePermissionsToInsert)
                            {
                                // The ArchiveId set while walking was read before the archive had
                                // been saved. It is replaced here with the real Id, which exists
                                // now that the archives above have been inserted.
                                tempPermissionArchivePair.Permission.ArchiveId = tempPermissionArchivePair.ArchiveEntry.Archive.Id; //Update Id after inseted;
                            }
                            var permissionsToInsert = tempArchivePermissionsToInsert.Select(p => p.Permission).ToList();
                            await _context.ArchivesPermissions.AddRangeAsync(permissionsToInsert);

                            await _context.SaveChangesAsync();
                        }

                        // Update archives whose metadata was tagged
                        if (archivesToUpdate.Any())
                        {
                            // Holds Archive objects already inserted above whose
                            // ParentEntityCustomMetadate was prefixed with a tag during the walk.
                            _context.Archives.UpdateRange(archivesToUpdate);
                            await _context.SaveChangesAsync();
                        }

                        // Insert documents
                        if (tempDocumentsToInsert.Any())
                        {
                            foreach (var tempDoc in tempDocumentsToInsert)
                            {
                                // A document whose FolderTempId is Guid.Empty, or whose
                                // FolderTempId matches no entry, keeps FolderId 0.
                                var tempArchive = archiveLookup.Values.FirstOrDefault(e => e.TempId == tempDoc.FolderTempId);

                                if (tempArchive is not null)
                                    tempDoc.Document.FolderId = tempArchive.Archive.Id;
                            }

                            var docsToInsert = tempDocumentsToInsert.Select(t => t.Document).ToList();
                            await _context.Documents.AddRangeAsync(docsToInsert);
                            await _context.SaveChangesAsync();
                        }

                        // Commit happens only after all four stages succeed, so a failure in any
                        // stage leaves none of them written.
                        await transaction.CommitAsync();
                    }
                    catch (Exception ex)
                    {
                        // The rollback is followed by a rethrow so that the execution strategy and
                        // the caller both see the failure.
                        await transaction.RollbackAsync();
                        throw;
                    }
                }
            });
        }
        finally
        {
            // Runs whether the method succeeds or throws.
            client.Dispose();
        }
    }

    /// <summary>
    /// Handles one prefix. It lists the direct children, creates an archive entry for the prefix if
    /// none exists yet, and starts a recursive task for each child prefix. It records each file as
    /// a pending document and works out this account's permission from the folder's permission
    /// file. After awaiting the child tasks, it tags child archives according to whether the
    /// numeric suffixes of the child folder names form an unbroken run.
    /// </summary>
    private async Task ProcessArchivesConcurrently(AmazonS3Client client,
                                                   string bucketName,
                                                   string? prefix,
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
        var tasks = new List<Task>();
        var subfolderIds = new List<long>();

        // With the "/" delimiter, S3 returns only the objects directly under the prefix in
        // S3Objects. Deeper levels are collapsed into CommonPrefixes, one per child folder.
        var listRequest = new ListObjectsV2Request
        {
            BucketName = bucketName,
            Prefix = prefix,
            Delimiter = "/",
            Encoding = EncodingType.UTF8,
        };

        var subfolders = new List<S3Object>();
        while (true)
        {
            var response = await client.ListObjectsV2Async(listRequest);

            // Skips the folder's own marker object, whose key equals the prefix, and the
            // permission file, which is read separately further down. Pages are followed until the
            // response is no longer truncated.
            subfolders.AddRange(response.S3Objects.Where(x => x.Key != prefix && x.Key != XEdmsPermissionFileKeyInS3));

            if (response.IsTruncated == false)
                break;

            listRequest.ContinuationToken = response.NextContinuationToken;
        }

        var subPrefixes = new List<string>();
        ListObjectsV2Response subResponse;
        {
            // The token is reset because the first loop left it pointing at the last page. This
            // second pass lists again from the start and keeps only the child prefixes.
            listRequest.ContinuationToken = null;
            do
            {
                subResponse = await client.ListObjectsV2Async(listRequest);

                foreach (var prefixKey in subResponse.CommonPrefixes)
                {
                    subPrefixes.Add(prefixKey);
                }

                listRequest.ContinuationToken = subResponse.NextContinuationToken;
            } while (subResponse.IsTruncated == true);
        }

        // Child folders are returned only as common prefixes, so they are walked as folder keys.
        subfolders.AddRange(subPrefixes.Select(p => new S3Object { Key = p }));

        foreach (var subPrefix in subPrefixes)
        {
            // Takes the text after the last underscore of a child folder name. Example:
            // "Root/Box_12/" becomes "Root/Box_12", splits to "12", and 12 is added. Names with no
            // numeric tail add nothing.
            string? id = subPrefix.TrimEnd('/').Split('_').LastOrDefault();

            if (long.TryParse(id, out var lid))
                subfolderIds.Add(lid);
        }

        bool isRoot = parentTempId == null;

        // Reuses an entry already registered for this prefix. The root's entry is stored under the
        // empty string but matched here through its Prefix property, which is null.
        var currentArchiveEntry = archiveLookup.Values.FirstOrDefault(e => e.Prefix == prefix);
        if (currentArchiveEntry is null)
        {
            // The root gets XEdmsUUID "0" and the Root level, while every other folder gets a
            // fresh Guid. string.Join treats a null prefix as empty, so the root's PathArchived is
            // the root path constant followed by "/".
            var currentArchive = new Archive
            {
                CustomId = NanoIdGenerator.Generate(),
                UserCreatorId = userClaims.Id,
                UserCreatorIn = string.Join('/', userClaims.DirectParentNodeAbove!.Name, userClaims.UnitName, userClaims.FullName),
                PathArchived = string.Join('/', CommonConstants.ArchivesPath.Root, prefix),
                XEdmsUUID = isRoot ? "0" : Guid.NewGuid().ToString(),
                ArchiveLevel = isRoot ? ArchiveLevel.Root : ArchiveLevel.Folder,
                Kind = Kind.Folder,
                Type = (byte)type,
                Confidence = 0,
                Version = 0,
                Metadata = "{}",
                MaximumFileType = 12,
                ContentLength = 0,
                Priority = 0,
                XEdmsCreated = DateTimeOffset.Now,
            };

            var newTempId = Guid.NewGuid();
            string? name;
            if (isRoot)
                name = _globalConfiguration["NameOfRoot"]!;
            else
            {
                // Example: prefix "Root/Contracts_57/" gives the folder name "Contracts_57" and
                // XEdmsId 57. A name without a numeric tail leaves XEdmsId unset.
                name = prefix!.TrimEnd('/').Split('/').Last();
                if (long.TryParse(name.Split('_').Last(), out var xedmsId))
                    currentArchive.XEdmsId = xedmsId;
            }

            // The root is stored under the empty string because a dictionary key cannot be null.
            // The assignment also makes the new entry the current one, whose TempId the children
            // and documents below refer to.
            archiveLookup[prefix ?? string.Empty] = currentArchiveEntry = new()
            {
                TempId = newTempId,
                ParentTempId = parentTempId,
                Archive = currentArchive,
                Prefix = prefix,
                Permissions = new List<dynamic>()
            };

            currentArchive.FolderName = name;

            tempArchivesToInsert.Add(currentArchiveEntry);
        }

        // The root level differs from deeper levels in two ways. It reads a type from each child
        // folder name and can skip the folder by that type, and it passes that type down, while
        // deeper levels pass on the type they received.
        if (isRoot)
        {
            foreach (var subfolder in subfolders)
            {
                if (prefix is not null && subfolder.Key == prefix!) continue;

                //Metadata
                if (subfolder.Key.EndsWith("__", StringComparison.OrdinalIgnoreCase))
                {
                    await ProcessS3ObjectMetadataFile(client, bucketName, subfolder.Key, currentArchiveEntry);

                    continue;
                }

                var folderKey = subfolder.Key.TrimEnd('/');
                // The type is the text after the last occurrence of the split keyword, with the
                // keyword trimmed off. When parsing fails, newType is 0 and isDigit is false, so
                // the child is walked with type 0.
                var isDigit = int.TryParse(folderKey.LastIndexOf(CommonConstants.EDMS_ARCHIVE_NAME_SPLIT_KEYWORD) < 0 ? string.Empty : folderKey[folderKey.LastIndexOf(CommonConstants.EDMS_ARCHIVE_NAME_SPLIT_KEYWORD)..].ToString().Trim(CommonConstants.EDMS_ARCHIVE_NAME_SPLIT_KEYWORD), out var newType);

                // Only types up to 4, including the 0 from a failed parse, can be filtered out. A
                // folder with such a type is skipped when a non-empty required list does not
                // contain it, while a type above 4 always passes.
                if (newType <= 4)
                {
                    if ((_requiredTypes is not null && _requiredTypes.Any() && !_requiredTypes.Contains(newType))) continue;
                }

                // The child tasks are collected here and awaited only after the permission step,
                // so sibling folders are walked in parallel with the rest of this method.
                if (subfolder.Key.EndsWith('/'))
                    tasks.Add(ProcessArchivesConcurrently(client,
                                                          bucketName,
                                                          subfolder.Key,
                                                          currentArchiveEntry.TempId,
                                                          userClaims,
                                                          isDigit ? (byte)newType : (byte)0,
                                                          archiveLookup,
                                                          documentLookup,
                                                          tempArchivesToInsert,
                                                          tempDocumentsToInsert,
                                                          tempArchivePermissionsToInsert,
                                                          archivesToUpdate));
                else
                {
                    string[] pathParts = subfolder.Key.Split('/');
                    string fileName = pathParts.Last();

                    // XML files are skipped and produce no document.
                    if (fileName.ToLower().EndsWith(".xml")) continue;

                    // A metadata (HEAD) request is made for each file, only to read its
                    // Content-Type header.
                    var fileMetadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                    {
                        BucketName = bucketName,
                        Key = subfolder.Key
                    });

                    var extension = Path.GetExtension(fileName).TrimStart('.');

                    var item = HelperUtils.FindDocumentTypeIfNotThenCreateNewOne(fileMetadata.Headers.ContentType, extension, fileName, _context);

                    // The first document type resolved for a Content-Type is kept, and later files
                    // with the same header use the cached one instead of the one just resolved.
                    if (documentLookup.TryGetValue(fileMetadata.Headers.ContentType, out var d) is false)
                    {
                        documentLookup[fileMetadata.Headers.ContentType] = item;
                    }
                    else item = d;

                    // The path is the object key with the configured root name replaced by the
                    // root path constant, joined under the archive path constant. FolderId 0 is a
                    // placeholder until the save step resolves FolderTempId.
                    var tempDoc = new Document
                    {
                        CustomId = NanoIdGenerator.Generate(),
                        DocumentTypeId = item.Id,
                        FolderId = 0,
                        Path = Path.Combine(CommonConstants.ArchivesPath.Archive, subfolder.Key.Replace(_globalConfiguration["NameOfRoot"]!, CommonConstants.ArchivesPath.Root)),
                        ExtractDone = false,
                        SignStatus = (int)SignStatus.Unsigned,
                        Title = fileName,
                        TotalSignedFile = null,
                        UserCreatorId = 0,
                        XEdmsDocDbName = string.Empty,
                        XEdmsDocUUID = Guid.NewGuid().ToString(),
                        VerityError = XEdmsSignatureError.None,
                    };

                    tempDoc.XEdmsDocUUID = Guid.NewGuid().ToString();

                    // The folder part of the key is everything up to and including the last "/".
                    // Example: "Root/Box_12/a.pdf" gives "Root/Box_12/", which is the prefix of
                    // the archive entry that holds the file.
                    var fullPath = subfolder.Key.EndsWith('/') ? subfolder.Key : subfolder.Key[..(subfolder.Key.LastIndexOf('/') + 1)];

                    var tempDocEntry = new TempDocumentEntry
                    {
                        Document = tempDoc,
                        FolderTempId = archiveLookup.Values.FirstOrDefault(e => e.Prefix == fullPath)?.TempId ?? Guid.Empty
                    };

                    tempDocumentsToInsert.Add(tempDocEntry);

                    _globalLogger.Debug("Processing Archive: {FileKey}", subfolder.Key);
                }
            }
        }
        else
        {
            // Same handling as the root level except that there is no type filter, and each child
            // prefix inherits this folder's type.
            foreach (var subfolder in subfolders)
            {
                //Metadata
                if (subfolder.Key.EndsWith("__", StringComparison.OrdinalIgnoreCase))
                {
                    await ProcessS3ObjectMetadataFile(client, bucketName, subfolder.Key, currentArchiveEntry);

                    continue;
                }

                if (subfolder.Key.EndsWith('/'))
                    tasks.Add(ProcessArchivesConcurrently(client,
                                                          bucketName,
                                                          subfolder.Key,
                                                          currentArchiveEntry.TempId,
                                                          userClaims,
                                                          type,
                                                          archiveLookup,
                                                          documentLookup,
                                                          tempArchivesToInsert,
                                                          tempDocumentsToInsert,
                                                          tempArchivePermissionsToInsert,
                                                          archivesToUpdate));
                else
                {
                    string[] pathParts = subfolder.Key.Split('/');
                    string fileName = pathParts.Last();

                    if (fileName.ToLower().EndsWith(".xml")) continue;

                    var fileMetadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                    {
                        BucketName = bucketName,
                        Key = subfolder.Key
                    });

                    var extension = Path.GetExtension(fileName).TrimStart('.');

                    var item = HelperUtils.FindDocumentTypeIfNotThenCreateNewOne(fileMetadata.Headers.ContentType, extension, fileName, _context);

                    if (documentLookup.TryGetValue(fileMetadata.Headers.ContentType, out var d) is false)
                    {
                        documentLookup[fileMetadata.Headers.ContentType] = item;
                    }
                    else item = d;

                    var tempDoc = new Document
                    {
                        CustomId = NanoIdGenerator.Generate(),
                        DocumentTypeId = item.Id,
                        FolderId = 0,
                        Path = Path.Combine(CommonConstants.ArchivesPath.Archive, subfolder.Key.Replace(_globalConfiguration["NameOfRoot"]!, CommonConstants.ArchivesPath.Root)),
                        ExtractDone = false,
                        SignStatus = (int)SignStatus.Unsigned,
                        Title = fileName,
                        TotalSignedFile = null,
                        UserCreatorId = 0,
                        XEdmsDocDbName = string.Empty,
                        XEdmsDocUUID = Guid.NewGuid().ToString(),
                        VerityError = XEdmsSignatureError.None,
                    };

                    tempDoc.XEdmsDocUUID = Guid.NewGuid().ToString();

                    var fullPath = subfolder.Key.EndsWith('/') ? subfolder.Key : subfolder.Key[..(subfolder.Key.LastIndexOf('/') + 1)];

                    var tempDocEntry = new TempDocumentEntry
                    {
                        Document = tempDoc,
                        FolderTempId = archiveLookup.Values.FirstOrDefault(e => e.Prefix == fullPath)?.TempId ?? Guid.Empty
                    };

                    tempDocumentsToInsert.Add(tempDocEntry);

                    _globalLogger.Debug("Processing Archive: {FileKey}", subfolder.Key);
                }
            }
        }

        // The permission step is skipped when any child folder's numeric suffix is 0 or negative.
        // With no numeric children it still runs, and it runs only below the root and only for a
        // prefix present in the lookup.
        if (subfolderIds.Any(s => s <= 0) is false)
        {
            if (parentTempId.HasValue && archiveLookup.TryGetValue(prefix!, out var archiveEntry))
            {
                sbyte totalPermission = 0;

                // Reads the permission file stored under this prefix. Null or an empty result
                // leaves totalPermission at 0, so no row is added.
                var archivePermissions = await ProcessS3ObjectMetadataFile(client, bucketName, prefix + XEdmsPermissionFileKeyInS3, null, false);

                if (archivePermissions?.Count > 0)
                {
                    // For type 2 or higher, only entries of type 2 or higher count. For type 4,
                    // only GroupUserRead entries remain.
                    if ((type >= 2))
                    {
                        archivePermissions = archivePermissions.Where(p => (p.type >= 2)).ToList();

                        if (type == 4)
                            archivePermissions = archivePermissions.Where(p => p.role == (int)RoleFlagsALSAVAN3.GroupUserRead).ToList();
                    }

                    foreach (var arvPermission in archivePermissions)
                    {
                        var permission = arvPermission.permission;

                        // The read, write and manage id arrays are merged, and an entry applies
                        // when any id in them also appears in the account's DefaultAccessListId.
                        var mapped = ((ushort[])permission.r).Concat((ushort[])permission.w).Concat((ushort[])permission.m).ToArray();

                        var common = mapped.Intersect(userClaims.DefaultAccessListId).Any();

                        if (common)
                        {
                            // Level 2 is the highest, so once it is reached the remaining entries
                            // cannot change the result.
                            if (totalPermission == 2) continue;

                            switch (arvPermission.role)
                            {
                                // UserOwnData and Approve give level 2, ReadWrite raises the level
                                // to at least 1, and any other role leaves it unchanged. Example:
                                // a ReadWrite match followed by an Approve match ends at 2.
                                case (int)RoleFlagsALSAVAN3.UserOwnData:
                                    totalPermission = 2;
                                    break;
                                case (int)RoleFlagsALSAVAN3.Approve:
                                    totalPermission = 2;
                                    break;
                                case (int)RoleFlagsALSAVAN3.ReadWrite:
                                    if (totalPermission < 1)
                                        totalPermission = 1;
                                    break;
                                default:
                                    if (totalPermission < 0)
                                        totalPermission = 0;
                                    break;
                            }
                        }
                    }
                }

                // Level 1 becomes a Write row and level 2 a Full row, while level 0 adds nothing.
                // The pair keeps the entry so that ArchiveId can be corrected after the archives
                // are inserted.
                if (totalPermission == 1)
                    tempArchivePermissionsToInsert.Add(new PermissionArchivePair
                    {
                        Permission = new ArchivesPermission
                        {
                            UserId = userClaims.Id,
                            PermissionId = (int)PermissionEnum.Write,
                            ArchiveLevel = ArchiveLevel.Folder,
                            ArchiveId = archiveEntry.Archive.Id
                        },
                        ArchiveEntry = archiveEntry
                    });
                else if (totalPermission == 2)
                    tempArchivePermissionsToInsert.Add(new PermissionArchivePair
                    {
                        Permission = new ArchivesPermission
                        {
                            UserId = userClaims.Id,
                            PermissionId = (int)PermissionEnum.Full,
                            ArchiveLevel = ArchiveLevel.Folder,
                            ArchiveId = archiveEntry.Archive.Id
                        },
                        ArchiveEntry = archiveEntry
                    });
            }
        }

        // Waiting here ensures that every descendant has registered its archive entry before the
        // tagging below searches archiveLookup for them.
        await Task.WhenAll(tasks);

        // The child ids are sorted and checked for a consecutive run. Example: 3, 1, 2 sorts to 1,
        // 2, 3, which is unbroken, while 1, 2, 4 is not.
        int size = subfolderIds.Count;
        long[] arr = new long[size];

        Array.Copy(subfolderIds.ToArray(), arr, size);
        Array.Sort(arr);

        bool isNotMissingId = true;

        for (int i = 0; i < size; i++)
        {
            if (i != size - 1 && arr[i] != arr[i + 1] - 1)
            {
                isNotMissingId = false;
            }
        }

        // With an unbroken, non-empty run, the expected name is this folder's last segment, a
        // space, the keyword, a space and the smallest id. Entries whose last segment differs from
        // it are tagged.
        if (isNotMissingId && size > 0)
        {
            long lastId = arr[0];
            string parentName = prefix?.TrimEnd('/').Split('/').Last() + " " + CommonConstants.EDMS_ARCHIVE_NAME_SPLIT_KEYWORD + " " + lastId;

            foreach (var subfolder in subfolders)
            {
                // For a child prefix such as "Root/Box_12/", splitting on "/" ends with an empty
                // segment, so that comparison never equals parentName and the prefix is always
                // considered here.
                if (subfolder.Key.Split("/").Last() != parentName)
                {
                    var metadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                    {
                        BucketName = bucketName,
                        Key = subfolder.Key
                    });

                    // Only entries that are archives in the lookup are tagged. A file key has no
                    // entry, so a file gets the metadata request and the log line and nothing
                    // else.
                    var archiveParent = archiveLookup.Values.FirstOrDefault(x => x.Prefix == subfolder.Key);

                    if (archiveParent is not null)
                    {
                        var nameEnding = "#LAST_ID_OF_SUB_DIR#";
                        // The tag is placed in front of any existing value. When the value is
                        // null, string concatenation leaves just the tag.
                        archiveParent.Archive.ParentEntityCustomMetadate = nameEnding + archiveParent.Archive.ParentEntityCustomMetadate;
                        archivesToUpdate.Add(archiveParent.Archive);
                    }

                    _globalLogger.Debug("Processing Archive: {FileKey}", subfolder.Key);
                }
            }
        }
        else if (subfolders.Count > 0)
        {
            string parentName = prefix?.TrimEnd('/').Split('/').Last() + " " + CommonConstants.EDMS_ARCHIVE_NAME_SPLIT_KEYWORD + " ";

            foreach (var subfolder in subfolders)
            {
                if (subfolder.Key.Split("/").Last().StartsWith(parentName) == false)
                {
                    var metadata = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest
                    {
                        BucketName = bucketName,
                        Key = subfolder.Key
                    });

                    var archiveParent = archiveLookup.Values.FirstOrDefault(x => x.Prefix == subfolder.Key);

                    if (archiveParent is not null)
                    {
                        var nameEnding = "#UNJOIN_SUB_DIR_INDEX#";
                        archiveParent.Archive.ParentEntityCustomMetadate = nameEnding + archiveParent.Archive.ParentEntityCustomMetadate;
                        archivesToUpdate.Add(archiveParent.Archive);
                    }

                    _globalLogger.Debug("Processing Archive: {FileKey}", subfolder.Key);
                }
            }
        }
    }

    /// <summary>
    /// An archive waiting for a database Id. TempId is what children refer to through ParentTempId
    /// and what documents refer to through FolderTempId, and Prefix is the key this entry is found
    /// by.
    /// </summary>
    private class TempArchiveEntry
    {
        public Guid TempId { get; set; }
        public Guid? ParentTempId { get; set; }
        public Archive Archive { get; set; } = null!;
        public string? Prefix { get; set; } = null!;
        public List<dynamic> Permissions { get; set; } = null!;
    }

    /// <summary>
    /// A document whose FolderId is filled from FolderTempId during the save, once its folder's
    /// archive has an Id.
    /// </summary>
    private class TempDocumentEntry
    {
        public Document Document { get; set; }
        public Guid FolderTempId { get; set; }
    }

    /// <summary>
    /// Keeps the archive entry next to the permission row so that the row's ArchiveId can be read
    /// from the saved archive instead of from the value present when the pair was made.
    /// </summary>
    private class PermissionArchivePair
    {
        public ArchivesPermission Permission { get; set; }
        public TempArchiveEntry ArchiveEntry { get; set; }
    }
}
