/*
 * Extends FilteredPagination with optional BucketName, Path and Keyword filter values.
 */
using ALSAVAN.Shared.Common.ViewModels.Common;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class AWS3Pagination : FilteredPagination
{
    public string? BucketName { get; set; }
    public string? Path { get; set; }
    public string? Keyword { get; set; }
}
