/*
 * Checks the mapping between mailbox items and the entities the apps receive, by saving through
 * one direction and reading back through the other. Closed appointments and tasks are written with
 * CopyCalendarItemAttributes or CopyTaskAttributes on Redemption items, saved, then read with
 * AsCalendarItemEntity or AsTaskEntity. An open appointment is read again through Outlook's object
 * model, and the test checks that both readings agree on times and ids. The tests also pin down
 * the rules the writers enforce: external ids for app items, all-day starts, a default length and
 * task dates.
 */
using System;
using System.Collections.Generic;
using miriDor.Controller.Outlook;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Settings;
using Redemption;
using Xunit;
using OM = Microsoft.Office.Interop.Outlook;

namespace velveto.Tests.Outlook
{
    /// <summary>
    /// The mappers between the mailbox's items (Redemption for closed items, the Outlook object
    /// model for open ones) and the entities the apps get, on the stand-in mailbox.
    /// </summary>
    public class MapperTests
    {
        /// <summary>
        /// The app namespace the tests write under; reading it back as appNamespace, together with
        /// IsAppCreated, shows that the namespace round-trips through the stored item.
        /// </summary>
        private const string Ns = "com.example.mapper";

        /// <summary>Attendee lookups are the address repository's job, not the mapper's.</summary>
        private class NoAddresses : IEmailAddressRepository
        {
            public string[] QueryEmailAddresses(IRDOMail mail, IRDOSession session, bool recipientsOnly = false) { return new string[0]; }
            public Dictionary<string, string> QueryEmailAddressesWithId(IRDOMail mail, IRDOSession session, bool recipientsOnly = false) { return new Dictionary<string, string>(); }
            public void UpdateBuffer(IDataContext ctx) { }
        }

        /// <summary>
        /// Each test opens and logs on to its own Redemption session rather than sharing one.
        /// </summary>
        private static RDOSession Session()
        {
            RDOSession session = RedemptionLoader.new_RDOSession();
            session.Logon();
            return session;
        }

        /// <summary>
        /// Creates an appointment in the default calendar, copies the entity onto it and saves it.
        /// It then fetches the item again by EntryID, so the result reflects what was stored rather
        /// than the in-memory object. Any exception from CopyCalendarItemAttributes propagates
        /// before Save, which is what the Assert.Throws checks rely on.
        /// </summary>
        private static CalendarItem Saved(RDOSession session, CalendarItem item, string appNamespace = Ns)
        {
            var appointment = (RDOAppointmentItem)session.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar).Items.Add();
            item.CopyCalendarItemAttributes(appointment, appNamespace);
            appointment.Save();
            return ((RDOAppointmentItem)session.GetMessageFromID(appointment.EntryID)).AsCalendarItemEntity(new NoAddresses(), session);
        }

        [Fact]
        public void AnAppointmentKeepsItsTimesAndAppIdsAndBothViewsOfItAgree()
        {
            RDOSession session = Session();
            var start = new DateTime(2030, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            CalendarItem read = Saved(session, new CalendarItem
            {
                externalId = "e1", externalData = "data", subject = "Review", location = "Room 1", startDate = start, endDate = start.AddHours(1),
                reminderMinutesBeforeStart = 15, isPrivate = true, attendees = new string[0]
            });

            // The dates read back are converted to UTC before comparing, so the check holds
            // whatever DateTimeKind the mapper returns.
            Assert.Equal(start, read.startDate.ToUniversalTime());
            Assert.Equal(start.AddHours(1), read.endDate.ToUniversalTime());
            Assert.Equal(Ns, read.appNamespace);
            Assert.Equal("e1", read.externalId);
            Assert.Equal("data", read.externalData);
            Assert.True(read.IsAppCreated());
            Assert.Equal(15, read.reminderMinutesBeforeStart);
            Assert.True(read.isPrivate);
            // Importance was never set on the input, and it reads back as Normal.
            Assert.Equal(CalendarItem.AppointmentImportance.Normal, read.importance);

            // the same appointment open in an inspector, read through Outlook's object model
            var outlook = new OM.Application();
            // The EntryID from the Redemption read is enough to find the same item through the
            // object model.
            var open = (OM.AppointmentItem)outlook.Session.GetItemFromID(read.entryId);
            // The "7" passed in comes back unchanged as inspectorId.
            CalendarItem inspected = open.AsCalendarItemEntity("7");
            Assert.Equal("7", inspected.inspectorId);
            Assert.Equal(read.startDate, inspected.startDate);
            Assert.Equal(read.externalId, inspected.externalId);
            Assert.Equal(read.entryId, inspected.entryId);
            Assert.Equal(read.parentEntryId, inspected.parentEntryId);
            Assert.Equal(read.storeId, inspected.storeId);
            // The parent id is the EntryID of the default calendar folder the item was added to.
            Assert.Equal(session.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar).EntryID, read.parentEntryId);
        }

        [Fact]
        public void AnAllDayEventRunsFromLocalMidnightToTheNextAndMustStartThere()
        {
            RDOSession session = Session();
            var day = new DateTime(2030, 6, 3, 0, 0, 0, DateTimeKind.Local);
            CalendarItem read = Saved(session, new CalendarItem { externalId = "d1", subject = "Holiday", isAllDay = true, startDate = day, attendees = new string[0] });
            Assert.True(read.isAllDay);
            Assert.Equal(day, read.startDate);
            // The entity's end equals its start, the local midnight, while the stored End checked
            // below is the next midnight.
            Assert.Equal(day, read.endDate);

            var appointment = (RDOAppointmentItem)session.GetMessageFromID(read.entryId);
            Assert.Equal(day.AddDays(1), appointment.End);
            // A named property of the saved item is expected to hold 24 * 60 = 1440.
            Assert.Equal(24 * 60, (int)appointment[appointment.GetIDsFromNames("{00062002-0000-0000-C000-000000000046}", 33299) | 3]);

            var noon = new CalendarItem { externalId = "d2", isAllDay = true, startDate = day.AddHours(12), attendees = new string[0] };
            // The same all-day item starting at 12:00 instead of midnight is refused with an
            // Exception.
            Assert.Throws<Exception>(() => Saved(session, noon));
        }

        [Fact]
        public void AnAppointmentOfAnAppNeedsAnExternalIdAndOneWithoutEndLastsAQuarterHour()
        {
            RDOSession session = Session();
            var start = new DateTime(2030, 5, 2, 9, 0, 0, DateTimeKind.Utc);
            // Under the default namespace, an item without an externalId is refused with exactly
            // this message.
            var ex = Assert.Throws<Exception>(() => Saved(session, new CalendarItem { subject = "No id", startDate = start, attendees = new string[0] }));
            Assert.Equal("Appointment must supply external id!", ex.Message);

            CalendarItem read = Saved(session, new CalendarItem { externalId = "q1", startDate = start, attendees = new string[0] });
            // With no endDate, a 9:00 UTC start is stored with a 9:15 end.
            Assert.Equal(start.AddMinutes(15), read.endDate.ToUniversalTime());

            // an appointment of no app is not the apps' business
            Assert.False(Saved(session, new CalendarItem { startDate = start, attendees = new string[0] }, null).IsAppCreated());
        }

        [Fact]
        public void ATaskWithoutDatesHasOutlooksNoDateAndCompletingItIsUndoneCleanly()
        {
            RDOSession session = Session();
            var outlookTask = (RDOTaskItem)session.GetDefaultFolder(rdoDefaultFolders.olFolderTasks).Items.Add();
            var task = new Task { externalId = "t1", subject = "Report", completionState = Task.TaskCompletionState.Completed };
            // The Completed state is written under Ns; no start or due date is given.
            task.CopyTaskAttributes(outlookTask, Ns);
            outlookTask.Save();

            Task read = outlookTask.AsTaskEntity();
            // Tasks without dates read back with Constants.DateTimeNone rather than
            // DateTime.MinValue.
            Assert.Equal(Constants.DateTimeNone, read.startDate);
            Assert.Equal(Constants.DateTimeNone, read.dueDate);
            Assert.Equal(Task.TaskCompletionState.Completed, read.completionState);
            Assert.Equal("t1", read.externalId);
            Assert.True(outlookTask.Complete);

            read.completionState = Task.TaskCompletionState.NotStarted;
            // Copying without a namespace argument still updates the completion fields of the
            // existing task.
            read.CopyTaskAttributes(outlookTask);
            Assert.False(outlookTask.Complete);
            // Undoing completion also resets DateCompleted to the none value instead of leaving
            // the old completion date.
            Assert.Equal(Constants.DateTimeNone, outlookTask.DateCompleted);

            read.dueDate = new DateTime(2030, 5, 2, 13, 30, 0, DateTimeKind.Local);
            // A due date carrying a time of day, 13:30, is refused with an Exception.
            Assert.Throws<Exception>(() => read.CopyTaskAttributes(outlookTask));
        }

        [Fact]
        public void DatesOfNoValueAreTheSentinelsOfOutlookAndOfDotNet()
        {
            // Three different sentinel values all count as having no date, while an ordinary later
            // date does not.
            Assert.True(DateTime.MinValue.IsDateInitial());
            Assert.True(new DateTime(1601, 1, 1).IsDateInitial());
            Assert.True(new DateTime(1970, 1, 1).IsDateInitial());
            Assert.False(new DateTime(2030, 1, 1).IsDateInitial());
        }
    }
}
