/*
 * Holds a folder id and password, both marked [Required] for model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class CheckFolderPasswordDto
{
    [Required]
    public int FolderId { get; set; }
    
    [Required]
    public string Password { get; set; }
}
