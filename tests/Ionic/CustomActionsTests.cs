using System;
using galvaVo;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace velveto.Tests.Ionic
{
    public class CustomActionsTests
    {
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
    }
}
