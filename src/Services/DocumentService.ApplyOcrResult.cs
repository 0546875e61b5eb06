/*
 * Applies an OCR result to a stored document record and saves it. UpdateAsync loads the document
 * by id; on an error_code of 200 it marks the document processed and rewrites each OCR field
 * value, either from the page count or from archive data found through the document's FolderId.
 * The field's Code selects which rule runs, and some rules also read the field's Note. The
 * rewritten fields are serialized into JsonContent, a notification is queued for the OCR user, and
 * the change is committed. Any exception during loading or saving turns into a 500 response.
 */
using AutoMapper;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Persistence.Helpers;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Queues;
using ALSAVAN.Shared.Queues.DtoQueues;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Minio.DataModel.Args;
using Newtonsoft.Json;
using System.Text;
using ALSAVAN.Ocr.Api.Entities;
using NPOI.SS.Formula.Functions;
using NPOI.Util;
using NPOI.XSSF.UserModel;
using Spire.Doc;
using Spire.Doc.Documents;
using Spire.Doc.Fields;
using Document = ALSAVAN.Ocr.Api.Entities.Document;
using StatusOcr = ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Takes the document id and the OCR service payload. When no document has that id, nothing
        /// is changed and the freshly constructed response is returned without data. The meta and
        /// data of the response are set only after the commit succeeds.
        /// </summary>
        public async Task<DefaultResponse> UpdateAsync(int id, ResponseApi req)
        {
            _logger.LogInformation($"Nhận được dữ liệu ocr SH; id={id}; thời gian cập nhật: {DateTime.Now}");
            // Logs the whole payload as JSON, including every field, before any processing.
            _logger.LogInformation("Dữ liệu: " + JsonConvert.SerializeObject(req));
            var response = new DefaultResponse();
            try
            {
                // The entity is loaded for update here and written back through _entityRepo.Update
                // further down, so the field edits below are only persisted by the later commit.
                var document = await _entityRepo.All(true).FirstOrDefaultAsync(x => x.Id == id);
                if (document != null)
                {

                    // Only an error_code of exactly 200 counts as success. Any other code marks
                    // the document as an error and leaves JsonContent, NumberPage and the scan
                    // data as they were.
                    if (req.meta.error_code == 200)
                    {
                        //update lại các trường thông tin trong document
                        document.OcrStatus = StatusOcr.Processed;
                        // A null field list skips all rewriting. JsonContent is then still
                        // overwritten below with the serialized null, which Newtonsoft writes as
                        // the text "null".
                        if (req.data.json.fields != null)
                        {
                            foreach (var field in req.data.json.fields)
                            {
                                // These three codes always take the total page count from the
                                // payload. For example, a pages_number of 12 makes each of them
                                // "12", whatever OCR read.
                                if (field.Code == "sotrang" || field.Code == "TSTTHS" || field.Code == "ST")
                                {
                                    field.Value = req.data.json.pages_number.ToString(); // số trang
                                }
                                // TSTL comes from NumberFile of the archive that the document's
                                // FolderId points to, and only when that archive has a FolderClId.
                                // Otherwise the value is cleared.
                                if (field.Code == "TSTL")
                                {

                                    var archive = await _archivesRepository.All(true).FirstOrDefaultAsync(a => a.Id == document.FolderId);
                                    if (archive != null && archive.FolderClId != null)
                                    {
                                        field.Value = archive.NumberFile.ToString();
                                    }
                                    else
                                    {
                                        field.Value = string.Empty;
                                    }
                                }
                                // The rule selector is taken from the field's Code, not its Note.
                                // The checks below are independent ifs, so a field whose code
                                // matched an earlier block can still be rewritten by a later one.
                                var firstText = NoteHelper.GetFirstTextFromNote(field.Code);
                                // Rule 5 fills storage-unit data. Every lookup failure, and any
                                // exception, ends with an empty value rather than the OCR text.
                                if (firstText == "5")
                                {
                                    try
                                    {
                                        var archive = await _archivesRepository.All(true).FirstOrDefaultAsync(a => a.Id == document.FolderId);
                                        if (archive != null && archive.FolderClId != null)
                                        {
                                            // The storage unit is matched on archive.FolderClId,
                                            // not on archive.Id. Ordering by CreatedAt descending
                                            // picks the most recently created unit when several
                                            // exist.
                                            var storageUnit = await _storageUnitRepository.All(true).Where(su => su.ArchiveId == archive.FolderClId).OrderByDescending(su => su.CreatedAt).FirstOrDefaultAsync();
                                            if (storageUnit != null)
                                            {
                                                var noteText = (field.Note ?? string.Empty).Trim();
                                                // The Note, trimmed, names which storage-unit
                                                // property to copy. A note not listed here, or a
                                                // null note, clears the value.
                                                switch (noteText)
                                                {
                                                    case "ĐVBQ số":
                                                        field.Value = storageUnit.Number ?? string.Empty;
                                                        break;
                                                    case "Tên ĐVBQ":
                                                        field.Value = storageUnit.Name ?? string.Empty;
                                                        break;
                                                    case "Tên phông":
                                                        // The fond name is read through the DbContext set
                                                        // while the fond number below goes through
                                                        // _archivalFondRepository. Both match on the unit's
                                                        // ArchivalFondId and give an empty string when no
                                                        // fond exists.
                                                        var fond = await _context.Set<ArchivalFond>()
                                                            .Where(af => af.Id == storageUnit.ArchivalFondId)
                                                            .FirstOrDefaultAsync();
                                                        field.Value = fond?.FondName ?? string.Empty;
                                                        break;
                                                    case "Phông số":
                                                        var fondNumber = await _archivalFondRepository.All(true)
                                                            .Where(af => af.Id == storageUnit.ArchivalFondId)
                                                            .FirstOrDefaultAsync();
                                                        field.Value = fondNumber?.FondNumber ?? string.Empty;
                                                        break;
                                                    case "Khóa năm":
                                                        field.Value = storageUnit.Term ?? string.Empty;
                                                        break;
                                                    case "Thời hạn bảo quản":
                                                        field.Value = storageUnit.StoragePeriod ?? string.Empty;
                                                        break;
                                                    case "Tổng số trang":
                                                        // Unlike the text cases, a missing total becomes "0"
                                                        // instead of an empty string, because
                                                        // GetValueOrDefault turns null into zero. The same
                                                        // holds for the document total below.
                                                        field.Value = storageUnit.TotalPages.GetValueOrDefault().ToString();
                                                        break;
                                                    case "Tổng số tài liệu":
                                                        field.Value = storageUnit.TotalDocuments.GetValueOrDefault().ToString();
                                                        break;
                                                    case "Ngày bắt đầu":
                                                        // Dates are written as a four-digit year, month and
                                                        // day joined by hyphens. A null date gives an empty
                                                        // value.
                                                        field.Value = storageUnit.StartDate?.ToString("yyyy-MM-dd") ?? string.Empty;
                                                        break;
                                                    case "Ngày kết thúc":
                                                        field.Value = storageUnit.EndDate?.ToString("yyyy-MM-dd") ?? string.Empty;
                                                        break;
                                                    case "Mục lục số":
                                                        field.Value = storageUnit.IndexNumber ?? string.Empty;
                                                        break;
                                                    case "Hộp số":
                                                        field.Value = storageUnit.BoxNumber ?? string.Empty;
                                                        break;
                                                    default:
                                                        field.Value = string.Empty;
                                                        break;
                                                }
                                            }
                                            else
                                            {
                                                field.Value = string.Empty;
                                            }
                                        }
                                        else
                                        {
                                            field.Value = string.Empty;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        field.Value = string.Empty;
                                    }
                                }
                                // Rule 4 copies a value from a related document: the entry in the
                                // archive's FolderClId folder whose OrderNumber equals the last
                                // number in this document's file name.
                                if (firstText == "4")
                                {
                                    try
                                    {
                                        var archive = await _archivesRepository.All(true).FirstOrDefaultAsync(a => a.Id == document.FolderId);
                                        if (archive != null && archive.FolderClId != null)
                                        {
                                            // When no number can be extracted from the file name,
                                            // the field is cleared and the loop moves to the next
                                            // field. The continue also skips the rule 6 and rule
                                            // 2/3 checks for this field.
                                            var lastNumberFromNote = FileNameHelper
                                                .ExtractLastNumberFromFileName(document.FileName);
                                            if (!lastNumberFromNote.HasValue)
                                            {
                                                field.Value = string.Empty;
                                                continue;
                                            }

                                            var matchedDocument = await _entityRepo.All(true)
                                                .Where(d => d.FolderId == archive.FolderClId && d.OrderNumber == lastNumberFromNote)
                                                .FirstOrDefaultAsync();
                                            // A matched document without JSON content has nothing
                                            // to copy from, so the field is emptied.
                                            if (matchedDocument == null || string.IsNullOrEmpty(matchedDocument.JsonContent))
                                            {
                                                field.Value = string.Empty;
                                                continue;
                                            }

                                            // Get the first text from the current field's note
                                            var firstTextFromNote = NoteHelper.GetFirstTextFromNote(field.Note);
                                            if (string.IsNullOrEmpty(firstTextFromNote))
                                            {
                                                field.Value = string.Empty;
                                                continue;
                                            }

                                            // document.JsonContent still holds the content saved
                                            // before this update, because it is only replaced
                                            // after the loop. The helper therefore compares the
                                            // previous content of this document with the matched
                                            // one.
                                            string matchingValue = JsonContentHelper.GetMatchingValueFromJsonContent(
                                                document.JsonContent,
                                                matchedDocument.JsonContent,
                                                firstTextFromNote);
                                            field.Value = matchingValue;
                                        }
                                        else
                                        {
                                            field.Value = string.Empty;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        field.Value = string.Empty;
                                    }
                                }
                                // Rule 6 reads end-of-file records. Like rule 5, it takes the
                                // most recently created storage unit of the archive.
                                if (firstText == "6")
                                {
                                    try
                                    {
                                        // The archive is fetched again for each rule 6 field;
                                        // nothing is cached between fields or rules.
                                        var archive = await _archivesRepository.All(true).FirstOrDefaultAsync(a => a.Id == document.FolderId);
                                        if (archive != null && archive.FolderClId != null)
                                        {
                                            var storageUnit = await _storageUnitRepository.All(true)
                                                .Where(su => su.ArchiveId == archive.FolderClId)
                                                .OrderByDescending(su => su.CreatedAt)
                                                .FirstOrDefaultAsync();

                                            if (storageUnit == null)
                                            {
                                                field.Value = string.Empty;
                                                continue;
                                            }

                                            // Only the first end-document record of the chosen
                                            // storage unit is used; no ordering is applied to
                                            // choose between several.
                                            var endDocument = await _endDocumentRepository.All(true)
                                                .Where(ed => ed.StorageUnitId == storageUnit.Id)
                                                .FirstOrDefaultAsync();

                                            if (endDocument == null)
                                            {
                                                field.Value = string.Empty;
                                                continue;
                                            }

                                            var noteText = (field.Note ?? string.Empty).Trim();
                                            switch (noteText)
                                            {
                                                case "ĐVBQ số":
                                                    field.Value = storageUnit.Number?.ToString() ?? string.Empty;
                                                    break;
                                                case "Tổng số trang":
                                                    field.Value = endDocument.TotalPages?.ToString() ?? string.Empty;
                                                    break;
                                                case "Số trang từ":
                                                    // FromPage and ToPage are written with a plain
                                                    // ToString, so they always give a number. Nullable
                                                    // values such as TotalPages and IndexPages give an
                                                    // empty string when unset.
                                                    field.Value = endDocument.FromPage.ToString();
                                                    break;
                                                case "Số trang đến":
                                                    field.Value = endDocument.ToPage.ToString();
                                                    break;
                                                case "Các trang trùng số":
                                                    field.Value = endDocument.DuplicatePages ?? string.Empty;
                                                    break;
                                                case "Các trang khuyết số":
                                                    field.Value = endDocument.MissingPages ?? string.Empty;
                                                    break;
                                                case "Số trang mục lục":
                                                    field.Value = endDocument.IndexPages?.ToString() ?? string.Empty;
                                                    break;
                                                case "Tình trạng vật lý":
                                                    field.Value = endDocument.PhysicalCondition ?? string.Empty;
                                                    break;
                                                default:
                                                    field.Value = string.Empty;
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            field.Value = string.Empty;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        field.Value = string.Empty;
                                    }
                                }
                                // Rules 2 and 3 build the value from pieces of the file name
                                // described by the sample configuration's FileNameStructure. If
                                // that configuration is missing, null is passed to
                                // MapFileNameValues.
                                if (firstText == "2" || firstText == "3")
                                {
                                    try
                                    {
                                        string? fileNameStructure = null;
                                        if (document.SampleConfigDocumentId.HasValue)
                                        {
                                            var matchingConfig = await _sampleConfigDocumentRepository.All(true)
                                            .Where(x => x.Id == document.SampleConfigDocumentId.Value)
                                            .Select(x => new { x.FileNameStructure })
                                            .FirstOrDefaultAsync();
                                            fileNameStructure = matchingConfig?.FileNameStructure;
                                        }

                                        // Each token pairs a flag with a payload: true means the
                                        // payload is a key into the file-name values, false means
                                        // it is literal text from the Note.
                                        var tokenOrders = FileNameStructureHelper.ExtractTokenOrder(field.Note);
                                        var fileName = document.FileName ?? string.Empty;
                                        var fileNameValues = FileNameStructureHelper.MapFileNameValues(fileNameStructure, fileName);

                                        // When the Note yields no tokens, the OCR value is kept as
                                        // it came in. An exception in this block also leaves it
                                        // unchanged, unlike rules 4 to 6, which clear it.
                                        if (tokenOrders != null && tokenOrders.Count > 0)
                                        {
                                            var result = new StringBuilder();
                                            foreach (var tokenOrder in tokenOrders)
                                            {
                                                if (tokenOrder.Item1) // Is dynamic token
                                                {
                                                    // return number in note from fileNameValues dictionary
                                                    var index = tokenOrder.Item2;
                                                    // A dynamic token with no value, or an empty one, is
                                                    // dropped silently. For example, a literal "HS-"
                                                    // followed by a key that maps to "015" gives
                                                    // "HS-015"; if the key is absent the result is just
                                                    // "HS-".
                                                    if (fileNameValues.TryGetValue(index, out var value) && !string.IsNullOrEmpty(value))
                                                    {
                                                        result.Append(value);
                                                    }
                                                }
                                                else // Is static text
                                                {
                                                    // return static text in note
                                                    result.Append(tokenOrder.Item2);
                                                }
                                            }
                                            field.Value = result.ToString();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }

                            }
                        }
                        // The fields are stored with all rewritten values, replacing whatever
                        // JsonContent held before. NumberPage is taken from the same payload.
                        document.JsonContent = JsonConvert.SerializeObject(req.data.json.fields);
                        document.NumberPage = req.data.json.pages_number;

                        // UserScan and ScanAt change only when the payload names a creator. ScanAt
                        // stays as before if created_at cannot be parsed.
                        if (!string.IsNullOrEmpty(req.data.creator))
                        {
                            document.UserScan = req.data.creator;
                            var creatdate = ParseCreatedAt(req.data.created_at);
                            if (creatdate.HasValue) document.ScanAt = creatdate.Value;
                        }
                    }
                    else
                    {
                        // On failure the status is set, but the payload fields are not stored.
                        document.OcrStatus = StatusOcr.Error;
                    }
                    try
                    {
                        // A notification is sent only when the document records an OCR user. Its
                        // status text and message both follow error_code, so a failed recognition
                        // is reported as an error.
                        if (document.UserOcr.HasValue)
                        {
                            var messageMail = new DtoNotificationDocumentQueue()
                            {
                                UserId = (long)document.UserOcr,
                                Status = req.meta.error_code == 200 ? "success" : "error",
                                Message = $"Nhận dạng file {document.FileName} {(req.meta.error_code == 200 ? "thành công" : "thất bại")}!",
                                DocumentId = document.Id
                            };
                            // The send runs without being awaited, before the commit below. A
                            // failure inside the task is not caught by the surrounding try. The
                            // notification can go out even if saving then fails.
                            _ = Task.Run(async () =>
                            {
                                await _producer.SendDocumentNotification(messageMail);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // This catch covers building the message and starting the task, not the
                        // send itself.
                        _logger.LogError(
                                    $"Có lỗi xảy ra khi gửi thông báo đến queue notiofication ocr: {ex.Message}");
                    }
                    // The update is written without a user attribution: the id is nulled and the
                    // name set to an empty string before saving.
                    document.UpdatedById = null;
                    document.UpdatedBy = "";
                    _entityRepo.Update(document);
                    // If the commit throws, the outer catch returns 500 and the success log and
                    // response fields below are not reached.
                    await _unitOfWork.CommitChangesAsync();
                    _logger.LogInformation($"Nhận được dữ liệu ocr CL tư id={document.Id} thành công!");
                    // The copied error code and message are replaced two lines later. A found and
                    // saved document always ends with meta 200, including when the OCR result was
                    // an error.
                    response.meta.error_code = req.meta.error_code;
                    response.meta.error_message = req.meta.error_message;
                    // The tracked entity itself is returned as data, with the JsonContent and
                    // status just saved.
                    response.data = document;

                    response.meta = new Meta(200, "Thành công!");

                }

            }
            catch (Exception ex)
            {
                // Any exception that escapes, including database and commit errors, becomes a 500
                // whose message carries the exception text.
                response.meta = new Meta(500, "Có lỗi xảy ra: " + ex.Message);
            }

            // When the id matches no document, the response goes back as constructed, with no data
            // and no meta assigned here.
            return response;
        }
    }
}
