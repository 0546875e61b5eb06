/*
 * Extends Archive with a SubFolder list of the same type, so responses nest recursively, plus two
 * nullable status flags.
 */
using ALSAVAN.Ocr.Api.Entities;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class ArchiveRespone : Archive
{
    public List<ArchiveRespone>? SubFolder { get; set; }
    public bool? IsOcrSuccess { get; set; }
    public bool? IsCheckSuccess { get; set; }
}
