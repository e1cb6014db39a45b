// Stand-in for the sign-in services apps connect through OAuth (see Program.cs), and for the web
// service's OAuth backend the add-in calls. Providers: an OAuth 2 authorization server
// (authorization code grant and refresh, RFC 6749; bearer tokens, RFC 6750) and an OAuth 1.0a
// service provider (RFC 5849; HMAC-SHA1 and PLAINTEXT). Their authorize pages stand for a user who
// signs in and approves at once: they redirect back with a code or verifier. The protected resource
// answers a live bearer token or a correctly signed OAuth 1 request, else 401. Backend (base /api):
// authUrl (the server-side OAuth 2 flow: a provider URL that returns to the backend, which exchanges
// the code and redirects to the add-in's callback with the tokens) and refreshToken.
// Options: --oauthClients "id:secret,..." (the clients and consumers the providers know),
//          --oauthTokenLifetime N (seconds an OAuth 2 access token lives; default 3600).
// The user revokes access at the provider with POST /oauth/revoke (form field token, RFC 7009).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class OAuthEndpoints
    {
        private const string BackendClient = "velveto-backend";

        private class Code
        {
            public string Client, RedirectUri, Scope, Verifier;
        }

        private class Token
        {
            public string Client, Scope, Secret, Callback, Verifier;
            public DateTime Expires = DateTime.MaxValue;
            public bool Authorized, Revoked;
            public Token Grant;   // OAuth 2 access token: the refresh token it was issued with
        }

        private readonly object sync = new object();
        private readonly Dictionary<string, string> clients = new Dictionary<string, string>();
        private readonly Dictionary<string, Code> codes = new Dictionary<string, Code>();
        private readonly Dictionary<string, Token> accessTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> refreshTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> requestTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> oauth1Tokens = new Dictionary<string, Token>();
        private readonly HashSet<string> nonces = new HashSet<string>();
        private TimeSpan lifetime = TimeSpan.FromHours(1);

        public void Register(WebServer server)
        {
            string value;
            if (server.Options.TryGetValue("oauthClients", out value))
                foreach (string client in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    clients[client.Split(':')[0]] = client.Substring(client.IndexOf(':') + 1);
            if (server.Options.TryGetValue("oauthTokenLifetime", out value))
                lifetime = TimeSpan.FromSeconds(double.Parse(value));
            clients[BackendClient] = NewToken();

            server.Map("GET", "/oauth2/authorize", Authorize2);
            server.Map("POST", "/oauth2/token", Token2);
            foreach (string method in new[] { "GET", "POST" })
            {
                server.Map(method, "/oauth1/request_token", RequestToken1);
                server.Map(method, "/oauth1/authorize", Authorize1);
                server.Map(method, "/oauth1/access_token", AccessToken1);
            }
            foreach (string method in new[] { "GET", "POST", "PUT", "PATCH", "DELETE" })
                server.Map(method, "/oauth/resource", Resource);
            server.Map("POST", "/oauth/revoke", Revoke);
            server.Map("GET", "/api/oauth2/{ns}/{service}/authUrl", BackendAuthUrl);
            server.Map("GET", "/api/oauth2/{ns}/{service}/callback", BackendCallback);
            server.Map("POST", "/api/oauth2/{ns}/{service}/refreshToken", BackendRefresh);
        }

        #region OAuth 2 provider
        /// <summary>The user approves: back to redirect_uri with a code (and the state).</summary>
        private void Authorize2(HttpListenerContext context, Match route)
        {
            NameValueCollection query = Parse(context.Request.Url.Query);
            string client = query["client_id"], redirect = query["redirect_uri"];
            if (client == null || !clients.ContainsKey(client) || string.IsNullOrEmpty(redirect))
            {
                WebServer.Reply(context, 400, "text/html", "<html><body>Unknown client or no redirect_uri</body></html>");
                return;
            }
            var back = new List<KeyValuePair<string, string>>();
            if (query["response_type"] != "code")
                back.Add(Pair("error", "unsupported_response_type"));
            else
            {
                string code = NewToken();
                lock (sync)
                    codes[code] = new Code { Client = client, RedirectUri = redirect, Scope = query["scope"] };
                back.Add(Pair("code", code));
            }
            if (query["state"] != null)
                back.Add(Pair("state", query["state"]));
            Redirect(context, Append(redirect, back));
        }

        /// <summary>Token endpoint: authorization_code and refresh_token grants, client authenticated by its secret.</summary>
        private void Token2(HttpListenerContext context, Match route)
        {
            NameValueCollection form = WebServer.ReadForm(context.Request);
            string client = form["client_id"], secret = form["client_secret"];
            string basic = context.Request.Headers["Authorization"];
            // Basic credentials replace any client_id and client_secret in the form.
            // Uri.UnescapeDataString leaves a '+' as '+', but RFC 6749 2.3.1 form-encodes these
            // credentials, where '+' means a space. A secret containing a space and sent as '+'
            // therefore fails here.
            if (basic != null && basic.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6).Trim())).Split(new[] { ':' }, 2);
                client = Uri.UnescapeDataString(pair[0]);
                secret = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
            }
            string known;
            if (client == null || !clients.TryGetValue(client, out known) || known != secret)
            {
                // A client that authenticated through the Authorization header gets this 401
                // without a WWW-Authenticate header. RFC 6749 5.2 has the server include that
                // header in this case.
                TokenError(context, 401, "invalid_client");
                return;
            }

            JObject issued;
            if (form["grant_type"] == "authorization_code")
            {
                Code code;
                lock (sync)
                {
                    // The code is removed before it is checked, so it works at most once and a
                    // replay gets invalid_grant. RFC 6749 4.1.2 says the server should then revoke
                    // the tokens already issued from that code. Here those tokens stay live.
                    if (form["code"] == null || !codes.TryGetValue(form["code"], out code))
                        code = null;
                    else
                        codes.Remove(form["code"]);
                }
                if (code == null || code.Client != client || code.RedirectUri != form["redirect_uri"])
                {
                    TokenError(context, 400, "invalid_grant");
                    return;
                }
                issued = Issue(client, code.Scope, null);
            }
            else if (form["grant_type"] == "refresh_token")
            {
                issued = Refresh(form["refresh_token"], client);
                if (issued == null)
                {
                    TokenError(context, 400, "invalid_grant");
                    return;
                }
            }
            else
            {
                TokenError(context, 400, "unsupported_grant_type");
                return;
            }
            context.Response.Headers["Cache-Control"] = "no-store";
            WebServer.Reply(context, 200, "application/json", issued.ToString());
        }

        /// <summary>A new access token; a new grant (refresh token) unless one is given.</summary>
        private JObject Issue(string client, string scope, Token grant)
        {
            lock (sync)
            {
                var result = new JObject();
                if (grant == null)
                {
                    grant = new Token { Client = client, Scope = scope };
                    string refresh = NewToken();
                    refreshTokens[refresh] = grant;
                    result["refresh_token"] = refresh;
                }
                string access = NewToken();
                accessTokens[access] = new Token { Client = client, Scope = grant.Scope, Expires = DateTime.UtcNow + lifetime, Grant = grant };
                result["access_token"] = access;
                result["token_type"] = "Bearer";
                result["expires_in"] = (long)lifetime.TotalSeconds;
                return result;
            }
        }

        /// <summary>A new access token for a live refresh token (of the client, when one is named); null otherwise.</summary>
        private JObject Refresh(string refreshToken, string client)
        {
            lock (sync)
            {
                Token grant;
                if (refreshToken == null || !refreshTokens.TryGetValue(refreshToken, out grant) || grant.Revoked
                    || (client != null && grant.Client != client))
                    return null;
                return Issue(grant.Client, grant.Scope, grant);
            }
        }

        private static void TokenError(HttpListenerContext context, int status, string error)
        {
            WebServer.Reply(context, status, "application/json", new JObject { { "error", error } }.ToString());
        }
        #endregion

        #region OAuth 1.0a provider
        /// <summary>Temporary credentials for a consumer whose request is signed with its secret alone.</summary>
        private void RequestToken1(HttpListenerContext context, Match route)
        {
            Dictionary<string, string> oauth;
            string error = Verify(context.Request, out oauth, t => t == null ? "" : null);
            if (error != null || !oauth.ContainsKey("oauth_callback"))
            {
                Unauthorized(context, "OAuth", error ?? "oauth_callback missing");
                return;
            }
            string token = NewToken(), secret = NewToken();
            lock (sync)
                requestTokens[token] = new Token { Client = oauth["oauth_consumer_key"], Secret = secret, Callback = oauth["oauth_callback"] };
            WebServer.Reply(context, 200, "application/x-www-form-urlencoded",
                Form(Pair("oauth_token", token), Pair("oauth_token_secret", secret), Pair("oauth_callback_confirmed", "true")));
        }

        /// <summary>The user approves the request token: back to its callback with a verifier.</summary>
        private void Authorize1(HttpListenerContext context, Match route)
        {
            string token = Parse(context.Request.Url.Query)["oauth_token"];
            Token request;
            lock (sync)
            {
                if (token == null || !requestTokens.TryGetValue(token, out request) || request.Authorized)
                    request = null;
                else
                {
                    request.Authorized = true;
                    request.Verifier = NewToken();
                }
            }
            if (request == null)
                WebServer.Reply(context, 400, "text/html", "<html><body>Unknown or used request token</body></html>");
            else if (request.Callback == "oob")
                WebServer.Reply(context, 200, "text/html", "<html><body>Verifier: " + request.Verifier + "</body></html>");
            else
                Redirect(context, Append(request.Callback, new[] { Pair("oauth_token", token), Pair("oauth_verifier", request.Verifier) }));
        }

        /// <summary>Token credentials for an authorized request token and its verifier.</summary>
        private void AccessToken1(HttpListenerContext context, Match route)
        {
            Dictionary<string, string> oauth;
            Token request = null;
            string error = Verify(context.Request, out oauth, t =>
            {
                lock (sync)
                    return t != null && requestTokens.TryGetValue(t, out request) ? request.Secret : null;
            });
            if (error == null && (request.Client != oauth["oauth_consumer_key"] || !request.Authorized
                || !oauth.ContainsKey("oauth_verifier") || oauth["oauth_verifier"] != request.Verifier))
                error = "token not authorized or wrong verifier";
            if (error != null)
            {
                Unauthorized(context, "OAuth", error);
                return;
            }
            string token = NewToken(), secret = NewToken();
            lock (sync)
            {
                requestTokens.Remove(oauth["oauth_token"]);
                oauth1Tokens[token] = new Token { Client = request.Client, Secret = secret };
            }
            WebServer.Reply(context, 200, "application/x-www-form-urlencoded", Form(Pair("oauth_token", token), Pair("oauth_token_secret", secret)));
        }

        /// <summary>
        /// Checks an OAuth 1.0a request (RFC 5849 3.2): parameters from the Authorization header, the
        /// query and a form body; a known consumer; a fresh timestamp and unused nonce; the signature
        /// over the base string (3.4.1) with the consumer secret and the secret tokenSecret gives for
        /// oauth_token (null: unknown token). Returns null when it holds, else what failed.
        /// </summary>
        private string Verify(HttpListenerRequest request, out Dictionary<string, string> oauth, Func<string, string> tokenSecret)
        {
            var parameters = new List<KeyValuePair<string, string>>();
            parameters.AddRange(Pairs(Parse(request.Url.Query)));
            if (request.HasEntityBody && (request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                parameters.AddRange(Pairs(WebServer.ReadForm(request)));
            string header = request.Headers["Authorization"];
            if (header != null && header.StartsWith("OAuth ", StringComparison.OrdinalIgnoreCase))
                foreach (Match m in Regex.Matches(header.Substring(6), @"([\w.~%-]+)=""([^""]*)"""))
                    if (m.Groups[1].Value != "realm")
                        parameters.Add(Pair(Uri.UnescapeDataString(m.Groups[1].Value), Uri.UnescapeDataString(m.Groups[2].Value)));

            oauth = new Dictionary<string, string>();
            foreach (var p in parameters.Where(p => p.Key.StartsWith("oauth_")))
            {
                if (oauth.ContainsKey(p.Key))
                    return "duplicate " + p.Key;
                oauth[p.Key] = p.Value;
            }
            foreach (string required in new[] { "oauth_consumer_key", "oauth_signature_method", "oauth_signature", "oauth_timestamp", "oauth_nonce" })
                if (!oauth.ContainsKey(required))
                    return required + " missing";
            if (oauth.ContainsKey("oauth_version") && oauth["oauth_version"] != "1.0")
                return "unsupported oauth_version";
            string consumerSecret;
            if (!clients.TryGetValue(oauth["oauth_consumer_key"], out consumerSecret))
                return "unknown consumer";
            string token;
            string secret = tokenSecret(oauth.TryGetValue("oauth_token", out token) ? token : null);
            if (secret == null)
                return "unknown or revoked token";
            long timestamp;
            if (!long.TryParse(oauth["oauth_timestamp"], out timestamp)
                || Math.Abs((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - timestamp) > 600)
                return "stale timestamp";

            string key = Encode(consumerSecret) + "&" + Encode(secret), expected;
            if (oauth["oauth_signature_method"] == "PLAINTEXT")
                expected = key;
            else if (oauth["oauth_signature_method"] == "HMAC-SHA1")
            {
                var uri = request.Url;
                string baseUri = uri.Scheme.ToLowerInvariant() + "://" + uri.Host.ToLowerInvariant() + (uri.IsDefaultPort ? "" : ":" + uri.Port) + uri.AbsolutePath;
                var normalized = parameters.Where(p => p.Key != "oauth_signature")
                    .Select(p => Encode(p.Key) + "=" + Encode(p.Value))
                    .OrderBy(s => s.Substring(0, s.IndexOf('=')), StringComparer.Ordinal)
                    .ThenBy(s => s.Substring(s.IndexOf('=') + 1), StringComparer.Ordinal);
                string baseString = request.HttpMethod.ToUpperInvariant() + "&" + Encode(baseUri) + "&" + Encode(string.Join("&", normalized));
                using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
                    expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
            else
                return "unsupported signature method";
            if (expected != oauth["oauth_signature"])
                return "invalid signature";
            lock (sync)
            {
                if (!nonces.Add(oauth["oauth_consumer_key"] + "&" + oauth["oauth_timestamp"] + "&" + oauth["oauth_nonce"]))
                    return "nonce used before";
            }
            return null;
        }
        #endregion

        #region protected resource and revocation
        /// <summary>Answers a live bearer token or a signed OAuth 1 request: who was granted access, the method and the body.</summary>
        private void Resource(HttpListenerContext context, Match route)
        {
            string header = context.Request.Headers["Authorization"] ?? "", body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = context.Request.ContentType != null && context.Request.ContentType.StartsWith("application/x-www-form-urlencoded") ? "" : reader.ReadToEnd();
            var answer = new JObject { { "method", context.Request.HttpMethod }, { "body", body } };
            // Only a token in the Authorization header is read as a bearer token. An access_token
            // sent in a form body or the query (RFC 6750 2.2 and 2.3) is not looked at, so such a
            // request goes to the OAuth 1 check instead.
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                Token token;
                lock (sync)
                {
                    if (!accessTokens.TryGetValue(header.Substring(7).Trim(), out token) || token.Revoked || token.Expires <= DateTime.UtcNow)
                        token = null;
                }
                if (token == null)
                {
                    Unauthorized(context, "Bearer error=\"invalid_token\"", "invalid, expired or revoked access token");
                    return;
                }
                answer["granted"] = token.Client;
                answer["scope"] = token.Scope;
                answer["scheme"] = "Bearer";
            }
            else
            {
                Dictionary<string, string> oauth;
                Token token = null;
                string error = Verify(context.Request, out oauth, t =>
                {
                    lock (sync)
                        return t != null && oauth1Tokens.TryGetValue(t, out token) && !token.Revoked ? token.Secret : null;
                });
                if (error == null && token.Client != oauth["oauth_consumer_key"])
                    error = "token of another consumer";
                if (error != null)
                {
                    Unauthorized(context, "OAuth", error);
                    return;
                }
                answer["granted"] = token.Client;
                answer["scheme"] = "OAuth " + oauth["oauth_signature_method"];
            }
            WebServer.Reply(context, 200, "application/json", answer.ToString());
        }

        /// <summary>
        /// The user withdraws access: an OAuth 2 access token alone, an OAuth 2 refresh token with
        /// every access token of its grant, or an OAuth 1 access token. 200 whatever the token (RFC 7009 2.2).
        /// </summary>
        private void Revoke(HttpListenerContext context, Match route)
        {
            // The token_type_hint field is ignored, which RFC 7009 allows. No client credentials
            // are asked for, although RFC 7009 2.1 has the client authenticate to this endpoint,
            // so any caller holding a token can revoke it.
            string value = WebServer.ReadForm(context.Request)["token"] ?? "";
            Token token;
            lock (sync)
            {
                if (accessTokens.TryGetValue(value, out token) || oauth1Tokens.TryGetValue(value, out token))
                    token.Revoked = true;
                else if (refreshTokens.TryGetValue(value, out token))
                {
                    token.Revoked = true;
                    foreach (Token access in accessTokens.Values.Where(a => a.Grant == token))
                        access.Revoked = true;
                }
            }
            WebServer.Reply(context, 200, "text/plain", "");
        }
        #endregion

        #region backend (velveto host)
        /// <summary>The provider's authorization URL for the server-side flow, as text; the user must be signed in.</summary>
        private void BackendAuthUrl(HttpListenerContext context, Match route)
        {
            if (!SignedIn(context))
                return;
            string server = context.Request.Url.GetLeftPart(UriPartial.Authority);
            WebServer.Reply(context, 200, "text/plain", Append(server + "/oauth2/authorize", new[]
            {
                Pair("response_type", "code"), Pair("client_id", BackendClient),
                Pair("redirect_uri", CallbackUri(context, route))
            }));
        }

        /// <summary>The provider's redirect: the backend exchanges the code and sends the tokens on to the add-in's callback.</summary>
        private void BackendCallback(HttpListenerContext context, Match route)
        {
            NameValueCollection query = Parse(context.Request.Url.Query);
            string callback = "https://oauth.velveto/v2/" + route.Groups["ns"].Value + "/" + route.Groups["service"].Value;
            Code code;
            lock (sync)
            {
                if (query["code"] == null || !codes.TryGetValue(query["code"], out code))
                    code = null;
                else
                    codes.Remove(query["code"]);
            }
            if (code == null || code.Client != BackendClient || code.RedirectUri != CallbackUri(context, route))
            {
                Redirect(context, Append(callback, new[] { Pair("error", query["error"] ?? "invalid_grant") }));
                return;
            }
            JObject issued = Issue(BackendClient, code.Scope, null);
            Redirect(context, Append(callback, issued.Properties().Where(p => p.Name != "token_type").Select(p => Pair(p.Name, (string)p.Value))));
        }

        /// <summary>A new access token for the refresh token in {"value": ...}, form-encoded; the user must be signed in.</summary>
        private void BackendRefresh(HttpListenerContext context, Match route)
        {
            if (!SignedIn(context))
                return;
            string json;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                json = reader.ReadToEnd();
            JObject issued = Refresh((string)JObject.Parse(json)["value"], null);
            if (issued == null)
                WebServer.Reply(context, 400, "application/x-www-form-urlencoded", "error=invalid_grant");
            else
                WebServer.Reply(context, 200, "application/x-www-form-urlencoded",
                    Form(Pair("access_token", (string)issued["access_token"]), Pair("expires_in", (string)issued["expires_in"])));
        }

        private static string CallbackUri(HttpListenerContext context, Match route)
        {
            return context.Request.Url.GetLeftPart(UriPartial.Authority) + "/api/oauth2/" + route.Groups["ns"].Value + "/" + route.Groups["service"].Value + "/callback";
        }

        /// <summary>The add-in signs its backend calls with userAuthToken = base64("id:host:password").</summary>
        private static bool SignedIn(HttpListenerContext context)
        {
            string[] parts = null;
            try
            {
                parts = Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.Headers["userAuthToken"] ?? "")).Split(':');
            }
            catch (FormatException)
            {
            }
            if (parts != null && parts.Length >= 3 && parts[0].Length > 0 && parts[parts.Length - 1].Length > 0)
                return true;
            WebServer.Reply(context, 401, "text/plain", "not signed in");
            return false;
        }
        #endregion

        #region helpers
        private static KeyValuePair<string, string> Pair(string name, string value)
        {
            return new KeyValuePair<string, string>(name, value);
        }

        private static NameValueCollection Parse(string query)
        {
            return HttpUtility.ParseQueryString(query.TrimStart('?'));
        }

        private static IEnumerable<KeyValuePair<string, string>> Pairs(NameValueCollection values)
        {
            return values.AllKeys.SelectMany(k => values.GetValues(k).Select(v => Pair(k ?? "", v)));
        }

        private static string Form(params KeyValuePair<string, string>[] pairs)
        {
            return string.Join("&", pairs.Select(p => Encode(p.Key) + "=" + Encode(p.Value)));
        }

        private static string Append(string url, IEnumerable<KeyValuePair<string, string>> pairs)
        {
            return url + (url.Contains("?") ? "&" : "?") + Form(pairs.ToArray());
        }

        /// <summary>RFC 3986 2.3: only unreserved characters stay; every other UTF-8 byte becomes %XX.</summary>
        private static string Encode(string value)
        {
            var result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? ""))
            {
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '.' || b == '_' || b == '~')
                    result.Append((char)b);
                else
                    result.Append('%').Append(b.ToString("X2"));
            }
            return result.ToString();
        }

        private static void Redirect(HttpListenerContext context, string location)
        {
            context.Response.Headers["Location"] = location;
            WebServer.Reply(context, 302, "text/html", "<html><body>Redirecting</body></html>");
        }

        private static void Unauthorized(HttpListenerContext context, string challenge, string reason)
        {
            context.Response.Headers["WWW-Authenticate"] = challenge;
            WebServer.Reply(context, 401, "application/json", new JObject { { "error", "invalid_token" }, { "error_description", reason } }.ToString());
        }

        private static string NewToken()
        {
            var bytes = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
        #endregion
    }
}
