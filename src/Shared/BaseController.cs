using System.Security.Claims;
using ALSAVAN.Shared.Common.Bases.Exceptions;
using ALSAVAN.Shared.Common.Constants;
using ALSAVAN.Shared.Common.ViewModels.Common;
using ALSAVAN.Shared.Common.ViewModels.Dto;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace ALSAVAN.Shared.Common.Bases;

public class BaseController : ControllerBase
{
    /// <summary>Claim that grants one action on one function, written "{functionCode}:{action}".</summary>
    public const string PermissionClaim = "Permission";

    /// <summary>
    /// Builds the caller's UserClaims from the bearer token and, when a function code is given,
    /// refuses (403) a caller whose token does not grant that action on it. A call without a valid
    /// token is refused with 401.
    /// </summary>
    protected DefaultResponse GetUserClaims(string functionCode = null, int functionActionId = 0, int actionType = 0)
    {
        var identity = User?.Identity as ClaimsIdentity;
        if (identity == null || !identity.IsAuthenticated)
            throw new CommonException(ApiConstants.MessageResource.UNAUTHORIZED_ERROR_MESSAGE, 401);

        int action = functionActionId != 0 ? functionActionId : actionType;
        if (functionCode != null && !identity.HasClaim(PermissionClaim, $"{functionCode}:{action}"))
            throw new CommonException(ApiConstants.MessageResource.UNAUTHORIZED_ERROR_MESSAGE, 403);

        string Claim(string type, string fallback = null) => identity.FindFirst(type)?.Value ?? fallback;
        var configParamId = Claim("ConfigParamId");
        var userClaims = new UserClaims
        {
            User = User,
            Identity = identity,
            userId = long.Parse(Claim("UserId", "0")),
            fullName = Claim("Name", string.Empty),
            companyId = int.Parse(Claim("CompanyId", "0")),
            roleLevel = int.Parse(Claim("RoleLevel", "0")),
            roleMax = int.Parse(Claim("RoleMax", "9999")),
            type = int.Parse(Claim("Type", "9999")),
            userMapId = int.Parse(Claim("UserMapId", "0")),
            configParamId = configParamId == null ? null : long.Parse(configParamId),
            access_key = Claim("AccessKey", string.Empty),
            bucketName = Claim("BucketNameS3"),
            accessKey = Claim("AccessKeyS3"),
            secretKey = Claim("SecretKeyS3"),
            endpoint = Claim("EndPointS3"),
            listStorages = Claim("ListStorages", string.Empty),
            Token = Request.Headers[HeaderNames.Authorization],
        };
        return new DefaultResponse { meta = new Meta(200, "OK"), data = userClaims };
    }
}
