using ALSAVAN.Shared.Common.ViewModels.Common;

namespace ALSAVAN.Shared.Common.Repositorires.Base;

/// <summary>
/// A repository's rows narrowed by the request's dynamic-LINQ query (URL-encoded or not); the
/// caller orders and pages them.
/// </summary>
public interface IPaging<T>
{
    IQueryable<T> DefaultFilterPagination(FilteredPagination paging);
}
