/*
 * Reads a single claim value from a JWT string without checking its signature.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace Galsanex.Subscription
{
    public static class TokenClaimsParser
    {
        public static string GetClaim(string token, string claimType)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }
            var handler = new JwtSecurityTokenHandler();
            var jwtSecurityToken = handler.ReadJwtToken(token);

            // Takes the first claim of the given type; a missing claim or blank token gives null.
            var claim = jwtSecurityToken.Claims.FirstOrDefault(c => c.Type == claimType);

            return claim?.Value;
        }
    }
}
