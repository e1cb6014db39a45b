using System;
using System.Collections.Generic;
using System.Linq;

namespace miriDor.Controller.Outlook.Events
{
    /// <summary>
    /// Queues and merges the events of a single task item
    /// </summary>
    class TaskEventQueue : OutlookEventQueue
    {
        #region Fields

        /// <summary>
        /// List of all entry ids of the responsible task item
        /// </summary>
        private List<string> responsibleEntryIds;

        /// <summary>
        /// After executing DeriveValues, this holds the global id of the task object
        /// </summary>
        private string responsibleGlobalId;

        /// <summary>
        /// Factory used to create merged events
        /// </summary>
        private OutlookEventFactory eventFactory;

        #endregion

        #region Constructor

        /// <summary>
        /// The factory is used in MergeEvents to build merged events of the task source.
        /// </summary>
        public TaskEventQueue(OutlookEventFactory fac)
        {
            this.eventFactory = fac;
            responsibleEntryIds = new List<string>();
        }

        #endregion
        

        #region Methods

        /// <summary>
        /// Ids are recorded before the responsibility check. For an empty queue that makes the
        /// first event pass through its own entry id.
        /// </summary>
        protected override void Enqueue(OutlookEvent evt)
        {
            // Store entryIDs to identify future events
            if (!responsibleEntryIds.Contains(evt.EntryId))
                responsibleEntryIds.Add(evt.EntryId);

            // Check if old entry id is present
            if (!string.IsNullOrWhiteSpace(evt.OldEntryId) && !responsibleEntryIds.Contains(evt.OldEntryId))
                responsibleEntryIds.Add(evt.OldEntryId);

            // Only the first non-null global id is kept, so later events can't replace the queue's
            // identity.
            if (responsibleGlobalId == null)
                responsibleGlobalId = evt.GlobalId;

            // Check if really responsible
            if (!IsResponsible(evt))
                throw new Exception("Queue is not responsible for given task event!");

            // Events are stored unmerged. MergeEvents decides how they collapse.
            this.Events.Add(evt);
        }

        /// <summary>
        /// An event belongs here if its entry id or old entry id is a known id, or if its global id
        /// equals the stored one. Whitespace-only global ids never match.
        /// </summary>
        public override bool IsResponsible(OutlookEvent evt)
        {
            // event responsiblity is determined by 
            // - event is in responsible entry ids
            // - event is has an old entry id and it is in the responsible entry ids
            // --> the old entry id of an event is the new entry id of an already queued event
            // --> essentially, we want to be able to handle updated mails that are back and forth between two folders
            // - event is has a global id, and it matches the responsible global id
            // --> new entry ids are derived

            // Check if event is responsible!
            if (responsibleEntryIds.Contains(evt.EntryId))
                return true;

            // Check if olde entry id is responsible
            if (!string.IsNullOrWhiteSpace(evt.OldEntryId) && responsibleEntryIds.Contains(evt.OldEntryId))
                return true;

            // If globalID matches, use it.
            if (!string.IsNullOrWhiteSpace(this.responsibleGlobalId) && this.responsibleGlobalId == evt.GlobalId)
                return true;

            // Nope..
            return false;
        }

        /// <summary>
        /// Returns null when the pair can't be merged, for example when a delete meets a create or
        /// an update.
        /// </summary>
        protected override OutlookEvent MergeEvents(OutlookEvent baseEvent, OutlookEvent cmpEvent)
        {
            OutlookEvent newEvent = null;
            // Two updates carry no payload, so the later one stands in for both. For example,
            // events created at 10:01 and 10:03 reduce to the 10:03 event.
            if (baseEvent.EventType == cmpEvent.EventType)
            {
                // Create actually should never happen since create & update are merged to create..
                if (baseEvent.EventType == OutlookEventType.Update)
                {
                    // Only interessted in latest update
                    return baseEvent.CreationDate > cmpEvent.CreationDate ? baseEvent : cmpEvent;
                }

                // Create clone of base event
                newEvent = eventFactory.CreateEvent(OutlookEventSource.Task);
                newEvent.EventType = baseEvent.EventType;
                // Each field takes the base event's value unless it is null. Empty strings count
                // as values and win over the other event.
                newEvent.EntryId = baseEvent.EntryId != null ? baseEvent.EntryId : cmpEvent.EntryId;
                newEvent.OldEntryId = baseEvent.OldEntryId != null ? baseEvent.OldEntryId : cmpEvent.OldEntryId;
                newEvent.GlobalId = baseEvent.GlobalId != null ? baseEvent.GlobalId : cmpEvent.GlobalId;
                newEvent.ParentEntryId = baseEvent.ParentEntryId != null ? baseEvent.ParentEntryId : cmpEvent.ParentEntryId;
                newEvent.StoreEntryId = baseEvent.StoreEntryId != null ? baseEvent.StoreEntryId : cmpEvent.StoreEntryId;
            }
            else if ((baseEvent.EventType == OutlookEventType.Create && cmpEvent.EventType == OutlookEventType.Update) ||
                (baseEvent.EventType == OutlookEventType.Update && cmpEvent.EventType == OutlookEventType.Create))
            {
                // If there is an update-create event, we can reduce it to a singe create event
                newEvent = eventFactory.CreateEvent(OutlookEventSource.Task);
                // A create followed by an update, or the reverse, becomes a single create, because
                // HandleCreation reads the current item state anyway.
                newEvent.EventType = OutlookEventType.Create;
                newEvent.EntryId = baseEvent.EntryId != null ? baseEvent.EntryId : cmpEvent.EntryId;
                newEvent.OldEntryId = baseEvent.OldEntryId != null ? baseEvent.OldEntryId : cmpEvent.OldEntryId;
                newEvent.GlobalId = baseEvent.GlobalId != null ? baseEvent.GlobalId : cmpEvent.GlobalId;
                newEvent.ParentEntryId = baseEvent.ParentEntryId != null ? baseEvent.ParentEntryId : cmpEvent.ParentEntryId;
                newEvent.StoreEntryId = baseEvent.StoreEntryId != null ? baseEvent.StoreEntryId : cmpEvent.StoreEntryId;
            }
            // Can't be merged, return null
            else
                return null;

            return newEvent;
        }

        #endregion
    }
}
