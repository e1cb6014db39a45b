// Stand-in for DotNetOpenAuth.OAuth2.Messages (no registry serves DotNetOpenAuth): the token
// endpoint's answer (RFC 6749 5.1 JSON; a form-encoded answer, as some servers give, is read too).
using System;
using Newtonsoft.Json.Linq;

namespace DotNetOpenAuth.OAuth2.Messages
{
    internal class AccessTokenSuccessResponse
    {
        internal string AccessToken { get; private set; }

        internal string RefreshToken { get; private set; }

        internal TimeSpan? Lifetime { get; private set; }

        internal static AccessTokenSuccessResponse Parse(string body)
        {
            string accessToken, refreshToken, expiresIn, error;
            body = body.Trim();
            if (body.StartsWith("{"))
            {
                var json = JObject.Parse(body);
                accessToken = (string)json["access_token"];
                refreshToken = (string)json["refresh_token"];
                expiresIn = (string)json["expires_in"];
                error = (string)json["error"];
            }
            else
            {
                var form = HttpUtility.ParseQueryString(body);
                accessToken = form["access_token"];
                refreshToken = form["refresh_token"];
                expiresIn = form["expires_in"] ?? form["expires"];
                error = form["error"];
            }

            if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(accessToken))
                throw new System.Net.WebException("The token endpoint issued no access token: " + body);

            return new AccessTokenSuccessResponse
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                Lifetime = string.IsNullOrEmpty(expiresIn) ? (TimeSpan?)null : TimeSpan.FromSeconds(double.Parse(expiresIn, System.Globalization.CultureInfo.InvariantCulture))
            };
        }
    }
}
