/*
 * Builds document API responses: the general JSON document for an archive folder, per-company
 * document counts, and one document together with its sibling documents. Each method catches its
 * own exceptions and reports the outcome through the meta of a DefaultResponse instead of
 * throwing. So the 404 CommonException raised inside a method ends in that method's catch and
 * yields the 500 meta. All reads here use AsNoTracking.
 */
using ALSAVAN.Shared.Common.Bases;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AutoMapper;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.Constants;
using Newtonsoft.Json;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Shared.Common;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Loads archive id and the sample config items of idt, then builds the folder's
        /// JsonGenaral document request: a new one when none exists, otherwise the mapped existing
        /// one with its JSON regenerated.
        /// </summary>
        public async Task<DefaultResponse> GetDataDocArc(ArchiveRequest comp, int id, int idt)
        {
            var response = new DefaultResponse();
            try
            {
                var Arc = await _archivesRepository.All(true).AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
                if (Arc == null)
                {
                    throw new CommonException("Không tìm thấy!", 404);
                }
                // Items are sorted by Order before being handed to GenarateJsonDataArc, so the
                // generated JSON follows that order.
                var samDoc = await _sampleConfigItemDocumentRepository.All(true).AsNoTracking().Where(x => x.SampleConfigDocumentId == idt).OrderBy(e => e.Order).ToListAsync();
               
                var request = new DocumentRequest();

                
                var doc = await _entityRepo.All(true)
                    .AsNoTracking().FirstOrDefaultAsync(p => p.FolderId == id
                    && p.Type == ALSAVAN.Shared.Common.Enums.ApiEnums.TypeDocument.JsonGenaral);
                if (doc == null)
                {
                    // Inside this initializer, request.FileName still reads the instance created
                    // above, because request is only reassigned after the initializer finishes.
                    request = new DocumentRequest
                    {
                       Id = 0,
                       FolderId = id,
                       FileName = "",
                       Path = Arc.Name+ "/" + request.FileName,

                       Type = ALSAVAN.Shared.Common.Enums.ApiEnums.TypeDocument.JsonGenaral,
                       SampleConfigDocumentId = idt,

                       JsonContent = "",
                       JsonGeneralData = "",

                       OcrStatus = ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr.NotConfigure,
                       CheckStatus = ALSAVAN.Shared.Common.Enums.ApiEnums.StatusCheck.Processing,

                       CreatedAt = DateTime.Now,
                       CreatedBy = "",
                       CreatedById = 0,

                       UpdatedAt = DateTime.Now,
                       UpdatedBy = "",
                       UpdatedById = 0,

                       CompanyId = 0,
                       IsCheck1=Arc.IsCheck1 ,
                   };
                    // A missing NumberPage or NumberFile becomes 0, and an empty existing content
                    // is passed because no document exists yet.
                    string jsonContent = await GenarateJsonDataArc( Arc.Name, Arc.NumberPage??0,Arc.NumberFile??0,"",samDoc ,Arc.FolderClId);
                    request.JsonContent = jsonContent;
                }
                else
                {
                    // A null JsonContent becomes an empty string. The regenerated JSON is written
                    // back onto the entity before mapping, so the mapped request carries it.
                    var jsonContent = await GenarateJsonDataArc(Arc.Name,Arc.NumberPage ?? 0, Arc.NumberFile ?? 0, doc.JsonContent ?? "", samDoc, Arc.FolderClId);
                    doc.JsonContent = jsonContent;
                    request = _mapper.Map<DocumentRequest>(doc);
                }
                response.data = request;
                response.meta = new ALSAVAN.Shared.Common.ViewModels.Common.Meta(200, "Thành công!");
                      
            }
            catch (Exception ex)
            {
                // Any failure, including the not-found case, yields a 500 with the generic message
                // and is not logged.
                response.meta = new Shared.Common.ViewModels.Common.Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
                return response;
        }

        /// <summary>
        /// Delegates straight to GetStatistical.
        /// </summary>
        public Task<DefaultResponse> GetDocumentStatistics(ALSAVAN.Shared.Common.ViewModels.Dto.UserClaims userClaims) => GetStatistical(userClaims);

        /// <summary>
        /// Lấy thống kê tài liệu từ cơ sở dữ liệu
        /// </summary>
        public async Task<DefaultResponse> GetStatistical(ALSAVAN.Shared.Common.ViewModels.Dto.UserClaims userClaims)
        {
            // The query is deferred. It excludes Status 99 and keeps only the caller's company,
            // and each Count below runs it as a separate database query.
            var query = _entityRepo.All(true).Where(d => (int)d.Status != 99 && d.CompanyId == userClaims.companyId);
            var response = new DefaultResponse();

            try
            {

                var count1 = query.Count(d => d.OcrStatus == ALSAVAN.Shared.Common.Enums.ApiEnums.StatusOcr.Finish);

                // For example, 10 matching documents with 4 in Finish give {count = 10, countOcr =
                // 4}.
                var result = new { count = query.Count(), countOcr = count1 };

                response.data = result;
                response.meta = new Shared.Common.ViewModels.Common.Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error getting document statistics: {ex.Message}");
                // Unlike the other methods, the exception text goes into the response message.
                response.meta = new Shared.Common.ViewModels.Common.Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }

            // Runs after both success and failure, recording the meta's error code with the
            // action.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId, "Lấy thống kê tài liệu", ALSAVAN.Shared.Common.Enums.ApiEnums.Action.Read, response.meta.error_code);

            return response;
        }
         /// <summary>
         /// Lấy thông tin chi tiết tài liệu theo mã folder và mã cấu hình mẫu
         /// </summary>
        public async Task<DefaultResponse> GetByFolderIdSconId(int id)
        {
            var response = new DefaultResponse();
            try
            {
                var cur = await _entityRepo.All(true).AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == id);

                if (cur == null)
                {
                    throw new CommonException("Không tìm thấy!", 404);
                }
                // Siblings share the document's folder and sample config, and the general JSON
                // document is excluded. The requested document appears here too unless it is
                // itself JsonGenaral.
                var documents = await _entityRepo.All(true).AsNoTracking()
                    .Where(x => x.FolderId == cur.FolderId && x.Type != ALSAVAN.Shared.Common.Enums.ApiEnums.TypeDocument.JsonGenaral && x.SampleConfigDocumentId== cur.SampleConfigDocumentId)
                    .OrderBy(x => x.Id)
                    .ToListAsync();
                var request = _mapper.Map<DocumentRequest>(cur);
                // The entities are attached as they are, ordered by Id, without mapping.
                request.Documents = documents;
                response.data = request;
                response.meta = new Shared.Common.ViewModels.Common.Meta(200, "Thành công!");
            }
            catch (Exception ex)
            {
                response.meta = new Shared.Common.ViewModels.Common.Meta(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
            }
            return response;
        }
    }
}
