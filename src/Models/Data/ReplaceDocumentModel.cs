/*
 * A bulk request with target ids, a labelKey that validation rejects when it is null or empty, and
 * a value.
 */
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class ReplaceDocumentModel
{
    public List<int>? ids { get; set; }

    [Required]
    public string? labelKey { get; set; }
    public string? value { get; set; }
}
