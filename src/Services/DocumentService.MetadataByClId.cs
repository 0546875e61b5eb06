/*
 * Applies an OCR recognition result to one stored document and saves it. When the result's error
 * code is 200, each recognized field's value may be rewritten from sources chosen by the field's
 * code and by the note category derived from that code: the page count, the archive's file count,
 * storage-unit data, values matched from another document in the linked folder, end-document data,
 * or text built from the file name structure. Documents whose file name ends in "-mat" have every
 * field value blanked instead. Any other error code only marks the document Failed. After that, a
 * notification is queued in the background when an OCR user is set, the changes are committed, and
 * a response is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence.Helpers;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Queues.DtoQueues;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text;
using System.Text.Json;
using MassTransit;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using StatusOcr = ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr;

namespace ALSAVAN.Ocr.Api.Services;

public partial class DocumentService : IDocumentService
{
    #region Update document metadata functions
    /// <summary>
    /// Looks up the document by id and branches on req.meta.error_code. The request's data.json
    /// supplies fields and pages_number, and data supplies creator and created_at. If no document
    /// has this id, nothing is changed and the freshly constructed DefaultResponse is returned as
    /// is.
    /// </summary>
    public async Task<DefaultResponse> UpdateDocumentMetadataByClID(ResponseApi req, int id)
    {
        _logger.LogInformation($"Nhận được dữ liệu ocr CL; id={id}; thời gian cập nhật: {DateTime.Now}");
        var response = new DefaultResponse();
        try
        {
            // FirstOrDefaultAsync yields null when no row matches, which skips the whole update
            // block below.
            var document = await _entityRepo.All(true).Where(x => x.Id == id).FirstOrDefaultAsync();
            if (document != null)
            {
                // Only 200 counts as success. Any other code leaves the fields, page count and
                // JSON content untouched and just sets the status to Failed.
                if (req.meta.error_code == 200)
                {
                    bool isMatFile = false;
                    if (!string.IsNullOrEmpty(document.FileName))
                    {
                        var fileNameWithoutExt = Path.GetFileNameWithoutExtension(document.FileName);
                        // The comparison ignores case and looks only at the name without its
                        // extension. "HS01-mat.pdf" gives "HS01-mat", so it matches.
                        // "HS01-MAT.png" also matches. "mat.pdf" gives "mat", which does not end
                        // with "-mat".
                        isMatFile = fileNameWithoutExt.EndsWith("-mat", StringComparison.OrdinalIgnoreCase);
                    }

                    // When fields is null the loop is skipped, but JsonContent is still serialized
                    // from it below.
                    if (req.data.json.fields != null)
                    {
                        foreach (var item in req.data.json.fields)
                        {
                            if (isMatFile)
                            {
                                // For "-mat" files each field is emptied, and continue skips every
                                // code and note branch, so none of the database lookups run.
                                item.Value = string.Empty;
                                continue;
                            }
                            // These checks are separate ifs rather than else-if, so a value set
                            // here can still be overwritten by a matching note branch further
                            // down. Example: pages_number 12 gives "12".
                            if (item.Code == "sotrang" || item.Code == "TSTTHS" || item.Code == "ST")
                            {
                                item.Value = req.data.json.pages_number.ToString();
                            }
                            if (item.Code == "TSTL")
                            {
                                // Blank when the folder's archive is missing or has no FolderClId;
                                // otherwise the archive's NumberFile as text.
                                var archive = await _archivesRepository.All(true)
                                    .Where(a => a.Id == document.FolderId)
                                    .FirstOrDefaultAsync();
                                if (archive == null || archive.FolderClId == null)
                                    item.Value = string.Empty;
                                else
                                    item.Value = archive.NumberFile.ToString();
                            }
                            // The note is taken from the field code, not from item.Note. Each note
                            // branch below compares it to one fixed value, so a field enters at
                            // most one of them.
                            var note = NoteHelper.GetFirstTextFromNote(item.Code);
                            #region Boxid
                            // Đơn vị bảo quản
                            if (note == "5")
                            {
                                // The try limits a failure to this field: any exception in the
                                // lookups blanks the value and the loop goes on to the next field.
                                try
                                {
                                    var archive = await _archivesRepository.All(true)
                                        .Where(a => a.Id == document.FolderId)
                                        .FirstOrDefaultAsync();

                                    // Every branch treats an archive without FolderClId the same
                                    // as a missing archive; FolderClId is the key for the storage
                                    // unit and linked folder lookups.
                                    if (archive == null || archive.FolderClId == null)
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // Ordering by CreatedAt descending picks the newest
                                        // storage unit recorded for the archive's FolderClId.
                                        var storageUnit = await _storageUnitRepository.All(true)
                                            .Where(su => su.ArchiveId == archive.FolderClId)
                                            .OrderByDescending(su => su.CreatedAt)
                                            .FirstOrDefaultAsync();

                                        if (storageUnit == null)
                                        {
                                            item.Value = string.Empty;
                                        }
                                        else
                                        {
                                            // The trimmed note text selects the attribute by
                                            // exact, case-sensitive match. " Hộp số " trims to
                                            // "Hộp số" and gives BoxNumber; any other text falls
                                            // to default and becomes blank.
                                            var fieldName = (item.Note ?? string.Empty).Trim();
                                            switch (fieldName)
                                            {
                                                case "ĐVBQ số":
                                                    item.Value = storageUnit.Number ?? string.Empty;
                                                    break;
                                                case "Tên ĐVBQ":
                                                    item.Value = storageUnit.Name ?? string.Empty;
                                                    break;
                                                case "Tên phông":
                                                    // The fond is read through the context directly here
                                                    // and through the fond repository in the next case.
                                                    // Both match on ArchivalFondId, and a missing fond
                                                    // gives an empty value.
                                                    var fondName = await _context.Set<ArchivalFond>()
                                                        .Where(af => af.Id == storageUnit.ArchivalFondId)
                                                        .FirstOrDefaultAsync();
                                                    item.Value = fondName?.FondName ?? string.Empty;
                                                    break;
                                                case "Phông số":
                                                    var fondNumber = await _archivalFondRepository.All(true)
                                                        .Where(af => af.Id == storageUnit.ArchivalFondId)
                                                        .FirstOrDefaultAsync();
                                                    item.Value = fondNumber?.FondNumber ?? string.Empty;
                                                    break;
                                                case "Khóa năm":
                                                    item.Value = storageUnit.Term ?? string.Empty;
                                                    break;
                                                case "Thời hạn bảo quản":
                                                    item.Value = storageUnit.StoragePeriod ?? string.Empty;
                                                    break;
                                                case "Tổng số trang":
                                                    // GetValueOrDefault turns a null count into "0"
                                                    // rather than blank; the same applies to
                                                    // TotalDocuments below.
                                                    item.Value = storageUnit.TotalPages.GetValueOrDefault().ToString();
                                                    break;
                                                case "Tổng số tài liệu":
                                                    item.Value = storageUnit.TotalDocuments.GetValueOrDefault().ToString();
                                                    break;
                                                case "Ngày bắt đầu":
                                                    // A null date gives blank; otherwise the date is
                                                    // written as four-digit year, month and day joined
                                                    // by hyphens.
                                                    item.Value = storageUnit.StartDate?.ToString("yyyy-MM-dd") ?? string.Empty;
                                                    break;
                                                case "Ngày kết thúc":
                                                    item.Value = storageUnit.EndDate?.ToString("yyyy-MM-dd") ?? string.Empty;
                                                    break;
                                                case "Mục lục số":
                                                    item.Value = storageUnit.IndexNumber ?? string.Empty;
                                                    break;
                                                case "Hộp số":
                                                    item.Value = storageUnit.BoxNumber ?? string.Empty;
                                                    break;
                                                default:
                                                    item.Value = string.Empty;
                                                    break;
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure in the storage-unit branch leaves this field
                                    // empty.
                                    item.Value = string.Empty;
                                }
                            }
                            #endregion
                            #region Folder document
                            if (note == "4")
                            {
                                try
                                {
                                    var archive = await _archivesRepository.All(true)
                                        .Where(a => a.Id == document.FolderId)
                                        .FirstOrDefaultAsync();

                                    if (archive == null || archive.FolderClId == null)
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // Blank when FileNameHelper finds no number in the
                                        // document's file name.
                                        var lastNumber = FileNameHelper.ExtractLastNumberFromFileName(document.FileName);

                                        if (!lastNumber.HasValue)
                                        {
                                            item.Value = string.Empty;
                                        }
                                        else
                                        {
                                            // Finds the document in the folder identified by the
                                            // archive's FolderClId whose OrderNumber equals the
                                            // number from this file name.
                                            var matchedDocument = await _entityRepo.All(true)
                                                .Where(d => d.FolderId == archive.FolderClId && d.OrderNumber == lastNumber)
                                                .FirstOrDefaultAsync();

                                            // The matched document must already have JSON content
                                            // for there to be anything to copy.
                                            if (matchedDocument == null || string.IsNullOrEmpty(matchedDocument.JsonContent))
                                            {
                                                item.Value = string.Empty;
                                            }
                                            else
                                            {
                                                // The key comes from item.Note here, whereas the
                                                // branch itself was chosen from item.Code.
                                                var noteKey = NoteHelper.GetFirstTextFromNote(item.Note);
                                                if (string.IsNullOrEmpty(noteKey))
                                                {
                                                    item.Value = string.Empty;
                                                }
                                                else
                                                {
                                                    // document.JsonContent here is the content saved
                                                    // before this update, because the new JSON is
                                                    // assigned only after the loop finishes.
                                                    item.Value = JsonContentHelper.GetMatchingValueFromJsonContent(document.JsonContent, matchedDocument.JsonContent, noteKey);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    item.Value = string.Empty;
                                }
                            }
                            #endregion
                            #region Column
                            if (note == "6")
                            {
                                try
                                {
                                    var archive = await _archivesRepository.All(true)
                                        .Where(a => a.Id == document.FolderId)
                                        .FirstOrDefaultAsync();
                                    if (archive == null || archive.FolderClId == null)
                                    {
                                        item.Value = string.Empty;
                                    }
                                    else
                                    {
                                        // This lookup has no ordering, unlike the newest-first
                                        // storage-unit lookup in the note 5 branch.
                                        var storageUnit = await _storageUnitRepository.All(true)
                                            .Where(su => su.ArchiveId == archive.FolderClId)
                                            .FirstOrDefaultAsync();
                                        if (storageUnit == null)
                                        {
                                            item.Value = string.Empty;
                                        }
                                        else
                                        {
                                            // Lookup the end document using the storage unit id
                                            var endDocument = await _endDocumentRepository.All(true)
                                                .Where(ed => ed.StorageUnitId == storageUnit.Id)
                                                .FirstOrDefaultAsync();
                                            if (endDocument == null)
                                            {
                                                item.Value = string.Empty;
                                            }
                                            else
                                            {
                                                var fieldName = (item.Note ?? string.Empty).Trim();
                                                switch (fieldName)
                                                {
                                                    case "ĐVBQ số":
                                                        item.Value = storageUnit.Number?.ToString() ?? string.Empty;
                                                        break;
                                                    case "Tổng số trang":
                                                        // A null TotalPages gives blank here, whereas the
                                                        // storage-unit TotalPages in the note 5 branch gives
                                                        // "0".
                                                        item.Value = endDocument.TotalPages?.ToString() ?? string.Empty;
                                                        break;
                                                    case "Số trang từ":
                                                        item.Value = endDocument.FromPage.ToString();
                                                        break;
                                                    case "Số trang đến":
                                                        item.Value = endDocument.ToPage.ToString();
                                                        break;
                                                    // Duplicate and missing page lists are copied as
                                                    // stored text.
                                                    case "Các trang trùng số":
                                                        item.Value = endDocument.DuplicatePages ?? string.Empty;
                                                        break;
                                                    case "Các trang khuyết số":
                                                        item.Value = endDocument.MissingPages ?? string.Empty;
                                                        break;
                                                    case "Số trang mục lục":
                                                        item.Value = endDocument.IndexPages?.ToString() ?? string.Empty;
                                                        break;
                                                    case "Tình trạng vật lý":
                                                        item.Value = endDocument.PhysicalCondition ?? string.Empty;
                                                        break;
                                                    default:
                                                        item.Value = string.Empty;
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure while reading the storage unit or end document
                                    // leaves this field empty.
                                    item.Value = string.Empty;
                                }
                            }
                            #endregion
                            #region JSON
                            if (note == "2" || note == "3")
                            {
                                try
                                {
                                    // Stays null when the document has no sample config or the
                                    // config row is not found; it is still passed to
                                    // MapFileNameValues.
                                    string fileNameStructure = null;
                                    if (document.SampleConfigDocumentId.HasValue)
                                    {
                                        var sampleConfigDoc = await _sampleConfigDocumentRepository.All(true)
                                            .Where(x => x.Id == document.SampleConfigDocumentId.Value)
                                            .Select(x => new { x.FileNameStructure })
                                            .FirstOrDefaultAsync();
                                        fileNameStructure = sampleConfigDoc?.FileNameStructure;
                                    }

                                    // The field's note is split into an ordered list of parts,
                                    // each either a token name or literal text.
                                    var tokenOrder = FileNameStructureHelper.ExtractTokenOrder(item.Note);
                                    var fileName = document.FileName ?? string.Empty;

                                    // Map file tokens to their corresponding values based on the file name structure
                                    var fileNameValues = FileNameStructureHelper.MapFileNameValues(fileNameStructure, fileName);

                                    // With no parts, the value is left as the OCR result or an
                                    // earlier branch set it. An exception in this branch is caught
                                    // without changing the value, unlike the other branches, which
                                    // blank it.
                                    if (tokenOrder != null && tokenOrder.Count > 0)
                                    {
                                        var result = new StringBuilder();
                                        foreach (var token in tokenOrder)
                                        {
                                            // A token is replaced by its value from the file name,
                                            // and a missing or empty value contributes nothing.
                                            // Example: text "HS-" then token "so", with
                                            // fileNameValues {"so": "12"}, gives "HS-12"; without
                                            // "so" it gives "HS-".
                                            if (token.isToken) // Token
                                            {
                                                var key = token.value;
                                                if (fileNameValues.TryGetValue(key, out var replacedValue) && !string.IsNullOrEmpty(replacedValue))
                                                {
                                                    result.Append(replacedValue);
                                                }
                                            }
                                            else // Text
                                            {
                                                result.Append(token.value);
                                            }
                                        }
                                        item.Value = result.ToString();
                                    }
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                            #endregion
                        }
                    }
                    // Assigned after the loop so the stored JSON holds the rewritten field values.
                    document.NumberPage = req.data.json.pages_number;
                    document.JsonContent = JsonConvert.SerializeObject(req.data.json.fields);
                    document.OcrStatus = StatusOcr.Recognized;
                    // The scanner is recorded only when creator is non-empty. ScanAt changes only
                    // if created_at also parses; otherwise the previous ScanAt stays.
                    if (!string.IsNullOrEmpty(req.data.creator))
                    {
                        document.UserScan = req.data.creator;
                        var createdAt = ParseCreatedAt(req.data.created_at);
                        if (createdAt.HasValue)
                            document.ScanAt = createdAt.Value;
                    }
                }
                else
                {
                    document.OcrStatus = StatusOcr.Failed;
                }
                try
                {
                    // Without an OCR user there is no recipient, so no notification is sent.
                    if (document.UserOcr.HasValue)
                    {
                        // Status and message follow the request's error code: 200 gives "success",
                        // any other code gives "error".
                        var messageMail = new DtoNotificationDocumentQueue()
                        {
                            UserId = document.UserOcr.Value,
                            Status = req.meta.error_code == 200 ? "success" : "error",
                            Message = $"Nhận dạng file {document.FileName} {(req.meta.error_code == 200 ? "thành công" : "thất bại")}!",
                            DocumentId = document.Id
                        };
                        // The send runs on a separate task that is not awaited, so the save below
                        // does not wait for it, and exceptions thrown by the send do not reach the
                        // catch below.
                        Task.Run(async () =>
                        {
                            await _producer.SendDocumentNotification(messageMail);
                        });
                    }
                }
                catch (Exception enf)
                {
                    _logger.LogError("Có lỗi xảy ra khi gửi thông báo đến queue notiofication ocr: " + enf.Message);
                }
                // The update is recorded with no updating user: UpdatedById is cleared and
                // UpdatedBy set to an empty string.
                document.UpdatedById = null;
                document.UpdatedBy = "";
                _entityRepo.Update(document);
                // A failed commit is caught by the outer handler and reported as a 500 response.
                await _unitOfWork.CommitChangesAsync();
                _logger.LogInformation($"Nhận được dữ liệu ocr CL tư id={id} thành công!");
                // These two assignments are superseded when meta is replaced two lines down, so
                // the response reports 200 even for a failed OCR result. The request's code is
                // kept only in the document's status.
                response.meta.error_code = req.meta.error_code;
                response.meta.error_message = req.meta.error_message;
                response.data = document;
                response.meta = new Meta(200, "Thành công!");
            }
        }
        catch (Exception ex)
        {
            // The exception message is included in the returned meta text.
            response.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
        }

        return response;
    }

    /// <summary>The scan time the recognition service sends (any invariant date form); null when it does not parse.</summary>
    private static DateTime? ParseCreatedAt(string createdAt)
    {
        // Uses the invariant culture, so the accepted date forms do not depend on the server's
        // locale. A null, empty or unparseable string gives null.
        return DateTime.TryParse(createdAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var value) ? value : null;
    }

    #endregion
}
