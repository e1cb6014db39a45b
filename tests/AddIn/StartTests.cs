/*
 * Drives the add-in host through two starts of one app. The first start creates both data files,
 * installs the app and shuts it down through the app's own shutdown handler. After Register, the
 * second start must boot rather than install again.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace velveto.Tests.AddIn
{
    public class StartTests
    {
        /// <summary>
        /// Each callback only logs, so the assertions below read the order of the host's calls from
        /// host.Log.
        /// </summary>
        private const string App = @"velveto.app.load('com.example.start', {
    init: function () {
        velveto.util.log('start: init');
        velveto.outlook.on('shutdown', function (args) { velveto.util.log('start: shutdown'); args.complete(); });
    },
    lifecycle: function (evt) { velveto.util.log('start: lifecycle ' + evt); }
});";

        [Fact]
        public void FirstStartCreatesTheDatabasesAndInstallsTheAppsAndASecondStartBoots()
        {
            using (var host = new AddInHost())
            {
                host.AddApp("com.example.start", AddInHost.Manifest("com.example.start", "1.0", "Contacts"), new Dictionary<string, string> { { "main.js", App } });

                host.Start();
                host.WaitForLog("start: init");
                Assert.True(File.Exists(Path.Combine(host.Folder, "data", "velvetoData.db3")));
                Assert.True(File.Exists(Path.Combine(host.Folder, "data", "velvetoMessageData.db3")));
                Assert.Contains("start: lifecycle 1", host.Log);   // AppLifecycle.Install
                host.Quit();
                Assert.Contains("start: shutdown", host.Log);
                Assert.Contains("Add-in shut down", host.Log);

                // Registering between the two starts is what makes the awaited line of the second
                // start a boot event instead of another install.
                host.Register();

                host.Start();
                host.WaitForLog("Lifecycle Event: Triggered by Boot");
            }
        }
    }
}
