/*
 * Runs one complete first start of the add-in inside a class fixture, then asserts on what that
 * run left behind. The fixture constructor follows the order the setup page needs: it injects
 * core.js and starts the host, waits for status 70, delivers the registration mail carrying the
 * server's token, waits for the store to ask for payment, and pays for the pro app on the server.
 * After quitting, it captures the whole log. Tests then check substrings and their order in that
 * log, and also the parameters in the add-in database and the server's user record and notices.
 * The shared "Store" collection keeps these tests from running in parallel with the restart tests.
 */
using System;
using System.IO;
using System.Linq;
using miriDor.Settings;
using Newtonsoft.Json.Linq;
using Xunit;
using velveto.Tests.AddIn;

namespace velveto.Tests.Store
{
    /// <summary>
    /// One first start of the add-in: the core app's pages (Scripts/core.js) run the setup, then
    /// the app, settings, internal and store jobs against the server; the test delivers the
    /// registration mail and pays the paid app when the store page waits for it.
    /// </summary>
    public sealed class FirstStart : IDisposable
    {
        /// <summary>
        /// Each fixture owns its own server and catalogue, and Dispose stops them once every test
        /// in the class has finished.
        /// </summary>
        public readonly Service Service = new Service();
        public readonly AddInHost Host;
        public readonly string Log;

        public FirstStart()
        {
            Host = Service.NewAddIn();
            // The script is added before Start so that the main page the host loads already
            // includes it.
            Service.AddCoreScript(Host, "core.js");
            Host.Start();
            // Status 70 is the point where the setup waits for the registration mail, as the
            // "setup: status 70 Waiting for the registration mail.." assertion shows.
            Host.WaitForLog("Setup status 70");
            // The mail body is the token from the last mail the server sent, so the setup confirms
            // the registration the page itself just requested.
            Host.Send("deliver subject=" + Constants.RegisterMailSubject + " body=" + Service.Token() + " to=user@example.org");
            Host.WaitForLog("store: waiting for payment", 120);
            // Marks user 1 as having paid for ProId on the server; the store script is blocked on
            // this until it happens.
            Service.Call("POST", "/test/user/1/paid/" + Service.ProId, "");
            Host.WaitForLog("store: done", 60);
            Host.Quit();
            // The log is read only after Quit, so it holds every line of the run.
            Log = Host.Log;
        }

        /// <summary>
        /// Reads one parameter from the add-in's main database, by default in the "velveto"
        /// namespace; if no row matches, Value joins zero rows and returns an empty string.
        /// </summary>
        public string Parameter(string key, string ns = "velveto")
        {
            return Service.Value(Host, "SELECT value FROM parameter WHERE appNamespace = '" + ns + "' AND key = '" + key + "'");
        }

        public void Dispose()
        {
            // The host is disposed before the server it talks to.
            Host.Dispose();
            Service.Dispose();
        }
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another, so the first start and the restart
    /// never share the machine at the same time.
    /// </summary>
    [Collection("Store")]
    public class FirstStartTests : IClassFixture<FirstStart>
    {
        /// <summary>
        /// Every test reads the same single run; none of them starts the add-in again.
        /// </summary>
        private readonly FirstStart run;

        public FirstStartTests(FirstStart run)
        {
            this.run = run;
        }

        /// <summary>
        /// Only checks that the text is present somewhere in the log; order is checked separately
        /// with IndexOf.
        /// </summary>
        private void Logged(string text)
        {
            Assert.Contains(text, run.Log);
        }

        [Fact]
        public void SetupRegistersTheUserWithTheMailedTokenAndStartsThePostInstallLifecycle()
        {
            Logged("setup: wizard required true");
            Logged("setup: store choice false Mailbox - user@example.org");
            Logged("setup: token before registering -1 There is no registration to confirm with this token");
            Logged("setup: unknown address -1 No Outlook account uses the address nobody@example.org");
            Logged("setup: categories before registering 0");   // the store signs its requests with the registration
            Logged("setup: status 70 Waiting for the registration mail..");
            Logged("setup: typed token -2 The token is not valid");
            Logged("setup: done, wizard required false");
            // Compares first occurrences: the PostInstall lifecycle must be logged after setup
            // reached status 100.
            Assert.True(run.Log.IndexOf("Lifecycle Event: Triggered by PostInstall") > run.Log.IndexOf("Setup status 100"));

            JObject user = run.Service.User(1);
            Assert.Equal("1", run.Parameter(UserParameters.UserId));
            Assert.Equal((string)user["Password"], run.Parameter(UserParameters.UserPassword));
            Assert.Equal("4", run.Parameter(UserParameters.UserAccountStoreType));   // POP3: the simple lifecycle
            // The default store id and the store the add-in uses were both saved, and they are the
            // same store.
            Assert.Equal(run.Parameter(UserParameters.UserDefaultStoreId), run.Parameter(UserParameters.UserVelvetoStore));
            Assert.True((bool)user["Confirmed"]);
            Assert.Equal("Ute", (string)user["FirstName"]);
            // Notices from before registration are filed under user 0, and later ones under user
            // 1.
            Assert.Contains(run.Service.Notices(0), n => (string)n["action"] == "firstLaunch");
            Assert.Contains(run.Service.Notices(0), n => (string)n["action"] == "openWizard");
            Assert.Contains(run.Service.Notices(1), n => ((string)n["data"]).Contains("Setup status 100"));   // the remote logger, switched on by the setup
        }

        [Fact]
        public void AppsAreListedCalledDeactivatedAndActivatedAndTheirCallbacksRunAfterTheLifecycleStarted()
        {
            Logged("app: all com.example.notes=true,velveto=true");
            Logged("app: get unknown null");
            Logged("app: get Notes 1.0 missing 0");
            Logged("app: hooks true true false");
            Logged("app: higher true false");
            Logged("notes 1.0: ping hello");
            Logged("Log for com.example.notes: called in com.example.notes");
            Logged("app: left to velveto");
            Logged("app: deactivated false");
            Logged("app: activated true");
            Logged("notes 1.0: lifecycle 1");
            // IndexOf finds the first tick of whichever notes version ran first.
            int ticks = run.Log.IndexOf(": first tick");   // of 1.0, or of 1.1 where the store updated it first
            Assert.True(ticks > run.Log.IndexOf("Lifecycle Event: Triggered by PostInstall"), "periodic callbacks run once the lifecycle started the triggers");
        }

        [Fact]
        public void SettingsAreShownAndSavedThroughTheAppsHooks()
        {
            Logged("notes 1.0: settings {\"color\":\"blue\"}");
            Logged("setting: html <input name=\"color\" value=\"blue\">");
            Logged("setting: saved true");
            Logged("setting: html after saving <input name=\"color\" value=\"GREEN\">");
            Logged("setting: user parameter dark");
            Logged("setting: sidebar com.example.notes");
            Logged("notes 1.0: sidebar in sidebar");
            Logged("setting: log level 9 9");
            Logged("setting: host url setting saved false");
            Logged("setting: unknown setting saved false");
            // The saved colour lands in the notes namespace, while size keeps a value the hook did
            // not change.
            Assert.Equal("GREEN", run.Parameter("color", Service.Notes));
            Assert.Equal("L", run.Parameter("size", Service.Notes));
            // The user parameter is stored under the default "velveto" namespace.
            Assert.Equal("dark", run.Parameter("user.theme"));
        }

        [Fact]
        public void CoreAndInternalApisAreRefusedToOtherApps()
        {
            Logged("notes 1.0: core api refused: Error: velveto.app.all requires more authorization than the current app has assigned!");
            Logged("internal: dev enabled false");
            // No other app may ever reach the core API, not even once during the run.
            Assert.DoesNotContain("core api allowed", run.Log);
        }

        [Fact]
        public void TheStoreInstallsUpdatesRatesAndBillsAppsAndThePaidAppOnlyOncePaid()
        {
            Logged("store: categories Business,Productivity");
            Logged("store: apps com.example.notes,com.example.pro");
            // Before payment, the server answers the pro install with 402, and the script logs the
            // null install and the refused activation that follow.
            Logged("(402) Payment Required");
            Logged("store: install unpaid gives null");
            Logged("store: activate unpaid false");
            Logged("store: activate free true");
            Logged("store: updated com.example.notes 1.1");
            Logged("notes 1.1: lifecycle 2 1.0->1.1");
            Logged("7 is an invalid rating. Highest possible rating is 5.");
            Logged("store: reviews 1 4 Handy by Ute User");
            Logged("store: plans Pro 499 EUR");
            Logged("store: own plan Pro EUR");
            Logged("store: payment visa 4242");
            Logged("store: invoices 0");
            Logged("store: installed com.example.pro 2.0");
            Logged("pro: lifecycle 1");
            Logged("store: activate paid true");
            Logged("store: invoices 1 499 EUR");
            Logged("store: latest com.example.notes,com.example.pro");
            Logged("store: usage 1 of 2");

            string apps = Path.Combine(run.Host.Folder, "apps");
            // The installed notes manifest on disk is the 1.1 package after the store update.
            Assert.Contains("version=\"1.1\"", File.ReadAllText(Path.Combine(apps, Service.Notes + ".xml")));
            Assert.True(File.Exists(Path.Combine(apps, Service.Pro, "main.js")));
            // SQLite's || concatenation gives "version active", so "1.1 1" means notes 1.1 is
            // active and "2.0 0" means pro is installed but inactive.
            Assert.Equal("1.1 1", Service.Value(run.Host, "SELECT version || ' ' || active FROM app WHERE appNamespace = '" + Service.Notes + "'"));
            Assert.Equal("2.0 0", Service.Value(run.Host, "SELECT version || ' ' || active FROM app WHERE appNamespace = '" + Service.Pro + "'"));

            JObject user = run.Service.User(1);
            // 111 is the versionId the catalogue's notes 1.1 package was built with, so the server
            // recorded the update.
            Assert.Equal(111, (int)user["Installs"][Service.NotesId.ToString()]["VersionId"]);
            Assert.False((bool)user["Installs"][Service.ProId.ToString()]["Active"]);
            Assert.Equal("4242", (string)user["Payment"]["last4"]);
            Assert.Equal(Service.ProId, (int)user["PlanId"]);
            // The review is read back from the server with the user's own credentials.
            JArray reviews = (JArray)run.Service.Call("GET", "/api/app/" + Service.NotesId + "/rating", null, Auth(user));
            Assert.Equal("Handy", (string)reviews.Single()["title"]);
        }

        private static string Auth(JObject user)
        {
            // Builds the userAuthToken header value, Base64 of the UTF-8 "Id:HostName:Password"
            // taken from the server's user record.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user["Id"] + ":" + user["HostName"] + ":" + user["Password"]));
        }
    }
}
