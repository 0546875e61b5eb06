/*
 * Counts, per checker, the documents in the caller's company whose archive folders were checked
 * within a date range. One query joins documents to their folders by archive type and check flag,
 * and another selects folders by checker and check date. Both are loaded from the database,
 * filtered by file name and joined in memory on the folder id. The rows are grouped by the checker
 * of the chosen round, where "1" means the first round and any other value the second. Any
 * exception is logged and returned as a 500 meta.
 */
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Enums;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.EntityFrameworkCore;
using MassTransit;
using Microsoft.Extensions.Logging;
using System.Reflection.Metadata;
using AutoMapper;
using Microsoft.AspNetCore.StaticFiles;
using Org.BouncyCastle.Bcpg;
using RabbitMQ.Client;
using Microsoft.AspNetCore.Connections;

namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
    {
        public async Task<DefaultResponse> GetCheckedReportDocument(CheckedReportDocumentRequest request, UserClaims userClaims)
        {
            var result = new DefaultResponse();
            try
            {
                // A null request.Type falls back to archive type 1, so null and 1 give the same
                // document set.
                var lstDoc = _documentRepo.All(true).Where(d => d.CompanyId == userClaims.companyId).Join(_archivesRepo.All(true), d => d.FolderId, a => a.Id, (d,a) => new { d ,a }).Where(join => join.a.Type == (request.Type ?? 1));

                // Type 2 always reports on the first check round and overrides the CheckNumber
                // sent by the caller.
                if(request.Type == 2)
                {
                    request.CheckNumber = "1";
                }

                var lstArchives = _archivesRepo.All(true).Where(a => a.CompanyId == userClaims.companyId);

                // A null CheckNumber throws here and ends in the 500 response.
                if (request.CheckNumber.Equals("1"))
                {
                    if (request.UserId != null)
                        lstArchives = lstArchives.Where(p => p.UserCheck1 == request.UserId);
                    else
                        lstArchives = lstArchives.Where(p => p.UserCheck1 != null);
                    // Only the date part is compared and both ends are inclusive, so a check at
                    // 23:59 on EndDate counts. A missing StartDate or EndDate throws.
                    lstArchives = lstArchives.Where(p => p.DateCheck1.Value.Date >= request.StartDate.Value.Date && p.DateCheck1.Value.Date <= request.EndDate.Value.Date);
                    // Documents of type SoTheoDoi pass whatever the folder's check flag is.
                    lstDoc = lstDoc.Where(join => (join.a.IsCheckArc1 == true) || (join.d.Type == ApiEnums.TypeDocument.SoTheoDoi));
                }
                else
                {
                    if (request.UserId != null)
                        lstArchives = lstArchives.Where(p => p.UserCheck2 == request.UserId);
                    else
                        lstArchives = lstArchives.Where(p => p.UserCheck2 != null);
                    lstArchives = lstArchives.Where(p => p.DateCheck2.Value.Date >= request.StartDate.Value.Date && p.DateCheck2.Value.Date <= request.EndDate.Value.Date);
                    lstDoc = lstDoc.Where(join => (join.a.IsCheckArc2 == true) || (join.d.Type == ApiEnums.TypeDocument.SoTheoDoi));
                }


                var lstDocs = await lstDoc.ToListAsync();
                var lstA = await lstArchives.ToListAsync();
                // This runs in memory after both lists load. Matching is a case-insensitive
                // substring test, and documents with no file name are kept.
                var lstD = lstDocs.Where(x => x.d.FileName == null || (!x.d.FileName.ToLower().Contains("bia") && !x.d.FileName.ToLower().Contains("ctkt") && !x.d.FileName.ToLower().Contains("mltl"))).ToList();

                // Only documents whose folder also passed the checker and date filter survive.
                // Documents of other types still form a group but add to neither count.
                var data = lstD.Join(lstA, x => x.d.FolderId, a => a.Id, (x, a) => new { x, a })
                    .GroupBy(a => request.CheckNumber.Equals("1") ? a.a.UserCheck1 : a.a.UserCheck2,
                    x => x.x, (a, x) => new
                    {
                        Id = a,
                        TongSSo = x.Where(y => y.d.Type == ApiEnums.TypeDocument.SoTheoDoi).Count(),
                        TongSoCongVan = x.Where(y => y.d.Type == ApiEnums.TypeDocument.CongVanDi || y.d.Type == ApiEnums.TypeDocument.CongVanDen).Count(),
                    }
                    ).ToList();

                result.meta = new Meta(200, "Thành công!");
                result.data = data;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error GetCheckedReportDocument");
                result.meta = new Meta(500, $"Có lỗi xảy ra: {ex.Message}");
            }
            return result;
        }
    }
}
