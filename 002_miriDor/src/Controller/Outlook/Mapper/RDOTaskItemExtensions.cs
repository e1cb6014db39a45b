/*
 * Maps tasks between Redemption's RDOTaskItem and the Task entity in both directions. AsTaskEntity
 * reads the subject, body, dates, categories, status and importance. It also reads the namespace,
 * external id and external data from named user properties, and the entry, parent and store ids.
 * CopyTaskAttributes writes those fields back and stamps the user properties only when a namespace
 * is given. Both directions use the same property names, the same numeric status cast and the same
 * importance offset of one, so a change in one must be mirrored in the other. COM objects fetched
 * along the way are released with ComUtil once their values are read.
 */
namespace miriDor.Controller.Outlook.Mapper
{
    using System;
    using global::Redemption;
    using miriDor.Model.Entities;
    using miriDor.Settings;
    using miriDor.Utilities;

    static class RDOTaskItemExtensions
    {

        public static Task AsTaskEntity(this RDOTaskItem outlookTask)
        {
            var task = new Task();


            task.subject = outlookTask.Subject;

            // Only olFormatHTML counts as HTML; any other format takes the plain Body and leaves
            // isHtmlBody unset.
            if (outlookTask.BodyFormat == (int)rdoBodyFormat.olFormatHTML) //Is HTML
            {
                task.isHtmlBody = true;
                task.body = outlookTask.HTMLBody;
            }
            else
            {
                task.body = outlookTask.Body;
            }

            // The ticks are rewrapped with Local kind, so the Outlook value is taken as local time
            // regardless of its original Kind.
            task.startDate = new DateTime(outlookTask.StartDate.Ticks, DateTimeKind.Local);
            task.dueDate = new DateTime(outlookTask.DueDate.Ticks, DateTimeKind.Local);

            // Without a reminder, reminderDate keeps whatever value a new Task holds.
            if(outlookTask.ReminderSet)
                task.reminderDate = new DateTime(outlookTask.ReminderTime.Ticks, DateTimeKind.Local);

            task.categoriesList = outlookTask.Categories;

            //Namespace & external id
            var oUPs = outlookTask.UserProperties;

            RDOUserProperty oUPNamespace = oUPs.Find("velvetoNamespace");
            RDOUserProperty oUPExternalId = oUPs.Find("velvetoExternalId");
            // Namespace and id are taken only as a pair; external data is looked up only when both
            // exist.
            if (oUPNamespace != null && oUPExternalId != null)
            {
                task.appNamespace = oUPNamespace.Value;
                task.externalId = oUPExternalId.Value;
                ComUtil.FinalReleaseObjects(oUPExternalId, oUPNamespace);

                RDOUserProperty oUPExternalData = oUPs.Find("velvetoExternalData");
                if (oUPExternalData != null)
                {
                    task.externalData = oUPExternalData.Value;
                    ComUtil.FinalReleaseObject(oUPExternalData);
                }
            }

            ComUtil.FinalReleaseObject(oUPs);

            task.completionPercent = outlookTask.PercentComplete;
            // Status is cast by numeric value, so both enums must keep matching numbering; the
            // importance is the store's plus one, as it is written.
            task.completionState = (Task.TaskCompletionState)Enum.ToObject(
                typeof(Task.TaskCompletionState),
                (int)outlookTask.Status);

            // Example: a store importance of 0 becomes TaskImportance value 1, and 2 becomes 3.
            task.importance = (Task.TaskImportance)Enum.ToObject(
                typeof(Task.TaskImportance),
                outlookTask.Importance + 1
            );

            task.entryId = outlookTask.EntryID;
            // The parent id comes from a raw MAPI property read through the item indexer and
            // flattened to a string.
            task.parentEntryId = StringUtil.ObjectArrayToString(
                outlookTask[(int)MAPITags.PR_PARENT_ENTRYID]
            );

            task.globalTaskId = outlookTask.GlobalTaskID;

            RDOStore outlookStore = outlookTask.Store;
            // The store id is read through a MAPI property-tag schema name on the store object,
            // which is released right after.
            task.storeId = StringUtil.ObjectArrayToString(
                outlookStore["http://schemas.microsoft.com/mapi/proptag/0x0FFB0102"]
            );
            ComUtil.FinalReleaseObject(outlookStore);

            return task;
        }

        /// <summary>
        /// With appNamespace null, the user properties are left untouched and no external id is
        /// required.
        /// </summary>
        public static void CopyTaskAttributes(this Task task, RDOTaskItem outlookTask, string appNamespace = null)
        {

            outlookTask.Subject = task.subject;

            if (task.isHtmlBody)
            {
                outlookTask.HTMLBody = task.body;
                // The HTML branch sets BodyFormat explicitly; the plain branch only assigns Body
                // and leaves the format as it was.
                outlookTask.BodyFormat = (int)rdoBodyFormat.olFormatHTML;
            }
            else
            {
                outlookTask.Body = task.body;
            }


            // An initial date clears the Outlook date by writing Constants.DateTimeNone.
            if (task.startDate.IsDateInitial())
                outlookTask.StartDate = Constants.DateTimeNone;
            else
            {
                // ToLocalTime leaves Local values alone and treats Unspecified as UTC. The result
                // must be exactly midnight: 22:00 UTC in a UTC+2 zone becomes 00:00 and passes,
                // while 23:30 local throws with "23:30" in the message.
                var startDate = task.startDate.ToLocalTime();
                if (startDate.TimeOfDay.Ticks != 0)
                    throw new Exception(string.Format("TaskMapper: Provided startDate needs to be local time 00:00 but is {0}:{1}", startDate.Hour, startDate.Minute));

                outlookTask.StartDate = startDate;
            }

            if (task.dueDate.IsDateInitial())
                outlookTask.DueDate = Constants.DateTimeNone;
            else
            {
                var dueDate = task.dueDate.ToLocalTime();
                if (dueDate.TimeOfDay.Ticks != 0)
                    throw new Exception(string.Format("TaskMapper: Provided dueDate needs to be local time 00:00 but is {0}:{1}", dueDate.Hour, dueDate.Minute));

                outlookTask.DueDate = dueDate;
            }

            // Reminders have no midnight rule; any time of day is converted to local and kept.
            if (task.reminderDate.IsDateInitial())
            {
                outlookTask.ReminderSet = false;
            }
            else
            {
                outlookTask.ReminderSet = true;
                outlookTask.ReminderTime = task.reminderDate.ToLocalTime();
            }

            outlookTask.Categories = task.categoriesList;

            if (appNamespace != null)
            {
                // The blank-id check runs before any property is added, so a failure leaves the
                // user properties unchanged.
                if (String.IsNullOrWhiteSpace(task.externalId))
                    throw new Exception("Task must supply external id!");

                RDOUserProperties oUPs = outlookTask.UserProperties;

                RDOUserProperty oUPextId = oUPs.Add("velvetoExternalId", rdoUserPropertyType.olText);
                RDOUserProperty oUPnamespace = oUPs.Add("velvetoNamespace", rdoUserPropertyType.olText);
                RDOUserProperty oUPexternalData = null;

                oUPextId.Value = task.externalId;
                oUPnamespace.Value = appNamespace;

                // The external data property is added only when there is non-blank data to store.
                if (!String.IsNullOrWhiteSpace(task.externalData))
                {
                    oUPexternalData = outlookTask.UserProperties.Add("velvetoExternalData", rdoUserPropertyType.olText);
                    oUPexternalData.Value = task.externalData;
                }

                ComUtil.FinalReleaseObjects(oUPextId, oUPnamespace, oUPexternalData, oUPs);
            }

            outlookTask.PercentComplete = task.completionPercent;

            // Status is cast by number, the reverse of the read. Completed also sets the Complete
            // flag; any other state on an item already complete reopens it by clearing
            // DateCompleted and Complete.
            outlookTask.Status = (rdoTaskStatus)Enum.ToObject(typeof(rdoTaskStatus), (int)task.completionState);
            if (task.completionState == Task.TaskCompletionState.Completed)
                outlookTask.Complete = true;
            else if (outlookTask.Complete)
            {
                outlookTask.DateCompleted = Constants.DateTimeNone;
                outlookTask.Complete = false;
            }

            // The reverse of the read offset: TaskImportance 2 becomes 1 and 3 becomes 2, while 0
            // maps to 1 instead of -1.
            outlookTask.Importance = task.importance == 0 ? 1 : ((int)task.importance) - 1;
        }
    }
}
