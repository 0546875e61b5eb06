/*
 * Runs two company-scoped document operations. IdentificationDatas turns a mixed list of document
 * and folder ids into one deduplicated set of documents and passes it to IdentificationData for
 * recognition. ReplaceDocument sets the Value of the first matching label inside each selected
 * document's JSON content and saves all edits with one commit. Both build a DefaultResponse and
 * pass its meta error code to LogAction after the try/catch, so the action is logged on success
 * and on failure.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using ALSAVAN.Shared.Common.Services;

namespace ALSAVAN.Ocr.Api.Services;

public partial class DocumentService : IDocumentService
{
    /// <summary>
    /// Each entry in idfs is first treated as a document id; only when no loaded document has that
    /// id is it treated as a folder id. When type equals the Cancel status value, documents already
    /// in Cancel status are left out.
    /// </summary>
    public async Task<DefaultResponse> IdentificationDatas(UserClaims userClaims, List<int> idfs, int idt, int type)
    {
        DefaultResponse objReturns = new();
        try
        {
            var query = _entityRepo.All(true).Where(e => e.CompanyId == userClaims.companyId);

            if (type == (int)ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr.Cancel)
            {
                query = query.Where(e => e.OcrStatus != ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr.Cancel);
            }

            // All of the company's documents are loaded into memory once, and every later match
            // runs against this list.
            var docsFull = await query.ToListAsync();
            var docs = new List<ALSAVAN.Ocr.Api.Entities.Document>();
            var allIdfs = new List<int>(idfs);
            foreach (var idf in idfs)
            {
                var currentFolder = docsFull.FirstOrDefault(d => d.Id == idf);
                if (currentFolder != null)
                {
                    docs.AddRange(docsFull.Where(d => d.Id == idf).ToList());
                }
                else
                {
                    // Only documents whose FolderId is in the returned list are picked up.
                    // Whether the folder id itself is in that list depends on GetAllSubFolderIds.
                    var allSubFolderIds = await GetAllSubFolderIds(idf, userClaims.companyId);
                    allIdfs.AddRange(allSubFolderIds);

                    docs.AddRange(docsFull.Where(d => allSubFolderIds.Any(id => id == d.FolderId)).ToList());
                }
            }

            // A document can be reached more than once, for example id 5 passed directly and also
            // found under folder 3, so only the first copy per Id is kept.
            docs = docs.GroupBy(d => d.Id).Select(g => g.First()).ToList();

            if (docs.Count == 0)
            {
                // IdentificationData is not called when nothing matched.
                objReturns.meta = new Meta(404, "Không tìm thấy tài liệu cần nhận dạng");
                return objReturns;
            }

            objReturns = 
                await IdentificationData(userClaims, docs, idt, type);
            
            // FolderCount is the number of ids passed in, which may include document ids.
            _logger.LogInformation("Successfully identified {DocumentCount} documents in {FolderCount} folders", 
                docs.Count, idfs.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error identifying documents in folders " + string.Join(",", idfs));
            objReturns.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }

        LogAction(userClaims?.userId ?? 0, userClaims?.fullName ?? "", userClaims?.companyId ?? 0,
            "Nhận dạng nhiều thư mục", Shared.Common.Enums.ApiEnums.Action.edit, objReturns.meta.error_code);

        return objReturns;
    }
    public async Task<DefaultResponse> ReplaceDocument(UserClaims userClaims, ReplaceDocumentModel replaceDocumentModel)
    {
        DefaultResponse objReturns = new();
        try
        {
            // Ids that belong to another company, or that do not exist, are dropped here without
            // any error.
            var updatedDocuments = _entityRepo.All(true)
                .Where(x => x.CompanyId == userClaims.companyId && replaceDocumentModel.ids.Contains(x.Id))
                .ToList();

            foreach (var doc in updatedDocuments)
            {
                if (string.IsNullOrWhiteSpace(doc.JsonContent))
                    continue;

                // A document whose JSON cannot be parsed is logged and skipped, and the other
                // documents are still saved.
                try
                {
                    var array = JArray.Parse(doc.JsonContent);
                    bool isChanged = false;

                    foreach (var item in array)
                    {
                        string? name = item["Name"]?.ToString();
                        string? code = item["Code"]?.ToString();

                        // A label matches when its Name equals labelKey, ignoring case, or its
                        // Code contains labelKey, ignoring case; for example, labelKey "date"
                        // matches Code "issue_date".
                        if (string.Equals(name, replaceDocumentModel.labelKey, StringComparison.OrdinalIgnoreCase) ||
                            (code?.Contains(replaceDocumentModel.labelKey, StringComparison.OrdinalIgnoreCase) ?? false))
                        {
                            item["Value"] = replaceDocumentModel.value;
                            isChanged = true;
                            // Only the first matching item in each document is changed.
                            break;
                        }
                    }

                    if (isChanged)
                    {
                        // The array is written back as compact JSON without indentation.
                        doc.JsonContent = array.ToString(Formatting.None);
                        doc.UpdatedAt = System.DateTime.Now;
                        doc.UpdatedBy = userClaims.fullName;
                        doc.UpdatedById = userClaims.userId;
                        _entityRepo.Update(doc);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Lỗi xử lý document Id={doc.Id}: {ex.Message}");
                }
            }

            // One commit saves every updated document; if it throws, the outer catch returns 500.
            await _unitOfWork.CommitChangesAsync();

            // The response is 200 even when no document matched or changed.
            objReturns.meta = new(200, "Thành công!");
        }
        catch (Exception ex)
        {
            _logger.LogError("ReplaceDocument lỗi tổng thể: " + ex.Message);
            objReturns.meta = new(500, "Có lỗi xảy ra: " + ex.Message);
        }

        LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId,
            "Thay thế tài liệu", Shared.Common.Enums.ApiEnums.Action.edit, objReturns.meta.error_code);

        return objReturns;
    }
}
