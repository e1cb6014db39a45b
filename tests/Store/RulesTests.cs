/*
 * Checks the rules the store and app jobs rely on by calling the add-in's classes directly, with
 * no host or server. Version comparison and package installation are exercised through Version and
 * StoreFacade. App state and authorization go through AppRules, a small driver that builds an
 * AppFacade over a database in the test's temp folder and records raised events instead of
 * dispatching them. Each driver method returns plain strings so the test can assert a whole
 * sequence of results at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Exceptions;
using miriDor.Controller.Events;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using Xunit;
using Version = miriDor.Settings.Version;

namespace velveto.Tests.Store
{
    /// <summary>The rules the store and app jobs rest on, on the add-in's own classes without a host.</summary>
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh folder and
        /// database, and Dispose removes them.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "velveto-rules-" + Guid.NewGuid().ToString("N"));
        public RulesTests()
        {
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Parts compare as numbers: 1.9 is lower than 1.10. Missing parts count as equal, so 1.0
        /// is not lower than 1.0.0.0. The first part that differs decides, so 2 beats 1.99.99.
        /// </summary>
        [Theory]
        [InlineData("1.0", "1.1", true)]
        [InlineData("1.9", "1.10", true)]
        [InlineData("1.10", "1.9", false)]
        [InlineData("1.0", "1.0.0.0", false)]
        [InlineData("1.0", "1.0.0.1", true)]
        [InlineData("2", "1.99.99", false)]
        public void VersionsCompareByEachPartAsANumber(string older, string newer, bool lower)
        {
            Assert.Equal(lower, Version.FromString(older).IsLower(Version.FromString(newer)));
        }

        [Fact]
        public void APackageIsInstalledOnlyWithTheStoresHashAndEntriesInsideTheAppsFolder()
        {
            // A unique namespace keeps these files apart from anything else in the shared
            // Constants.AppsFolder.
            string ns = "com.example.check" + Guid.NewGuid().ToString("N");
            var facade = new StoreFacade(null);
            string good = Package(ns, ns + ".xml", ns + "/main.js");
            string outside = Package(ns, ns + ".xml", "../" + ns + ".js");
            // This package has the script but no manifest entry.
            string noManifest = Package(ns, ns + "/main.js");
            try
            {
                // A hash that does not match the package is refused before anything is written to
                // the apps folder.
                Assert.Throws<Exception>(() => facade.DownloadApp(StoreApp(ns, good, "0000")));
                Assert.False(File.Exists(Path.Combine(Constants.AppsFolder, ns + ".xml")));

                Exception slip = Assert.Throws<Exception>(() => facade.DownloadApp(StoreApp(ns, outside, FileUtil.GetSHA1Hash(outside))));
                // The refusal reason arrives as the inner exception of the thrown Exception.
                Assert.Contains("points outside of the apps folder", slip.InnerException.Message);
                // The "../" entry would have landed beside the apps folder; it is refused and the
                // file it names is never created.
                Assert.False(File.Exists(Path.Combine(Constants.AppDataFolder, ns + ".js")));

                Exception missing = Assert.Throws<Exception>(() => facade.DownloadApp(StoreApp(ns, noManifest, FileUtil.GetSHA1Hash(noManifest))));
                Assert.Contains("Manifest file", missing.InnerException.Message);

                // Only with the matching SHA-1 and entries inside the folder does DownloadApp
                // install the package, returning the path of the installed manifest.
                Assert.Equal(Path.Combine(Constants.AppsFolder, ns + ".xml"), facade.DownloadApp(StoreApp(ns, good, FileUtil.GetSHA1Hash(good))));
                Assert.True(File.Exists(Path.Combine(Constants.AppsFolder, ns, "main.js")));
            }
            finally
            {
                // Runs whether or not an assertion failed, so the shared apps folder is left
                // without this test's app.
                File.Delete(Path.Combine(Constants.AppsFolder, ns + ".xml"));
                if (Directory.Exists(Path.Combine(Constants.AppsFolder, ns)))
                    Directory.Delete(Path.Combine(Constants.AppsFolder, ns), true);
            }
        }

        [Fact]
        public void TheStoresUsageActivatesAndDeactivatesLocalAppsAndRaisesTheirLoadEventsOnce()
        {
            string[] result = new AppRules().CopyState(folder);
            // a stays active, b has no usage any more, c was bought elsewhere; a second copy changes nothing
            Assert.Equal("unload com.example.b,load com.example.c", result[0]);
            // A second facade reading the same database sees the active flags the copy stored.
            Assert.Equal("com.example.a=True,com.example.b=False,com.example.c=True", result[1]);
            // An app the usage marks inactive, or no longer lists, is ended.
            Assert.Equal("unload com.example.a,unload com.example.c", result[2]);
        }

        [Fact]
        public void AnAppRunsOnlyWithTheAuthorizationsItsManifestAsksAndNoneButTheCoreGetsTheCoreApi()
        {
            // installed, authorized, upgraded asking for Mails, the missing one, a custom app asking for CoreApi
            Assert.Equal(new[] { "False", "True", "False", "Mails", "APIException" }, new AppRules().Authorize(folder));
        }

        /// <summary>AppFacade over a database of its own.</summary>
        public class AppRules
        {
            /// <summary>
            /// Shared with the Recorder, which appends every raised event; CopyState reads and
            /// clears it between steps.
            /// </summary>
            private readonly List<AbstractEvent> raised = new List<AbstractEvent>();
            private string folder;

            /// <summary>
            /// Installs and authorizes three apps, but activates only a and b. It then applies the
            /// same usage, a and c active, twice. It reloads the stored state through a new facade,
            /// and finally applies a usage listing only a as inactive. The returned strings are the
            /// first events, the stored flags and the last events.
            /// </summary>
            public string[] CopyState(string folder)
            {
                this.folder = folder;
                AppFacade apps = Apps();
                foreach (string ns in new[] { "com.example.a", "com.example.b", "com.example.c" })
                {
                    apps.InstallApp(Manifest(ns, "Contacts"));
                    apps.AuthorizeApp(ns);
                }
                apps.ActivateApp("com.example.a");
                apps.ActivateApp("com.example.b");
                apps.CopyAppState(Usage("com.example.a", true, "com.example.c", true));
                apps.CopyAppState(Usage("com.example.a", true, "com.example.c", true));
                string first = string.Join(",", raised.Select(Describe));

                AppFacade reloaded = Apps();
                reloaded.LoadApps();
                string stored = string.Join(",", reloaded.GetApps().OrderBy(a => a.appNamespace).Select(a => a.appNamespace + "=" + a.active));

                raised.Clear();
                apps.CopyAppState(Usage("com.example.a", false));
                return new[] { first, stored, string.Join(",", raised.Select(Describe)) };
            }

            /// <summary>
            /// Collects IsAuthorized before and after AuthorizeApp, and again after LoadApp
            /// re-reads a manifest that now also asks for Mails. It then records which
            /// authorizations are missing and whether installing an app that asks for CoreApi
            /// throws APIException.
            /// </summary>
            public string[] Authorize(string folder)
            {
                this.folder = folder;
                AppFacade apps = Apps();
                string manifest = Manifest("com.example.d", "Contacts");
                apps.InstallApp(manifest);
                var result = new List<string> { apps.GetApp("com.example.d").IsAuthorized.ToString() };
                apps.AuthorizeApp("com.example.d");
                result.Add(apps.GetApp("com.example.d").IsAuthorized.ToString());

                // The manifest on disk is edited in place, so the next LoadApp sees the extra
                // Mails request.
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("<Authorization name=\"Contacts\" />", "<Authorization name=\"Contacts\" /><Authorization name=\"Mails\" mode=\"read\" />"));
                result.Add(apps.LoadApp("com.example.d").IsAuthorized.ToString());
                result.Add(string.Join(",", apps.GetMissingAuthorization("com.example.d").Select(a => a.authorization.ToString())));
                try
                {
                    apps.InstallApp(Manifest("com.example.e", "CoreApi"));
                    result.Add("installed");
                }
                catch (APIException)
                {
                    result.Add("APIException");
                }
                return result.ToArray();
            }

            /// <summary>
            /// The database file is created only on first use; later facades open the same file, so
            /// state carries over between them.
            /// </summary>
            private AppFacade Apps()
            {
                string db = Path.Combine(folder, "velvetoData.db3");
                if (!File.Exists(db))
                    new DatabaseGenerator().CreateDatabase(Constants.MainDatabaseName, db);
                return new AppFacade(new PocoDataProvider(new SQLiteFileConnectionProvider(db)), new Recorder(raised));
            }

            /// <summary>
            /// Writes a minimal manifest into the test folder that asks for one authorization, and
            /// returns its path for InstallApp.
            /// </summary>
            private string Manifest(string ns, string authorization)
            {
                string path = Path.Combine(folder, ns + ".xml");
                File.WriteAllText(path, "<Module><ModulePrefs namespace=\"" + ns + "\" title=\"" + ns + "\" title_url=\"http://127.0.0.1/\" description=\"d\" version=\"1.0\" id=\"1\" versionId=\"1\" />"
                    + "<Link rel=\"logo\" href=\"logo.png\" /><Link rel=\"notification-logo\" href=\"logo.png\" /><Link rel=\"script\" href=\"main.js\" />"
                    + "<Require feature=\"security-policy\"><Authorization name=\"" + authorization + "\" /></Require></Module>");
                return path;
            }
        }

        /// <summary>
        /// Takes its arguments as pairs of namespace and active flag; Usage("com.example.a", false)
        /// yields one entry.
        /// </summary>
        private static StoreUsage Usage(params object[] nsAndActive)
        {
            var used = new List<StoreAppUsage>();
            for (int i = 0; i < nsAndActive.Length; i += 2)
                used.Add(new StoreAppUsage { app = new StoreApp { appNamespace = (string)nsAndActive[i] }, isActive = (bool)nsAndActive[i + 1] });
            return new StoreUsage { usedApps = used.ToArray() };
        }

        private string Package(string ns, params string[] entries)
        {
            string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
            // Entries ending in .xml get a bare "<Module/>" body, and every other entry gets a
            // one-line script comment naming the namespace.
            Service.Zip(path, entries.ToDictionary(e => e, e => Encoding.UTF8.GetBytes(e.EndsWith(".xml") ? "<Module/>" : "// " + ns)));
            return path;
        }

        private static StoreApp StoreApp(string ns, string file, string hash)
        {
            // A file URI as download URL makes DownloadApp read the package straight from the test
            // folder.
            return new StoreApp { appNamespace = ns, currentVersion = new StoreAppVersion { downloadUrl = new Uri(file).AbsoluteUri, fileHash = hash } };
        }

        private static string Describe(AbstractEvent evt)
        {
            object argument = evt.EventArguments.GetArguments()[0];
            // Labels load and unload events by their first argument, using the app's namespace
            // when that argument is an App.
            return (evt is AppLoadedEvent ? "load " : evt is AppUnloadedEvent ? "unload " : "other ") + (argument is App ? ((App)argument).appNamespace : argument);
        }

        /// <summary>
        /// Stores raised events in the shared list and ignores registration and handler removal, so
        /// nothing reacts to them.
        /// </summary>
        private class Recorder : IEventPublisher
        {
            private readonly List<AbstractEvent> raised;

            public Recorder(List<AbstractEvent> raised)
            {
                this.raised = raised;
            }

            public void RaiseEvent(AbstractEvent evt)
            {
                raised.Add(evt);
            }

            public void RegisterEvent(EventType type, IEventHandler reg, Requirement req = Requirement.none)
            {
            }

            public void RemoveHandler(RemoveHandler h)
            {
            }
        }

        public void Dispose()
        {
            // An IOException on delete is ignored, so cleanup never fails a test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }
}
