/*
 * Builds events through one shared factory and feeds them either to a scheduler, to see which
 * queue takes each one, or straight to a queue. Merged adds every event before a single
 * AggregateQueue call, so each test sees the result of merging the whole list at once. The
 * assertions then check which events are left and with which ids.
 */
using System.Linq;
using System.Threading;
using miriDor.Controller.Outlook.Events;
using Xunit;

namespace velveto.Tests.Outlook
{
    /// <summary>
    /// The scheduler's queues: which queue takes an event, and how a queue merges the events of one
    /// item before they are handled.
    /// </summary>
    public class EventQueueTests
    {
        /// <summary>
        /// The factory is created with two null arguments and is used here only to create events
        /// and queues, never to handle them.
        /// </summary>
        private static readonly OutlookEventFactory Factory = new OutlookEventFactory(null, null);

        /// <summary>
        /// Optional ids stay null unless given, so an event can be matched only through the ids a
        /// test names.
        /// </summary>
        private static OutlookEvent Event(OutlookEventSource source, OutlookEventType type, string entryId, string oldEntryId = null, string globalId = null)
        {
            OutlookEvent evt = Factory.CreateEvent(source);
            evt.EventType = type;
            evt.EntryId = entryId;
            evt.OldEntryId = oldEntryId;
            evt.GlobalId = globalId;
            return evt;
        }

        private static OutlookEventQueue Merged(OutlookEventQueue queue, params OutlookEvent[] events)
        {
            foreach (OutlookEvent evt in events)
                queue.AddEvent(evt);
            queue.AggregateQueue();
            return queue;
        }

        [Fact]
        public void EventsOfOneItemShareAQueueAcrossAMoveAndOtherItemsGetTheirOwn()
        {
            var scheduler = new OutlookEventScheduler(new OutlookEventQueueFactory(Factory), null);
            // A is created with global id G, B names A as its old entry id, and C shares G, so all
            // three join one calendar queue. The task and the two folder events each open a queue
            // of their own.
            scheduler.EnqueueEvent(Event(OutlookEventSource.Calendar, OutlookEventType.Create, "A", globalId: "G"));
            scheduler.EnqueueEvent(Event(OutlookEventSource.Calendar, OutlookEventType.Update, "B", oldEntryId: "A"));
            scheduler.EnqueueEvent(Event(OutlookEventSource.Calendar, OutlookEventType.Update, "C", globalId: "G"));
            scheduler.EnqueueEvent(Event(OutlookEventSource.Task, OutlookEventType.Update, "T"));
            scheduler.EnqueueEvent(Event(OutlookEventSource.Folder, OutlookEventType.Create, "F"));
            scheduler.EnqueueEvent(Event(OutlookEventSource.Folder, OutlookEventType.Update, "F2"));

            var queues = scheduler.EventQueues;
            // Counts are in creation order: three calendar events, then one each for the task and
            // the two folders.
            Assert.Equal(new[] { 3, 1, 1, 1 }, queues.Select(q => q.Events.Count).ToArray());
            Assert.IsType<CalendarEventQueue>(queues[0]);
            Assert.IsType<TaskEventQueue>(queues[1]);
            Assert.IsType<FolderEventQueue>(queues[2]);
        }

        [Fact]
        public void CreateAndUpdatesOfAnAppointmentBecomeOneCreate()
        {
            var queue = Merged(new CalendarEventQueue(Factory),
                Event(OutlookEventSource.Calendar, OutlookEventType.Create, "A"),
                Event(OutlookEventSource.Calendar, OutlookEventType.Update, "A"),
                Event(OutlookEventSource.Calendar, OutlookEventType.Update, "A"));

            OutlookEvent evt = Assert.Single(queue.Events);
            Assert.Equal(OutlookEventType.Create, evt.EventType);
            Assert.Equal("A", evt.EntryId);
        }

        [Fact]
        public void AnAppointmentDeletedUnderOneIdAndCreatedUnderAnotherIsAnUpdate()
        {
            // A delete under A and a create under B that share global id G merge into one update
            // of B, with A kept as OldEntryId.
            var queue = Merged(new CalendarEventQueue(Factory),
                Event(OutlookEventSource.Calendar, OutlookEventType.Delete, "A", globalId: "G"),
                Event(OutlookEventSource.Calendar, OutlookEventType.Create, "B", globalId: "G"));

            OutlookEvent evt = Assert.Single(queue.Events);
            Assert.Equal(OutlookEventType.Update, evt.EventType);
            Assert.Equal("B", evt.EntryId);
            Assert.Equal("A", evt.OldEntryId);

            // created and deleted under the same id: both stay
            queue = Merged(new CalendarEventQueue(Factory),
                Event(OutlookEventSource.Calendar, OutlookEventType.Create, "A"),
                Event(OutlookEventSource.Calendar, OutlookEventType.Delete, "A"));
            Assert.Equal(2, queue.Events.Count);
        }

        [Fact]
        public void OfTwoTaskUpdatesTheLaterStaysAndADeleteIsNeverMerged()
        {
            OutlookEvent first = Event(OutlookEventSource.Task, OutlookEventType.Update, "T");
            // The pause gives the second event a later creation time, so the merge can tell which
            // of the two updates is newer.
            Thread.Sleep(20);
            OutlookEvent second = Event(OutlookEventSource.Task, OutlookEventType.Update, "T");
            var queue = Merged(new TaskEventQueue(Factory), first, second);
            Assert.Same(second, Assert.Single(queue.Events));

            queue = Merged(new TaskEventQueue(Factory),
                Event(OutlookEventSource.Task, OutlookEventType.Create, "T"),
                Event(OutlookEventSource.Task, OutlookEventType.Update, "T"),
                Event(OutlookEventSource.Task, OutlookEventType.Delete, "T"));
            // The create and update of T merge into the create, while the delete stays on its own
            // and ends up first.
            Assert.Equal(new[] { OutlookEventType.Delete, OutlookEventType.Create }, queue.Events.Select(e => e.EventType).ToArray());
        }

        [Fact]
        public void AFolderQueueServesOneFolderAndWaitsLongerThanItemQueues()
        {
            // An update of F whose old id was F0, then a create of F, merge into one create that
            // keeps F0 as OldEntryId.
            var folders = Merged(new FolderEventQueue(Factory),
                Event(OutlookEventSource.Folder, OutlookEventType.Update, "F", oldEntryId: "F0"),
                Event(OutlookEventSource.Folder, OutlookEventType.Create, "F"));
            OutlookEvent evt = Assert.Single(folders.Events);
            Assert.Equal(OutlookEventType.Create, evt.EventType);
            Assert.Equal("F0", evt.OldEntryId);
            // After the merge the queue answers only for F, not for an event on the old id F0.
            Assert.False(folders.IsResponsible(Event(OutlookEventSource.Folder, OutlookEventType.Update, "F0")));
            // Just after creation the folder queue is not yet ready, while a fresh task queue
            // already is.
            Assert.False(folders.IsReadyForExecution);

            Assert.True(new TaskEventQueue(Factory).IsReadyForExecution);
        }
    }
}
