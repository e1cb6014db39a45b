/*
 * Task maps an Outlook task to the tasks table through the OutlookEntity base, with indexed entry,
 * parent and store ids. Categories are stored as one semicolon-joined column. EqualsWithDiff and
 * EqualsEntity compare two tasks the same way. CompareNetObjects checks every member not marked
 * Ignore or NoCompare, and body, which is excluded, is then compared by hand, through
 * GetHtmlBodyPart when isHtmlBody is set.
 */
using System;
using System.Linq;
using NPoco;
using miriDor.Model.Annotations;
using miriDor.Model.EntityCore;
using Index = miriDor.Model.Annotations.Index;

namespace miriDor.Model.Entities
{
    using KellermanSoftware.CompareNetObjects;

    using miriDor.Settings;
    using miriDor.Utilities;

    [TableName("tasks")]
    [ExplicitColumns]
    class Task : OutlookEntity
    {
        public Task() : base(OutlookEntityType.Task)
        {
        }

        /// <summary>
        /// entryId and storeId share the index name tasksEntryIdStoreId.
        /// </summary>
        [Column]
        [Index("tasksEntryIdStoreId")]
        public override string entryId { get; set; }

        [Column]
        [Index("tasksParentEntryId")]
        public override string parentEntryId { get; set; }

        [Column]
        [Index("tasksEntryIdStoreId")]
        public override string storeId { get; set; }

        [Column]
        [Index("tasksGlobalTaskId")]
        [Visibility(Visibility.Hidden)]
        public string globalTaskId { get; set; }

        [Column]
        public string subject { get; set; }

        /// <summary>
        /// NoCompare keeps body out of CompareLogic, because the Equals methods compare it
        /// separately.
        /// </summary>
        [Column]
        [NoCompare]
        public string body { get; set; }

        [Column]
        public bool isHtmlBody { get; set; }

        [Column]
        public DateTime startDate { get; set; }

        [Column]
        public DateTime dueDate { get; set; }

        [Column]
        public DateTime reminderDate { get; set; }

        [Column]
        public TaskCompletionState completionState { get; set; }

        [Column]
        public int completionPercent { get; set; }

        [Column]
        public TaskImportance importance { get; set; }

        [Column]
        [Visibility(Visibility.Hidden)]
        public string categoriesList { get; set; }

        /// <summary>
        /// Split and join on ';', e.g. {"Work","Home"} is stored as "Work;Home". A category
        /// containing ';' reads back as two, an empty column reads back as one empty string, and a
        /// null column gives an empty array.
        /// </summary>
        public string[] categories
        {
            get
            {
                if (categoriesList == null)
                    return new string[] { };
                return categoriesList.Split(';');
            }
            set
            {
                // value must not be null, since string.Join throws on a null array.
                categoriesList = string.Join(";", value);
            }
        }

        /// <summary>
        /// Returns null when the tasks match, otherwise text describing the difference. The body is
        /// checked only when every other member already matches, so a member difference hides any
        /// body difference.
        /// </summary>
        public string EqualsWithDiff(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentException("obj cannot be null");
            }
            else if (!(obj is Task))
            {
                throw new ArgumentException("obj must be of type Task");
            }

            CompareLogic compareObj = new CompareLogic();
            compareObj.Config.AttributesToIgnore.Add(typeof(IgnoreAttribute));
            compareObj.Config.AttributesToIgnore.Add(typeof(NoCompareAttribute));

            ComparisonResult comparison = compareObj.Compare(this, obj);
            bool retVal = comparison.AreEqual;
            string diffs = null;

            if (retVal == false)
            {
                diffs = comparison.DifferencesString;
            }

            if (retVal == true) 
            {
                // A null body equals only a null body. For HTML bodies, only the parts returned by
                // GetHtmlBodyPart are compared, and for plain text the whole strings.
                if ((obj as Task).body == null && this.body == null)
                    retVal = true;
                else if ((obj as Task).body == null && this.body != null)
                    retVal = false;
                else if ((obj as Task).body != null && this.body == null)
                    retVal = false;
                else if (this.isHtmlBody)
                {
                    var otherBodyPart = (obj as Task).body.GetHtmlBodyPart();
                    var thisBodyPart = this.body.GetHtmlBodyPart();
                    retVal = otherBodyPart.Equals(thisBodyPart);
                }
                else
                    retVal = (obj as Task).body.Equals(this.body);

                if (!retVal)
                    diffs = "Task Body is different! " + (obj as Task).body + "\n\n" + this.body;
            }

            return diffs;
        }
        /// <summary>
        /// Uses the same rules as EqualsWithDiff but returns only the verdict, skipping the
        /// construction of the difference text.
        /// </summary>
        public bool EqualsEntity(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentException("obj cannot be null");
            }
            else if (!(obj is Task))
            {
                throw new ArgumentException("obj must be of type Task");
            }
            Task c = (Task)obj;

            CompareLogic compareObj = new CompareLogic();
            compareObj.Config.AttributesToIgnore.Add(typeof(IgnoreAttribute));
            compareObj.Config.AttributesToIgnore.Add(typeof(NoCompareAttribute));

            ComparisonResult comparison = compareObj.Compare(this, obj);
            bool retVal = comparison.AreEqual;

            if (retVal == true)
            {
                if ((obj as Task).body == null && this.body == null)
                    retVal = true;
                else if ((obj as Task).body == null && this.body != null)
                    retVal = false;
                else if ((obj as Task).body != null && this.body == null)
                    retVal = false;
                else if (this.isHtmlBody)
                {
                    var otherBodyPart = (obj as Task).body.GetHtmlBodyPart();
                    var thisBodyPart = this.body.GetHtmlBodyPart();
                    retVal = otherBodyPart.Equals(thisBodyPart);
                }
                else
                    retVal = (obj as Task).body.Equals(this.body);
            }

            return retVal;
        }

        public enum TaskCompletionState
        {
            NotStarted = 0,
            InProgress = 1,
            Completed = 2,
            TaskWaiting = 3,
            TaskDeferred = 4
        }

        public enum TaskImportance
        {
            /// <summary>
            /// Values start at 1, so 0 is not a named importance.
            /// </summary>
            Low = 1,

            Normal = 2,

            High = 3
        }
    }
}
