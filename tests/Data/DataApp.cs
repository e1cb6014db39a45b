using System.Collections.Generic;
using System.Linq;
using velveto.Tests.AddIn;

namespace velveto.Tests.Data
{
    /// <summary>
    /// An app for one job (its script in a function of its own, as all apps share one page): init registers the given event handlers, run() does the job once the app
    /// is initialized (events raised then reach the handlers); L(text) logs "T text".
    /// </summary>
    static class DataApp
    {
        public static string Script(string ns, string init, string run, string members = "")
        {
            return "(function () {\nvar NS = '" + ns + "';\nvar L = function (m) { velveto.util.log('T ' + m); };\n"
                + "function names(a) { return a ? a.map(function (x) { return x.contactId || x.listName; }).sort().join() : a; }\n"
                + "function run() {\n" + run + "\n}\n"
                + "velveto.app.load(NS, {\n  init: function () {\n" + init + "\n"
                + "    velveto.app.on('appInit', function (app) { if (app.appNamespace === NS) { try { run(); } catch (e) { L('EXC ' + e); } L('done'); } });\n  }"
                + members + "\n});\n})();\n";
        }

        public static AddInHost Start(string ns, string script, params string[] authorizations)
        {
            var host = new AddInHost();
            host.AddApp(ns, AddInHost.Manifest(ns, "1.0", authorizations), new Dictionary<string, string> { { "main.js", script } });
            host.Start();
            host.WaitForLog("Log for " + ns + ": T done");
            return host;
        }

        /// <summary>The app's "T ..." lines, without the prefix.</summary>
        public static List<string> Lines(AddInHost host, string ns)
        {
            string prefix = "Log for " + ns + ": T ";
            return host.Log.Split('\n').Where(l => l.Contains(prefix)).Select(l => l.Substring(l.IndexOf(prefix) + prefix.Length).TrimEnd('\r')).ToList();
        }    }
}
