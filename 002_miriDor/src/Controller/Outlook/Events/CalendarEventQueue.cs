/*
 * Gathers the events that belong to one calendar item so they can be merged into fewer events
 * before they are handled. What the queue accepts grows with each enqueued event: every entry id
 * and old entry id is recorded, and the global id comes from the first event that has one.
 * MergeEvents reduces a pair to one event. Two updates keep the newer one, and two creates or two
 * deletes become a single new event. A create with an update becomes a create, and a create with a
 * delete under different entry ids becomes an update that carries the deleted id as OldEntryId.
 * Any other pair gives null, so both events stay.
 */
using Redemption;
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Events
{
    class CalendarEventQueue : OutlookEventQueue
    {
        /// <summary>
        /// Every EntryId and non-empty OldEntryId seen so far; entries are never removed.
        /// </summary>
        List<string> responsibleEntryIds;
        /// <summary>
        /// Taken from the first event whose GlobalId is not null; an empty string counts as set,
        /// and so does any later value.
        /// </summary>
        string responsibleGlobalId;
        OutlookEventFactory eventFactory;

        public CalendarEventQueue(OutlookEventFactory fac)
            : base()
        {
            this.eventFactory = fac;
            responsibleEntryIds = new List<string>();
        }

        protected override void Enqueue(OutlookEvent evt)
        {
            //Update responsible entryIds
            if (!responsibleEntryIds.Contains(evt.EntryId))
            {
                responsibleEntryIds.Add(evt.EntryId);
            }
            if (!String.IsNullOrWhiteSpace(evt.OldEntryId) && !responsibleEntryIds.Contains(evt.OldEntryId))
            {
                responsibleEntryIds.Add(evt.OldEntryId);
            }
            if (responsibleGlobalId == null)
            {
                responsibleGlobalId = evt.GlobalId;
            }

            if (!IsResponsible(evt))
            {
                throw new Exception("Queue is not responsible for given calendar event!");
            }

            Events.Add(evt);
        }

        public override bool IsResponsible(OutlookEvent evt)
        {
            //Check entryIds
            if (responsibleEntryIds.Contains(evt.EntryId))
            {
                return true;
            }
            //Check OldEntryId
            if (!String.IsNullOrWhiteSpace(evt.OldEntryId) && responsibleEntryIds.Contains(evt.OldEntryId))
            {
                return true;
            }
            //Check globalId
            if (!String.IsNullOrWhiteSpace(responsibleGlobalId) && responsibleGlobalId == evt.GlobalId)
            {
                return true;
            }
            return false;
        }

        protected override OutlookEvent MergeEvents(OutlookEvent baseEvent, OutlookEvent cmpEvent)
        {
            if (baseEvent.EventType == cmpEvent.EventType)
            {
                if (baseEvent.EventType == OutlookEventType.Update)
                {
                    //Simply take the "newer" update
                    return baseEvent.CreationDate > cmpEvent.CreationDate ? baseEvent : cmpEvent;
                }
                else
                {
                    //Double creation or deletion, merge into a single event of the same type
                    var evt = eventFactory.CreateEvent(OutlookEventSource.Calendar);
                    evt.EventType = baseEvent.EventType;
                    // Each id field takes the base event's value unless it is null, otherwise the
                    // compared event's value.
                    evt.EntryId = baseEvent.EntryId != null ? baseEvent.EntryId : cmpEvent.EntryId;
                    evt.OldEntryId = baseEvent.OldEntryId != null ? baseEvent.OldEntryId : cmpEvent.OldEntryId;
                    evt.GlobalId = baseEvent.GlobalId != null ? baseEvent.GlobalId : cmpEvent.GlobalId;
                    evt.ParentEntryId = baseEvent.ParentEntryId != null ? baseEvent.ParentEntryId : cmpEvent.ParentEntryId;
                    evt.StoreEntryId = baseEvent.StoreEntryId != null ? baseEvent.StoreEntryId : cmpEvent.StoreEntryId;
                    return evt;
                }
            }
            //Create/Update -> Create
            else if ((baseEvent.EventType == OutlookEventType.Create && cmpEvent.EventType == OutlookEventType.Update)
                   || (baseEvent.EventType == OutlookEventType.Update && cmpEvent.EventType == OutlookEventType.Create))
            {
                // The merge stays a create because HandleCreation reads the item's current state
                // from Outlook by EntryId, so the update's changes are still picked up.
                var evt = eventFactory.CreateEvent(OutlookEventSource.Calendar);
                evt.EventType = OutlookEventType.Create;
                evt.EntryId = baseEvent.EntryId != null ? baseEvent.EntryId : cmpEvent.EntryId;
                evt.OldEntryId = baseEvent.OldEntryId != null ? baseEvent.OldEntryId : cmpEvent.OldEntryId;
                evt.GlobalId = baseEvent.GlobalId != null ? baseEvent.GlobalId : cmpEvent.GlobalId;
                evt.ParentEntryId = baseEvent.ParentEntryId != null ? baseEvent.ParentEntryId : cmpEvent.ParentEntryId;
                evt.StoreEntryId = baseEvent.StoreEntryId != null ? baseEvent.StoreEntryId : cmpEvent.StoreEntryId;
                return evt;
            }
            //Create/Delete
            else if ((baseEvent.EventType == OutlookEventType.Create && cmpEvent.EventType == OutlookEventType.Delete)
                   || (baseEvent.EventType == OutlookEventType.Delete && cmpEvent.EventType == OutlookEventType.Create))
            {
                OutlookEvent createEvent = baseEvent.EventType == OutlookEventType.Create ? baseEvent : cmpEvent;
                OutlookEvent deleteEvent = baseEvent.EventType == OutlookEventType.Delete ? baseEvent : cmpEvent;

                var evt = eventFactory.CreateEvent(OutlookEventSource.Calendar);
                // With equal entry ids the pair is not merged: null leaves both events in the
                // queue, and the factory event above goes unused.
                if (createEvent.EntryId == deleteEvent.EntryId)
                {
                    return null;
                }
                // Different ids are read as the item getting a new id, for example delete "A" and
                // create "B" become Update EntryId "B", OldEntryId "A", which FindExistingItem can
                // match by the old id.
                evt.EventType = OutlookEventType.Update;
                evt.EntryId = createEvent.EntryId;
                evt.OldEntryId = deleteEvent.EntryId;
                evt.GlobalId = createEvent.GlobalId;
                evt.ParentEntryId = createEvent.ParentEntryId;
                evt.StoreEntryId = createEvent.StoreEntryId;
                return evt;
            }
            // Update paired with Delete, for example, is not merged.
            return null;
        }
    }
}
