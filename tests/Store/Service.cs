using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Server;
using velveto.Tests.AddIn;
using velveto.Tests.Ionic;

namespace velveto.Tests.Store
{
    /// <summary>
    /// stubs/Server on a free port over a catalogue made here: com.example.notes 1.1 (free),
    /// com.example.pro 2.0 (paid, 499 EUR) and an update of the add-in to 9.0.0.0 whose updater is
    /// welteTra. Add-ins made by NewAddIn point at it and ship notes 1.0.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public const string Notes = "com.example.notes", Pro = "com.example.pro";
        public const int NotesId = 11, ProId = 12;
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
        private readonly WebServer server;
        private readonly string catalogue = Path.Combine(Path.GetTempPath(), "velveto-catalogue-" + Guid.NewGuid().ToString("N"));

        public Service()
        {
            Directory.CreateDirectory(catalogue);
            Zip(Path.Combine(catalogue, Notes + ".zip"), AppFiles(Notes, "Notes", "1.1", NotesId, 111, "notes.js"));
            File.WriteAllText(Path.Combine(catalogue, Notes + ".json"), "{\"category\":\"Productivity\"}");
            Zip(Path.Combine(catalogue, Pro + ".zip"), AppFiles(Pro, "Pro", "2.0", ProId, 120, "pro.js"));
            File.WriteAllText(Path.Combine(catalogue, Pro + ".json"), "{\"category\":\"Business\",\"price\":499,\"currency\":\"EUR\"}");

            // The update brings its updater, which unpacks the app packages it brings on --pre-restart.
            string basecamp = Path.Combine(catalogue, "basecamp.tmp");
            Zip(basecamp, new Dictionary<string, byte[]> { { "com.velveto.basecamp/main.js", Encoding.UTF8.GetBytes("// 9.0") } });
            Zip(Path.Combine(catalogue, "update-9.0.0.0.zip"), new Dictionary<string, byte[]>
            {
                { "updater.exe", File.ReadAllBytes(Path.Combine(Root, "001_Ionic", "src", "welteTra", "bin", "Debug", "welteTra.exe")) },
                { "com.velveto.basecamp.zip", File.ReadAllBytes(basecamp) },
                { "update.txt", Encoding.UTF8.GetBytes("velveto 9.0.0.0") }
            });
            File.Delete(basecamp);
            server = LocalServer.Start(new Dictionary<string, string> { { "catalogue", catalogue } });
        }

        public string Url { get { return "http://127.0.0.1:" + server.Port; } }

        /// <summary>The first column of a query on the add-in's main database, rows joined by commas.</summary>
        public static string Value(AddInHost host, string sql)
        {
            return string.Join(",", host.Rows(sql).Select(row => row.Values.First()));
        }

        /// <summary>A copy of the built add-in pointed at this server, shipping notes 1.0 (and pro 2.0 if asked).</summary>
        public AddInHost NewAddIn(bool withPro = false)
        {
            var host = new AddInHost();
            host.UseServer(Url + "/api");
            Ship(host, AppFiles(Notes, "Notes", "1.0", NotesId, 110, "notes.js"));
            if (withPro)
                Ship(host, AppFiles(Pro, "Pro", "2.0", ProId, 120, "pro.js"));
            return host;
        }

        /// <summary>
        /// The main page (the core app) also runs the given script of tests/Store/Scripts, put in
        /// view\. The page is written back with cp: under MONO_IOMAP a managed write to
        /// view\Html would land in view\html.
        /// </summary>
        public static void AddCoreScript(AddInHost host, string script)
        {
            File.Copy(Path.Combine(Root, "tests", "Store", "Scripts", script), Path.Combine(host.Folder, "view", script));
            string page = Path.Combine(host.Folder, "view", "Html", "velveto.html"), edited = Path.Combine(host.Folder, "view", "velveto.html");
            File.WriteAllText(edited, File.ReadAllText(page).Replace("</head>", "<script type=\"text/javascript\" src=\"../" + script + "\"></script>\n</head>"));
            using (var cp = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cp", "\"" + edited + "\" \"" + page + "\"") { UseShellExecute = false }))
                cp.WaitForExit();
        }

        /// <summary>The files of an app as apps\ holds them: &lt;ns&gt;.xml and &lt;ns&gt;\main.js.</summary>
        private static Dictionary<string, byte[]> AppFiles(string ns, string title, string version, int id, int versionId, string script)
        {
            string manifest = "<Module><ModulePrefs namespace=\"" + ns + "\" title=\"" + title + "\" title_url=\"http://127.0.0.1/\" description=\"" + title + " app\" version=\"" + version + "\" id=\"" + id + "\" versionId=\"" + versionId + "\" />"
                + "<Link rel=\"logo\" href=\"logo.png\" /><Link rel=\"notification-logo\" href=\"logo.png\" /><Link rel=\"script\" href=\"main.js\" />"
                + "<Require feature=\"security-policy\"><Authorization name=\"Contacts\" mode=\"read\" /></Require></Module>";
            return new Dictionary<string, byte[]>
            {
                { ns + ".xml", Encoding.UTF8.GetBytes(manifest) },
                { ns + "/main.js", Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(Root, "tests", "Store", "Scripts", script)).Replace("{version}", version)) }
            };
        }

        private static void Ship(AddInHost host, Dictionary<string, byte[]> files)
        {
            foreach (var file in files)
            {
                string path = Path.Combine(host.Folder, "apps", file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, file.Value);
            }
        }

        public static void Zip(string path, Dictionary<string, byte[]> files)
        {
            using (var zip = new ZipFile())
            {
                foreach (var file in files)
                    zip.AddEntry(file.Key, file.Value);
                zip.Save(path);
            }
        }

        /// <summary>Registers user@example.org as the setup would and confirms it with the mailed token; returns the password.</summary>
        public string RegisterUser()
        {
            Call("POST", "/api/user/register", "{\"email\":\"user@example.org\",\"firstName\":\"Ute\",\"lastName\":\"User\",\"hostName\":\"" + Environment.MachineName + "\"}");
            return (string)Call("POST", "/api/user/1/" + Environment.MachineName + "/confirm/" + Token(), "")["password"];
        }

        /// <summary>The token of the last registration mail the service sent.</summary>
        public string Token()
        {
            JArray mails = (JArray)Call("GET", "/test/mail");
            return (string)mails[mails.Count - 1]["body"];
        }

        public JObject User(int id)
        {
            return (JObject)Call("GET", "/test/user/" + id);
        }

        /// <summary>What the add-in posted to the log endpoint of the user (0 before registering) on this machine.</summary>
        public JArray Notices(int userId)
        {
            return (JArray)Call("GET", "/api/user/" + userId + "/" + Environment.MachineName + "/log");
        }

        public JToken Call(string method, string path, string body = null, string authToken = null)
        {
            using (var client = new WebClient())
            {
                if (authToken != null)
                    client.Headers["userAuthToken"] = authToken;
                return JToken.Parse(body == null ? client.DownloadString(Url + path) : client.UploadString(Url + path, method, body));
            }
        }

        public void Dispose()
        {
            server.Stop();
            try { Directory.Delete(catalogue, true); } catch (IOException) { }
        }
    }
}
