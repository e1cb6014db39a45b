using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using galvaVo;
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json;
using Server;
using Xunit;

namespace velveto.Tests.Ionic
{
    /// <summary>
    /// Starts stubs/Server on a free port of 127.0.0.1, and an AppDomain whose config points the
    /// LifecycleUrl setting at it (the test host's own config is read and cached before any test).
    /// </summary>
    public class LocalServer : IDisposable
    {
        private readonly WebServer server;
        private readonly AppDomain domain;
        private readonly string url;

        public LocalServer()
        {
            server = Start(new Dictionary<string, string>());
            url = "http://127.0.0.1:" + server.Port + "/";

            string config = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".config");
            File.WriteAllText(config, "<configuration><appSettings><add key=\"LifecycleUrl\" value=\"" + url + "\"/></appSettings></configuration>");
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
            domain = AppDomain.CreateDomain("LifecycleUrl", null, setup);
            Post = (Poster)domain.CreateInstanceAndUnwrap(typeof(Poster).Assembly.FullName, typeof(Poster).FullName);
        }

        /// <summary>stubs/Server with the given command-line options, started on a free port of 127.0.0.1.</summary>
        public static WebServer Start(IDictionary<string, string> options)
        {
            WebServer started = Program.Create(FreePort(), options);
            started.Start();
            return started;
        }

        /// <summary>A port of 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Runs the project's posting code in the configured AppDomain.</summary>
        public Poster Post { get; private set; }

        /// <summary>The form fields the server recorded for this machine, oldest first.</summary>
        public List<Dictionary<string, string>> Received()
        {
            string json = new WebClient().DownloadString(url + "api/user/0/" + Environment.MachineName + "/log");
            return JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(json);
        }

        public void Dispose()
        {
            AppDomain.Unload(domain);
            server.Stop();
        }
    }

    public class Poster : MarshalByRefObject
    {
        public ActionResult SetupNotification(Dictionary<string, string> properties)
        {
            var session = new Session();
            foreach (var property in properties)
                session[property.Key] = property.Value;
            return CustomActions.SetupNotification(session);
        }

        /// <summary>Answers the uninstall questionnaire as a user would, and sends it.</summary>
        public void Questionaire(string reasonButton, string comment)
        {
            Type type = Assembly.Load("welteTra").GetType("welteTra.Questionaire");
            using (Form form = (Form)Activator.CreateInstance(type))
            {
                form.Show();
                ((RadioButton)form.Controls[reasonButton]).Checked = true;
                form.Controls["commentBox"].Text = comment;
                ((Button)form.Controls["sendButton"]).PerformClick();
            }
        }
    }

    /// <summary>The Ionic tests share one server and the process environment (XDG_CONFIG_HOME).</summary>
    [CollectionDefinition("Ionic")]
    public class IonicCollection : ICollectionFixture<LocalServer>
    {
    }
}
