namespace ALSAVAN.Shared.Common.ViewModels.Common;

/// <summary>
/// Paging request: query is a System.Linq.Dynamic.Core predicate and order_by a dynamic ordering.
/// </summary>
public class FilteredPagination
{
    public int page { get; set; } = 1;
    public int page_size { get; set; }
    public string query { get; set; }
    public string order_by { get; set; }
    public string select { get; set; }
    public string search { get; set; }
    public int? PageIndex { get; set; }
    public int? PageSize { get; set; }
}
