// Stand-in for DotNetOpenAuth.OAuth2 (no registry serves DotNetOpenAuth): an OAuth 2 client
// (RFC 6749 authorization code grant, RFC 6750 bearer tokens). It builds the authorization URL,
// exchanges the code from the redirect for tokens at the token endpoint, and authorizes requests
// with the access token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using DotNetOpenAuth.OAuth2.Messages;

namespace DotNetOpenAuth.OAuth2
{
    public enum ProtocolVersion
    {
        V20
    }

    public class AuthorizationServerDescription
    {
        public Uri AuthorizationEndpoint { get; set; }

        public Uri TokenEndpoint { get; set; }

        public ProtocolVersion ProtocolVersion { get; set; }
    }

    /// <summary>
    /// The tokens a client holds for one authorization.
    /// </summary>
    public interface IAuthorizationState
    {
        /// <summary>The redirect URI the authorization was requested with.</summary>
        Uri Callback { get; set; }

        string AccessToken { get; set; }

        string RefreshToken { get; set; }

        DateTime? AccessTokenExpirationUtc { get; set; }

        DateTime? AccessTokenIssueDateUtc { get; set; }
    }

    public class AuthorizationState : IAuthorizationState
    {
        public Uri Callback { get; set; }

        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTime? AccessTokenExpirationUtc { get; set; }

        public DateTime? AccessTokenIssueDateUtc { get; set; }
    }

    /// <summary>
    /// How the client authenticates itself at the token endpoint.
    /// </summary>
    public abstract class ClientCredentialApplicator
    {
        /// <summary>
        /// Sends client_id and client_secret as parameters of the request body (RFC 6749 2.3.1).
        /// </summary>
        public static ClientCredentialApplicator PostParameter(string clientSecret)
        {
            return new PostParameterApplicator(clientSecret);
        }

        internal abstract void Apply(string clientIdentifier, IDictionary<string, string> body);

        private sealed class PostParameterApplicator : ClientCredentialApplicator
        {
            private readonly string secret;

            internal PostParameterApplicator(string secret)
            {
                this.secret = secret;
            }

            internal override void Apply(string clientIdentifier, IDictionary<string, string> body)
            {
                if (clientIdentifier != null)
                    body["client_id"] = clientIdentifier;
                if (secret != null)
                    body["client_secret"] = secret;
            }
        }
    }

    public class UserAgentClient
    {
        private readonly AuthorizationServerDescription authorizationServer;
        private readonly string clientIdentifier;
        private readonly ClientCredentialApplicator credentials;

        public UserAgentClient(AuthorizationServerDescription authorizationServer, string clientIdentifier, string clientSecret)
            : this(authorizationServer, clientIdentifier, ClientCredentialApplicator.PostParameter(clientSecret))
        {
        }

        public UserAgentClient(AuthorizationServerDescription authorizationServer, string clientIdentifier, ClientCredentialApplicator clientCredentialApplicator)
        {
            if (authorizationServer == null) throw new ArgumentNullException("authorizationServer");
            this.authorizationServer = authorizationServer;
            this.clientIdentifier = clientIdentifier;
            this.credentials = clientCredentialApplicator;
        }

        /// <summary>
        /// The URL of the authorization endpoint where the user grants access; the server then
        /// redirects to returnTo with a code (response_type=code).
        /// </summary>
        public Uri RequestUserAuthorization(IEnumerable<string> scope, string state, Uri returnTo)
        {
            var query = new List<KeyValuePair<string, string>>();
            query.Add(new KeyValuePair<string, string>("response_type", "code"));
            query.Add(new KeyValuePair<string, string>("client_id", clientIdentifier));
            if (returnTo != null)
                query.Add(new KeyValuePair<string, string>("redirect_uri", returnTo.AbsoluteUri));
            if (scope != null && scope.Any())
                query.Add(new KeyValuePair<string, string>("scope", string.Join(" ", scope)));
            if (state != null)
                query.Add(new KeyValuePair<string, string>("state", state));
            return HttpUtility.AppendQuery(authorizationServer.AuthorizationEndpoint, query);
        }

        /// <summary>
        /// Reads the code from the URL the authorization server redirected to and exchanges it
        /// at the token endpoint; the tokens are stored in and returned with the given state. An
        /// error answered in the redirect or by the token endpoint throws.
        /// </summary>
        public IAuthorizationState ProcessUserAuthorization(Uri actualRedirectUrl, IAuthorizationState authorizationState)
        {
            if (authorizationState == null)
                authorizationState = new AuthorizationState();
            var redirect = HttpUtility.ParseQueryString(actualRedirectUrl.Query);
            if (!string.IsNullOrEmpty(redirect["error"]))
                throw new WebException("Authorization failed: " + redirect["error"] + " " + redirect["error_description"]);
            string code = redirect["code"];
            if (string.IsNullOrEmpty(code))
                throw new WebException("The authorization server's redirect holds no code");

            var body = new Dictionary<string, string>();
            body["grant_type"] = "authorization_code";
            body["code"] = code;
            if (authorizationState.Callback != null)
                body["redirect_uri"] = authorizationState.Callback.AbsoluteUri;
            if (credentials != null)
                credentials.Apply(clientIdentifier, body);

            var request = (HttpWebRequest)WebRequest.Create(authorizationServer.TokenEndpoint);
            request.Method = "POST";
            request.Accept = "application/json";
            request.ContentType = "application/x-www-form-urlencoded";
            var bytes = Encoding.UTF8.GetBytes(HttpUtility.ToQuery(body));
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            var issued = DateTime.UtcNow;
            var response = AccessTokenSuccessResponse.Parse(HttpUtility.ReadResponse(request));
            authorizationState.AccessToken = response.AccessToken;
            if (response.RefreshToken != null)
                authorizationState.RefreshToken = response.RefreshToken;
            authorizationState.AccessTokenIssueDateUtc = issued;
            authorizationState.AccessTokenExpirationUtc = response.Lifetime.HasValue ? issued + response.Lifetime.Value : (DateTime?)null;
            return authorizationState;
        }

        /// <summary>
        /// Sends the access token as a bearer token (RFC 6750 2.1).
        /// </summary>
        public void AuthorizeRequest(HttpWebRequest request, IAuthorizationState authorization)
        {
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + authorization.AccessToken;
        }
    }
}
