/*
 * Carries one image string; [Required] rejects it when null or empty.
 */
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class CropImageRequest
{
    [Required]
    public string image { get; set; } = string.Empty;
}
