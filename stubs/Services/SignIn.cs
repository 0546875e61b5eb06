// Stand-in for the sign-in service: it issues the bearer tokens that the API accepts, for the
// user described in the request. There is no password check; it exists so that the API can be
// called on this machine.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace Stubs.Services;

public static class SignIn
{
    public class TokenRequest
    {
        public long UserId { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public int RoleLevel { get; set; }
        public int? Type { get; set; }
        public long? ConfigParamId { get; set; }
        /// <summary>Rights as "{functionCode}:{action}", e.g. "QLKLT:0".</summary>
        public List<string> Permissions { get; set; } = new();
        public string BucketName { get; set; }
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string EndPoint { get; set; }
        public string ListStorages { get; set; }
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/token", (TokenRequest request, IConfiguration configuration) =>
        {
            var claims = new List<Claim>
            {
                new("UserId", request.UserId.ToString()),
                new("Name", request.Name ?? string.Empty),
                new("CompanyId", request.CompanyId.ToString()),
                new("RoleLevel", request.RoleLevel.ToString()),
            };
            void Add(string type, string value)
            {
                if (!string.IsNullOrEmpty(value)) claims.Add(new Claim(type, value));
            }
            Add("Type", request.Type?.ToString());
            Add("ConfigParamId", request.ConfigParamId?.ToString());
            Add("BucketNameS3", request.BucketName);
            Add("AccessKeyS3", request.AccessKey);
            Add("AccessKey", request.AccessKey);
            Add("SecretKeyS3", request.SecretKey);
            Add("EndPointS3", request.EndPoint);
            Add("ListStorages", request.ListStorages);
            claims.AddRange(request.Permissions.Select(p => new Claim("Permission", p)));

            var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]));
            var token = new JwtSecurityToken(configuration["Jwt:Issuer"], configuration["Jwt:Audience"], claims,
                expires: DateTime.UtcNow.AddHours(8), signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
            return Results.Ok(new { token = new JwtSecurityTokenHandler().WriteToken(token) });
        });
    }
}
