using System.Linq.Dynamic.Core;
using System.Web;
using AutoMapper;
using ALSAVAN.Shared.Common.ViewModels.Common;
using Microsoft.EntityFrameworkCore;

namespace ALSAVAN.Ocr.Api.Services.Mappers
{
    public static class QueryablePagingExtensions
    {
        /// <summary>
        /// One page of the rows: the request's dynamic-LINQ query, its order (newest Id first by
        /// default) and page; page_size 0 gives every row.
        /// </summary>
        public static async Task<(List<T> Data, int Total)> GetByPage<T>(this IQueryable<T> query,
            FilteredPagination paging, IMapper mapper)
        {
            if (!string.IsNullOrEmpty(paging.query))
                query = query.Where(HttpUtility.UrlDecode(paging.query));
            int total = await query.CountAsync();
            query = query.OrderBy(paging.order_by ?? "Id desc");
            if (paging.page_size > 0)
                query = query.Skip((paging.page - 1) * paging.page_size).Take(paging.page_size);
            return (await query.ToListAsync(), total);
        }
    }
}
