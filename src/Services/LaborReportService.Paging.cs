/*
 * Returns one page of labor reports filtered by name keyword, creation-date range and creator
 * prefix, along with report quantity totals per type and archive order totals for organizations
 * whose code starts with "ALSAVAN.". The filter runs as a database query, while the archives are
 * loaded and totaled in memory. None of the totals are affected by the filter.
 */
#nullable disable
using System.Diagnostics.CodeAnalysis;
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Export;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using AutoMapper;
using ALSAVAN.Shared.Common.Dapper;
using ALSAVAN.Shared.Common.Extensions;
using ALSAVAN.Shared.Common.Models.Common;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using ALSAVAN.Ocr.Api.Models;
using System.Linq.Expressions;
using ALSAVAN.Ocr.Api.Constants;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Models.File;
using ALSAVAN.Ocr.Api.Services.Providers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Serilog;
using ALSAVAN.Ocr.Api.Database.Concrete;
using ALSAVAN.Ocr.Api.Helpers;
using ALSAVAN.Ocr.Api.Models.QueryParams;
using ALSAVAN.Services.Helpers;
using ALSAVAN.Shared.Queues.ViewModels;

namespace ALSAVAN.Ocr.Api.Services;

public partial class LaborReportService : ILaborReportService
{
    public async Task<DefaultResponse> GetPaging(UserClaims userClaims, FilteredPaginationWithDate paging)
    {
        // Normalizes the keyword in place on the caller's paging object; a null keyword becomes
        // empty, which Contains matches for every non-null Name.
        paging.Keyword = DataUtils.ToUnsignString(paging.Keyword?.ToLower() ?? string.Empty);
        // FromDate is inclusive and ToDate exclusive, compared by date. A bound equal to the
        // TimeStampMinValue date is ignored, so FromDate D with ToDate D+1 keeps only reports
        // created on day D. A null OwnerCode skips the Creator prefix check.
        Expression<Func<LaborReport, bool>> expression = entity => (entity.Name != null && entity.Name.ToLower().Contains(paging.Keyword) || entity.Name != null && entity.Name.ToLower().Contains(paging.Keyword)) && ((paging.FromDate.Date <= entity.CreatedTime.Date || paging.FromDate.Date == AppDefaultValue.TimeStampMinValue.Date) && (paging.ToDate.Date > entity.CreatedTime.Date || paging.ToDate.Date == AppDefaultValue.TimeStampMinValue.Date)) && (paging.OwnerCode == null || entity.Creator.StartsWith(paging.OwnerCode));

        // Loads every archive that has an OrganCode into memory, grouped by that code, for the
        // sums below.
        var dbQuery = _adminContext.Query<Archive>(archiveQuery =>
            {
                return archiveQuery.Where(e=>e.OrganCode!=null).GroupBy(e=>e.OrganCode!);
            })
            .ToList();

        // The filter and the page run in the database and the mapping in memory; TotalCount counts
        // every report that matches.
        var filtered = _adminContext.LaborReport.Where(expression);
        // PageIndex starts at 1, so PageIndex 3 with PageSize 20 skips 40 and takes 20. A PageSize
        // of 0 or less returns all matches.
        var result = (paging.PageSize > 0 ? filtered.Skip((paging.PageIndex - 1) * paging.PageSize).Take(paging.PageSize) : filtered).Select(_mapper.Map<LaborReportModel>).ToList();
        // These quantity totals cover every report, not just the ones the filter kept.
        var thanhToanRepo = _adminContext.LaborReport.Where(e => e.Type == LaborReportType.Payment);
        var thanhToan = thanhToanRepo.Sum(e => e.Quantity);
        
        var capMoiRepo = _adminContext.LaborReport.Where(e => e.Type == LaborReportType.Update);
        var capMoi = capMoiRepo.Sum(e => e.Quantity);

        // Only groups whose OrganCode starts with "ALSAVAN." count; Sum gives 0 when nothing
        // matches.
        var alsavanArchives = dbQuery.Where(e => e.Key.StartsWith("ALSAVAN.")).SelectMany(e=>e);
        
        var alsavanArchiveCount = alsavanArchives.Where(e => e.LaborType == LaborReportType.Payment).Sum(e=>e.NumberOrder);
        var alsavanArchiveCount2 = alsavanArchives?.Where(e => e.LaborType == LaborReportType.Update)?.Sum(e=>e.NumberOrder);

        return new DefaultResponse
        {
            TotalCount = filtered.Count(),
            Message = "Get data successfully.",
            Data = result,
            AdditionalData = new
            {
                ThanhToan = thanhToan,
                CapMoi = capMoi,
                ALSAVAN = new {
                    ThanhToan = alsavanArchiveCount,
                    CapMoi = alsavanArchiveCount2
                },
            }
        };
    }
}
