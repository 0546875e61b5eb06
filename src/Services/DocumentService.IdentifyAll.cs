/*
 * Runs OCR identification in bulk for a company's documents. Child folders of type typeF under the
 * given parent ids are collected, and the documents in them are loaded. Those documents go to
 * IdentificationData with the template id, and the outcome is logged. IdentificationAllData builds
 * the parent list from every archive of type typeF and hands it to the V2 method.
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
        /// <summary>
        /// Every child folder of type typeF in the company: V2 over all of their parents; id is the
        /// template.
        /// </summary>
        public async Task<DefaultResponse> IdentificationAllData(UserClaims userClaims, int id, int type, int typeF)
        {
            // A null ParentId becomes 0, so top-level archives add 0 to the list. Duplicates are
            // removed.
            var parentIds = await _archivesRepository.All(true).Where(e => (int?)e.Type == typeF && e.CompanyId == userClaims.companyId)
                .Select(e => e.ParentId ?? 0).Distinct().ToListAsync();
            return await IdentificationAllDataV2(userClaims, parentIds, type, typeF, id);
        }

        public async Task<DefaultResponse> IdentificationAllDataV2(UserClaims userClaims, List<int> ids, int type, int typeF, int idt)
        {
            var response = new DefaultResponse();
            try
            {
                // The same null-to-0 mapping lets an id of 0 match child folders that have no
                // parent.
                var listFolders = await _archivesRepository.All(true).Where(e => (ids.Contains((e.ParentId ?? 0))) && (e.IsChildren == true) && (int?)e.Type == typeF
                && (int?)e.CompanyId == (int?)userClaims.companyId).Select(a => a.Id).ToListAsync();
                var query = _entityRepo.All(true)
                    .Where(e => e.FolderId != null && listFolders.Contains((e.FolderId.Value))
                    && e.CompanyId == userClaims.companyId);
                // NoRecognize keeps only documents not yet done. Any other type reprocesses all of
                // them.
                if (type == (int)ApiEnums.OcrStatusType.NoRecognize)
                {
                    query = query.Where(e => e.OcrStatus != ApiEnums.StatusOcr.done);
                }
                var data = await query.ToListAsync();
                var result = await IdentificationData(userClaims, data, idt, typeF);
                // The short-circuit skips result.meta when response has no meta and copies it as
                // is. If that copy is null, the next check fills in the success message.
                if (response.meta == null || result.meta.error_code != 200)
                    response.meta = result.meta;
                if (response.meta == null)
                    response.meta = new Meta(200,
                            "Nhận dạng toàn bộ tài liệu thành công.");
            }
            catch (Exception e)
            {
                response.meta = new Meta(500, "Có lỗi xảy ra: " + e.Message);
            }
            // Runs after the catch, so failures are logged too, with code 500.
            LogAction(userClaims.userId, userClaims.fullName, userClaims.companyId,
                "Nhận dạng toàn bộ tài liệu", ApiEnums.Action.Push, response.meta.error_code);
            return response;
        }
    }
}
