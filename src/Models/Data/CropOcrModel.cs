/*
 * Carries one image string that defaults to empty and has no validation attributes.
 */
using Microsoft.Extensions.Hosting;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class CropOcrModel
{
    public string image { get; set; } = string.Empty;
}
