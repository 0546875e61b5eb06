/*
 * Carries a single long UserId identifying the user in the request.
 */
namespace ALSAVAN.Ocr.Api.Models.Data;

public class RemoveUserPermissionRequest
{
    public long UserId { get; set; }
}
