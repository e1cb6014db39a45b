using System.Collections.Generic;
using System.IO;
using miriDor.Controller.Outlook;
using miriDor.Settings;
using Xunit;

namespace velveto.Tests.AddIn
{
    public class StartTests
    {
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

                // The setup's result, as VelvetoConfiguration stores it for the POP3 account.
                var profile = Redemption.RedemptionLoader.new_RDOSession();
                profile.Logon();
                string mainDatabase = Path.Combine(host.Folder, "data", "velvetoData.db3");
                AddInData.Run(data => data.SetParameters(mainDatabase, new Dictionary<string, string>
                {
                    { UserParameters.UserId, "7" },
                    { UserParameters.UserPassword, "secret" },
                    { UserParameters.UserVelvetoStore, profile.Stores.DefaultStore.EntryID },
                    { UserParameters.UserAccountStoreType, ((int)YclAccountType.POP3).ToString() }
                }));

                host.Start();
                host.WaitForLog("Lifecycle Event: Triggered by Boot");
            }
        }
    }
}
