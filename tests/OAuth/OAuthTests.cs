/*
 * Runs one end-to-end OAuth scenario, built once and shared by every test in OAuthTests. A local
 * WebServer, started with two client pairs and short token lifetimes, answers as provider and
 * backend. An AddInHost runs two script apps, one declaring OAuth 2 services and one an OAuth 1.0a
 * service. The constructor takes the host through install, registration and a second start,
 * waiting for log lines in a fixed order and reading the appOauth table at three points. The tests
 * only inspect these snapshots and the collected logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using miriDor.Controller.Outlook;
using miriDor.Settings;
using Server;
using velveto.Tests.AddIn;
using Xunit;

namespace velveto.Tests.OAuth
{
    /// <summary>
    /// Two apps and stubs/Server as their sign-in services. The first start installs the apps; the
    /// user is then registered; in the second start each app asks for an unconnected service, the
    /// user clicks the app's alert, the core page's app settings open the sign-in windows, and the
    /// apps make their requests (a periodic callback each). The user revokes the OAuth 1 token at the
    /// provider once it was accepted; the OAuth 2 tokens live 15 seconds (a slow first request still gets a valid one).
    /// </summary>
    public class OAuthRun : IDisposable
    {
        /// <summary>
        /// On the first alert of its namespace the script runs the alert's action once. Each tick
        /// it first calls drive once before any sign-in. Then, for each service, it calls once when
        /// isOAuthed turns true (stage 1) and once when it turns false again (stage 2). So each
        /// service logs 'connected' and 'expired' at most once. Every POST body carries an
        /// increasing n.
        /// </summary>
        private const string OAuth2App = @"(function (ns) {
    function log(m) { velveto.util.log('oauth2: ' + m); }
    var clicked = false, stage = {}, n = 0;
    function call(service, label) {
        velveto.oauth({ url: RESOURCE, oauthServiceName: service, type: velveto.ajaxMethod.Post, data: '{""n"":' + (++n) + '}', headers: { 'Content-Type': 'application/json' },
            success: function (content) { log(label + ' ' + service + ' ok ' + JSON.stringify(JSON.parse(content))); },
            error: function (e, status, body) { log(label + ' ' + service + ' failed ' + status + ' ' + body); } });
    }
    velveto.app.load(ns, {
        init: function () {
            velveto.alert.on('new', function (change, alert) {
                if (!clicked && alert.action && alert.action.appNamespace === ns) { clicked = true; alert.action.eventHandler.call(alert.action); }
            });
            velveto.app.on('oAuthSuccess', function () { log('event oAuthSuccess'); });
            velveto.periodicCallback(1, function () {
                if (!stage.asked) { stage.asked = true; call('drive', 'unconnected'); }
                ['drive', 'cloud'].forEach(function (s) {
                    var valid = velveto.app.isOAuthed(s);
                    if (!stage[s] && valid) { stage[s] = 1; call(s, 'connected'); }
                    else if (stage[s] === 1 && !valid) { stage[s] = 2; call(s, 'expired'); }
                });
            });
        }
    });
})('com.example.oauth2');";

        /// <summary>
        /// The script requests the same encoded query as the unit signing test. A success moves
        /// state to connected and logs 'ok' only the first time. The first error marks it failed,
        /// invalidates the token, logs isOAuthed and retries once; later errors are ignored and the
        /// ticks stop calling. Alerts of its namespace are logged, which the revocation test reads.
        /// </summary>
        private const string OAuth1App = @"(function (ns) {
    function log(m) { velveto.util.log('oauth1: ' + m); }
    var clicked = false, state = 'unconnected';
    function call() {
        velveto.oauth({ url: RESOURCE + '?q=a%20b&tag=x%2By', oauthServiceName: 'notes', type: velveto.ajaxMethod.Get,
            success: function (content) { if (state === 'unconnected') log('ok ' + JSON.stringify(JSON.parse(content))); if (state !== 'failed') state = 'connected'; },
            error: function (e, status, body) {
                if (state === 'failed') return;
                state = 'failed';
                log('failed ' + status);
                velveto.app.invalidateOAuthToken('notes');
                log('invalidated, valid=' + velveto.app.isOAuthed('notes'));
                call();
            } });
    }
    velveto.app.load(ns, {
        init: function () {
            velveto.alert.on('new', function (change, alert) {
                if (alert.action && alert.action.appNamespace === ns) log('alert ' + alert.message);
                if (!clicked && alert.action && alert.action.appNamespace === ns) { clicked = true; alert.action.eventHandler.call(alert.action); }
            });
            velveto.periodicCallback(1, function () { if (state !== 'failed') call(); });
        }
    });
})('com.example.oauth1');";

        private readonly WebServer server;
        private readonly AddInHost host;

        public OAuthRun()
        {
            // Clients c1:s1 and c2:s2 match the manifests below: c1 is the notes service and c2 is
            // drive.
            server = velveto.Tests.Ionic.LocalServer.Start(new Dictionary<string, string> { { "oauthClients", "c1:s1,c2:s2" }, { "oauthTokenLifetime", "15" } });
            string url = "http://127.0.0.1:" + server.Port;
            // Both OAuth 2 services share these authorization and token endpoints.
            string endpoints = "<Authorization url=\"" + url + "/oauth2/authorize\" method=\"get\"/><Token url=\"" + url + "/oauth2/token\" method=\"post\"/>";
            host = new AddInHost();
            host.Environment["TZ"] = "America/New_York";   // west of UTC, in which token expiries are kept
            host.UseServer(url + "/api");
            // drive brings its own client c2 and the files.read scope. cloud has no client
            // credentials, so its sign-in takes the backend's path.
            host.AddApp("com.example.oauth2", AddInHost.Manifest("com.example.oauth2", "1.0").Replace("</Module>", "<OAuth version=\"2.0\">"
                + "<Service name=\"drive\" clientIdentifier=\"c2\" clientSecret=\"s2\" signatureMethod=\"plain\">" + endpoints + "<Scope>files.read</Scope></Service>"
                + "<Service name=\"cloud\" signatureMethod=\"plain\">" + endpoints + "</Service></OAuth></Module>"),
                new Dictionary<string, string> { { "main.js", OAuth2App.Replace("RESOURCE", "'" + url + "/oauth/resource'") } });
            host.AddApp("com.example.oauth1", AddInHost.Manifest("com.example.oauth1", "1.0").Replace("</Module>", "<OAuth version=\"1.0a\">"
                + "<Service name=\"notes\" clientIdentifier=\"c1\" clientSecret=\"s1\" signatureMethod=\"hmac\"><Request url=\"" + url + "/oauth1/request_token\" method=\"post\"/>"
                + "<Authorization url=\"" + url + "/oauth1/authorize\" method=\"get\"/><Token url=\"" + url + "/oauth1/access_token\" method=\"post\"/></Service></OAuth></Module>"),
                new Dictionary<string, string> { { "main.js", OAuth1App.Replace("RESOURCE", "'" + url + "/oauth/resource'") } });

            // The first start only installs the apps, so waiting for the last app to load is
            // enough. The host then quits and registers the user, so the second start runs as a
            // registered user.
            host.Start();
            host.WaitForLog("App com.example.oauth1 loaded");
            host.Quit();
            host.Register();

            host.Start();
            // Connected is read right after drive's first authorized request. Accepted is read
            // after the OAuth 1 service's first success, so it holds the token revoked next.
            host.WaitForLog("oauth2: connected drive ok");
            Connected = Services();
            host.WaitForLog("oauth1: ok");
            Accepted = Services();
            // Revokes the token at the provider, so the app's next periodic request fails with
            // 401.
            new WebClient().UploadString(url + "/oauth/revoke", "token=" + Accepted["notes"]["accessToken"]);
            host.WaitForLog("oauth1: invalidated");
            // These lines come only after the OAuth 2 tokens have outlived their lifetime and
            // isOAuthed turns false.
            host.WaitForLog("oauth2: expired drive");
            host.WaitForLog("oauth2: expired cloud");
            Final = Services();
            Log = host.Log;
            // The CEF log is read here because ConnectsOAuth1Service looks for its connection
            // message.
            CefLog = File.ReadAllText(Path.Combine(host.Folder, "log", "CEF.log"));
        }

        /// <summary>The stored appOauth rows by service name.</summary>
        private Dictionary<string, Dictionary<string, string>> Services()
        {
            // Keyed by serviceName, so each service must have one row; a duplicate makes
            // ToDictionary throw.
            return host.Rows("SELECT * FROM appOauth").ToDictionary(r => r["serviceName"]);
        }

        public Dictionary<string, Dictionary<string, string>> Connected { get; private set; }
        public Dictionary<string, Dictionary<string, string>> Accepted { get; private set; }
        public Dictionary<string, Dictionary<string, string>> Final { get; private set; }
        public string Log { get; private set; }
        public string CefLog { get; private set; }

        public void Dispose()
        {
            host.Dispose();
            server.Stop();
        }
    }

    /// <summary>
    /// IClassFixture gives every test the same OAuthRun, so the whole scenario runs once for the
    /// class.
    /// </summary>
    public class OAuthTests : IClassFixture<OAuthRun>
    {
        private readonly OAuthRun run;

        public OAuthTests(OAuthRun run)
        {
            this.run = run;
        }

        [Fact]
        public void ConnectsOAuth2ServicesAndTheAppGetsTheSuccessEvent()
        {
            Assert.Contains("oauth2: event oAuthSuccess", run.Log);
            Assert.False(string.IsNullOrEmpty(run.Connected["drive"]["accessToken"]));
            Assert.False(string.IsNullOrEmpty(run.Connected["drive"]["refreshToken"]));
            // Without a client id the backend's authUrl starts the flow and its callback hands the tokens on.
            Assert.Contains("oauth2: connected cloud ok {\"method\":\"POST\",\"body\":\"{\\\"n\\\":", run.Log);
            // The provider echoes which client obtained the token. Here the client is the backend,
            // as drive's token is granted to c2.
            Assert.Contains("\"granted\":\"velveto-backend\"", run.Log);
        }

        [Fact]
        public void ConnectsOAuth1Service()
        {
            Assert.Contains("Connected notes of com.example.oauth1", run.CefLog);
            Assert.False(string.IsNullOrEmpty(run.Accepted["notes"]["accessToken"]));
            Assert.False(string.IsNullOrEmpty(run.Accepted["notes"]["accessTokenSecret"]));
        }

        [Fact]
        public void SignedRequestsAreAcceptedByTheProvider()
        {
            // The resource echoes method, body, granting client and auth scheme. For the OAuth 1
            // GET the body is empty, the client is c1 and HMAC-SHA1 comes from the manifest.
            Assert.Contains("oauth1: ok {\"method\":\"GET\",\"body\":\"\",\"granted\":\"c1\",\"scheme\":\"OAuth HMAC-SHA1\"}", run.Log);
            Assert.Contains("oauth2: connected drive ok {\"method\":\"POST\",\"body\":\"{\\\"n\\\":", run.Log);
            Assert.Contains("\"granted\":\"c2\",\"scope\":\"files.read\",\"scheme\":\"Bearer\"", run.Log);
        }

        [Fact]
        public void ExpiredOAuth2TokensAreRefreshedThroughTheBackend()
        {
            // Both services of the app expire together; each is refreshed.
            Assert.Contains("oauth2: expired drive ok", run.Log);
            Assert.Contains("oauth2: expired cloud ok", run.Log);
            // The refresh yields a new access token but keeps the same refresh token.
            Assert.NotEqual(run.Connected["drive"]["accessToken"], run.Final["drive"]["accessToken"]);
            Assert.Equal(run.Connected["drive"]["refreshToken"], run.Final["drive"]["refreshToken"]);
        }

        [Fact]
        public void RevokedTokenFailsAndIsInvalidated()
        {
            Assert.Contains("oauth1: failed 401", run.Log);
            Assert.Contains("oauth1: invalidated, valid=false", run.Log);
            // Invalidation leaves an empty string in the row, not NULL.
            Assert.Equal("", run.Final["notes"]["accessToken"]);
            // Without a refresh token the user is asked to sign in again, and the next request is not sent.
            string after = run.Log.Substring(run.Log.IndexOf("oauth1: invalidated"));
            Assert.Contains("oauth1: alert Access for app com.example.oauth1 expired. Please authenticate in settings menu!", after);
            Assert.Contains("Access token is not available for service notes of app com.example.oauth1", after);
        }
    }
}
