/*
 * Extends the paging request with an optional start date and end date.
 */
namespace ALSAVAN.Shared.Common.ViewModels.Common;

public class FilteredPaginationWithDate : FilteredPagination
{
    public DateTime? dateStart { get; set; }
    public DateTime? dateEnd { get; set; }
}
