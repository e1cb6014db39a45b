/*
 * Collects Outlook events for one folder, keyed by the entry id of the first event it receives. It
 * reports itself ready once 15 seconds have passed since the last event. Merging folds two events
 * for that folder into a new folder event created by the factory. Each id on the merged event
 * comes from the first event and falls back to the second when the first is null.
 */
namespace miriDor.Controller.Outlook.Events
{
    using miriDor.Event.Core;
    using System;

    class FolderEventQueue : OutlookEventQueue
    {
        /// <summary>
        /// Null until the first Enqueue, which then binds the queue to that entry id for the rest
        /// of its life.
        /// </summary>
        private string responsibleEntryId;
        private OutlookEventFactory eventFactory;

        public FolderEventQueue(OutlookEventFactory fac)
        {
            this.eventFactory = fac;
        }
        public override bool IsReadyForExecution
        {
            get
            {
                // If LastEvent was 16 seconds ago the difference exceeds 15 and the queue is
                // ready; at exactly 15 seconds it is not.
                if (DateTime.Now - this.LastEvent > TimeSpan.FromSeconds(15))
                {
                    return true;
                }
                return false;
            }
        }

        protected override void Enqueue(OutlookEvent evt)
        {
            if (this.responsibleEntryId == null)
            {
                this.responsibleEntryId = evt.EntryId;
            }
            else if (!this.IsResponsible(evt))
            {
                // An event for a different entry id is refused with an exception instead of being
                // added.
                throw new Exception("Queue is not responsible for given folder event!");
            }
            this.Events.Add(evt);
        }

        public override bool IsResponsible(OutlookEvent evt)
        {
            if (evt.EntryId == this.responsibleEntryId)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        protected override OutlookEvent MergeEvents(OutlookEvent baseEvent, OutlookEvent cmpEvent)
        {
            if (baseEvent.EventType == cmpEvent.EventType)
            {
                var newEvent = this.eventFactory.CreateEvent(OutlookEventSource.Folder);
                newEvent.EventType = baseEvent.EventType;
                newEvent.EntryId = baseEvent.EntryId ?? cmpEvent.EntryId;
                newEvent.OldEntryId = baseEvent.OldEntryId ?? cmpEvent.OldEntryId;
                newEvent.ParentEntryId = baseEvent.ParentEntryId ?? cmpEvent.ParentEntryId;
                newEvent.StoreEntryId = baseEvent.StoreEntryId ?? cmpEvent.StoreEntryId;

                return newEvent;
            }
            else if ((baseEvent.EventType == OutlookEventType.Create && cmpEvent.EventType == OutlookEventType.Update) || (baseEvent.EventType == OutlookEventType.Update && cmpEvent.EventType == OutlookEventType.Create))
            {
                var newEvent = this.eventFactory.CreateEvent(OutlookEventSource.Folder);
                newEvent.EventType = OutlookEventType.Create;

                newEvent.EntryId = baseEvent.EntryId ?? cmpEvent.EntryId;
                newEvent.OldEntryId = baseEvent.OldEntryId ?? cmpEvent.OldEntryId;
                newEvent.ParentEntryId = baseEvent.ParentEntryId ?? cmpEvent.ParentEntryId;
                newEvent.StoreEntryId = baseEvent.StoreEntryId ?? cmpEvent.StoreEntryId;
                return newEvent;
            }
            // Null signals that the pair cannot be merged, which covers any other combination of
            // differing types.
            return null;
        }
    }
}
