using System.Security.Claims;

namespace ALSAVAN.Shared.Common.ViewModels.Dto;

/// <summary>
/// The caller as the bearer token describes it (BaseController.GetUserClaims).
/// </summary>
public class UserClaims
{
    public long userId { get; set; }
    public string fullName { get; set; }
    public int companyId { get; set; }
    /// <summary>1 = super-admin, who sees every company.</summary>
    public int roleLevel { get; set; }
    public int roleMax { get; set; }
    public int type { get; set; }
    public int userMapId { get; set; }
    public long? configParamId { get; set; }
    public string access_key { get; set; }
    public string bucketName { get; set; }
    public string accessKey { get; set; }
    public string secretKey { get; set; }
    public string endpoint { get; set; }
    /// <summary>Extra storages: "type::bucket::accessKey::secretKey" entries joined by ";;".</summary>
    public string listStorages { get; set; }
    public string Token { get; set; }
    public ClaimsPrincipal User { get; set; }
    public ClaimsIdentity Identity { get; set; }
}
