/*
 * Runs xUnit tests against the add-in hosted in a scripted Outlook process. One shared fixture
 * installs a single app whose script logs lines starting with "T " as it uses the calendar, task
 * and mail APIs. The fixture starts the host once and quits it, writes IMAP account parameters
 * into the setup's SQLite database, then starts the host again for the tests. Tests type commands
 * on the host's console (click, list, change, deliver, open, close) and then poll the console
 * output or the log for expected text. Because every test shares that one host, the helpers search
 * from a remembered output offset or compare match counts, so text left by earlier steps cannot
 * satisfy a later wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using miriDor.Model.DataProvider;
using miriDor.Settings;
using velveto.Tests.AddIn;
using Xunit;

namespace velveto.Tests.Outlook
{
    /// <summary>
    /// The add-in's Outlook side as a registered user meets it: an app using the calendar, task
    /// and mail APIs, ribbons and item windows, with Outlook's actions typed on the host's console.
    /// One host for all tests: a first start (setup data and ribbon XML), then the user's start.
    /// </summary>
    public sealed class OutlookAddIn : IDisposable
    {
        /// <summary>
        /// Namespace of the single app. Click also uses it as the prefix of ribbon control ids,
        /// joined to the button id with an underscore.
        /// </summary>
        public const string Ns = "com.example.outlook";

        /// <summary>
        /// The app's main.js. Each step is bound to an Explorer ribbon button of the same id, and a
        /// step's exception is caught and logged as "T error ...". Invalid adds are logged as their
        /// return value, which the tests expect to be null. init registers the calendar-change,
        /// task-complete and new-mail listeners that the watch and mail tests trigger. The
        /// Appointment ribbon's inspect button logs its window's item and registers an onClose
        /// callback.
        /// </summary>
        private const string Script = @"(function () {
  function L(m) { velveto.util.log('T ' + m); }
  function at(y, mo, d, h) { return new Date(y, mo - 1, d, h || 0, 0); }
  function has(items, id) { return items.some(function (i) { return i.externalId === id; }); }
  var cal = velveto.outlook.calendar, task = velveto.outlook.task;
  var steps = {
    add: function () {
      var c = cal.add({ externalId: 'e1', subject: 'Review', startDate: at(2030, 5, 1, 10), endDate: at(2030, 5, 1, 11) });
      L('added ' + c.subject + ' ' + !!c.entryId);
      L('end before start ' + cal.add({ externalId: 'e2', subject: 'Bad', startDate: at(2030, 5, 1, 10), endDate: at(2030, 5, 1, 9) }));
      L('no id ' + cal.add({ subject: 'No id', startDate: at(2030, 5, 1, 10) }));
      L('added task ' + task.add({ externalId: 't1', subject: 'Report', dueDate: at(2030, 5, 2), importance: 3 }).subject + ' importance ' + task.get('t1').importance);
      L('task no id ' + task.add({ subject: 'No id' }));
      L('read ' + cal.get('e1').subject + ' ' + has(cal.all(), 'e1') + ' ' + task.get('t1').subject + ' ' + has(task.all(), 't1'));
    },
    change: function () {
      var c = cal.get('e1'); c.subject = 'Reviewed'; cal.save(c);
      var t = task.get('t1'); t.subject = 'Final report'; t.save();
      L('changed ' + cal.get('e1').subject);
    },
    remove: function () {
      cal.remove(cal.get('e1')); task.get('t1').remove();
      L('removed ' + cal.get('e1'));
    },
    folders: function () {
      cal.addCalendar('c1', 'Team');
      L('calendar ' + cal.getCalendar('c1').folderName + ' ' + cal.add({ externalId: 'e3', subject: 'In team', startDate: at(2030, 6, 1, 9), endDate: at(2030, 6, 1, 10) }, 'c1').subject);
      L('feature ' + velveto.outlook.supportsFeature('customFolders') + ' ' + velveto.outlook.getVersion());
      L('send ' + velveto.outlook.mail.send('ann@example.net', 'Hello'));
      velveto.outlook.mail.send('ann@acme.example', 'Hello Ann');
      L('sent');
    },
    watch: function () {
      cal.add({ externalId: 'w1', subject: 'Planning', startDate: at(2030, 7, 1, 9), endDate: at(2030, 7, 1, 10) });
      task.add({ externalId: 'w2', subject: 'Call back' });
      L('watching');
    },
    context: function (ctx) {
      L('context ' + ctx.ribbonTarget + ' ' + ctx.items.map(function (i) { return i.subject; }).join(','));
    }
  };
  function button(id) {
    return { type: 'button', id: id, label: id, onAction: function (control, ctx) {
      try { steps[id](ctx); } catch (e) { L('error ' + e); } } };
  }
  velveto.app.load('" + Ns + @"', {
    init: function () {
      cal.on('change', function (type, item, old) { L('cal change ' + item.subject + ' was ' + old.subject); });
      task.on('complete', function (item) { L('task complete ' + item.subject); });
      velveto.outlook.mail.on('new', function (mail) { L('mail ' + mail.subject + ' from ' + mail.senderEmail); });
    },
    CreateRibbons: function (container) {
      container.create({ type: 'ribbon', renderTo: ['Microsoft.Outlook.Explorer'], items: [{ type: 'tabs', items: [{ type: 'tab', idMso: 'TabMail',
        items: [{ type: 'group', id: 'g', label: 'Example', items: ['add', 'change', 'remove', 'folders', 'watch', 'context'].map(button)
          .concat([{ type: 'dropDown', id: 'show', items: [{ type: 'item', id: 'both', label: 'Mail & Calendar' }] }]) }] }] }] });
      container.create({ type: 'ribbon', renderTo: ['Microsoft.Outlook.Appointment'], items: [{ type: 'tabs', items: [{ type: 'tab', id: 't', label: 'Example',
        items: [{ type: 'group', id: 'ig', label: 'Example', items: [{ type: 'button', id: 'inspect', label: 'Inspect', onAction: function (control, ctx) {
          var item = ctx.items[0];
          L('inspect ' + ctx.ribbonTarget + ' ' + item.subject + ' ' + !!item.inspectorId);
          item.onClose(function () { L('closed ' + item.subject); });
        } }] }] }] }] });
    }
  });
})();";

        /// <summary>
        /// Picked before any server exists, so the host is pointed at an address that does not
        /// answer yet; StartServer later binds this same port.
        /// </summary>
        private readonly int port;
        /// <summary>
        /// Null until StartServer runs; Dispose stops it only if it was created.
        /// </summary>
        private Server.WebServer server;

        public AddInHost Host { get; private set; }

        public OutlookAddIn()
        {
            Host = new AddInHost();
            // The manifest grants full Calendar and Tasks access, and Mails access limited by the
            // list inside that element; the mail tests rely on addresses outside that list being
            // refused or filtered.
            Host.AddApp(Ns, "<Module><ModulePrefs namespace=\"" + Ns + "\" title=\"Example\" title_url=\"http://127.0.0.1/\" description=\"test app\" version=\"1.0\" id=\"7\" versionId=\"1\" />"
                + "<Link rel=\"logo\" href=\"logo.png\" /><Link rel=\"notification-logo\" href=\"logo.png\" /><Link rel=\"script\" href=\"main.js\" />"
                + "<Require feature=\"security-policy\"><Authorization name=\"Calendar\" mode=\"full\" /><Authorization name=\"Tasks\" mode=\"full\" />"
                + "<Authorization name=\"Mails\" mode=\"full\">*@acme.example;acme.example</Authorization></Require></Module>", new Dictionary<string, string> { { "main.js", Script } });
            // the service is down when Outlook starts; the mail test brings it up
            port = velveto.Tests.Ionic.LocalServer.FreePort();
            // Has to come before Start so the host reads the service address on both starts.
            Host.UseServer("http://127.0.0.1:" + port + "/api");

            // The first start runs setup; waiting for the ribbon log line ensures setup data and
            // ribbon XML exist before the host quits and its database is edited.
            Host.Start();
            Host.WaitForLog("App " + Ns + " created ribbon");
            Host.Quit();

            // the setup's result for the IMAP account, whose lifecycle indexes when it gets online
            var parameters = new UserParameters(new PocoDataProvider(new SQLiteFileConnectionProvider(Path.Combine(Host.Folder, "data", "velvetoData.db3"))));
            // Logs on to the default profile through Redemption only to read the default store's
            // EntryID, which is stored as both the default store and the add-in's store.
            var profile = Redemption.RedemptionLoader.new_RDOSession();
            profile.Logon();
            string store = profile.Stores.DefaultStore.EntryID;
            parameters[UserParameters.UserId] = "7";
            parameters[UserParameters.UserPassword] = "secret";
            parameters[UserParameters.UserEmail] = "user@example.org";
            // Both account types are stored as the enum's integer value written as a string.
            parameters[UserParameters.UserAccountType] = ((int)Redemption.rdoAccountType.atIMAP).ToString();
            parameters[UserParameters.UserAccountStoreType] = ((int)miriDor.Controller.Outlook.YclAccountType.IMAP).ToString();
            parameters[UserParameters.UserDefaultStoreId] = store;
            parameters[UserParameters.UserVelvetoStore] = store;
            parameters[UserParameters.UserVelvetoStoreFolderSupport] = true;

            // Deleting the log before the second start keeps waits on the log from matching lines
            // the first start wrote.
            File.Delete(Host.LogFile);
            Host.Start();
            Host.WaitForLog("App " + Ns + " created ribbon");
            // Waits for the console's report on the Explorer ribbon, so tests can click its
            // buttons as soon as the constructor returns.
            WaitForOutput("Ribbon Microsoft.Outlook.Explorer: 6 controls.");
        }

        /// <summary>The service comes up: the add-in notices it is online.</summary>
        public void StartServer()
        {
            // Only the first call creates and starts the server; later calls do nothing.
            if (server == null)
            {
                server = Server.Program.Create(port, new Dictionary<string, string>());
                server.Start();
            }
        }

        /// <summary>Waits until the host's console shows the text; returns the output from there on.</summary>
        public string WaitForOutput(string text, int from = 0, int seconds = 30)
        {
            // Polls every 200 ms until the deadline; the default 30 seconds allows roughly 150
            // checks.
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                string output = Host.Output;
                // Math.Min keeps a start offset beyond the current output from throwing. Returning
                // from the match onward lets callers inspect what followed it.
                int at = output.IndexOf(text, Math.Min(from, output.Length), StringComparison.Ordinal);
                if (at >= 0)
                    return output.Substring(at);
                Thread.Sleep(200);
            }
            // Assert.Fail throws with the full output and log, so the return below only satisfies
            // the method's return type.
            Assert.Fail("The host never showed \"" + text + "\".\nHost:\n" + Host.Output + "\nLog:\n" + Host.Log);
            return null;
        }

        /// <summary>Does something and waits until the log shows the text once more than before.</summary>
        public void Expect(string text, System.Action action, int seconds = 60)
        {
            // The count is taken before the action, so earlier occurrences don't count. For
            // example, with two matches already in the log, the wait ends at the third.
            // Regex.Escape makes the text match literally.
            int before = Regex.Matches(Host.Log, Regex.Escape(text)).Count;
            action();
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (Regex.Matches(Host.Log, Regex.Escape(text)).Count == before)
            {
                // Fails at the deadline with both the log and the console output attached, to help
                // diagnosis.
                Assert.True(DateTime.Now < until, "The log never showed \"" + text + "\" again.\nLog:\n" + Host.Log + "\nHost:\n" + Host.Output);
                Thread.Sleep(200);
            }
        }

        /// <summary>Types the command and waits for the host's answer to it.</summary>
        public void Send(string command, string answer)
        {
            // Recording the output length first means only output produced after this command can
            // match the answer.
            int from = Host.Output.Length;
            Host.Send(command);
            WaitForOutput(answer, from);
        }

        /// <summary>Lists the folder on the host's console and returns the listing.</summary>
        public string List(string folder)
        {
            int from = Host.Output.Length;
            Host.Send("list \"" + folder + "\"");
            // The listing header is the last path segment followed by ": ", so "Calendar/Team"
            // waits for "Team: ".
            WaitForOutput(folder.Split('/').Last() + ": ", from);
            // A short pause lets the rest of the listing print, since only its header was awaited.
            Thread.Sleep(300);
            return Host.Output.Substring(from);
        }

        /// <summary>The entry id of the item with that subject in the folder's listing.</summary>
        public string EntryId(string folder, string subject)
        {
            // Matches the quoted subject, then a space and at least 40 uppercase hex digits on the
            // same line. The greedy .* captures the last such run on that line.
            Match match = Regex.Match(List(folder), "\"" + Regex.Escape(subject) + "\".* ([0-9A-F]{40,})");
            Assert.True(match.Success, "No " + subject + " in " + folder + ":\n" + Host.Output);
            return match.Groups[1].Value;
        }

        public void Dispose()
        {
            // The host is disposed before the service is stopped.
            Host.Dispose();
            if (server != null)
                server.Stop();
        }
    }

    /// <summary>
    /// xUnit builds one OutlookAddIn for all tests in this class and disposes it after the last
    /// one, so the tests share Outlook state.
    /// </summary>
    public class OutlookHostTests : IClassFixture<OutlookAddIn>
    {
        private readonly OutlookAddIn outlook;

        public OutlookHostTests(OutlookAddIn outlook)
        {
            this.outlook = outlook;
        }

        private AddInHost Host { get { return outlook.Host; } }

        /// <summary>
        /// With an item, the click carries that entry id as the selection the ribbon callback
        /// receives.
        /// </summary>
        private void Click(string button, string item = null)
        {
            Host.Send("click " + OutlookAddIn.Ns + "_" + button + (item == null ? "" : " " + item));
        }

        [Fact]
        public void AnAppCreatesReadsChangesAndDeletesItsAppointmentsAndTasksInTheMailbox()
        {
            // The add step logs its read-back last, so waiting for "T read " ensures every earlier
            // line of the step is already in the log.
            Click("add");
            Host.WaitForLog("T read ");
            Assert.Contains("T added Review true", Host.Log);
            // An appointment that ends before it starts, and items without externalId, are
            // rejected: add returns null and the reason is logged.
            Assert.Contains("T end before start null", Host.Log);
            Assert.Contains("endDate must be later than startDate.", Host.Log);
            Assert.Contains("T no id null", Host.Log);
            Assert.Contains("The externalId of the calendar item must not be null.", Host.Log);
            Assert.Contains("T task no id null", Host.Log);
            Assert.Contains("T added task Report importance 3", Host.Log);   // High, as written
            Assert.Contains("T read Review true Report true", Host.Log);
            // Checks the items really exist in Outlook's folders, not just in the app's view of
            // them.
            Assert.Contains("Appointment \"Review\" 2030-05-01 10:00 - 2030-05-01 11:00", outlook.List("Calendar"));
            Assert.Contains("Task \"Report\" olTaskNotStarted due 2030-05-02", outlook.List("Tasks"));

            // The calendar change is saved through cal.save and is visible at once; the task saves
            // itself, hence the retry loop below.
            Click("change");
            Host.WaitForLog("T changed Reviewed");
            Assert.Contains("\"Reviewed\"", outlook.List("Calendar"));
            // an entity saves itself in the background
            for (int i = 0; i < 50 && !outlook.List("Tasks").Contains("\"Final report\""); i++)
                Thread.Sleep(200);
            // Asserted again after the loop so a timeout fails with a message instead of passing
            // silently.
            Assert.Contains("\"Final report\"", outlook.List("Tasks"));

            Click("folders");
            Host.WaitForLog("T sent");
            // The send to an address outside the Mails authorization returns null and logs the
            // permission error; only the allowed mail reaches Sent Items.
            Assert.Contains("T send null", Host.Log);
            Assert.Contains("T feature true 16", Host.Log);
            Assert.Contains("To-Mail-Address is not allowed by permissions", Host.Log);
            string sent = outlook.List("Sent Items");
            Assert.Contains(" to ann@acme.example ", sent);
            Assert.Contains("\"Hello Ann\"", sent);
            Assert.DoesNotContain("ann@example.net", sent);
            // The appointment added with the calendar id lands in the Team subfolder, which List
            // reaches by its path.
            Assert.Contains("T calendar Team In team", Host.Log);
            Assert.Contains("\"In team\"", outlook.List("Calendar/Team"));

            Click("remove");
            Host.WaitForLog("T removed null");
            Assert.DoesNotContain("\"Reviewed\"", outlook.List("Calendar"));
            // The task's removal is awaited the same way as its earlier save.
            for (int i = 0; i < 50 && outlook.List("Tasks").Contains("\"Final report\""); i++)
                Thread.Sleep(200);
            Assert.DoesNotContain("\"Final report\"", outlook.List("Tasks"));
        }

        [Fact]
        public void ChangesMadeInOutlookToAnAppsItemsReachTheApp()
        {
            // The watch step adds the two items; the changes are then made from Outlook's side
            // through its console, by entry id.
            Click("watch");
            Host.WaitForLog("T watching");
            Host.Send("change " + outlook.EntryId("Calendar", "Planning") + " Subject=Replanned");
            Host.WaitForLog("T cal change Replanned was Planning");
            Host.Send("change " + outlook.EntryId("Tasks", "Call back") + " Status=olTaskComplete");
            Host.WaitForLog("T task complete Call back");
        }

        [Fact]
        public void AMailDeliveredWhileOfflineIsIndexedOnceOnlineAndReachesTheApp()
        {
            // Both mails arrive while the service is still down, because this test is the only
            // caller of StartServer.
            outlook.Send("deliver subject=Spam \"from=Eve <eve@evil.example.org>\" body=Hello", "Delivered ");
            outlook.Send("deliver subject=Offer \"from=Bob <bob@acme.example>\" body=Hello", "Delivered ");
            outlook.StartServer();
            // Connecting to the service fires the lifecycle event, which indexes the mails
            // delivered while offline and passes them to the app.
            Host.WaitForLog("Lifecycle Event: Triggered by Connect", 60);
            Host.WaitForLog("T mail Offer from bob@acme.example", 60);
            Assert.DoesNotContain("T mail Spam", Host.Log);   // the app's Mails filter is *@acme.example
        }

        [Fact]
        public void ARibbonButtonCallsTheAppWithTheWindowAndItsSelection()
        {
            outlook.Send("add appointment Subject=Standup", "Saved ");
            // With nothing selected, the subjects join to an empty string, so the expected line
            // ends in a space.
            outlook.Expect("T context 1 ", () => Click("context"));
            string id = outlook.EntryId("Calendar", "Standup");
            // Passing the entry id selects Standup, so its subject appears in the context line.
            outlook.Expect("T context 1 Standup", () => Click("context", id));
        }

        [Fact]
        public void AnItemWindowGivesTheAppItsItemAndTellsWhenItCloses()
        {
            outlook.Send("add appointment Subject=Lunch", "Saved ");
            string id = outlook.EntryId("Calendar", "Lunch");
            // The appointment window's own ribbon must report its one control before the inspect
            // button can be clicked.
            outlook.Send("open " + id, "Opened ");
            outlook.WaitForOutput("Ribbon Microsoft.Outlook.Appointment: 1 controls.");
            Click("inspect");
            Host.WaitForLog("T inspect 3 Lunch true");
            // Closing the window runs the onClose callback the inspect handler registered.
            Host.Send("close " + id);
            Host.WaitForLog("T closed Lunch");
        }

        [Fact]
        public void TheNavigationStripAndTheEmbeddedBrowserFailHereAndTheAddInGoesOn()
        {
            // Outlook's main window has none of the Win32 windows the strip is put into
            Host.WaitForLog("Return Navigation Form False");
            // After switching folders, a working context click shows the add-in still handles
            // ribbon actions.
            outlook.Send("folder Inbox", "Showing Inbox");
            outlook.Expect("T context 1", () => Click("context"));
            Assert.DoesNotContain("Serious error in navigation controller", Host.Log);
            Assert.DoesNotContain("Error finding", Host.Log);
        }
    }
}
