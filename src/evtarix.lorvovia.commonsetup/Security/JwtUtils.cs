/*
 * Reads the upn claim from a JWT string. ParseJwt decodes the token without validating it, and
 * GetUpn returns the first upn claim's value, or null if there is none.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;

namespace evtarix.lorvovia.commonsetup.Security
{
    public static class TokenUtils
    {
        public static string GetUPN(this string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentNullException(nameof(token));

            return token.ParseJwt().GetUpn();
        }
    }

    public static class JwtUtils
    {
        public static JwtSecurityToken ParseJwt(this string token)
        {
            var handler = new JwtSecurityTokenHandler();

            return handler.ReadJwtToken(token);
        }

        public static string GetUpn(this JwtSecurityToken token)
        {
            // The claim type must match "upn" exactly, including case.
            return token.Claims.FirstOrDefault(c => c.Type.Equals("upn"))?.Value;
        }
    }
}
