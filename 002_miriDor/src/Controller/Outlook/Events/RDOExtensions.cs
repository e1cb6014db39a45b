/*
 * Extension methods on Redemption items and folders that read identifying data. They report
 * whether an item carries the add-in's marker property, which event source a folder or item
 * belongs to, the parent and store entry ids (read as MAPI properties and turned into strings),
 * and the global id of appointments and tasks. A folder's kind is resolved through the shared enum
 * mapper from its default item type, while an item's kind comes from runtime type checks with Mail
 * as the fallback.
 */
using System;
using System.Reflection;
using Microsoft.Office.Interop.Outlook;
using Redemption;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Events
{
    static class RDOExtensions
    {
        /// <summary>
        /// An item counts as created by the add-in when it carries the user property
        /// velvetoNamespace.
        /// </summary>
        public static bool IsAppCreated(this IRDOMail item)
        {
            var props = item.UserProperties;
            var prop = props.Find("velvetoNamespace", Type.Missing);
            // The result is taken before releasing, because both the found property (null when
            // absent) and the collection are released before returning.
            bool retVal = prop != null;
            ComUtil.FinalReleaseObjects(prop,props);
            return retVal;
        }

        public static OutlookEventSource GetEventType(this RDOFolder folder)
        {
            var type = (rdoItemType)folder.DefaultItemType;
            try
            {
                // The mapper is cached after its first build and throws for an item type that has
                // no row in its table.
                var mapper = OutlookEnumMapper.From<rdoItemType>().To<OutlookEventSource>();

                return mapper.GetValue(type);
            }
            catch (Exception)
            {
                // Any failure in the lookup is replaced by an exception that names the item type
                // and the folder.
                throw new Exception("Unexpected default item type " + type + " of folder " + folder.Name);
            }
        }

        public static OutlookEventSource GetEventType(this RDOMail item)
        {
            // The checks run in order, and an item matching none of these types, plain mail
            // included, is reported as Mail.
            if (item is RDOAppointmentItem)
                return OutlookEventSource.Calendar;
            if (item is RDOTaskItem)
                return OutlookEventSource.Task;
            if (item is RDOContactItem)
                return OutlookEventSource.Contact;
            if (item is RDOJournalItem)
                return OutlookEventSource.Journal;
            if (item is RDONoteItem)
                return OutlookEventSource.Note;
            return OutlookEventSource.Mail;
        }

        public static string GetParentEntryId(this RDOMail item)
        {
            object[] id = item[MAPITags.PR_PARENT_ENTRYID];
            return StringUtil.ObjectArrayToString(id);
        }

        public static string GetParentEntryId(this RDOFolder folder)
        {
            object[] id = folder[MAPITags.PR_PARENT_ENTRYID];
            return StringUtil.ObjectArrayToString(id);
        }

        public static string GetStoreEntryId(this RDOMail item)
        {
            object[] id = item[MAPITags.PR_STORE_ENTRYID];
            return StringUtil.ObjectArrayToString(id);
        }

        public static string GetGlobalId(this RDOMail item)
        {
            if (item is RDOAppointmentItem)
                return (item as RDOAppointmentItem).GlobalAppointmentID;
            if (item is RDOTaskItem)
                return (item as RDOTaskItem).GlobalTaskID;

            // Only appointments and tasks expose a global id here, so every other item gives null.
            return null;
        }

    }
}
