/*
 * Reads sample config documents through two repositories and wraps results in a DefaultResponse
 * whose meta holds a status code and message. Get filters active documents of one type by company
 * scope, then applies caller-supplied dynamic LINQ filter, ordering, paging and projection
 * strings. GetHistory lists history rows for one document id. Both methods catch every exception
 * and report it as status 500 in meta.
 */
namespace ALSAVAN.Ocr.Api.Services;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Web;
using ALSAVAN.Ocr.Api.Services.Interfaces;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using static ALSAVAN.Shared.Common.Enums.ApiEnums;

public partial class SampleConfigDocumentServices : ISampleConfigDocumentService
{
    public async Task<DefaultResponse> Get(UserClaims user, FilteredPagination? paging, TypeDocument type)
    {
        var response = new DefaultResponse();
        try
        {
            // This exception is caught below, so the caller sees meta 500 with its message, not
            // 400.
            if (paging is null) throw new CommonException(ApiConstants.MessageResource.BAD_REQUEST_MESSAGE, StatusCodes.Status400BadRequest);
            response.meta = new(200, "Thành công!");
            // A user with roleLevel 1 sees documents of all companies; others see only their own
            // company's.
            var query = _sampleConfigDocumentRepository.All().Where(p => p.Type == type && p.Status == EntityStatus.ACTIVE && (user.roleLevel == 1 || p.CompanyId == user.companyId));
            if (paging.query != null)
            {
                paging.query = HttpUtility.UrlDecode(paging.query);
            }
            // The filter is a dynamic LINQ string; "1=1" keeps every row when none is given.
            query = query.Where(paging.query ?? "1=1");
            // The count is taken after filtering but before paging, so metadata holds the total
            // number of matches.
            response.metadata = query.Count();
            if (paging.page_size > 0)
            {
                // Page 3 with page_size 20 skips 40 rows and takes 20.
                if (paging.order_by != null) query = query.OrderBy(paging.order_by).Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
                else query = query.OrderBy("Id desc").Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
            }
            else
            {
                // A page_size of zero or less returns every matching row, only ordered.
                if (paging.order_by != null)
                {
                    query = query.OrderBy(paging.order_by);
                }
                else
                {
                    query = query.OrderBy("Id desc");
                }
            }
            if (paging.select != null && paging.select != "")
            {
                // Wrapping the field list in new(...) makes the projection return one dynamic
                // object per row with just those fields.
                paging.select = "new(" + paging.select + ")";
                paging.select = HttpUtility.UrlDecode(paging.select);
                response.data = query.Select(paging.select);
            }
            else
            {
                response.data = await query.ToListAsync();
            }
        }
        catch (Exception ex)
        {
            response.meta = new(500, ex.Message);
        }
        return response;
    }

    public async Task<DefaultResponse> GetHistory(int id)
    {
        var response = new DefaultResponse();
        try
        {
            response.meta = new(200, "Thành công!");
            // Each history row becomes an anonymous object whose department name is the same fixed
            // text for every row.
            response.data = _historySampleDocRepository.All().Where(p => p.SampleConfigDocumentId == id).Select(p => new
            {
                p.Id,
                Name = p.CreatedBy,
                Time = p.CreatedAt,
                DapartmentName = "Phòng tổng hợp",
            }).ToList();
        }
        catch (Exception e)
        {
            response.meta = new(500, ApiConstants.MessageResource.ERROR_500_MESSAGE);
        }
        return response;
    }
}
