// Stand-in for DotNetOpenAuth.OAuth (no registry serves DotNetOpenAuth): an OAuth 1.0a consumer
// (RFC 5849) that obtains a request token, builds the user authorization URL, exchanges the
// verifier for an access token and signs requests with the access token. The OAuth parameters
// travel in the Authorization header when the endpoint asks for it, else in the query string.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using DotNetOpenAuth.Messaging;
using DotNetOpenAuth.OAuth.ChannelElements;
using DotNetOpenAuth.OAuth.Messages;

namespace DotNetOpenAuth.OAuth
{
    /// <summary>
    /// The endpoints of an OAuth 1.0a service provider and the signature methods it accepts.
    /// </summary>
    public class ServiceProviderDescription
    {
        public MessageReceivingEndpoint RequestTokenEndpoint { get; set; }

        public MessageReceivingEndpoint UserAuthorizationEndpoint { get; set; }

        public MessageReceivingEndpoint AccessTokenEndpoint { get; set; }

        public ITamperProtectionChannelBindingElement[] TamperProtectionElements { get; set; }
    }

    public class DesktopConsumer : IDisposable
    {
        private readonly ServiceProviderDescription serviceProvider;
        private readonly IConsumerTokenManager tokenManager;

        public DesktopConsumer(ServiceProviderDescription serviceDescription, IConsumerTokenManager tokenManager)
        {
            if (serviceDescription == null) throw new ArgumentNullException("serviceDescription");
            if (tokenManager == null) throw new ArgumentNullException("tokenManager");
            this.serviceProvider = serviceDescription;
            this.tokenManager = tokenManager;
        }

        /// <summary>
        /// Gets a request token from the provider (parameters named oauth_* are sent as OAuth
        /// parameters, e.g. oauth_callback, the rest in the query) and returns the URL where the
        /// user authorizes it, with the redirect parameters added.
        /// </summary>
        public Uri RequestUserAuthorization(IDictionary<string, string> requestParameters, IDictionary<string, string> redirectParameters, out string requestToken)
        {
            var oauth = new Dictionary<string, string>();
            var extra = new Dictionary<string, string>();
            if (requestParameters != null)
            {
                foreach (var p in requestParameters)
                {
                    if (p.Key.StartsWith("oauth_", StringComparison.Ordinal))
                        oauth[p.Key] = p.Value;
                    else
                        extra[p.Key] = p.Value;
                }
            }
            if (!oauth.ContainsKey("oauth_callback"))
                oauth["oauth_callback"] = "oob";

            var response = Send(serviceProvider.RequestTokenEndpoint, oauth, extra, "");
            var tokenResponse = new UnauthorizedTokenResponse
            {
                Token = Required(response, "oauth_token"),
                TokenSecret = response["oauth_token_secret"] ?? ""
            };
            tokenManager.StoreNewRequestToken(new UnauthorizedTokenRequest(tokenManager.ConsumerKey, oauth["oauth_callback"]), tokenResponse);

            var redirect = new List<KeyValuePair<string, string>>();
            redirect.Add(new KeyValuePair<string, string>("oauth_token", tokenResponse.Token));
            if (redirectParameters != null)
                redirect.AddRange(redirectParameters);

            requestToken = tokenResponse.Token;
            return HttpUtility.AppendQuery(serviceProvider.UserAuthorizationEndpoint.Location, redirect);
        }

        /// <summary>
        /// Exchanges an authorized request token and its verifier for an access token, which the
        /// token manager then keeps in place of the request token.
        /// </summary>
        public AuthorizedTokenResponse ProcessUserAuthorization(string requestToken, string verifier)
        {
            var oauth = new Dictionary<string, string>();
            oauth["oauth_token"] = requestToken;
            if (verifier != null)
                oauth["oauth_verifier"] = verifier;

            var response = Send(serviceProvider.AccessTokenEndpoint, oauth, null, tokenManager.GetTokenSecret(requestToken));
            var result = new AuthorizedTokenResponse
            {
                AccessToken = Required(response, "oauth_token"),
                TokenSecret = response["oauth_token_secret"] ?? ""
            };
            tokenManager.ExpireRequestTokenAndStoreNewAccessToken(tokenManager.ConsumerKey, requestToken, result.AccessToken, result.TokenSecret);
            return result;
        }

        /// <summary>
        /// Creates a request to the endpoint signed with the access token; extra data goes into
        /// the query and is signed too. The caller adds headers and body and sends it.
        /// </summary>
        public HttpWebRequest PrepareAuthorizedRequest(MessageReceivingEndpoint endpoint, string accessToken, IDictionary<string, string> extraData)
        {
            var oauth = new Dictionary<string, string>();
            oauth["oauth_token"] = accessToken;
            return CreateSignedRequest(endpoint, oauth, extraData, tokenManager.GetTokenSecret(accessToken));
        }

        public void Dispose()
        {
            // Every request is made and closed within the call that makes it; nothing stays open.
        }

        private System.Collections.Specialized.NameValueCollection Send(MessageReceivingEndpoint endpoint, IDictionary<string, string> oauth, IDictionary<string, string> extra, string tokenSecret)
        {
            var request = CreateSignedRequest(endpoint, oauth, extra, tokenSecret);
            if (request.Method != "GET" && request.Method != "HEAD")
            {
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = 0;
            }
            return HttpUtility.ParseQueryString(HttpUtility.ReadResponse(request));
        }

        private static string Required(System.Collections.Specialized.NameValueCollection response, string name)
        {
            var value = response[name];
            if (string.IsNullOrEmpty(value))
                throw new WebException("The service provider's answer lacks " + name);
            return value;
        }

        private HttpWebRequest CreateSignedRequest(MessageReceivingEndpoint endpoint, IDictionary<string, string> oauthParameters, IDictionary<string, string> extra, string tokenSecret)
        {
            var signer = serviceProvider.TamperProtectionElements == null ? null : serviceProvider.TamperProtectionElements.FirstOrDefault(e => e != null);
            if (signer == null)
                throw new NotSupportedException("The service provider description names no supported signature method");

            var oauth = new Dictionary<string, string>(oauthParameters);
            oauth["oauth_consumer_key"] = tokenManager.ConsumerKey;
            oauth["oauth_signature_method"] = signer.SignatureMethod;
            oauth["oauth_timestamp"] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
            oauth["oauth_nonce"] = NewNonce();
            oauth["oauth_version"] = "1.0";

            string method = endpoint.HttpMethod;
            Uri url = HttpUtility.AppendQuery(endpoint.Location, extra ?? new Dictionary<string, string>());

            // RFC 5849 3.4.1: every query parameter and every OAuth parameter is signed.
            var signed = new List<KeyValuePair<string, string>>();
            var query = HttpUtility.ParseQueryString(url.Query);
            foreach (string name in query.AllKeys)
                foreach (string value in query.GetValues(name))
                    signed.Add(new KeyValuePair<string, string>(name ?? "", value));
            signed.AddRange(oauth);
            oauth["oauth_signature"] = signer.GetSignature(SignatureBaseString(method, url, signed), tokenManager.ConsumerSecret, tokenSecret);

            bool inHeader = (endpoint.AllowedMethods & HttpDeliveryMethods.AuthorizationHeaderRequest) != 0;
            if (!inHeader)
                url = HttpUtility.AppendQuery(url, oauth);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (inHeader)
                request.Headers[HttpRequestHeader.Authorization] = "OAuth " + string.Join(", ", oauth.Select(p => HttpUtility.Encode(p.Key) + "=\"" + HttpUtility.Encode(p.Value) + "\""));
            return request;
        }

        /// <summary>
        /// RFC 5849 3.4.1.1: METHOD &amp; encoded base URI &amp; encoded normalized parameters
        /// (each name and value encoded, sorted by name, then value).
        /// </summary>
        internal static string SignatureBaseString(string method, Uri url, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            string baseUri = url.Scheme.ToLowerInvariant() + "://" + url.Host.ToLowerInvariant()
                + (url.IsDefaultPort ? "" : ":" + url.Port) + url.AbsolutePath;
            string normalized = string.Join("&", parameters
                .Select(p => new KeyValuePair<string, string>(HttpUtility.Encode(p.Key), HttpUtility.Encode(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            return method.ToUpperInvariant() + "&" + HttpUtility.Encode(baseUri) + "&" + HttpUtility.Encode(normalized);
        }

        private static string NewNonce()
        {
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
