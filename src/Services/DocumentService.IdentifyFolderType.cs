/*
 * Starts recognition for the files of one folder idf. The company's documents are loaded into
 * memory, optionally narrowed to those with unfinished OCR. If the folder row for idf is among
 * them, only the files directly in idf are picked; otherwise the files in idf and all of its
 * subfolders from GetAllSubFolderIds are picked. The files, idt and type go to IdentificationData,
 * and its response is returned; exceptions become a 500 meta.
 */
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
        public async Task<DefaultResponse> IdentificationDataDocumentsFolderType(int idf, int idt, UserClaims userClaims, int type)
        {
            var response = new DefaultResponse();
            try
            {

                var _query = _entityRepo.All(true)
                    .Where(e => e.CompanyId == userClaims.companyId);
                // With NoRecognize, rows whose OcrStatus is done are dropped before loading, and
                // this also applies to the folder row looked up below.
                if (type == (int)ApiEnums.OcrStatusType.NoRecognize)
                {
                    _query = _query.Where(e => e.OcrStatus != (int)ApiEnums.StatusOcr.done);
                }
                var rootFolders = await _query.ToListAsync();
                List<int> allFolderIds = new List<int> { idf };
                var rootFolder = rootFolders
                    .Where(folder => folder.ArticleType == (int)EFolderType.Folder
                     && folder.Id == idf).FirstOrDefault();
                List<Document> folders;
                // Folder row found: only files whose FolderId equals idf are taken; nested
                // subfolders are not searched.
                if (rootFolder != null)
                {
                    folders = rootFolders.Where(folder => folder.ArticleType == (int)EFolderType.File && folder.FolderId == idf).ToList();
                }
                else
                {
                    // Folder row not loaded: idf plus every id GetAllSubFolderIds returns are
                    // searched, e.g. idf 5 with children 8 and 9 matches files in 5, 8 or 9.
                    var childFolderIds = await GetAllSubFolderIds(idf, userClaims.companyId);
                    allFolderIds.AddRange(childFolderIds);
                    folders = rootFolders.Where(folder => folder.ArticleType == (int)EFolderType.File
                                        && folder.FolderId != null
                                        && allFolderIds.Contains(folder.FolderId.Value)).ToList();
                }
                // Returning here skips the LogAction call below, so an empty folder leaves no
                // action log entry.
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
            // Runs after both success and the 500 path; the null-conditionals give 0 and an empty
            // name when userClaims is null.
            LogAction(userClaims?.userId ?? 0, userClaims?.fullName ?? "", userClaims?.companyId ?? 0,
                "Nhận dạng 1 thư mục", ApiEnums.Action.Update, response.meta.error_code);
            return response;
        }
    }
}
