using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using static System.Net.Mime.MediaTypeNames;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using AutoMapper;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Headers;
using Microsoft.OpenApi.Extensions;
using Minio.DataModel.Args;
using Microsoft.Extensions.Logging;
using System.IO;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class DocumentService : IDocumentService
    {
        public async Task<DefaultResponse> IdentificationDataDocumentsInAFolder(UserClaims userClaims, List<int> ids, int type, int typeF, int idt)
        {
            var response = new DefaultResponse();
            try
            {
                // A null ParentId counts as 0, so an id of 0 in ids selects top-level folders.
                // Only child folders of the requested type and the caller's company are kept.
                var listFolders = await _archivesRepository.All(true).Where(e => (ids.Contains((e.ParentId ?? 0))) && (e.IsChildren == true) && (int?)e.Type == typeF
                && (int?)e.CompanyId == (int?)userClaims.companyId).Select(a => a.Id).ToListAsync();
                var query = _entityRepo.All(true)
                    .Where(e => e.FolderId != null && listFolders.Contains((e.FolderId.Value))
                    && e.CompanyId == userClaims.companyId);
                if (type == (int)ApiEnums.OcrStatusType.NoRecognize)
                {
                    // With NoRecognize, documents whose OCR status is already done are skipped.
                    // Any other type recognizes them again.
                    query = query.Where(e => e.OcrStatus != (int)ApiEnums.StatusOcr.done);
                }
                var data = await query.ToListAsync();
                var result = await IdentificationData(userClaims, data, idt, typeF);
                if (response.meta == null || result.meta.error_code != 200)
                    response.meta = result.meta;
                // The success message is used only when no meta came from recognition.
                if (response.meta == null)
                    response.meta = new Meta(200,
                            "Nhận dạng toàn bộ tài liệu thành công.");
            }
            catch (Exception e)
            {
                response.meta = new Meta(500, "Có lỗi xảy ra: " + e.Message);
            }
            // This runs after the catch, so failures are logged with their 500 code as well as
            // successes.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId,
                "Nhận dạng toàn bộ tài liệu", ApiEnums.Action.Push, response.meta.error_code);
            return response;
        }
        public async Task<DefaultResponse> IdentificationDataDocumentsFolderType(int idf, int idt, UserClaims userClaims, int type)
        {
            var response = new DefaultResponse();
            try
            {

                var _query = _entityRepo.All(true)
                    .Where(e => e.CompanyId == userClaims.companyId);
                if (type == (int)ApiEnums.OcrStatusType.NoRecognize)
                {
                    _query = _query.Where(e => e.OcrStatus != (int)ApiEnums.StatusOcr.done);
                }
                // The status filter is applied before loading, so the in-memory filtering below
                // sees only documents that still qualify.
                var rootFolders = await _query.ToListAsync();
                // idf is seeded first so files directly inside the folder count alongside those in
                // its subfolders.
                List<int> allFolderIds = new List<int> { idf };
                var rootFolder = rootFolders
                    .Where(folder => folder.ArticleType == (int)EFolderType.Folder
                     && folder.Id == idf).FirstOrDefault();
                List<Document> folders;
                if (rootFolder != null)
                {
                    folders = rootFolders.Where(folder => folder.ArticleType == (int)EFolderType.File).ToList();
                }
                else
                {
                    // Subfolders are looked up only when idf does not match a loaded Folder row.
                    var childFolderIds = await GetAllSubFolderIds(idf, userClaims.companyId);
                    allFolderIds.AddRange(childFolderIds);
                    folders = rootFolders.Where(folder => folder.ArticleType == (int)EFolderType.File
                                        && folder.FolderId != null
                                        && allFolderIds.Contains(folder.FolderId.Value)).ToList();
                }
                // An empty selection returns 404 without calling recognition, but the action is
                // still logged below.
                if (folders.Count == 0)
                {
                    response.meta = new Meta(404, "Không tìm thấy tài liệu cần nhận dạng");
                    return response;
                }
                response = await IdentificationData(userClaims, folders, idt, type);
                _logger.LogInformation("Successfully identified {DocumentCount} documents", folders.Count);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error identifying documents in folder {idf}", idf);
                response.meta = new Meta(500, "Có lỗi xảy ra: " + e.Message);
            }
            // If userClaims is null, the log falls back to 0 and an empty name so writing the log
            // entry cannot throw.
            LogAction(userClaims?.userId ?? 0, userClaims?.fullName ?? "", userClaims?.companyId ?? 0,
                "Nhận dạng 1 thư mục", ApiEnums.Action.Update, response.meta.error_code);
            return response;
        }
    }
}
