/*
 * Drives a second start of an already installed add-in and checks boot, migration, update and
 * state copy in its log. The fixture runs one start with pro so the add-in has its folder and
 * database. Then, while the add-in is stopped, it registers the user directly on the server and
 * records only notes 1.0 as installed there. It also writes the user parameters into the main
 * database, including the beta client version 0.4.0.0. The first log is moved aside, and the
 * second start runs until the updater has installed and notes has ticked. The tests then read its
 * log, database and files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using miriDor.Controller.Outlook;
using miriDor.Settings;
using Newtonsoft.Json.Linq;
using Xunit;
using velveto.Tests.AddIn;

namespace velveto.Tests.Store
{
    /// <summary>
    /// An add-in shipping notes and pro starts once; then its user is registered (IMAP account,
    /// so the synced lifecycle), only notes is active at the store and the stored version is the
    /// beta 0.4; the second start logs a burst of lines (remote logging is on), upgrades, boots,
    /// copies the app state and updates itself.
    /// </summary>
    public sealed class Restart : IDisposable
    {
        public readonly Service Service = new Service();
        public readonly AddInHost Host;
        public readonly string Log;

        public Restart()
        {
            // Pro is shipped too, so the boot can show that an app the store does not list gets no
            // sync.
            Host = Service.NewAddIn(withPro: true);
            Host.Start();
            // Waits only for "pro: init", enough for the first start to have set up the folder and
            // database before it quits.
            Host.WaitForLog("pro: init");
            Host.Quit();

            string password = Service.RegisterUser();
            // Same token layout as FirstStartTests.Auth, with user id 1 and this machine as host
            // name.
            string auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("1:" + Environment.MachineName + ":" + password));
            // Registers notes at versionId 110, the 1.0 package NewAddIn ships, as the user's only
            // app at the store.
            Service.Call("POST", "/api/user/apps", "{\"appId\":" + Service.NotesId + ",\"versionId\":110}", auth);

            var profile = Redemption.RedemptionLoader.new_RDOSession();
            profile.Logon();
            // The parameters go straight into the database of the stopped add-in, so the next
            // start treats the user as registered on an IMAP account.
            new AddInData().SetParameters(Host.MainDatabase, new Dictionary<string, string>
            {
                { UserParameters.UserId, "1" },
                { UserParameters.UserPassword, password },
                { UserParameters.UserHostName, Environment.MachineName },
                { UserParameters.UserVelvetoStore, profile.Stores.DefaultStore.EntryID },
                { UserParameters.UserAccountStoreType, ((int)YclAccountType.IMAP).ToString() },
                { UserParameters.RemoteLoggerEnabled, "1" },
                { UserParameters.ClientVersion, "0.4.0.0" }
            });

            // Moving the first log aside leaves Log with the second start's lines only.
            File.Move(Host.LogFile, Host.LogFile + ".first");
            Service.AddCoreScript(Host, "burst.js");   // remote logging must not hold up the add-in's own requests
            Host.Start();
            // The update is awaited first, then the notes tick, each with its own timeout.
            Host.WaitForLog("Updater: Update successfully installed", 90);
            Host.WaitForLog("notes 1.0: first tick");
            Host.Quit();
            Log = Host.Log;
        }

        public void Dispose()
        {
            Host.Dispose();
            Service.Dispose();
        }
    }

    [Collection("Store")]
    public class RestartTests : IClassFixture<Restart>
    {
        private readonly Restart run;

        public RestartTests(Restart run)
        {
            this.run = run;
        }

        [Fact]
        public void BootCopiesTheAppStateFromTheStoreAndUnloadsTheAppsItEnds()
        {
            Assert.Contains("Lifecycle Event: Triggered by Boot", run.Log);
            Assert.Contains("notes 1.0: sync", run.Log);
            // Pro is not in the store's usage, so it never receives a sync.
            Assert.DoesNotContain("pro: sync", run.Log);
            Assert.Equal("True", Service.Value(run.Host, "SELECT active FROM app WHERE appNamespace = '" + Service.Notes + "'"));
            // Without concatenation the active column reads as "True" or "False", unlike the "1"
            // or "0" in the first-start check.
            Assert.Equal("False", Service.Value(run.Host, "SELECT active FROM app WHERE appNamespace = '" + Service.Pro + "'"));
            JArray notices = run.Service.Notices(1);
            Assert.Contains(notices, n => (string)n["action"] == "velvetoLaunch");
            // The boot line reached the server as well, through remote logging enabled in the
            // parameters.
            Assert.Contains(notices, n => (string)n["action"] == "log" && ((string)n["data"]).Contains("Lifecycle Event: Triggered by Boot"));
        }

        [Fact]
        public void AStartWithANewVersionRunsTheMigrationsAndReportsTheVersion()
        {
            Assert.Contains("Upgrading from 0.4.0.0 to 1.0.0.0", run.Log);
            // The pre-upgrade database is kept as a backup named after the old version.
            Assert.True(File.Exists(Path.Combine(run.Host.Folder, "data", "velvetoData0.4.0.0.bak")));
            JObject user = run.Service.User(1);
            Assert.True((bool)user["Migrated"]);   // MigrationFromBeta, bound for 0.4 -> 1.0
            Assert.Equal("1.0.0.0", (string)user["ClientVersion"]);
            Assert.Equal("1.0.0.0", Service.Value(run.Host, "SELECT value FROM parameter WHERE key = '" + UserParameters.ClientVersion + "'"));
        }

        [Fact]
        public void TheUpdaterInstallsTheNewerVersionAndRunsItsUpdaterBeforeTheRestart()
        {
            Assert.Contains("Updater: New version found.. upgrading to: 9.0.0.0", run.Log);
            Assert.Contains("Error while notification window(update)", run.Log);   // WPF does not run here
            Assert.Equal("velveto 9.0.0.0", File.ReadAllText(Path.Combine(run.Host.Folder, "update.txt")));
            Assert.True(File.Exists(Path.Combine(run.Host.Folder, "updater.exe")));
            // updater.exe --pre-restart deletes the app packages it was given.
            Assert.False(File.Exists(Path.Combine(run.Host.Folder, "com.velveto.basecamp.zip")));
            // After installing the update, the add-in records that an update is required.
            Assert.Equal("1", Service.Value(run.Host, "SELECT value FROM parameter WHERE key = '" + UserParameters.ClientUpdateRequired + "'"));
        }

        [Fact]
        public void PeriodicCallbacksRunAfterBootStartedTheTriggers()
        {
            // Compares first occurrences: the first notes tick comes after the Boot lifecycle.
            Assert.True(run.Log.IndexOf("notes 1.0: first tick") > run.Log.IndexOf("Lifecycle Event: Triggered by Boot"));
        }
    }
}
