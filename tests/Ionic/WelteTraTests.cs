/*
 * Runs welteTra.exe under mono against files prepared by the test, and drives the uninstall
 * questionnaire form against the local server. The theory runs twice with the two namespaces
 * swapped, so each app is checked once as installed and once as not installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;

namespace velveto.Tests.Ionic
{
    [Collection("Ionic")]
    public class WelteTraTests
    {
        private readonly LocalServer server;

        public WelteTraTests(LocalServer server)
        {
            this.server = server;
        }

        [Theory]
        [InlineData("com.velveto.basecamp", "com.velveto.facebook")]
        [InlineData("com.velveto.facebook", "com.velveto.basecamp")]
        public void PreRestartUnpacksOnlyZipsOfInstalledAppsAndDeletesEveryZip(string installed, string notInstalled)
        {
            // welteTra.exe works in its own folder, so it runs from a copy beside the zips.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "apps"));
            foreach (string file in new[] { "welteTra.exe", "galvaVo.dll", "DotNetZip.dll", "Microsoft.Deployment.WindowsInstaller.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            // Only the installed app has an xml under apps, at version 1. Both zips carry version
            // 2 of the xml and an app.js in a folder named after the namespace.
            File.WriteAllText(Path.Combine(dir, "apps", installed + ".xml"), "<app version=\"1\"/>");
            foreach (string ns in new[] { installed, notInstalled })
            {
                using (ZipFile zip = new ZipFile())
                {
                    zip.AddEntry(ns + ".xml", "<app version=\"2\"/>");
                    zip.AddEntry(ns + "/app.js", "// " + ns);
                    zip.Save(Path.Combine(dir, ns + ".zip"));
                }
            }

            // Running from the temp folder rather than dir shows the program finds the zips beside
            // itself, not in its working directory.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "welteTra.exe") + "\" --pre-restart --old-version=1 --new-version=2") { WorkingDirectory = Path.GetTempPath(), UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                // WaitForExit returns false after 60 seconds, so a stuck run fails the test
                // instead of hanging it.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }

            Assert.Equal("<app version=\"2\"/>", File.ReadAllText(Path.Combine(dir, "apps", installed + ".xml")));
            Assert.True(File.Exists(Path.Combine(dir, "apps", installed, "app.js")));
            Assert.False(File.Exists(Path.Combine(dir, "apps", notInstalled + ".xml")));
            Assert.False(Directory.Exists(Path.Combine(dir, "apps", notInstalled)));
            // Every zip is deleted, including the zip of the app that was not unpacked.
            Assert.Empty(Directory.GetFiles(dir, "*.zip"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void QuestionairePostsTheAnswersAsAnUninstallNotice()
        {
            // The posted reason is text derived from the button named reasonSlow, while the
            // comment with its ampersand must come back unchanged.
            server.Post.Questionaire("reasonSlow", "Outlook starts slowly & flickers");

            var post = server.Received().Last();
            Assert.Equal(Environment.MachineName, post["hostName"]);
            Assert.Equal("uninstall", post["action"]);
            Assert.Equal("It slowed down Outlook", post["reason"]);
            Assert.Equal("Outlook starts slowly & flickers", post["comment"]);
        }
    }
}
