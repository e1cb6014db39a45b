/*
 * Checks how AppOauthService turns an OAuth manifest element into per-service settings and
 * protocol descriptions, and how OAuthFacade.PrepareOAuthRequest authorizes an outgoing request.
 * Load parses an XML string into the services keyed by name, and Prepare wraps one service in a
 * minimal App and AppOAuthRequest and returns the HttpWebRequest the facade builds. Most tests
 * need no outside state. The refresh test builds a fresh SQLite database, user parameters and a
 * local WebServer as backend, and points the process-wide host URL setting at it, restoring all of
 * it in finally. The OAuth 1 test recomputes the HMAC-SHA1 signature itself with Encode and
 * compares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using DotNetOpenAuth.Messaging;
using DotNetOpenAuth.OAuth.ChannelElements;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Oauth;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Settings;
using Server;
using Xunit;

namespace velveto.Tests.OAuth
{
    /// <summary>The rules the OAuth jobs rest on: the manifest's services and how requests are authorized.</summary>
    public class OAuthRulesTests
    {
        /// <summary>
        /// One OAuth 1.0A service named notes with request, authorization and token endpoints.
        /// After XML unescaping its secret is k&amp;s, which the signing test uses as the consumer
        /// secret. Tests make variants by replacing 'hmac' with other signature methods.
        /// </summary>
        private const string OAuth1 = "<OAuth version='1.0A'><Service name='notes' clientIdentifier='key' clientSecret='k&amp;s' signatureMethod='hmac'>"
            + "<Request url='http://127.0.0.1:9/rt' method='post'/><Authorization url='http://127.0.0.1:9/auth' method='GET'/><Token url='http://127.0.0.1:9/at'/></Service></OAuth>";

        /// <summary>
        /// Every load uses the same app namespace, which is also the one Prepare puts on its App.
        /// </summary>
        private static Dictionary<string, AppOauthService> Load(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return AppOauthService.LoadFromXml("com.example.x", document.DocumentElement);
        }

        [Fact]
        public void ManifestDeclaresOAuth2ServicesWithScopesAndCredentialsOnlyAsAPair()
        {
            // drive declares client id and secret, two scopes and an expiry. cloud declares only
            // clientIdentifier, with no secret and no scope, and writes its method in lower case.
            var services = Load("<OAuth version='2.0'>"
                + "<Service name='drive' clientIdentifier='id' clientSecret='secret' signatureMethod='plain'><Authorization url='http://127.0.0.1:9/auth' method='GET'/>"
                + "<Token url='http://127.0.0.1:9/token' expiresIn='60'/><Scope>read</Scope><Scope>write</Scope></Service>"
                + "<Service name='cloud' clientIdentifier='id' signatureMethod='plain'><Authorization url='http://127.0.0.1:9/auth' method='get'/><Token url='http://127.0.0.1:9/token'/></Service></OAuth>");

            var drive = services["drive"];
            Assert.Equal(AppOauthService.OauthVersion.V2, drive.oauthVersion);
            Assert.Equal("secret", drive.clientSecret);
            Assert.Equal(new[] { "read", "write" }, drive.scope.Select(s => s.scope));
            Assert.Equal(60, drive.accessTokenExpirationDuration);
            Assert.Equal(new Uri("http://127.0.0.1:9/token"), drive.Oauth2ServiceDescription.TokenEndpoint);
            // Assert.Throws<Exception> passes only for exactly System.Exception, not a subclass,
            // so the getter must throw that type when no OAuth 1 description applies.
            Assert.Throws<Exception>(() => drive.Oauth1ServiceDescription);
            // Without both attributes there is no client id: the backend runs the flow.
            Assert.Null(services["cloud"].clientId);
            Assert.Null(services["cloud"].scope);
        }

        [Fact]
        public void OAuth1EndpointsTakeTheParametersInTheHeaderAndTheSignatureMethodFromTheManifest()
        {
            var notes = Load(OAuth1)["notes"];
            var description = notes.Oauth1ServiceDescription;
            // Each allowed-methods set combines the Authorization-header delivery with the verb
            // the manifest declared: 'post' for the request endpoint and 'GET' for authorization.
            Assert.Equal(HttpDeliveryMethods.AuthorizationHeaderRequest | HttpDeliveryMethods.PostRequest, description.RequestTokenEndpoint.AllowedMethods);
            Assert.Equal(HttpDeliveryMethods.AuthorizationHeaderRequest | HttpDeliveryMethods.GetRequest, description.UserAuthorizationEndpoint.AllowedMethods);
            Assert.IsType<HmacSha1SigningBindingElement>(description.TamperProtectionElements.Single());
            Assert.IsType<PlaintextSigningBindingElement>(Load(OAuth1.Replace("'hmac'", "'plain'"))["notes"].Oauth1ServiceDescription.TamperProtectionElements.Single());
            // An unknown method such as 'rsa' still loads, but the description then holds a single
            // null protection element rather than failing.
            Assert.Null(Load(OAuth1.Replace("'hmac'", "'rsa'"))["notes"].Oauth1ServiceDescription.TamperProtectionElements.Single());
            Assert.Throws<Exception>(() => notes.Oauth2ServiceDescription);
        }

        /// <summary>
        /// Each case must fail to load: an unknown version, an upper-case signature method, a Scope
        /// under 1.0a, a Request endpoint under 2.0, and 'patch' as an HTTP method.
        /// </summary>
        [Theory]
        [InlineData("<OAuth version='3.0'><Service name='a' signatureMethod='plain'/></OAuth>")]
        [InlineData("<OAuth version='1.0a'><Service name='a' signatureMethod='HMAC'/></OAuth>")]
        [InlineData("<OAuth version='1.0a'><Service name='a' signatureMethod='hmac'><Scope>read</Scope></Service></OAuth>")]
        [InlineData("<OAuth version='2.0'><Service name='a' signatureMethod='plain'><Request url='http://127.0.0.1:9/rt' method='post'/></Service></OAuth>")]
        [InlineData("<OAuth version='2.0'><Service name='a' signatureMethod='plain'><Authorization url='http://127.0.0.1:9/auth' method='patch'/></Service></OAuth>")]
        public void ManifestErrorsAreRejected(string xml)
        {
            Assert.Throws<Exception>(() => Load(xml));
        }

        /// <summary>
        /// The App holds only the given service, and the request names it by serviceName. If no
        /// facade is passed, one built with two nulls is used, which is enough when no refresh is
        /// needed.
        /// </summary>
        private static HttpWebRequest Prepare(AppOauthService service, string url, WebRequestMethod method, OAuthFacade facade = null)
        {
            var app = new App { appNamespace = "com.example.x", oauthServices = new Dictionary<string, AppOauthService> { { service.serviceName, service } } };
            var request = new AppOAuthRequest { url = url, oauthServiceName = service.serviceName, type = method };
            return (facade ?? new OAuthFacade(null, null)).PrepareOAuthRequest(app, request, null, null, null, null);
        }

        [Fact]
        public void OAuth2RequestCarriesTheStoredTokenAndAnExpiredOneWithoutRefreshTokenIsSentAsIs()
        {
            // The token expired a minute ago and there is no refresh token, so it has nothing to
            // refresh with.
            var service = new AppOauthService
            {
                appNamespace = "com.example.x", serviceName = "drive", oauthVersion = AppOauthService.OauthVersion.V2,
                authorizationUrl = "http://127.0.0.1:9/auth", tokenUrl = "http://127.0.0.1:9/token",
                accessToken = "t1", accessTokenExpirationDate = DateTime.Now.AddMinutes(-1)
            };
            HttpWebRequest request = Prepare(service, "http://127.0.0.1:9/files", WebRequestMethod.Put);
            // The stale token still goes out as a Bearer header, and the verb follows the
            // requested method.
            Assert.Equal("Bearer t1", request.Headers[HttpRequestHeader.Authorization]);
            Assert.Equal("PUT", request.Method);
        }

        [Fact]
        public void AnExpiredOAuth2TokenIsRefreshedOnceThroughTheBackendEvenWhenItsAnswerNamesNoExpiry()
        {
            // A folder unique to this run keeps the database apart from other runs, and finally
            // deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "velveto-oauth-" + Guid.NewGuid().ToString("N")), database = Path.Combine(folder, "main.db3");
            Directory.CreateDirectory(folder);
            new DatabaseGenerator().CreateDatabase(Constants.MainDatabaseName, database);
            var provider = new PocoDataProvider(new SQLiteFileConnectionProvider(database));
            var parameters = new UserParameters(provider);
            parameters[UserParameters.UserId] = "7";
            parameters[UserParameters.UserPassword] = "secret";
            // Counts hits on the refresh route. The handler increments it with Interlocked because
            // it runs inside the server rather than in the test's own code.
            int refreshes = 0;
            var backend = new WebServer(velveto.Tests.Ionic.LocalServer.FreePort(), new Dictionary<string, string>());
            backend.Map("POST", "/api/oauth2/com.example.x/drive/refreshToken", (context, route) =>
            {
                Interlocked.Increment(ref refreshes);
                // The answer carries only access_token and no expires_in, which is the case this
                // test is about.
                WebServer.Reply(context, 200, "application/x-www-form-urlencoded", "access_token=t2");
            });
            backend.Start();
            // Settings.Default is shared by the whole process. The host URL is redirected to the
            // local backend and restored in finally, so other tests see the original value.
            var settings = miriDor.Properties.Settings.Default;
            string hostUrl = settings.velvetoHostUrl;
            settings["velvetoHostUrl"] = "http://127.0.0.1:" + backend.Port + "/api";
            try
            {
                var service = new AppOauthService
                {
                    appNamespace = "com.example.x", serviceName = "drive", oauthVersion = AppOauthService.OauthVersion.V2,
                    authorizationUrl = "http://127.0.0.1:9/auth", tokenUrl = "http://127.0.0.1:9/token",
                    accessToken = "t1", refreshToken = "r1", accessTokenExpirationDate = DateTime.UtcNow.AddMinutes(-1)
                };
                // Unlike Prepare's default, this facade has user parameters and a data provider,
                // which the refresh path uses.
                var facade = new OAuthFacade(null, parameters) { DataProvider = provider };
                // Both requests must carry t2 while the backend sees only one refresh. So the
                // first refresh must leave the token in a state the second request treats as
                // valid, even though the answer named no expiry.
                foreach (int request in new[] { 1, 2 })
                    Assert.Equal("Bearer t2", Prepare(service, "http://127.0.0.1:9/files", WebRequestMethod.Get, facade).Headers[HttpRequestHeader.Authorization]);
                Assert.Equal(1, refreshes);
            }
            finally
            {
                settings["velvetoHostUrl"] = hostUrl;
                backend.Stop();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void OAuth1RequestIsSignedInItsQueryOverTheRfc5849BaseString()
        {
            var notes = Load(OAuth1)["notes"];
            notes.accessToken = "tok";
            // Token secret t/s contains a character that must be percent-encoded in the signing
            // key.
            notes.accessTokenSecret = "t/s";
            // The query holds an encoded space and plus, which must reach the base string encoded
            // once by the URI and once more by the outer encoding.
            Uri url = Prepare(notes, "http://127.0.0.1:9/notes?q=a%20b&tag=x%2By", WebRequestMethod.Get).RequestUri;

            // Turns the signed query back into decoded name/value pairs. A repeated parameter name
            // would make ToDictionary throw.
            var query = url.Query.TrimStart('?').Split('&').Select(p => p.Split('='))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
            Assert.Equal("tok", query["oauth_token"]);
            Assert.Equal("key", query["oauth_consumer_key"]);
            Assert.Equal("HMAC-SHA1", query["oauth_signature_method"]);
            // RFC 5849 3.4.1: every parameter but the signature, encoded, sorted; key = secrets joined by '&'.
            string parameters = string.Join("&", query.Keys.Where(k => k != "oauth_signature")
                .Select(k => Encode(k) + "=" + Encode(query[k])).OrderBy(p => p, StringComparer.Ordinal));
            // Base string is the method, the encoded URL without its query, and the encoded
            // parameter string. For example q=a b becomes q=a%20b among the parameters, then
            // q%3Da%2520b after the outer Encode.
            string baseString = "GET&" + Encode("http://127.0.0.1:9/notes") + "&" + Encode(parameters);
            // Key is Encode("k&s") + "&" + Encode("t/s"), which gives k%26s&t%2Fs.
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Encode("k&s") + "&" + Encode("t/s"))))
                Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString))), query["oauth_signature"]);
            // The query the caller gave stays in the URI as written, beside the added oauth_
            // parameters.
            Assert.Contains("q=a%20b", url.Query);
        }

        /// <summary>
        /// Percent-encodes the UTF-8 bytes of value, keeping only ASCII letters, digits and -._~
        /// and writing upper-case hex. For example "a b" gives a%20b and "/" gives %2F. The b &lt;
        /// 128 check stops bytes of multi-byte characters from passing as letters.
        /// </summary>
        private static string Encode(string value)
        {
            return string.Concat(Encoding.UTF8.GetBytes(value).Select(b => char.IsLetterOrDigit((char)b) && b < 128 || "-._~".IndexOf((char)b) >= 0 ? ((char)b).ToString() : "%" + b.ToString("X2")));
        }
    }
}
