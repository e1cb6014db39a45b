/*
 * A task change handler registered with the guaranteed requirement receives its event as a
 * command. The command stays pending and is delivered again after retry(0) until complete()
 * removes it from both command tables. The app's first start only stores the installed parameter
 * and returns. The test then quits, registers and starts again, so the second run creates a folder
 * and a task, and the test changes that task from outside.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using miriDor.Controller.Outlook;
using miriDor.Settings;
using velveto.Tests.AddIn;
using Xunit;

namespace velveto.Tests.Data
{
    public class CommandTests
    {
        private const string Ns = "com.example.commands";

        [Fact]
        public void AGuaranteedEventBecomesACommandThatIsDeliveredAgainUntilTheAppCompletesIt()
        {
            // The handler retries the first delivery of each commandId and completes the second,
            // so exactly two deliveries are expected. The first require call passes data that
            // guaranteed rejects; the second registers it without data.
            string script = DataApp.Script(Ns,
                @"var seen = {};
                  var registration = velveto.outlook.task.on('change', function (type, task, old, command) {
                      L('change ' + task.subject + ' command ' + command.commandId + ' ' + command.title + ' pending ' + velveto.command.all().length);
                      if (!seen[command.commandId]) {
                          seen[command.commandId] = true;
                          command.retry(0);
                      } else {
                          command.complete();
                          L('completed ' + command.commandId + ' pending ' + velveto.command.all().length);
                      }
                  });
                  L('with data ' + registration.require(velveto.requirement.guaranteed, { when: 'now' }));
                  registration.require(velveto.requirement.guaranteed);",
                @"if (!velveto.setting.getAppParameter('installed')) {
                      velveto.setting.setAppParameter('installed', 'yes');
                      return;
                  }
                  var folder = 'chores' + new Date().getTime();
                  velveto.outlook.task.addFolder(folder, 'Chores');
                  L('task ' + velveto.outlook.task.add({ subject: 'Water the plants', externalId: 'water' }, folder).entryId);");
            using (var host = new AddInHost())
            {
                host.AddApp(Ns, AddInHost.Manifest(Ns, "1.0", "Tasks"), new Dictionary<string, string> { { "main.js", script } });
                host.Start();
                // On this first start run() only sets the installed parameter, so done is logged
                // without any task.
                host.WaitForLog("Log for " + Ns + ": T done");
                host.Quit();
                // A registered user: the add-in boots and starts the command manager.
                host.Register();

                host.Start();
                host.WaitForLog("T task ");
                // The entry id is read from the app's own log line and used to change that task's
                // subject through the host.
                string entryId = Regex.Match(host.Log, "T task (\\w+)").Groups[1].Value;
                host.Send("change " + entryId + " Subject=Water_the_cacti");
                host.WaitForLog("T completed");

                var lines = DataApp.Lines(host, Ns);
                Assert.Contains("with data null", lines);
                Assert.Contains("Specified requirement guaranteed does not support additional data!", host.Log);
                var deliveries = lines.Where(l => l.StartsWith("change Water_the_cacti")).ToList();
                Assert.Equal(2, deliveries.Count);
                // Both deliveries carry the same command id and title, and a pending count of at
                // least one shows the command was still stored while handled.
                Assert.Equal(deliveries[0], deliveries[1]);
                Assert.Matches("^change Water_the_cacti command \\d+ Change: Water_the_cacti pending [1-9]", deliveries[0]);
                string id = Regex.Match(deliveries[0], "command (\\d+)").Groups[1].Value;
                Assert.Contains(lines, l => l.StartsWith("completed " + id + " pending "));
                Assert.Empty(host.Rows("SELECT commandId FROM command WHERE commandId = " + id));
                Assert.Empty(host.Rows("SELECT commandId FROM outlookAPICommand WHERE commandId = " + id));
            }
        }
    }
}
