/*
 * Builds an Excel workbook of the document activity log. It filters non-deleted documents by
 * company scope, a dynamic filter string, a file-name search and a date window. Each document is
 * left-joined to its archive row (FolderId matching archive Id), and the archive's check data
 * replaces the document's own when the archive flags are set. The latest activity date is computed
 * for default ordering, and the rows are mapped to DocumentLogExport records written into a
 * template workbook. Any exception is logged and rethrown.
 */
using ALSAVAN.Ocr.Api.Entities;
using ALSAVAN.Ocr.Api.Models.Data;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Ocr.Api.Repositories.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Helper.Extentions;
using ALSAVAN.Shared.Common.Services;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using MassTransit;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Web;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;

namespace ALSAVAN.Ocr.Api.Services;

public partial class DocumentService : IDocumentService
{
    /// <summary>
    /// No skip or take is applied to paging, so every matching row is exported. The method throws
    /// CommonException with code 404 when nothing matches or the template file is absent.
    /// </summary>
    public async Task<byte[]> ExportDocumentLog(UserClaims userClaims, FilteredPaginationWithDate paging)
    {
        try
        {
            string templateFileName = "NhatKyTaiLieu.xlsx";
            var query = _entityRepo.All(true).Where(d => d.Status != ALSAVAN.Shared.Common.Enums.ApiEnums.EntityStatus.Deleted);

            // ✅ Lọc theo CompanyId nếu roleLevel khác 1
            if (userClaims.roleLevel != 1)
            {
                // Any roleLevel other than 1 is limited to the caller's companyId. Level 1 sees
                // every company.
                query = query.Where(d => d.CompanyId == userClaims.companyId);
            }

            // ✅ Áp dụng query filter
            if (!string.IsNullOrEmpty(paging.query))
            {
                // The decoded text is written back into paging.query and then parsed by
                // System.Linq.Dynamic.Core as a predicate string over the document entity.
                paging.query = HttpUtility.UrlDecode(paging.query);
                query = query.Where(paging.query);
            }

            // ✅ Tìm kiếm tổng hợp
            if (!string.IsNullOrEmpty(paging.search))
            {
                // The term is trimmed and matched as a substring of FileName. Documents with a
                // null FileName never match a search.
                var searchTerm = paging.search.Trim();
                query = query.Where(d => d.FileName != null && d.FileName.Contains(searchTerm));
            }

            // ✅ Lọc theo ngày tạo, OCR, Check1, Check2
            if (paging.dateStart.HasValue || paging.dateEnd.HasValue)
            {
                if (paging.dateStart.HasValue && paging.dateEnd.HasValue)
                {
                    // A document passes if any of its creation, OCR, first-check or second-check
                    // days falls inside the inclusive range. Only the .Date part is compared, so
                    // times are ignored. A document created before the window but OCR'd inside it
                    // still passes.
                    query = query.Where(d =>
                        (d.CreatedAt.Date >= paging.dateStart.Value.Date && d.CreatedAt.Date <= paging.dateEnd.Value.Date) ||
                        (d.OcrAt.HasValue && d.OcrAt.Value.Date >= paging.dateStart.Value.Date && d.OcrAt.Value.Date <= paging.dateEnd.Value.Date) ||
                        (d.DateCheck1.HasValue && d.DateCheck1.Value.Date >= paging.dateStart.Value.Date && d.DateCheck1.Value.Date <= paging.dateEnd.Value.Date) ||
                        (d.DateCheck2.HasValue && d.DateCheck2.Value.Date >= paging.dateStart.Value.Date && d.DateCheck2.Value.Date <= paging.dateEnd.Value.Date)
                    );
                }
                else if (paging.dateStart.HasValue)
                {
                    // With only a start bound, it is enough that any one of the four dates is on
                    // or after that day.
                    query = query.Where(d =>
                        (d.CreatedAt.Date >= paging.dateStart.Value.Date) ||
                        (d.OcrAt.HasValue && d.OcrAt.Value.Date >= paging.dateStart.Value.Date) ||
                        (d.DateCheck1.HasValue && d.DateCheck1.Value.Date >= paging.dateStart.Value.Date) ||
                        (d.DateCheck2.HasValue && d.DateCheck2.Value.Date >= paging.dateStart.Value.Date)
                    );
                }
                else if (paging.dateEnd.HasValue)
                {
                    // With only an end bound, it is enough that any one of the four dates is on or
                    // before that day.
                    query = query.Where(d =>
                        (d.CreatedAt.Date <= paging.dateEnd.Value.Date) ||
                        (d.OcrAt.HasValue && d.OcrAt.Value.Date <= paging.dateEnd.Value.Date) ||
                        (d.DateCheck1.HasValue && d.DateCheck1.Value.Date <= paging.dateEnd.Value.Date) ||
                        (d.DateCheck2.HasValue && d.DateCheck2.Value.Date <= paging.dateEnd.Value.Date)
                    );
                }
            }

            var archives = _archivesRepository.All(true).AsNoTracking();
            // GroupJoin plus DefaultIfEmpty().FirstOrDefault() acts as a left join taking the
            // first archive, or null when none matches. The check user and date come from the
            // archive only when its IsCheck1/IsCheck2 flag is true; otherwise the document's own
            // values are used. v1 to v5 collect scan, OCR, effective second-check, effective
            // first-check and update dates for MaxDate.
            var joinedQuery = query
                .GroupJoin(
                    archives,
                    d => d.FolderId,
                    a => a.Id,
                    (doc, archiveGroup) => new
                    {
                        Doc = doc,
                        Archive = archiveGroup.DefaultIfEmpty().FirstOrDefault()
                    })
                .Select(x => new
                {
                    x.Doc.Id,
                    x.Doc.FileName,
                    x.Doc.UserScan,
                    x.Doc.ScanAt,
                    x.Doc.UserOcrBy,
                    x.Doc.UserOcr,
                    x.Doc.OcrAt,
                    x.Doc.CreatedBy,
                    x.Doc.CreatedAt,
                    x.Doc.UpdatedAt,
                    x.Doc.UpdatedBy,

                    UserCheckBy1 = x.Archive != null && x.Archive.IsCheck1 == true ? x.Archive.UserCheckBy1 : x.Doc.UserCheckBy1,
                    DateCheck1 = x.Archive != null && x.Archive.IsCheck1 == true ? x.Archive.DateCheck1 : x.Doc.DateCheck1,
                    UserCheckBy2 = x.Archive != null && x.Archive.IsCheck2 == true ? x.Archive.UserCheckBy2 : x.Doc.UserCheckBy2,
                    DateCheck2 = x.Archive != null && x.Archive.IsCheck2 == true ? x.Archive.DateCheck2 : x.Doc.DateCheck2,

                    v1 = x.Doc.ScanAt,
                    v2 = x.Doc.OcrAt,
                    v3 = x.Archive != null && x.Archive.IsCheck2 == true ? x.Archive.DateCheck2 : x.Doc.DateCheck2,
                    v4 = x.Archive != null && x.Archive.IsCheck1 == true ? x.Archive.DateCheck1 : x.Doc.DateCheck1,
                    v5 = x.Doc.UpdatedAt
                });

            // MaxDate is max(max(v1,v2), max(v3,v4)) compared with v5, written as nested
            // conditionals with nulls coalesced to DateTime.MinValue. Example: v1 null, v2 day 10,
            // v3 null, v4 day 12, v5 day 11 gives max(Min,10)=10, max(Min,12)=12, and 12 >= 11
            // yields day 12.
            var selectQuery = joinedQuery.Select(x => new
            {
                x.Id,
                x.FileName,
                x.UserScan,
                x.ScanAt,
                x.UserOcrBy,
                x.UserOcr,
                x.OcrAt,
                x.CreatedBy,
                x.UpdatedBy,
                x.CreatedAt,
                x.UpdatedAt,
                x.UserCheckBy1,
                x.DateCheck1,
                x.UserCheckBy2,
                x.DateCheck2,
                MaxDate =
                    (((x.v1 ?? DateTime.MinValue) >= (x.v2 ?? DateTime.MinValue) ? (x.v1 ?? DateTime.MinValue) : (x.v2 ?? DateTime.MinValue))
                        >= ((x.v3 ?? DateTime.MinValue) >= (x.v4 ?? DateTime.MinValue) ? (x.v3 ?? DateTime.MinValue) : (x.v4 ?? DateTime.MinValue))
                        ? ((x.v1 ?? DateTime.MinValue) >= (x.v2 ?? DateTime.MinValue) ? (x.v1 ?? DateTime.MinValue) : (x.v2 ?? DateTime.MinValue))
                        : ((x.v3 ?? DateTime.MinValue) >= (x.v4 ?? DateTime.MinValue) ? (x.v3 ?? DateTime.MinValue) : (x.v4 ?? DateTime.MinValue)))
                    >= x.v5
                        ? (((x.v1 ?? DateTime.MinValue) >= (x.v2 ?? DateTime.MinValue) ? (x.v1 ?? DateTime.MinValue) : (x.v2 ?? DateTime.MinValue))
                            >= ((x.v3 ?? DateTime.MinValue) >= (x.v4 ?? DateTime.MinValue) ? (x.v3 ?? DateTime.MinValue) : (x.v4 ?? DateTime.MinValue))
                            ? ((x.v1 ?? DateTime.MinValue) >= (x.v2 ?? DateTime.MinValue) ? (x.v1 ?? DateTime.MinValue) : (x.v2 ?? DateTime.MinValue))
                            : ((x.v3 ?? DateTime.MinValue) >= (x.v4 ?? DateTime.MinValue) ? (x.v3 ?? DateTime.MinValue) : (x.v4 ?? DateTime.MinValue)))
                        : x.v5
            });

            // A non-empty order_by is parsed as a dynamic ordering expression. Otherwise rows with
            // the most recent activity come first.
            IQueryable<dynamic> orderedQuery = !string.IsNullOrEmpty(paging.order_by)
                ? selectQuery.OrderBy(paging.order_by)
                : selectQuery.OrderByDescending(d => d.MaxDate);

            var queryResult = await orderedQuery.ToListAsync();

            // An empty result stops the export with code 404 before the template is touched.
            if (!queryResult.Any())
            {
                throw new CommonException("Không có dữ liệu để xuất Excel", 404);
            }

            // The indexed Select overload makes STT 1-based. Each step cell is "user|dd/MM/yyyy",
            // with "-" for a missing part, so an unchecked row shows "-|-". NhapLieu is "-" unless
            // UserOcrBy is set. OCR is "-" unless OcrAt is set, and it names UpdatedBy, falling
            // back to CreatedBy.
            var exportData = queryResult.Select(new Func<dynamic, int, DocumentLogExport>((d, index) => new DocumentLogExport
            {
                STT = index + 1,
                File = d?.FileName ?? "-",
                Scan = $"{((string)(d.UserScan ?? "-")).ToTitleCase()}|{(d.ScanAt?.ToString("dd/MM/yyyy") ?? "-")}",
                NhapLieu = !string.IsNullOrEmpty(d.UserOcrBy)
                    ? $"{((string)d.UserOcrBy).ToTitleCase() ?? "-"}|{d.OcrAt?.ToString("dd/MM/yyyy") ?? "-"}"
                    : "-",
                OCR = d?.OcrAt != null
                                    ? $"{((string)(d.UpdatedBy ?? d.CreatedBy ?? "-")).ToTitleCase()}|{d.OcrAt?.ToString("dd/MM/yyyy")}"
                                    : "-",
                KiemTraLan1 = $"{((string)(d.UserCheckBy1 ?? "-")).ToTitleCase()}|{(d.DateCheck1?.ToString("dd/MM/yyyy") ?? "-")}",
                KiemTraLan2 = $"{((string)(d.UserCheckBy2 ?? "-")).ToTitleCase()}|{(d.DateCheck2?.ToString("dd/MM/yyyy") ?? "-")}"
            })).ToList();

            // WebRootPath and the configured templates segment are joined by string concatenation,
            // not Path.Combine, so any separator between them must come from the setting itself.
            string templatePath = Path.Combine(_hostingEnvironment.WebRootPath + _configuration["AppSettings:templates"], templateFileName);
            if (!File.Exists(templatePath))
            {
                throw new CommonException($"Không tìm thấy file template: {templateFileName}", 404);
            }

            // The order of these keys, not the property order in DocumentLogExport, lists OCR
            // before NhapLieu.
            var headerKeys = new[]
            {
                "STT",
                "File",
                "Scan",
                "OCR",
                "NhapLieu",
                "KiemTraLan1",
                "KiemTraLan2"
            };

            // The rows are written into the template starting at row 3, column 1.
            var excelBytes = ExcelHelper.ExportToExcelWithTemplateAsBytes(
                exportData,
                templatePath,
                startRow: 3,
                startCol: 1,
                headerKeys
            );

            return excelBytes;
        }
        catch (Exception ex)
        {
            // Only the message is logged. The bare throw rethrows with the original stack trace,
            // including the 404 CommonExceptions raised above.
            _logger.LogError("Lỗi khi xuất Excel nhật ký tài liệu: {Message}", ex.Message);
            throw;
        }
    }
}
