/*
 * Archive id with a new and an old password, plus SetPasswordForSub, which defaults to false.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class SetPassWordArchiveRequest
{
    public int Id { get; set; }
    public bool? SetPasswordForSub { get; set; } = false;
    public string? Password { get; set; }
    public string? OldPassword { get; set; }
}
