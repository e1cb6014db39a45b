/*
 * Calls the installer's custom actions directly with a Session object. DeterminePaths runs in the
 * test domain. SetupNotification runs inside the LocalServer's AppDomain, whose config aims the
 * post at the local server. Posted fields are read back through server.Received(), where the last
 * entry is the newest post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galvaVo;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace velveto.Tests.Ionic
{
    [Collection("Ionic")]
    public class CustomActionsTests
    {
        private readonly LocalServer server;

        public CustomActionsTests(LocalServer server)
        {
            this.server = server;
        }

        [Fact]
        public void DeterminePathsSetsInstallPathToTheRoamingFolderWithTrailingBackslash()
        {
            var session = new Session();

            ActionResult result = CustomActions.DeterminePaths(session);

            // shlwapi is not here, so the network check fails and the roaming folder is kept.
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(roaming + "\\", session["INSTALL_PATH"]);
            Assert.Contains(session.Messages, m => m.StartsWith("Error while checking path"));
        }

        [Fact]
        public void SetupNotificationPostsTheInstallNoticeToTheLogEndpoint()
        {
            var properties = new Dictionary<string, string> { { "ACTION", "INSTALL" }, { "OUTLOOK_VERSION", "15.0" }, { "OUTLOOK_BITNESS_15", "x86" } };

            // Going through the Poster proxy makes CustomActions read the LifecycleUrl of the
            // separate domain rather than that of the test host.
            Assert.Equal(ActionResult.Success, server.Post.SetupNotification(properties));

            var post = server.Received().Last();
            Assert.Equal(Environment.MachineName, post["hostName"]);
            Assert.Equal("install", post["action"]);
            Assert.Equal(Environment.OSVersion.VersionString, post["osVersion"]);
            Assert.Equal("15.0", post["outlookVersion"]);
            Assert.Equal("x86", post["outlookBitness"]);
        }

        /// <summary>
        /// Each row gives the 14, 15, 14_64 and 15_64 bitness in that order, and whitespace counts
        /// as blank. The first row skips the space and the empty value and sends x64, the second
        /// sends x86, and the all-blank row sends unknown.
        /// </summary>
        [Theory]
        [InlineData(" ", "", "x64", "x86", "x64")]
        [InlineData("x86", "x64", "", "", "x86")]
        [InlineData("", " ", "", "", "unknown")]
        public void SetupNotificationSendsTheFirstNonBlankBitness(string b14, string b15, string b14_64, string b15_64, string expected)
        {
            server.Post.SetupNotification(new Dictionary<string, string> {
                { "ACTION", "INSTALL" }, { "OUTLOOK_BITNESS_14", b14 }, { "OUTLOOK_BITNESS_15", b15 }, { "OUTLOOK_BITNESS_14_64", b14_64 }, { "OUTLOOK_BITNESS_15_64", b15_64 } });

            Assert.Equal(expected, server.Received().Last()["outlookBitness"]);
        }
    }
}
