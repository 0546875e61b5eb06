/*
 * Builds two dashboard summaries for the caller's company from the document repository: document
 * counts by workflow state, and archived storage sizes converted from bytes to megabytes. Both
 * methods work the same way. They filter the repository, compute the aggregates in memory and wrap
 * them in an anonymous object placed in DefaultResponse.data with a 200 meta. Any exception is
 * logged and turned into a 500 meta that carries the exception message. Neither method awaits
 * anything, so each runs to completion synchronously and returns an already completed task.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Repositories;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.Extensions.Logging;
using MassTransit;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Counts are independent of each other, so one document can add to several of them; for
        /// example, a signed and archived document raises both DocumentsSigned and
        /// DocumentsArchived. Only the caller's companyId is read from the claims.
        /// </summary>
        public async Task<DefaultResponse> GetDocumentStatistics(UserClaims userClaims)
        {
            // The response is created before the try block so the catch branch can still fill its
            // meta.
            DefaultResponse def = new();

            try
            {
                // Lấy toàn bộ danh sách hồ sơ theo quyền của người dùng
                var documents = _entityRepo.All(true)
                    .Where(d => d.CompanyId == userClaims.companyId && d.Status != (int)ApiEnums.Status.DELETE)
                    .AsEnumerable();  // Chuyển sang client-side để dùng IsUnassigned

                // Tính toán các chỉ số thống kê
                var totalDocuments = documents.Count();
                // documents is a deferred sequence, not a list, so each Count call here enumerates
                // it again and re-runs the repository query. IsUnassigned is then evaluated in
                // memory.
                var documentsUnassigned = documents.Count(d => d.IsUnassigned);
                // A document waits for OCR when it is WAITING, or when it is in ERROR with
                // ErrorOcrCount of 1 or 2. An ERROR document with 0 errors, or with 3 or more, is
                // not counted.
                var documentsWaitingForOcr = documents.Count(d =>
                    d.OcrStatus == (int)ApiEnums.StatusOcr.WAITING ||
                    (d.ErrorOcrCount > 0 && d.ErrorOcrCount < 3 && d.OcrStatus == (int)ApiEnums.StatusOcr.ERROR));
                // Both the SIGNATURE and PARAPH stages count as awaiting signature.
                var documentsWaitingForSignature = documents.Count(d =>
                    d.Stage == (int)ApiEnums.StageDocument.SIGNATURE ||
                    d.Stage == (int)ApiEnums.StageDocument.PARAPH);
                // The == true comparisons count only flags that are true; a null value, where the
                // property allows one, is not counted.
                var documentsSigned = documents.Count(d => d.IsSigned == true);
                var documentsEncrypted = documents.Count(d => d.IsEncrypted == true);
                var documentsArchived = documents.Count(d => d.IsArchived == true);

                // Tạo đối tượng kết quả
                var result = new
                {
                    TotalDocuments = totalDocuments,
                    DocumentsWaitingForOcr = documentsWaitingForOcr,
                    DocumentsUnassigned = documentsUnassigned,
                    DocumentsWaitingForSignature = documentsWaitingForSignature,
                    DocumentsSigned = documentsSigned,
                    DocumentsEncrypted = documentsEncrypted,
                    DocumentsArchived = documentsArchived
                };

                // Property names of the anonymous object become the field names the client
                // receives.
                def.data = result;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, not the exception object, so the stack trace does not
                // reach the log.
                _logger.LogError($"Lỗi khi lấy thống kê hồ sơ: {ex.Message}");
                // data is not set on this path; the client gets the raw exception message in meta.
                def.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            return def;
        }

        /// <summary>
        /// Sizes are summed from the Size field, divided by 1024 * 1024 and rounded to two
        /// decimals. A missing Size counts as 0 in the list-based sums.
        /// </summary>
        public async Task<DefaultResponse> GetStorageStatistics(UserClaims userClaims)
        {
            DefaultResponse def = new();

            try
            {
                // Lấy tất cả hồ sơ (bao gồm IsUnassigned = false) để tính mlDocument và mlOriginal
                var allDocuments = _entityRepo.All(true)
                    .Where(d => d.CompanyId == userClaims.companyId &&
                               d.Status != (int)ApiEnums.Status.DELETE &&
                            d.IsArchived == true)
                    .AsEnumerable();  // Chuyển sang client-side

                // Lấy hồ sơ đã được gán OCR
                var archiveOcrDocuments = allDocuments
                    .Where(d => (d.OcrStatus == (int)ApiEnums.StatusOcr.COMPLETED || d.OcrStatus == (int)ApiEnums.StatusOcr.THROUGH)
                                && d.IsUnassigned == false
                                && d.Status != (int)ApiEnums.Status.DELETE)
                    .ToList();

                // Tính toán mlDocument (Tổng dung lượng OCR/eOffice/ePublic, kích thước trước khi ký lưu trữ)
                var mlDocumentSize = archiveOcrDocuments.Sum(d => d.Size ?? 0);
                // Worked example: 5,242,880 bytes / 1,048,576 = 5.0 MB, and 1,000,000 bytes gives
                // 0.95 after rounding.
                var mlDocumentSizeInMB = Math.Round((double)mlDocumentSize / (1024 * 1024), 2);

                // This sum starts from All(false) rather than from allDocuments. Its only
                // conditions are non-deleted status, archived, the NoOcr archive type and
                // IsUnassigned == true, and it is evaluated by the repository query instead of in
                // memory.
                var mlDocumentNoOCR = _entityRepo.All(false).Where(
                    x => x.Status != (int)ApiEnums.Status.DELETE
                    && x.IsArchived == true
                    && x.ArchiveType == (int)ApiEnums.ArchiveType.NoOcr
                    && x.IsUnassigned == true).Sum(d => d.Size);
                // Same MB conversion and rounding as mlDocumentSizeInMB.
                var mlDocumentNoOCRInMB = Math.Round((double)mlDocumentNoOCR / (1024 * 1024), 2);
                // Tính toán mlOriginal (Tổng dung lượng gốc, kích thước ban đầu)
                var mlOriginalSize = archiveOcrDocuments.Sum(d => d.Size ?? 0);
                // mlOriginalSize sums the same list and the same Size field as mlDocumentSize, so
                // the two values are equal.
                var mlOriginalSizeInMB = Math.Round((double)mlOriginalSize / (1024 * 1024), 2);
                // The conditions match mlDocumentNoOCR exactly, so the two sums are equal.
                var sizeNoOCR = _entityRepo.All(false).Where(
                    x => x.Status != (int)ApiEnums.Status.DELETE
                    && x.IsArchived == true
                    && x.ArchiveType == (int)ApiEnums.ArchiveType.NoOcr
                    && x.IsUnassigned == true).Sum(d => d.Size);
                var sizeNoOCRInMB = Math.Round((double)sizeNoOCR / (1024 * 1024), 2);
                // Demo data cho eOffice và ePublic
                var mlEOfficeSize = 0.0; // GB
                // The eOffice and ePublic figures are fixed at 0.0 in every response.
                var mlPublicSize = 0.0;  // GB

                // Tạo đối tượng kết quả theo format yêu cầu
                var result = new
                {
                    mlDocumentNoOCR = mlDocumentNoOCRInMB,
                    mlDocument = mlDocumentSizeInMB,
                    mlEOffice = mlEOfficeSize,
                    mlPublic = mlPublicSize,
                    mlOriginal = mlOriginalSizeInMB,
                    sizeNoOCR,
                    sizeOCR = mlOriginalSizeInMB
                };

                // mlOriginal and sizeOCR carry the same MB value, while sizeNoOCR is placed in the
                // object as the raw sum.
                def.data = result;
                def.meta = new Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Lỗi khi lấy thống kê dung lượng: {ex.Message}");
                // Same 500 shape as the document statistics error path.
                def.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            return def;
        }

    }
}
