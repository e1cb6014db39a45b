/*
 * Exercises the Outlook email, calendar and task indexers against the mailbox of a logged-on
 * Redemption RDO session, with temp SQLite databases made for each test. Indexer<T> wires a new
 * address repository, MAPI session provider, event factory and scheduler around those databases,
 * so each call is a fresh run whose queued events are read from that run's scheduler. Only the
 * email indexer also gets a Recorder that gathers raised events into the shared list. Tests create
 * items, run indexers with or without Full and Single jobs, then check rows, raised events and
 * queued events. The last test checks trigger timing with a replaced clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using miriDor.Action.ActionCore;
using miriDor.Action.Trigger;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Events;
using miriDor.Controller.Outlook;
using miriDor.Controller.Outlook.Events;
using miriDor.Controller.Outlook.Indexing;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using Redemption;
using Xunit;

namespace velveto.Tests.Outlook
{
    /// <summary>
    /// The indexers on the stand-in mailbox with databases of their own: what each writes to the
    /// message database, which events it raises or queues, in full and delta runs.
    /// </summary>
    public sealed class IndexerTests : IDisposable
    {
        /// <summary>
        /// App namespace written onto created appointments and tasks, and used to find their rows
        /// afterwards.
        /// </summary>
        private const string Ns = "com.example.indexer";
        /// <summary>
        /// Unique per test, since xUnit makes a new class instance for each test; Dispose removes
        /// it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "velveto-indexer-" + Guid.NewGuid().ToString("N"));
        private readonly IDataProvider messages;
        private readonly UserParameters parameters;
        private readonly RDOSession session = RedemptionLoader.new_RDOSession();
        private readonly List<AbstractEvent> raised = new List<AbstractEvent>();

        /// <summary>
        /// Records every raised event into Events and ignores registration and removal. Events must
        /// be assigned before use.
        /// </summary>
        private class Recorder : IEventPublisher
        {
            public List<AbstractEvent> Events;
            public void RegisterEvent(EventType type, IEventHandler reg, Requirement req = Requirement.none) { }
            public void RaiseEvent(AbstractEvent evt) { Events.Add(evt); }
            public void RemoveHandler(RemoveHandler h) { }
        }

        public IndexerTests()
        {
            Directory.CreateDirectory(folder);
            var generator = new DatabaseGenerator();
            generator.CreateDatabase(Constants.MainDatabaseName, Path.Combine(folder, "main.db3"));
            generator.CreateDatabase(Constants.MessageDatabaseName, Path.Combine(folder, "messages.db3"));
            messages = new PocoDataProvider(new SQLiteFileConnectionProvider(Path.Combine(folder, "messages.db3")));
            parameters = new UserParameters(new PocoDataProvider(new SQLiteFileConnectionProvider(Path.Combine(folder, "main.db3"))));
            session.Logon();
            parameters[UserParameters.UserEmail] = "user@example.org";
            // The user email and store are set once the session is logged on. The mail test then
            // expects this same store entry id in the stores table.
            parameters[UserParameters.UserVelvetoStore] = session.Stores.DefaultStore.EntryID;
        }

        public void Dispose()
        {
            // A folder that cannot be removed is left behind; the IOException is ignored.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Picks the indexer by T. Any T other than the email and task indexers yields a
        /// CalendarIndexerAction. A test can pass jobs to queue work before the run or reuse one
        /// queue across runs. Only the email indexer gets the Recorder, so the others are observed
        /// through the scheduler and the database.
        /// </summary>
        private T Indexer<T>(out OutlookEventScheduler scheduler, OutlookIndexerJobQueue jobs = null)
        {
            var addresses = new BufferedEmailAddressRepository(parameters, messages);
            var mapi = new MAPISessionProvider(new Microsoft.Office.Interop.Outlook.Application(), addresses);
            var factory = new OutlookEventFactory(messages, addresses);
            scheduler = new OutlookEventScheduler(new OutlookEventQueueFactory(factory), mapi);
            jobs = jobs ?? new OutlookIndexerJobQueue();
            if (typeof(T) == typeof(EmailIndexerAction))
                return (T)(object)new EmailIndexerAction(messages, mapi, parameters, jobs, scheduler, factory, addresses, new Recorder { Events = raised });
            if (typeof(T) == typeof(TaskIndexerAction))
                return (T)(object)new TaskIndexerAction(messages, mapi, parameters, jobs, scheduler, factory);
            return (T)(object)new CalendarIndexerAction(messages, mapi, parameters, jobs, scheduler, factory);
        }

        private string Deliver(string subject, string from)
        {
            // Adds a saved mail to the Inbox from the given sender to the user, received now. A
            // generated id is written to the MAPI property, and the id is returned so the test can
            // find the message row.
            RDOMail mail = session.GetDefaultFolder(rdoDefaultFolders.olFolderInbox).Items.Add("IPM.Note");
            mail.Sent = true;
            mail.Subject = subject;
            mail.SenderName = from;
            mail.SenderEmailAddress = from;
            mail.Recipients.Add("user@example.org");
            mail.ReceivedTime = DateTime.Now;
            string messageId = "<" + Guid.NewGuid().ToString("N") + "@example.net>";
            mail["http://schemas.microsoft.com/mapi/proptag/0x1035001F"] = messageId;
            mail.Save();
            return messageId;
        }

        /// <summary>
        /// Collects events for one entry id across all of the run's queues. Tests use Assert.Single
        /// to require exactly one.
        /// </summary>
        private static List<OutlookEvent> Queued(OutlookEventScheduler scheduler, string entryId)
        {
            return scheduler.EventQueues.SelectMany(q => q.Events).Where(e => e.EntryId == entryId).ToList();
        }

        [Fact]
        public void NewMailIsAnnouncedOnceAndItsMessageAndAddressesAreKept()
        {
            OutlookEventScheduler scheduler;
            // The mixed-case sender shows that addresses are lower-cased in contactEmails and
            // addressBuffer. The noreply sender must not become a contact.
            string first = Deliver("Offer", "Bob@Example.net");
            Deliver("Weekly news", "noreply@example.net");
            Assert.True(Indexer<EmailIndexerAction>(out scheduler).Execute());

            var mails = raised.OfType<MailEvent>().Select(e => ((MailEventArguments)e.EventArguments).ChangedMail).ToList();
            Assert.Contains(mails, m => m.subject == "Offer" && m.senderEmail == "Bob@Example.net");
            using (IDataContext db = messages.CreateDataContext())
            {
                Assert.Equal(1, db.ExecuteScalar<int>("SELECT count(*) FROM messages WHERE messageId = @0", first));
                Assert.Equal(1, db.ExecuteScalar<int>("SELECT count FROM contactEmails WHERE email = @0", "bob@example.net"));
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT count(*) FROM contactEmails WHERE email = @0", "noreply@example.net"));
                Assert.Equal(session.Stores.DefaultStore.EntryID, db.ExecuteScalar<string>("SELECT nativeStoreId FROM stores"));
                Assert.Equal("bob@example.net", db.ExecuteScalar<string>("SELECT lower(emailAddress) FROM addressBuffer WHERE lower(emailAddress) = @0", "bob@example.net"));
            }

            // the next run reads only mail that came after the last one
            raised.Clear();
            // After Clear, a new indexer over the same databases raises only the newly delivered
            // mail. So what the last run read is kept in the databases, not in the indexer object.
            Deliver("Reminder", "ann@example.net");
            Indexer<EmailIndexerAction>(out scheduler).Execute();
            Assert.Equal(new[] { "Reminder" }, raised.OfType<MailEvent>().Select(e => ((MailEventArguments)e.EventArguments).ChangedMail.subject).ToArray());
        }

        [Fact]
        public void AFullRunWritesAppAppointmentsItselfWhileADeltaRunQueuesTheirEvents()
        {
            // Times are given in UTC, and each item gets Ns through CopyCalendarItemAttributes.
            var start = new DateTime(2030, 7, 1, 9, 0, 0, DateTimeKind.Utc);
            RDOAppointmentItem appointment = null;
            // two, as the indexer scans only folders that hold items
            foreach (string externalId in new[] { "i0", "i1" })
            {
                appointment = (RDOAppointmentItem)session.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar).Items.Add();
                new CalendarItem { externalId = externalId, subject = "Indexed", startDate = start, endDate = start.AddHours(1), attendees = new string[0] }.CopyCalendarItemAttributes(appointment, Ns);
                appointment.Save();
            }
            // id is the last appointment created (i1), which the later update and delete steps
            // follow.
            string id = appointment.EntryID;
            // and one two subfolders below a subfolder, with no items on the way
            RDOFolder empty = session.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar).Folders.Add("Empty" + Guid.NewGuid().ToString("N")),
                deep = empty.Folders.Add("Nested").Folders.Add("Deep");
            Func<string, string> addDeep = externalId =>
            {
                var item = (RDOAppointmentItem)deep.Items.Add();
                new CalendarItem { externalId = externalId, subject = "Deep", startDate = start, endDate = start.AddHours(1), attendees = new string[0] }.CopyCalendarItemAttributes(item, Ns);
                item.Save();
                return item.EntryID;
            };
            string deepId = addDeep("i2");

            OutlookEventScheduler scheduler;
            // A run with no jobs queues a Create event for id and writes no rows for Ns.
            Indexer<CalendarIndexerAction>(out scheduler).Execute();
            Assert.Equal(OutlookEventType.Create, Assert.Single(Queued(scheduler, id)).EventType);
            using (IDataContext db = messages.CreateDataContext())
                Assert.Empty(db.Fetch<CalendarItem>(c => c.appNamespace == Ns));

            var jobs = new OutlookIndexerJobQueue();
            // A Full job on the same databases writes the rows itself and queues nothing for id.
            jobs.AddJob(new IndexJob { IndexMode = IndexMode.Full, ItemType = rdoItemType.olAppointmentItem });
            var full = Indexer<CalendarIndexerAction>(out scheduler, jobs);
            int updates = 0;
            full.ActionStatusUpdate += (sender, e) => updates++;
            full.Execute();
            Assert.True(updates > 1);   // progress is told as the run starts, not only when it ends
            Assert.Empty(Queued(scheduler, id));
            using (IDataContext db = messages.CreateDataContext())
            {
                Assert.Equal("Indexed", Assert.Single(db.Fetch<CalendarItem>(c => c.appNamespace == Ns && c.entryId == id)).subject);
                Assert.Single(db.Fetch<CalendarItem>(c => c.appNamespace == Ns && c.entryId == deepId));
            }
            // a folder's job reaches what is new in its subfolders
            string newId = addDeep("i3");
            // A Single job names the empty parent folder, yet it must reach the item two levels
            // below it.
            jobs.AddJob(new IndexJob { IndexMode = IndexMode.Single, ItemType = rdoItemType.olAppointmentItem, Id = empty.EntryID });
            Indexer<CalendarIndexerAction>(out scheduler, jobs).Execute();
            Assert.Equal(OutlookEventType.Create, Assert.Single(Queued(scheduler, newId)).EventType);
            Assert.Equal("1", (string)parameters[UserParameters.IndexerScanDoneCalendar]);

            // changed, then gone from the mailbox: delta runs queue an update, then a delete
            appointment.Subject = "Renamed";
            appointment.Save();
            Indexer<CalendarIndexerAction>(out scheduler).Execute();
            Assert.Equal(OutlookEventType.Update, Assert.Single(Queued(scheduler, id)).EventType);

            appointment.Delete();
            Indexer<CalendarIndexerAction>(out scheduler).Execute();
            Assert.Equal(OutlookEventType.Delete, Assert.Single(Queued(scheduler, id)).EventType);
        }

        [Fact]
        public void ADeltaRunQueuesADeleteForEachTaskGoneFromTheMailbox()
        {
            // ToList runs the lazy Select now, so all three tasks exist before the indexer runs.
            var tasks = new[] { "t0", "t1", "t2" }.Select(externalId =>
            {
                var item = (RDOTaskItem)session.GetDefaultFolder(rdoDefaultFolders.olFolderTasks).Items.Add();
                new Task { externalId = externalId, subject = "Chore " + externalId }.CopyTaskAttributes(item, Ns);
                item.Save();
                return item;
            }).ToList();
            var jobs = new OutlookIndexerJobQueue();
            jobs.AddJob(new IndexJob { IndexMode = IndexMode.Full, ItemType = rdoItemType.olTaskItem });
            OutlookEventScheduler scheduler;
            // A Full run records the three tasks. Deleting two, then a run with no jobs, must
            // queue one Delete for each, while t2 stays untouched.
            Indexer<TaskIndexerAction>(out scheduler, jobs).Execute();

            // Entry ids are read before Delete is called on the items.
            string[] gone = { tasks[0].EntryID, tasks[1].EntryID };
            tasks[0].Delete();
            tasks[1].Delete();
            Indexer<TaskIndexerAction>(out scheduler).Execute();
            foreach (string id in gone)
                Assert.Equal(OutlookEventType.Delete, Assert.Single(Queued(scheduler, id)).EventType);
        }

        [Fact]
        public void AnIndexerRunsWhenAJobOfItsTypeIsQueuedAndThenEachPeriod()
        {
            DateTime now = new DateTime(2030, 1, 1, 8, 0, 0);
            // SystemTime.Now is static, so the real clock is saved and restored in finally.
            Func<DateTime> clock = SystemTime.Now;
            SystemTime.Now = () => now;
            try
            {
                // as the lifecycle schedules the task indexer: on request, or every 20 minutes from 5 on
                AbstractTrigger trigger = new ExternalTrigger.Builder().GetTrigger();
                trigger.AddTrigger(new PeriodicalTrigger.Builder(20 * 60, 5 * 60));
                var jobs = new OutlookIndexerJobQueue();
                jobs.RegisterIndexer(rdoItemType.olTaskItem, (IActionRequest)trigger);
                Assert.False(trigger.GetTriggerState());
                now = now.AddMinutes(5);
                Assert.True(trigger.GetTriggerState());
                trigger.ResetAll();

                now = now.AddMinutes(1);
                jobs.AddJob(new IndexJob { IndexMode = IndexMode.Single, ItemType = rdoItemType.olTaskItem, Id = "F" });
                // Two identical Single jobs for folder F collapse into one. GetJobs returns it
                // once and nothing on the next call.
                jobs.AddJob(new IndexJob { IndexMode = IndexMode.Single, ItemType = rdoItemType.olTaskItem, Id = "F" });
                Assert.True(trigger.GetTriggerState());
                trigger.ResetAll();
                Assert.Single(jobs.GetJobs(rdoItemType.olTaskItem));
                Assert.Empty(jobs.GetJobs(rdoItemType.olTaskItem));

                // the period counts from the last run, whatever started it
                now = now.AddMinutes(19);
                Assert.False(trigger.GetTriggerState());
                now = now.AddMinutes(1);
                Assert.True(trigger.GetTriggerState());
            }
            finally
            {
                SystemTime.Now = clock;
            }
        }
    }
}
