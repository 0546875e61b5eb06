/*
 * Counts, per last-updating user, a company's documents in archives of the requested type updated
 * within a date range, and how many have at least one checker set.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.Extensions.Logging;


namespace ALSAVAN.Ocr.Api.Services
{
    public partial class LaborReportService : ILaborReportService
    {
        public async Task<DefaultResponse> GetFixedDocuments(DocumentCheckedResultRequest request, UserClaims userClaims)
        {
            var response = new DefaultResponse();
            try
            {
                // The join on FolderId drops documents with no matching archive row; a missing
                // request Type defaults to archive type 1.
                var docs = _documentRepo.All(true)
                    .Where(d => d.CompanyId == userClaims.companyId)
                    .Join(_archivesRepo.All(true),
                        d => d.FolderId,
                        a => a.Id,
                        (d, a) => new { d, a })
                    .Where(join => join.a.Type == (request.Type ?? (byte)1))
                    .Select(join => join.d);
                if (request.UserId.HasValue)
                {
                    docs = docs.Where(p => p.UpdatedById == request.UserId.Value);
                }
                
                // ToList runs the query here, so the file-name exclusion and grouping run in
                // memory; a null FileName is kept and matching is case-insensitive.
                docs = docs
                    .Where(p => p.UpdatedAt.Date >= request.StartDate.Value && p.UpdatedAt.Date <= request.EndDate.Value)
                    .ToList()
                    .Where(d => d.FileName == null || (!d.FileName.ToLower().Contains("bia") && !d.FileName.ToLower().Contains("ctkt") && !d.FileName.ToLower().Contains("mltl")))
                    .AsQueryable();
                // A user with five documents, two with UserCheckBy1 or UserCheckBy2 set, yields
                // TotalDocuments 5 and FixedDocumentCount 2.
                response.data = docs
                    .GroupBy(d => d.UpdatedById)
                    .Select(g => new
                    {
                        UpdatedById = g.Key,
                        TotalDocuments = g.Count(),
                        FixedDocumentCount = g.Count(x => x.UserCheckBy1 != null || x.UserCheckBy2 != null),
                    })
                    .ToList();

                response.meta = new(200, "Thành công!");
                docs = null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                // Any failure becomes a 500 meta carrying the exception message, with data left
                // unset.
                response.meta = new(500, "Có lỗi xảy ra: " + ex.Message);
            }
            return response;
        }
    }
}
