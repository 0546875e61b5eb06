/*
 * Saves a sample config document and its two-level tree of items for the caller's company. It
 * creates the document when the incoming Id is zero or less and updates the stored one otherwise.
 * An item whose GroupId points to another item is that item's child. The whole call runs inside
 * one serializable transaction: a name check per company and type, then the document row, then its
 * items. On confirm, a JSON snapshot goes into a history table, and any exception rolls back and
 * is reported in the response meta rather than thrown.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Interfaces.Repository;
using ALSAVAN.Shared.Common.ViewModels;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using System.Data;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class SampleConfigDocumentServices : ISampleConfigDocumentService
    {
     
        /// <summary>
        /// Returns meta 200 with a success message and data set to the saved entity, or meta 500
        /// with the exception message. The type argument overrides entity.Type and scopes the name
        /// check. The request objects are mutated in place: Ids, foreign keys and audit fields are
        /// written onto them before they go to the repositories.
        /// </summary>
        public async Task<DefaultResponse> AddSampleConfigDocumentAsync(SampleConfigDocumentRequest entity, UserClaims userClaims, Shared.Common.Enums.ApiEnums.TypeDocument type)
        {
            var response = new DefaultResponse();
            try
            {
                // The transaction is begun before the duplicate-name lookup, so the check and the
                // following insert or update run in the same transaction.
                _unitOfWork.BeginTransaction(IsolationLevel.Serializable);
                // An Id of zero or less marks a new document; any positive Id is treated as
                // existing and must be found under the caller's company.
                if (entity.Id <= 0)
                {
                    response.meta = new Meta(200, "Thêm mới thành công!");
                    // Names must be unique per company and type; the same name under another type
                    // or company is allowed.
                    var existingDocument = _sampleConfigDocumentRepository.All().Where(f => f.Name == entity.Name && f.CompanyId == userClaims.companyId && f.Type == type)
                        .FirstOrDefault();

                    if (existingDocument != null)
                    {
                        // Code 211 is carried on the exception, but the catch below replaces it
                        // with a 500 meta holding this message.
                        throw new CommonException("Tên mẫu mục lục đã tồn tại", 211);
                    }
                    entity.Type = type;
                    entity.Status = Shared.Common.Enums.ApiEnums.EntityStatus.Active;
                    entity.CreatedAt = DateTime.Now;
                    entity.CreatedBy = userClaims.fullName;
                    entity.CreatedById = userClaims.userId;
                    entity.CompanyId = userClaims.companyId;
                    await _sampleConfigDocumentRepository.AddAsync(entity);
                    // This save happens before the items are built, and the items copy entity.Id
                    // afterwards, so they take whatever Id this save leaves on the entity. It
                    // still falls before CommitTransaction, so the catch can roll it back if
                    // adding items fails.
                    await _unitOfWork.CommitChangesAsync();

                    foreach(var item in entity.SampleConfigDocumentItems)
                    {
                        // Any Id sent by the client for a new item is replaced with a fresh Guid,
                        // and its children take their GroupId from that new value, keeping the
                        // parent and child link consistent.
                        item.Id = Guid.NewGuid();
                        item.SampleConfigDocumentId = entity.Id;
                        item.CreatedAt = DateTime.Now;
                        item.CreatedBy = userClaims.fullName;
                        item.CreatedById = userClaims.userId;
                        item.CompanyId = userClaims.companyId;
                        await _sampleConfigDocumentItemRepository.AddAsync(item);
                        foreach(var chil in item.Children)
                        {
                            chil.Id = Guid.NewGuid();
                            chil.GroupId = item.Id;
                            chil.SampleConfigDocumentId = entity.Id;
                            chil.CreatedAt = DateTime.Now;
                            chil.CreatedBy = userClaims.fullName;
                            chil.CreatedById = userClaims.userId;
                            chil.CompanyId = userClaims.companyId;
                            await _sampleConfigDocumentItemRepository.AddAsync(chil);
                        }
                    }

                    //thêm lịch sử lưu config
                    if(entity.IsConfirm == true)
                    {
                        // Built after the item loop, so the snapshot includes the new item Guids,
                        // GroupIds and audit fields. UnsafeRelaxedJsonEscaping leaves non-ASCII
                        // characters unescaped in ConfigJson.
                        var historySampleConfigDocument = new HistorySampleConfigDocument
                        {
                            Id = Guid.NewGuid(),
                            SampleConfigDocumentId = entity.Id,
                            ConfigJson = JsonSerializer.Serialize(entity, new JsonSerializerOptions
                            {
                                WriteIndented = false,
                                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                            }),
                            CreatedAt= DateTime.Now,
                            CreatedBy= userClaims.fullName,
                            CreatedById= userClaims.userId,
                            CompanyId = userClaims.companyId,
                        };
                        await _historySampleDocRepository.AddAsync(historySampleConfigDocument);
                    }
                }
                else
                {
                    response.meta = new Meta(200, "Sửa thông tin thành công!");
                    // Same uniqueness rule as on create, but the document being edited is excluded
                    // so it can keep its own name.
                    var existingDocument = _sampleConfigDocumentRepository.All().Where(f => f.Name == entity.Name && f.CompanyId == userClaims.companyId && f.Type == type && f.Id != entity.Id)
                        .FirstOrDefault();

                    if (existingDocument != null)
                    {
                        throw new CommonException("Tên mẫu mục lục đã tồn tại", 211);
                    }
                    // Loads the stored document for this company with its top-level items and
                    // their children; of this projection only the null check and IsConfirm are
                    // used below.
                    var result = _sampleConfigDocumentRepository.All()
                        .Where(p=>p.Id == entity.Id && p.CompanyId == userClaims.companyId)
                        .Select(p => new
                        {
                            p.Id,
                            p.Name,
                            p.Note,
                            p.TemplatePath,
                            p.IsConfirm,
                            p.FileName,
                            p.SampleConfigDocumentStatus,
                            p.ReasonChange,
                            p.Type,
                            SampleConfigDocumentItems = _sampleConfigDocumentItemRepository.All()
                                .Where(i => i.SampleConfigDocumentId == entity.Id && i.GroupId == null)
                                .Select(x => new SampleConfigItemDocumentRequest
                                {
                                    Id = x.Id,
                                    Name = x.Name,
                                    SampleConfigDocumentId = x.SampleConfigDocumentId,
                                    Code = x.Code,
                                    Order = x.Order,
                                    Required = x.Required,
                                    Type = x.Type,
                                    Note = x.Note,
                                    GroupId = x.GroupId,
                                    Status = x.Status,
                                    IsSearch = x.IsSearch,
                                    MinLength = x.MinLength,
                                    MaxLength = x.MaxLength,
                                    Children = _sampleConfigDocumentItemRepository.All().Where(r => r.GroupId == x.Id).ToList()
                                }).ToList(),
                        }).FirstOrDefault();
                    // A positive Id that does not exist, or that belongs to another company, ends
                    // here with code 404, which the catch turns into a 500 meta.
                    if(result == null)
                    {
                        throw new CommonException(Shared.Common.Constants.ApiConstants.MessageResource.NOT_FOUND_UPDATE_MESSAGE, 404);
                    }

                    //thêm lịch sử lưu config
                    if(entity.IsConfirm == true)
                    {
                        // Unlike the create path, this snapshot is taken before audit fields are
                        // stamped and before new items get fresh Guids, so it records the request
                        // largely as received.
                        var historySampleConfigDocument = new HistorySampleConfigDocument
                        {
                            Id = Guid.NewGuid(),
                            SampleConfigDocumentId = entity.Id,
                            ConfigJson = JsonSerializer.Serialize(entity, new JsonSerializerOptions
                            {
                                WriteIndented = false,
                                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                            }),
                            CreatedAt = DateTime.Now,
                            CreatedBy = userClaims.fullName,
                            CreatedById = userClaims.userId,
                            CompanyId = userClaims.companyId,
                        };
                        await _historySampleDocRepository.AddAsync(historySampleConfigDocument);
                    }

                    // Once a stored document is confirmed, a request with IsConfirm false cannot
                    // clear it; the stored true is written back.
                    if(result.IsConfirm == true && entity.IsConfirm == false)
                    {
                        entity.IsConfirm = true;
                    }

                    // Status, Type and CompanyId are set on the server side, whatever the request
                    // carries.
                    entity.Status = Shared.Common.Enums.ApiEnums.EntityStatus.Active;
                    entity.Type = type;
                    entity.UpdatedById = userClaims.userId;
                    entity.UpdatedBy = userClaims.fullName;
                    entity.UpdatedById = userClaims.userId;
                    entity.CompanyId = userClaims.companyId;

                    _sampleConfigDocumentRepository.Update(entity);

                    // Holds every stored item of the document, top-level and children alike.
                    // Matched top-level items are removed as they are found, and the top-level
                    // items that remain decide the deletions after the loop.
                    var exitingItems = _sampleConfigDocumentItemRepository.All()
                    .Where(p => p.SampleConfigDocumentId == entity.Id).ToList();

                    // Collects the items to delete. Unmatched children of matched items go in per
                    // item, then leftover top-level items and their children are added after the
                    // loop.
                    var itemSync = new List<SampleConfigItemDocument>();
                    foreach(var item in entity.SampleConfigDocumentItems)
                    {
                        var exitingItem = exitingItems.Where(p=>p.Id == item.Id).FirstOrDefault();
                        // No stored item has this Id, so it and all its children are inserted as
                        // new, even if the children carry Ids of stored rows.
                        if (exitingItem == null)
                        {
                            item.Id = Guid.NewGuid();
                            item.SampleConfigDocumentId = entity.Id;
                            item.CreatedAt = DateTime.Now;
                            item.CreatedBy = userClaims.fullName;
                            item.CreatedById = userClaims.userId;
                            item.CompanyId = userClaims.companyId;
                            await _sampleConfigDocumentItemRepository.AddAsync(item);
                            foreach (var chil in item.Children)
                            {
                                chil.Id = Guid.NewGuid();
                                chil.GroupId = item.Id;
                                chil.SampleConfigDocumentId = entity.Id;
                                chil.CreatedAt = DateTime.Now;
                                chil.CreatedBy = userClaims.fullName;
                                chil.CreatedById = userClaims.userId;
                                chil.CompanyId = userClaims.companyId;
                                await _sampleConfigDocumentItemRepository.AddAsync(chil);
                            }
                            continue;
                        }
                        // Removing the match keeps it out of the leftover top-level items that are
                        // deleted after the loop.
                        exitingItems.Remove(exitingItem);
                        item.SampleConfigDocumentId = entity.Id;
                        item.UpdatedAt = DateTime.Now;
                        item.UpdatedBy = userClaims.fullName;
                        item.UpdatedById = userClaims.userId;
                        item.CompanyId = userClaims.companyId;
                        _sampleConfigDocumentItemRepository.Update(item);
                        // Children are matched only against stored rows whose GroupId is this
                        // item. A child moved under another parent therefore counts as new there
                        // and as leftover here.
                        var exitingChildren = exitingItems.Where(p => p.GroupId == item.Id).ToList();
                        foreach (var chil in item.Children)
                        {
                            var exitingChild = exitingChildren.Where(p => p.Id == chil.Id).FirstOrDefault();
                            if (exitingChild == null)
                            {
                                chil.Id = Guid.NewGuid();
                                chil.GroupId = item.Id;
                                chil.SampleConfigDocumentId = entity.Id;
                                chil.CreatedAt = DateTime.Now;
                                chil.CreatedBy = userClaims.fullName;
                                chil.CreatedById = userClaims.userId;
                                chil.CompanyId = userClaims.companyId;
                                await _sampleConfigDocumentItemRepository.AddAsync(chil);
                                continue;
                            }
                            // Matched children leave this list but stay in exitingItems. Their
                            // GroupId points to a matched parent, so the leftover pass below does
                            // not pick them up.
                            exitingChildren.Remove(exitingChild);
                            chil.SampleConfigDocumentId = entity.Id;
                            chil.GroupId = item.Id;
                            chil.UpdatedAt = DateTime.Now;
                            chil.UpdatedBy = userClaims.fullName;
                            chil.CompanyId = userClaims.companyId;
                            chil.UpdatedById = userClaims.userId;
                            _sampleConfigDocumentItemRepository.Update(chil);
                        }
                        itemSync.AddRange(exitingChildren);
                    }

                    // Top-level leftovers are added here; orphaned children of matched items were
                    // already collected item by item. The children of a top-level item that was
                    // left out of the request are added to the delete set along with it.
                    var removedParents = exitingItems.Where(p=>p.GroupId == null).ToList();
                    // Example: stored are A with a1 and a2, and B with b1. The request holds A
                    // with a1 and a new child, plus a new C. The loop puts a2 in, this line adds
                    // b1 and the next adds B, so itemSync is a2, b1, B.
                    itemSync.AddRange(exitingItems.Where(p => p.GroupId != null && removedParents.Any(r => r.Id == p.GroupId)).ToList());
                    itemSync.AddRange(removedParents);
                    // These deletions, like the adds and updates above, are written by the
                    // CommitChangesAsync that follows.
                    _sampleConfigDocumentItemRepository.DeleteRange(itemSync);
                }
                // On the create path this is the second save, writing the items and history; on
                // update it is the only one.
                await _unitOfWork.CommitChangesAsync();
                _unitOfWork.CommitTransaction();

                response.data = entity;
            }
            catch (Exception ex)
            {
                // Every failure, including the 211 and 404 CommonExceptions, is reported as 500
                // with the exception's message, and data is not set.
                response.meta = new Meta(500, ex.Message);
                // Undoes both saves of the create path, or any partial update, since all of them
                // came after BeginTransaction.
                _unitOfWork.RollbackTransaction();
            }

            return response;
        }
    }
}
