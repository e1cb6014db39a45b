using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using miriDor.Controller.Outlook;
using miriDor.Settings;
using System.Xml.Linq;
using Xunit;

namespace velveto.Tests.AddIn
{
    /// <summary>
    /// The add-in as a user runs it: a copy of the built add-in folder with the given apps, started
    /// by stubs/OutlookHost, which takes Outlook's commands on its standard input.
    /// </summary>
    public sealed class AddInHost : IDisposable
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
        private Process process;
        private readonly List<string> output = new List<string>();

        public string Folder { get; private set; }

        public AddInHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), "velveto-addin-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Root, "002_miriDor", "src", "bin", "Debug"), Folder);
        }

        public string LogFile { get { return Path.Combine(Folder, "log", "velveto.log"); } }

        /// <summary>Adds an app: its manifest as apps\ns.xml and its files under apps\ns.</summary>
        public void AddApp(string appNamespace, string manifest, IDictionary<string, string> files)
        {
            File.WriteAllText(Path.Combine(Folder, "apps", appNamespace + ".xml"), manifest);
            foreach (var file in files)
            {
                string path = Path.Combine(Folder, "apps", appNamespace, file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
            }
        }

        /// <summary>A manifest with the attributes the add-in requires and the given authorizations.</summary>
        public static string Manifest(string appNamespace, string version, params string[] authorizations)
        {
            return "<Module><ModulePrefs namespace=\"" + appNamespace + "\" title=\"" + appNamespace + "\" title_url=\"http://127.0.0.1/\" description=\"test app\" version=\"" + version + "\" id=\"7\" versionId=\"1\" />"
                + "<Link rel=\"logo\" href=\"logo.png\" /><Link rel=\"notification-logo\" href=\"logo.png\" /><Link rel=\"script\" href=\"main.js\" />"
                + "<Require feature=\"security-policy\">" + string.Concat(authorizations.Select(a => "<Authorization name=\"" + a + "\" />")) + "</Require></Module>";
        }

        /// <summary>Points the add-in's velvetoHostUrl setting (miriDor.dll.config) at a server, e.g. http://127.0.0.1:port/api.</summary>
        public void UseServer(string baseUrl)
        {
            string config = Path.Combine(Folder, "miriDor.dll.config");
            XDocument document = XDocument.Load(config);
            document.Root.Element("applicationSettings").Element("miriDor.Properties.Settings").Elements("setting")
                .Single(e => (string)e.Attribute("name") == "velvetoHostUrl").Element("value").Value = baseUrl;
            document.Save(config);
        }

        /// <summary>Variables set for the host process, e.g. HOME (the pickers' "Personal" folder).</summary>
        public IDictionary<string, string> Environment { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Stores what the setup stores for a registered user of the default store's POP3 account,
        /// so that the next start boots.
        /// </summary>
        public void Register()
        {
            var profile = Redemption.RedemptionLoader.new_RDOSession();
            profile.Logon();
            var values = new Dictionary<string, string>
            {
                { UserParameters.UserId, "7" },
                { UserParameters.UserPassword, "secret" },
                { UserParameters.UserVelvetoStore, profile.Stores.DefaultStore.EntryID },
                { UserParameters.UserAccountStoreType, ((int)YclAccountType.POP3).ToString() }
            };
            new AddInData().SetParameters(MainDatabase, values);
        }

        public string MainDatabase { get { return Path.Combine(Folder, "data", "velvetoData.db3"); } }

        /// <summary>Rows of the add-in's main database (see AddInData).</summary>
        public List<Dictionary<string, string>> Rows(string sql)
        {
            return new AddInData().Query(MainDatabase, sql);
        }

        public void Start()
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs", "OutlookHost", "bin", "Debug", "OutlookHost.exe") + "\" \"" + Folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var variable in Environment)
                info.EnvironmentVariables[variable.Key] = variable.Value;
            process = Process.Start(info);
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Types a command on the host's console.</summary>
        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        public string Output { get { lock (output) return string.Join("\n", output); } }

        public string Log { get { return File.Exists(LogFile) ? ReadShared(LogFile) : ""; } }

        /// <summary>Waits until the add-in's log holds the text; fails with the log after the timeout.</summary>
        public void WaitForLog(string text, int seconds = 60)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (Log.Contains(text))
                    return;
                Thread.Sleep(200);
            }
            Assert.Fail("The log never showed \"" + text + "\".\nLog:\n" + Log + "\nHost:\n" + Output);
        }

        /// <summary>Quits Outlook and waits for the host to end.</summary>
        public void Quit()
        {
            if (process == null || process.HasExited)
                return;
            Send("quit");
            process.StandardInput.Close();
            if (!process.WaitForExit(60000))
                process.Kill();
        }

        public void Dispose()
        {
            try { Quit(); } catch (InvalidOperationException) { }
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Copies with cp: under MONO_IOMAP the managed copy would fold view\Html and view\html,
        /// which the add-in reads under both spellings, into one folder.
        /// </summary>
        private static void Copy(string from, string to)
        {
            using (var cp = Process.Start(new ProcessStartInfo("cp", "-r \"" + from + "\" \"" + to + "\"") { UseShellExecute = false }))
                cp.WaitForExit();
            foreach (string stale in new[] { "data", "log" })
                if (Directory.Exists(Path.Combine(to, stale)))
                    Directory.Delete(Path.Combine(to, stale), true);
        }
    }
}
