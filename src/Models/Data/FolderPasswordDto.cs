/*
 * Folder password settings: the target FolderId, an optional Password, and flags that activate it
 * and apply it to subfolders.
 */
using System.ComponentModel.DataAnnotations;

namespace ALSAVAN.Ocr.Api.Models.Data;

public class FolderPasswordDto
{
    [Required]
    public int FolderId { get; set; }
    public string? Password { get; set; }
    public bool ActivePassword { get; set; }
    public bool SetPasswordForSub { get; set; }
}
