/*
 * Maps OCR output carried in a ResponseApi onto archive Document metadata. Each method runs the
 * same pipeline: extract fields from req.Data, build a model from them, pass it through a rename
 * step, then copy the renamed values onto a Document and log every stage as indented JSON.
 * CreateDocument and InsertDocument build a new Document, and InsertDocument also turns text
 * values into lookup ids through _documentRepository. UpdateMetadataDocument instead loads an
 * existing Document, overwrites its metadata and writes two audit entries. Date strings are
 * normalized so that a leading "00/" becomes "01/", and in the last two methods a bare four-digit
 * year becomes 1 January of that year.
 */
using ALSAVAN.Ocr.Api.Constants;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories.Interface;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Helper;
using ALSAVAN.Shared.Common.ViewModels.Common;
using System.Text.Json;

namespace ALSAVAN.Ocr.Api.Services;

public partial class DocumentService : IDocumentService
{
    /// <summary>
    /// Builds a Document from the OCR data for folder id. The extraction, model, rename and
    /// language lookup steps run before the try block, so any exception they raise reaches the
    /// caller instead of producing a failure response.
    /// </summary>
    public async Task<DefaultResponse> CreateDocument(ResponseApi req, int id)
    {
        // Log prefix shared by every log line in this call; it embeds the whole request as
        // indented JSON plus its RequestId, so each entry can be traced back to the request.
        var infoAdd = $"[OCR-AddDocumentInformationArchives]|param={JsonSerializer.Serialize(req, new JsonSerializerOptions { WriteIndented = true })}|requestId={req.RequestId}";
        var res = new DefaultResponse
        {
            Status = false,
            MsgCode = 500,
            MessageError = DocumentConstant.ADD_DOCUMENT_ERROR
        };

        // id is passed both as the extraction context and later as FileFolderId, so the fields are
        // tied to that folder.
        var dbFields = ExtractFieldsFromRequest(req.Data, id);
        _logger.LogInformation("{infoAdd} DBFields: {values}", infoAdd, JsonSerializer.Serialize(dbFields, new JsonSerializerOptions { WriteIndented = true }));

        // The generated model is what the rename step works on; the raw fields are only logged
        // after this point.
        var modelDoc = Article.GenerateModelArticle(dbFields);
        _logger.LogInformation("{infoAdd} ModelDoc: {values}", infoAdd, JsonSerializer.Serialize(modelDoc, new JsonSerializerOptions { WriteIndented = true }));

        // docName may be null, which is why the initializer below reads every value through ?. and
        // leaves those properties null.
        var docName = await RenameDocument(modelDoc, id);
        _logger.LogInformation("{infoAdd} DocNameAfterRenaming: {values}", infoAdd, JsonSerializer.Serialize(docName, new JsonSerializerOptions { WriteIndented = true }));

        // The date rule only fires for 8-character strings starting with "00/"; Replace swaps
        // every "00/" in the string, so "00/05/21" becomes "01/05/21" and "00/00/21" becomes
        // "01/01/21". ProfileCode and OfInformationName join parts with single spaces and Trim
        // only the ends, so with Title "A", Content "B" and the middle parts null, ProfileCode is
        // "A   B" with three inner spaces, and it is "" when all parts are null.
        var doc = new Document
        {
            StorageDocumentType = 2,
            StorageDocumentId = 7,
            FileFolderId = id,
            DateMonthDayYear =
                docName?.Date != null && docName.Date.StartsWith("00/") && docName.Date.Length == 8
                    ? docName.Date.Replace("00/", "01/")
                    : docName?.Date,
            YearRange = docName?.YearRange,
            Notation = docName?.DocumentCode,
            IssuingUnit = docName?.IssuingUnit,
            SubjectInformation = docName?.Content,
            LanguageType = "vi-VN",
            LanguageIds = await _documentRepository.GetLanguagesId("vi-VN"),
            Keyword = docName?.Keyword,
            TableOfContents = docName?.TableOfContents,
            SignerPosition = docName?.SignerPosition,
            SignerName = docName?.SignerName,
            AuthorType = docName?.AuthorType,
            Author = docName?.Author,
            PromulgationTypeId = docName?.PromulgationTypeId,
            PromulgationTypeValue = docName?.PromulgationTypeValue,
            LevelAccessId = docName?.LevelAccessId,
            LevelAccess = docName?.LevelAccess,
            SecurityLevelId = docName?.SecurityLevelId,
            SecurityLevel = docName?.SecurityLevel,
            PersonalInformation = docName?.PersonalInformation,
            NumberPaperDocumentAttached = docName?.NumberPaperDocumentAttached,
            ElectronicDocumentType = docName?.ElectronicDocumentType,
            Note = docName?.Note,
            Status = 1,
            UploadFolder = docName?.UploadFolder,

            NumberOddLeaf = docName?.NumberOddLeaf,
            NumberEvenLeaf = docName?.NumberEvenLeaf,
            TotalLeaf = docName?.TotalLeaf,
            TotalPage = string.Empty,

            ProfileCode = $"{docName?.Title} {docName?.SubjectHeadingsCode} {docName?.Note} {docName?.Content}".Trim(),

            SignerDay = docName?.SignerDay,
            SignerMonth = docName?.SignerMonth,
            SignerYear = docName?.SignerYear,

            MaintenanceRegime = docName?.MaintenanceRegime,
            SecurityIssuedBy = docName?.SecurityIssuedBy,
            OfInformation = docName?.OfInformation,
            OfInformationName = $"{docName?.IssuingUnit} {docName?.SenderStatus} {docName?.Keyword} {docName?.Recipient} {docName?.Note}".Trim()
        };

        // Only the serialization of doc for logging runs inside this try, and success is returned
        // right after it.
        try
        {
            _logger.LogInformation("{infoAdd} Data: {values}", infoAdd, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));
            res = new DefaultResponse
            {
                Status = true,
                MsgCode = 200
            };
            return res;
        }
        catch (Exception ex)
        {
            var messageResult = DocumentConstant.ADD_DOCUMENT_EXCEPTION;

            // Logs the innermost exception message, the stack trace (in the slot labelled JSON
            // data) and the request id.
            _logger.LogError("{infoAdd} Exception {message} | JSON data: {json}|RequestId: {requestId}", infoAdd, ex.GetBaseException().Message, ex.StackTrace, req.RequestId);

            res = new DefaultResponse
            {
                Status = false,
                MessageError = messageResult
            };
            return res;
        }
    }

    /// <summary>
    /// Like CreateDocument, but targets archive archiveId and resolves type, author, promulgation
    /// and security values to lookup ids. Any exception thrown after the two repository reads ends
    /// in a default-constructed response, not an explicit failure.
    /// </summary>
    public async Task<DefaultResponse> InsertDocument(ResponseApi req, int archiveId)
    {
        // Both reads run before the try block, so a repository failure here propagates to the
        // caller.
        var namingArchive = await _documentRepository.GetNamingArchive();
        var archive = await _documentRepository.GetArchive(archiveId);
        var infoAdd = $"[OCR-AddDocumentInformationArchives]|param={JsonSerializer.Serialize(req, new JsonSerializerOptions { WriteIndented = true })}";

        try
        {
            // The field extraction is keyed by archiveId here, the same id later stored as
            // FileFolderId.
            var dbFields = ExtractFieldsFromRequest(req.Data, archiveId);
            _logger.LogInformation("{infoAdd} DBFields: {value}", infoAdd, JsonSerializer.Serialize(dbFields, new JsonSerializerOptions { WriteIndented = true }));

            var modelDoc = InsertArticle.GenerateModelArticle(dbFields);
            _logger.LogInformation("{infoAdd} ModelDoc: {value}", infoAdd, JsonSerializer.Serialize(modelDoc, new JsonSerializerOptions { WriteIndented = true }));

            // Unlike CreateDocument, the initializer below reads docName without ?. after the
            // date, so a null result throws and lands in the outer catch.
            var docName = await InsertRenameDocument(modelDoc, archiveId);
            _logger.LogInformation("{infoAdd} RenameDocument: {value}", infoAdd, JsonSerializer.Serialize(docName, new JsonSerializerOptions { WriteIndented = true }));

            // Normalizes the OCR date before it is stored; null or empty values pass through
            // unchanged.
            var dateMonthDayYear = docName?.Date;

            if (!string.IsNullOrEmpty(dateMonthDayYear))
            {
                // A year-only value is expanded to the first day of that year, for example "1998"
                // becomes "01/01/1998".
                if (dateMonthDayYear.Length == 4)
                {
                    dateMonthDayYear = $"01/01/{dateMonthDayYear}";
                }
                else if (dateMonthDayYear.StartsWith("00/") && dateMonthDayYear.Length == 8)
                {
                    dateMonthDayYear = dateMonthDayYear.Replace("00/", "01/");
                }
                else
                {
                    dateMonthDayYear = docName.Date;
                }
            }

            var serialNumberDocument = GenerateSerialNumberService.GenerateSerialNumberDocument(namingArchive, archive);

            // The awaited lookups inside the initializer run one after another in the order
            // written. Each one passes a text value from docName (RestrictedModeType, AuthorType,
            // PromulgationTypeValue, SecurityLevel) to GetLookupId together with its source type,
            // and stores the id that comes back.
            var doc = new Document
            {
                StorageDocumentType = 2, // Thuộc tính 
                StorageDocumentId = 7,
                FileFolderId = archiveId, // Id hồ sơ 
                DateMonthDayYear =
                    dateMonthDayYear != null && dateMonthDayYear.StartsWith("00/") && dateMonthDayYear.Length == 8
                    ? dateMonthDayYear.Replace("00/", "01/")
                    : dateMonthDayYear,

                YearRange = docName.YearRange, // Niên đại
                Notation = docName.DocumentCode, // Số ký hiệu
                IssuingUnit = docName.IssuingUnit, // Cơ quan ban hành
                SubjectInformation = docName.Content, // Trích yếu nội dung
                Signer = docName.SignerName,
                LanguageType = "vi-VN", // Ngôn ngữ
                LanguageIds = await _documentRepository.GetLanguagesId("vi-VN"), // Ngôn ngữ Id
                Keyword = docName.Keyword, // Từ khóa
                TableOfContents = docName.TableOfContents, // Mục lục
                SignerPosition = docName.SignerPosition, // Chức vụ người ký
                RestrictedModeType = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.CheDoSuDung, docName.RestrictedModeType), // Hình thức sử dụng định danh
                RestrictedModeTypeValue = docName.RestrictedModeTypeValue,
                ValueOrigin = string.Empty,
                AuthorType = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.LoaiTacGia, docName.AuthorType), // Loại tác giả
                Author = docName.Author, // Tác giả
                PromulgationTypeId = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.LoaiBanHanh, docName.PromulgationTypeValue),
                PromulgationTypeValue = docName.PromulgationTypeValue,
                SecurityLevelId = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.MucDo, docName.SecurityLevel),
                PersonalInformation = docName.PersonalInformation,
                PersonalInformationValues = docName.PersonalInformationValues,
                NumberPaperDocumentAttached = docName.NumberPaperDocumentAttached,
                ElectronicDocumentType = docName.ElectronicDocumentType,
                Note = docName.Note,
                Status = 1,
                UploadFolder = docName.UploadFolder,

                NumberOddLeaf = docName.NumberOddLeaf,
                NumberEvenLeaf = docName.NumberEvenLeaf,
                
                ProfileCode = $"{docName.Title} {docName.SubjectHeadingsCode} {docName.Note} {docName.Content}".Trim(),
                SignerDay = docName.SignerDay,
                SignerMonth = docName.SignerMonth,
                SignerYear = docName.SignerYear,

                MaintenanceRegime = docName.MaintenanceRegime,
                SecurityIssuedBy = docName.SecurityIssuedBy,
                OfInformation = docName.OfInformation,
                OfInformationName = $"{docName.IssuingUnit} {docName.SenderStatus} {docName.Keyword} {docName.Recipient} {docName.Note}".Trim()
            };

            // Logging the finished entity is the last step before the success response.
            _logger.LogInformation("{infoAdd} ModelInsertDocument: {value}", infoAdd, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));

            try
            {
                var result = new DefaultResponse
                {
                    Status = true,
                    MsgCode = 200
                };
                return result;
            }
            catch (Exception ex)
            {
                var messageResult = DocumentConstant.ADD_DOCUMENT_EXCEPTION;

                _logger.LogError("{infoAdd} error_messages={message}|Request={request}|RequestId={requestId}", infoAdd, ex.GetBaseException().Message, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }), req.RequestId);
                var resu = new DefaultResponse
                {
                    Status = false,
                    MessageError = messageResult,
                    Message = "Unable to save data to database, please try again later"
                };

                return resu;
            }
        }
        catch (Exception ex)
        {
            // Logs the innermost message, then the stack trace serialized as a JSON string under
            // the Request label; execution then falls through to the return below.
            _logger.LogError("{infoAdd} Exception: {message}|Request: {req}", infoAdd, ex.GetBaseException().Message, JsonSerializer.Serialize(ex.StackTrace, new JsonSerializerOptions { WriteIndented = true }));
        }

        // Reached only from the outer catch, so callers get a freshly constructed DefaultResponse
        // instead of the Status true, code 200 one.
        return new DefaultResponse();
    }

    /// <summary>
    /// Updates the metadata of existing document id in place from OCR data and records the change
    /// twice in the audit log under the tags "UpdateByOcrIndex" and "UpdateByOcr".
    /// </summary>
    public async Task<DefaultResponse> UpdateMetadataDocument(ResponseApi req, int id)
    {
        // These loads must come first and in this order, because the archive is found through the
        // loaded document's FileFolderId. They sit outside the try, so if doc were null the
        // property access would throw straight to the caller.
        var namingArchive = await _documentRepository.GetNamingArchive();
        var doc = await _documentRepository.GetDocument(id);
        var archive = await _documentRepository.GetArchive(doc.FileFolderId);
        var infoAdd = $"[OCR-UpdateDocumentInformationArchives]|param={JsonSerializer.Serialize(req, new JsonSerializerOptions { WriteIndented = true })}";
        try
        {
            // Here id is the document id, not an archive id as in InsertDocument.
            var dbFields = ExtractFieldsFromRequest(req.Data, id);
            _logger.LogInformation("{infoAdd} DBFields: {value}", infoAdd, JsonSerializer.Serialize(dbFields, new JsonSerializerOptions { WriteIndented = true }));

            var modelDoc = UpdateDocument.GenerateModelDocument(dbFields);
            _logger.LogInformation("{infoAdd} ModelDoc: {value}", infoAdd, JsonSerializer.Serialize(modelDoc, new JsonSerializerOptions { WriteIndented = true }));

            var docName = await UpdateRenameDocument(modelDoc, id);
            _logger.LogInformation("{infoAdd} DocName: {value}", infoAdd, JsonSerializer.Serialize(docName, new JsonSerializerOptions { WriteIndented = true }));

            // Same date normalization as InsertDocument: "2005" becomes "01/01/2005", "00/03/05"
            // becomes "01/03/05", and other values are kept.
            var dateMonthDayYear = docName?.Date;

            if (!string.IsNullOrEmpty(dateMonthDayYear))
            {
                if (dateMonthDayYear.Length == 4)
                {
                    dateMonthDayYear = $"01/01/{dateMonthDayYear}";
                }
                else if (dateMonthDayYear.StartsWith("00/") && dateMonthDayYear.Length == 8)
                {
                    dateMonthDayYear = dateMonthDayYear.Replace("00/", "01/");
                }
                else
                {
                    dateMonthDayYear = docName.Date;
                }
            }

            var serialNumberDocument = GenerateSerialNumberService.GenerateSerialNumberDocument(namingArchive, archive);

            // Assignments overwrite the loaded values directly, so a null docName or a missing
            // field clears the stored value instead of keeping it.
            doc.DateMonthDayYear = dateMonthDayYear;
            doc.YearRange = docName?.YearRange; // Niên đại
            doc.Notation = docName?.DocumentCode; // Số ký hiệu
            doc.IssuingUnit = docName?.IssuingUnit; // Cơ quan ban hành
            doc.SubjectInformation = docName?.Content; // Trích yếu nội dung
            // SignerName is read without ?., so a null docName throws here and goes to the catch
            // at the end, leaving the remaining fields unassigned.
            doc.Signer = docName.SignerName; // Người ký (Name)
            doc.Keyword = docName?.Keyword; // Từ khóa
            doc.TableOfContents = docName?.TableOfContents; // Mục lục
            doc.SignerPosition = docName?.SignerPosition; // Chức vụ người ký
            // The lookup key here is RestrictedModeTypeValue, and the raw value is also kept on
            // the entity.
            doc.RestrictedModeType = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.CheDoSuDung, docName?.RestrictedModeTypeValue); // Hình thức sử dụng định danh
            doc.RestrictedModeTypeValue = docName.RestrictedModeTypeValue;
            doc.ValueOrigin = string.Empty;
            doc.AuthorType = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.LoaiTacGia, docName?.AuthorType); // Loại tác giả
            doc.Author = docName?.Author; // Tác giả
            doc.PromulgationTypeId = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.LoaiBanHanh, docName?.PromulgationTypeValue); // Loại văn bản
            doc.PromulgationTypeValue = docName?.PromulgationTypeValue;
            doc.LevelAccess = docName?.LevelAccess;
            int secLevelId;
            // A SecurityLevelId that parses as an integer is used directly, so "3" gives 3.
            // Anything else, including a null docName, falls back to looking up the SecurityLevel
            // text under MucDo.
            if (docName?.SecurityLevelId is not null && int.TryParse(docName.SecurityLevelId, out secLevelId))
            {
                doc.SecurityLevelId = secLevelId;
            }
            else
            {
                doc.SecurityLevelId = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.MucDo, docName?.SecurityLevel);
            }
            doc.PersonalInformation = docName?.PersonalInformation;
            doc.PersonalInformationValues = docName.PersonalInformationValues;
            doc.NumberPaperDocumentAttached = docName?.NumberPaperDocumentAttached;
            doc.ElectronicDocumentType = docName?.ElectronicDocumentType;
            doc.Note = docName?.Note;
            doc.Status = 1;
            doc.UploadFolder = docName?.UploadFolder;

            doc.NumberOddLeaf = docName?.NumberOddLeaf;
            doc.NumberEvenLeaf = docName?.NumberEvenLeaf;
            doc.TotalLeaf = docName?.TotalLeaf;

            doc.ProfileCode = $"{docName?.Title} {docName?.SubjectHeadingsCode} {docName?.Note} {docName?.Content}".Trim();

            doc.SignerDay = docName?.SignerDay;
            doc.SignerMonth = docName?.SignerMonth;
            doc.SignerYear = docName?.SignerYear;

            doc.MaintenanceRegime = docName?.MaintenanceRegime;
            // SecurityIssuedBy is stored as a lookup id resolved under DonViBanHanh, not as the
            // raw OCR text.
            doc.SecurityIssuedBy = await _documentRepository.GetLookupId(Constants.LookupSourceTypes.DonViBanHanh, docName?.SecurityIssuedBy);
            doc.OfInformation = docName?.OfInformation;
            // Unlike the other two methods, OfInformationName comes from a repository lookup on
            // OfInformation instead of joining fields into one string.
            doc.OfInformationName = await _documentRepository.GetLookupOfInformation(docName?.OfInformation);

            _logger.LogInformation("{infoAdd} ModelUpdateDocument: {value}", infoAdd, JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true }));

            // Writes the first audit record for this document with the user, approval and request
            // details from req; the second call below repeats it under the other tag, and both run
            // only if every earlier step succeeded.
            var updatedByIndex = await _documentRepository.LogInsertUserUpdateDoc(
                req.InputUserId,
                req.InputUserName,
                id,
                "UpdateByOcrIndex",
                "UpdateByOcrIndex",
                req.RequestId,
                req.InvoiceNo,
                req.ApproveUserId,
                req.ApproveUserName,
                req.RequestStatus,
                req.RequestMessage);

            var updatedByActual = await _documentRepository.LogInsertUserUpdateDoc(
                req.InputUserId,
                req.InputUserName,
                id,
                "UpdateByOcr",
                "UpdateByOcr",
                req.RequestId,
                req.InvoiceNo,
                req.ApproveUserId,
                req.ApproveUserName,
                req.RequestStatus,
                req.RequestMessage);

            // The response returned after both audit rows are written has Status true and code
            // 200.
            var result = new DefaultResponse
            {
                Status = true,
                MsgCode = 200
            };

            return result;
        }
        catch (Exception ex)
        {
            // Any exception in the try, including one from a null docName or a failed lookup, is
            // logged at Information level with its innermost message and stack trace.
            _logger.LogInformation("{infoAdd} Exception: {message}|StackTrace: {stackTrace}", infoAdd, ex.GetBaseException().Message, ex.StackTrace);
        }
        // Reached only after an exception, so the caller gets a default-constructed
        // DefaultResponse instead of the success response.
        return new DefaultResponse();
    }
}
