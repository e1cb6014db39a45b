/*
 * Keeps the local database's calendar rows in step with one Outlook appointment event read through
 * Redemption. DeriveValues fills in GlobalId and, when it can, OldEntryId from the database or the
 * Outlook item. HandleItem stores a mapped copy of the item for updates. HandleEvent then opens a
 * data context and sends the event to the create, update or delete handler. Each handler finds the
 * matching row with FindExistingItem, which tries old entry id, entry id, global id, then app
 * namespace plus external id. Creation passes to the update handler when a row already exists, and
 * an update of a temporary item with no row passes back to creation.
 */
using Ninject;
using Redemption;
using System;
using System.Linq;
using miriDor.Controller.Outlook;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Events
{
    class CalendarEvent : OutlookEvent
    {
        /// <summary>
        /// Copy of the item stored by HandleItem for Update events; HandleUpdate uses it when the
        /// message can no longer be loaded from the store.
        /// </summary>
        public CalendarItem UpdatedItem { get; set; }

        public override void HandleEvent(IRDOSession session)
        {
            // One data context per event, disposed once the handler returns; event types other
            // than the three handled ones pass through the switch without touching it.
            using (var dataCtx = DataProvider.CreateDataContext())
            {
                switch (EventType)
                {
                    case OutlookEventType.Create:
                        HandleCreation(dataCtx, session);
                        break;
                    case OutlookEventType.Update:
                        HandleUpdate(dataCtx, session);
                        break;
                    case OutlookEventType.Delete:
                        HandleDeletion(dataCtx, session);
                        break;
                }
            }
        }

        public override void HandleItem(RDOMail mail)
        {
            // Only updates map the item here, while the message is still in hand; the session
            // taken from mail.Session is released straight after mapping.
            if (EventType == OutlookEventType.Update)
            {
                var session = mail.Session;
                UpdatedItem = (mail as RDOAppointmentItem).AsCalendarItemEntity(AddressRepository, session);
                ComUtil.FinalReleaseObject(session);
            }
        }

        private void HandleCreation(IDataContext dataCtx, IRDOSession session)
        {
            var store = session.GetStoreFromID(StoreEntryId);
            RDOMail item = null;
            try
            {
                // A load failure means the item went away after the event was raised, so the
                // method returns without touching the database.
                item = store.GetMessageFromID(EntryId);
            }
            catch (Exception exe)
            {
                //The item is not available in Outlook any more but triggered an event : just log and continue
                Logger.Log("CalendarEvent - HandleCreate - Error loading Calendar item from store.. skipping.. " + exe.Message, LogLevel.enduser, false, Severity.warning);
                ComUtil.FinalReleaseObject(store);
                return;
            }
            var outlookItem = item as RDOAppointmentItem;
            var newCalendarItem = outlookItem.AsCalendarItemEntity(AddressRepository, session);

            // The mapped item's appNamespace and externalId are passed so that the last lookup can
            // still match a row whose entry ids have all changed.
            var existingItem = FindExistingItem(dataCtx, newCalendarItem.appNamespace, newCalendarItem.externalId);
            //If item is already on DB, use update instead of create
            if (existingItem != null)
            {
                Logger.Log("CalendarEvent - HandleCreate - Calendar item exists, routing to update.. " + existingItem.subject, LogLevel.enduser, false, Severity.warning);
                // Item and store are released first; HandleUpdate opens its own store and reloads
                // the message by EntryId.
                ComUtil.FinalReleaseObjects(item, store);
                HandleUpdate(dataCtx, session);
            }
            else
            {
                // Only items for which IsAppCreated holds are inserted; any other appointment is
                // ignored.
                if (newCalendarItem.IsAppCreated())
                {
                    dataCtx.Insert(newCalendarItem);
                }
                ComUtil.FinalReleaseObjects(item, store);
            }
        }

        private void HandleUpdate(IDataContext dataCtx, IRDOSession session)
        {
            var store = session.GetStoreFromID(StoreEntryId);
            CalendarItem updatedItem = null;

            RDOMail outlookMail = null;

            try
            {
                outlookMail = store.GetMessageFromID(EntryId);
                var outlookItem = outlookMail as RDOAppointmentItem;
                updatedItem = outlookItem.AsCalendarItemEntity(AddressRepository, session);
            }
            catch (Exception)
            {
                //Outlook item could not be loaded, we just used the fallback item which was loaded before
                updatedItem = UpdatedItem;
            }

            // Nothing is written when neither Outlook nor the stored HandleItem copy gave an item,
            // or when the item was not created by the app.
            if (updatedItem == null || !updatedItem.IsAppCreated())
            {
                ComUtil.FinalReleaseObjects(outlookMail, store);
                return;
            }

            var existingItem = FindExistingItem(dataCtx, updatedItem.appNamespace, updatedItem.externalId);

            if (existingItem == null)
            {
                // A temporary item with no row is inserted by HandleCreation, which loads the item
                // from Outlook again.
                if (updatedItem.IsTemporary())
                {
                    //Temporary item not found on DB, handle it as a new item
                    HandleCreation(dataCtx, session);
                }
                else
                {
                    Logger.Log("CalendarEvent - HandleUpdate - Couldn't find updated item on DB.. skipping" + updatedItem.entryId + ":" + updatedItem.subject, LogLevel.enduser, false, Severity.warning);
                }
            }
            else
            {
                // The row's internalLocalId is copied onto the new values so that the update keeps
                // the row's local key.
                updatedItem.internalLocalId = existingItem.internalLocalId;
                dataCtx.Update(existingItem, updatedItem);
            }
            ComUtil.FinalReleaseObjects(outlookMail, store);
        }

        private void HandleDeletion(IDataContext dataCtx, IRDOSession session)
        {
            // Called with no namespace or external id, so only the old entry id, entry id and
            // global id lookups run, and the Outlook item is never loaded.
            var item = FindExistingItem(dataCtx);
            if (item != null)
            {
                dataCtx.Delete(item);
            }
            else
            {
                //Item not on DB, log and skip
                Logger.Log("CalendarEvent - HandleDeletion - Item was not found on DB, skipping.." + this.EntryId, LogLevel.enduser, false, Severity.warning);
            }
        }

        /// <summary>
        /// Returns the first row of the first lookup that finds one, trying the lookups in order,
        /// or null. For example, after a move OldEntryId "A" still matches the row stored under "A"
        /// even though the event's EntryId is now "B".
        /// </summary>
        private CalendarItem FindExistingItem(IDataContext dataCtx, string appNamespace = null, string externalId = null)
        {
            CalendarItem item = null;

            //Is updated item needs to handle different changing entry-ids by finding old entry in DB
            if (!String.IsNullOrWhiteSpace(OldEntryId))
            {
                // The old entry id is tried first because after an id change the row still holds
                // the previous entryId.
                var itemsByOldEntry = dataCtx.Fetch<CalendarItem>(c => c.entryId == this.OldEntryId && c.storeId == this.StoreEntryId);
                if (itemsByOldEntry != null && itemsByOldEntry.Count > 0)
                {
                    item = itemsByOldEntry[0];
                }
            }

            //Find items via entryId + storeId
            if (item == null)
            {
                var itemsByEntryId = dataCtx.Fetch<CalendarItem>(c => c.entryId == this.EntryId && c.storeId == this.StoreEntryId);
                if (itemsByEntryId != null && itemsByEntryId.Count > 0)
                {
                    item = itemsByEntryId[0];
                }
            }

            //Find items via globalId
            if (item == null && !String.IsNullOrWhiteSpace(GlobalId))
            {
                // The global id match has no storeId filter, so it can find a row in any store.
                var itemsByGlobalId = dataCtx.Fetch<CalendarItem>(c => c.globalAppointmentId == this.GlobalId);
                if (itemsByGlobalId != null && itemsByGlobalId.Count > 0)
                {
                    item = itemsByGlobalId[0];
                }
            }

            //Find items via appNamespace + externalId
            if (item == null && !String.IsNullOrWhiteSpace(appNamespace) && !String.IsNullOrWhiteSpace(externalId))
            {
                // This lookup runs only when the caller supplied both the namespace and the
                // external id, as the create and update handlers do.
                var itemsByAppId = dataCtx.Fetch<CalendarItem>(c => c.appNamespace == appNamespace && c.externalId == externalId);
                if (itemsByAppId != null && itemsByAppId.Count > 0)
                {
                    item = itemsByAppId[0];
                }
            }

            return item;
        }

        /// <summary>
        /// Fills in GlobalId and possibly OldEntryId for update and delete events, so that
        /// FindExistingItem and queue matching have more ids to use; create events load the item
        /// later anyway and return at once.
        /// </summary>
        public override void DeriveValues(IRDOSession session, IRDOStore store)
        {
            if (EventType == OutlookEventType.Create)
            {
                return;
            }
            //If we have globalId and old entryId available in the event, we don't need more information
            if (!String.IsNullOrWhiteSpace(GlobalId) && !String.IsNullOrWhiteSpace(OldEntryId))
            {
                return;
            }

            using (var dataCtx = DataProvider.CreateDataContext())
            {
                //Search for global appointment id in DB
                var itemsByEntryId = dataCtx.Fetch<CalendarItem>(i => i.storeId == this.StoreEntryId && i.entryId == this.EntryId);
                if (itemsByEntryId != null && itemsByEntryId.Count > 0)
                {
                    var item = itemsByEntryId[0];
                    GlobalId = item.globalAppointmentId;
                }
                else
                {
                    // When an old entry id was given but no row matched either id, GlobalId stays
                    // as it was and Outlook is not consulted.
                    if (!String.IsNullOrWhiteSpace(OldEntryId))
                    {
                        //Try to find old entryid instead
                        var itemsByOldEntryId = dataCtx.Fetch<CalendarItem>(i => i.storeId == this.StoreEntryId && i.entryId == this.OldEntryId);
                        if (itemsByOldEntryId != null && itemsByOldEntryId.Count > 0)
                        {
                            var item = itemsByOldEntryId[0];
                            GlobalId = item.globalAppointmentId;
                        }
                    }
                    else
                    {
                        //Item not on DB, fall back to loading info from Outlook
                        RDOAppointmentItem outlookItem = null;
                        try
                        {
                            // The as cast gives null for a message that is not an appointment, and
                            // that case skips both blocks below.
                            outlookItem = store.GetMessageFromID(this.EntryId) as RDOAppointmentItem;
                        }
                        catch (Exception e)
                        {
                            Logger.Log("CalendarEvent - DeriveValues - Couldn't load appointment from Outlook, probably deleted, non app-item.." + this.EntryId + " -> " + e, LogLevel.enduser, false, Severity.warning);
                        }

                        if (outlookItem != null && outlookItem.IsAppCreated())
                        {
                            var appItem = outlookItem.AsCalendarItemEntity(AddressRepository, session);
                            //outlook item found.. check if new entryId is on DB
                            var itemByAppId = dataCtx.Fetch<CalendarItem>(i => i.appNamespace == appItem.appNamespace && i.externalId == appItem.externalId);
                            if (itemByAppId != null && itemByAppId.Count > 0)
                            {
                                var item = itemByAppId[0];
                                // The row's stored entryId becomes OldEntryId, so FindExistingItem
                                // later finds the row even though Outlook gave the item a new id.
                                OldEntryId = item.entryId;
                                GlobalId = item.globalAppointmentId;
                            }
                        }

                        //If we couldn't retrieve globalId by now, we just us the one from the outlook item
                        if (outlookItem != null && String.IsNullOrWhiteSpace(GlobalId) && !String.IsNullOrWhiteSpace(outlookItem.GlobalAppointmentID))
                        {
                            GlobalId = outlookItem.GlobalAppointmentID;
                        }

                        // Released on both paths, including when the load failed and the value is
                        // null.
                        ComUtil.FinalReleaseObject(outlookItem);
                    }
                }
            }
        }
    }
}
