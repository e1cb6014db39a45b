/*
 * Appointment entity stored in the appointments table, with list-valued fields packed into
 * semicolon-joined columns and two methods that decide whether two appointments match.
 * EqualsWithDiff and EqualsEntity run the same three stages: a reflective compare of all members
 * not marked Ignore or NoCompare, then a separate body check, then a start/end check after
 * normalising to UTC. Each later stage runs only if the earlier ones found the items equal.
 * EqualsWithDiff returns a message for the failing stage or null, while EqualsEntity returns just
 * the bool.
 */
using NPoco;
using Newtonsoft.Json;
using miriDor.Model.ApiEntities;
using miriDor.Model.Annotations;
using miriDor.Settings;
using KellermanSoftware.CompareNetObjects;
using System;
using System.Linq;
using miriDor.Utilities;

namespace miriDor.Model.Entities
{
    [TableName("appointments")]
    [ExplicitColumns]
    class CalendarItem : miriDor.Model.EntityCore.OutlookEntity
    {
        /// <summary>
        /// Tags the entity as OutlookEntityType.Appointment for the base class.
        /// </summary>
        public CalendarItem() : base(OutlookEntityType.Appointment) { }
        /// <summary>
        /// entryId and storeId carry the same index name, so both belong to one index.
        /// </summary>
        [Column]
        [Index("appointmentsEntryIdStoreId")]
        public override string entryId { get; set; }
        [Column]
        [Index("appointmentsParentEntryId")]
        public override string parentEntryId { get; set; }
        [Column]
        [Index("appointmentsEntryIdStoreId")]
        public override string storeId { get; set; }
        [Column]
        [Index("appointmentsGlobalAppointmentId")]
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public string globalAppointmentId { get; set; }
        [Column]
        public string subject { get; set; }
        /// <summary>
        /// Excluded from the reflective compare because the body is checked separately below, with
        /// HTML bodies reduced to their body part first.
        /// </summary>
        [EntityCore.NoCompare]
        [Column]
        public string body { get; set; }
        [Column]
        public string location { get; set; }
        [Column]
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public string attendeesList { get; set; }
        /// <summary>
        /// Array view over attendeesList. A null column reads as an empty array, but an empty
        /// string reads as one empty element, and setting an empty array stores an empty string.
        /// Names containing ';' split apart on read, and assigning null throws from String.Join.
        /// </summary>
        public string[] attendees
        {
            get
            {
                if (this.attendeesList == null)
                    return new string[0];
                else
                    return this.attendeesList.Split(';');
            }
            set
            {
                this.attendeesList = String.Join(";", value);
            }
        }
        [Column]
        public bool isHtmlBody { get; set; }
        [Column]
        public bool isAllDay { get; set; }
        [Column]
        public bool isResponsePossible { get; set; }
        /// <summary>
        /// Excluded from the reflective compare; start and end are compared after UTC normalisation
        /// at the end of both equality methods.
        /// </summary>
        [EntityCore.NoCompare]
        [Column]
        public DateTime startDate { get; set; }
        [EntityCore.NoCompare]
        [Column]
        public DateTime endDate { get; set; }
        [Column]
        public int reminderMinutesBeforeStart { get; set; }
        [Column]
        public AppointmentImportance importance { get; set; }
        [Column]
        public bool isPrivate { get; set; }
        [Column]
        public AppointmentResponse responseStatus { get; set; }
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        [Column]
        public string categoriesList { get; set; }
        /// <summary>
        /// Has no Column attribute, so it is not persisted, and it is excluded from comparison.
        /// </summary>
        [EntityCore.NoCompare]
        public EmailAttachment[] attachments { get; set; }
        /// <summary>
        /// Packed the same way as attendees: semicolon-joined into categoriesList, and a null
        /// column reads as an empty array.
        /// </summary>
        public string[] categories
        {
            get
            {
                if (this.categoriesList == null)
                    return new string[0];
                else
                    return this.categoriesList.Split(';');
            }
            set
            {
                this.categoriesList = String.Join(";", value);
            }
        }

        /// <summary>
        /// Returns null when the items match and otherwise a message for the first stage that
        /// failed: the compare library's difference text, the two bodies, or the two date ranges.
        /// Throws ArgumentException for a null or non-CalendarItem argument.
        /// </summary>
        public string EqualsWithDiff(object obj)
        {
            if (obj == null)
                throw new ArgumentException("obj cannot be null");

            if (!(obj is CalendarItem))
                throw new ArgumentException("obj must be of type Appointment");

            CompareLogic objectComparer = new CompareLogic();
            // CompareLogic skips members marked with either attribute, which is why body, dates
            // and attachments need the checks below.
            objectComparer.Config.AttributesToIgnore.Add(typeof(IgnoreAttribute));
            objectComparer.Config.AttributesToIgnore.Add(typeof(EntityCore.NoCompareAttribute));
            ComparisonResult comparison = objectComparer.Compare(this, obj);
            bool isEqual = comparison.AreEqual;
            string diff = null;
            if (!isEqual)
            {
                diff = comparison.DifferencesString;
            }
            // Body check: both null counts as equal, and exactly one null counts as different.
            // This item's isHtmlBody decides the mode: HTML bodies compare only the part
            // StringUtil.GetHtmlBodyPart extracts, so differences outside it are ignored, and
            // plain bodies use ordinal string equality.
            if (isEqual)
            {
                if ((obj as CalendarItem).body == null && this.body == null)
                    isEqual = true;
                else if ((obj as CalendarItem).body == null && this.body != null)
                    isEqual = false;
                else if ((obj as CalendarItem).body != null && this.body == null)
                    isEqual = false;
                else if (this.isHtmlBody)
                {
                    string body_comparison = StringUtil.GetHtmlBodyPart((obj as CalendarItem).body);
                    string body_entity = StringUtil.GetHtmlBodyPart(this.body);
                    isEqual = body_comparison.Equals(body_entity);
                }
                else
                {
                    isEqual = (obj as CalendarItem).body.Equals(this.body);
                }

                if (!isEqual)
                {
                    diff = "Calendar Item Body is different! " + (obj as CalendarItem).body + "\n\n" + this.body;
                }

            }

            //handle different DateTimeKind, if they are not the same we have the following problem in Velveto 1.7.9:
            //If a CalendarItem started at 00:00 and local DateTime is berlin, the Database DateTime-Value will be 30.09.2016 23:00 00:00 instead of 30.09.2016 00:00 00:00
            //this is important for comparing but also for api events as they will send UTC-DateTimes to the app otherwise                
            if (isEqual)
            {
                CalendarItem e2 = obj as CalendarItem;

                // An Unspecified kind on any of the four dates throws here instead of being
                // compared.
                if ((this.startDate.Kind == DateTimeKind.Unspecified || this.endDate.Kind == DateTimeKind.Unspecified) || (e2.startDate.Kind == DateTimeKind.Unspecified || e2.endDate.Kind == DateTimeKind.Unspecified))
                    throw new Exception("Unspecified DateTimeKind in CalendarItem.Equals! @ext: " + this.externalData);

                // Timed dates move to UTC unless they are already UTC, while all-day dates keep
                // their stored value so their day boundaries are not shifted. isAllDay was already
                // compared above, so both items take the same branch. Example at UTC+2: a Local
                // start of 10:00 becomes 08:00 UTC and equals a Utc start of 08:00, while two
                // all-day starts must match exactly. end2 states the same rule with the condition
                // inverted.
                DateTime start1 = (e2.startDate.Kind != DateTimeKind.Utc && !e2.isAllDay) ? e2.startDate.ToUniversalTime() : e2.startDate;
                DateTime start2 = (this.startDate.Kind != DateTimeKind.Utc && !this.isAllDay) ? startDate.ToUniversalTime() : this.startDate;
                DateTime end1 = (e2.endDate.Kind != DateTimeKind.Utc && !e2.isAllDay) ? e2.endDate.ToUniversalTime() : e2.endDate;
                DateTime end2 = (this.endDate.Kind == DateTimeKind.Utc || isAllDay) ? this.endDate : this.endDate.ToUniversalTime();

                if (start1 != start2 || end1 != end2)
                    isEqual = false;

                if (!isEqual)
                {
                    // The message shows the raw values, not the normalised ones.
                    diff = "Calendar Item Start/End date is different! " + e2.startDate + ", " + e2.endDate + " != " + this.startDate + ", " + this.endDate;

                }
            }
            return diff;
        }

        /// <summary>
        /// Runs the same three stages as EqualsWithDiff and returns true only when all of them
        /// pass; it builds no message. Throws ArgumentException for a null or non-CalendarItem
        /// argument.
        /// </summary>
        public bool EqualsEntity(object obj)
        {
            if (obj == null)
                throw new ArgumentException("obj cannot be null");

            if (!(obj is CalendarItem))
                throw new ArgumentException("obj must be of type Appointment");

            CompareLogic objectComparer = new CompareLogic();
            objectComparer.Config.AttributesToIgnore.Add(typeof(IgnoreAttribute));
            objectComparer.Config.AttributesToIgnore.Add(typeof(EntityCore.NoCompareAttribute));
            ComparisonResult comparison = objectComparer.Compare(this, obj);
            bool isEqual = comparison.AreEqual;
            if (isEqual)
            {
                if ((obj as CalendarItem).body == null && this.body == null)
                    isEqual = true;
                else if ((obj as CalendarItem).body == null && this.body != null)
                    isEqual = false;
                else if ((obj as CalendarItem).body != null && this.body == null)
                    isEqual = false;
                else if (this.isHtmlBody)
                {
                    string body_comparison = StringUtil.GetHtmlBodyPart((obj as CalendarItem).body);
                    string body_entity = StringUtil.GetHtmlBodyPart(this.body);
                    isEqual = body_comparison.Equals(body_entity);
                }
                else
                {
                    isEqual = (obj as CalendarItem).body.Equals(this.body);
                }
            }

            //handle different DateTimeKind, if they are not the same we have the following problem in Velveto 1.7.9:
            //If a CalendarItem started at 00:00 and local DateTime is berlin, the Database DateTime-Value will be 30.09.2016 23:00 00:00 instead of 30.09.2016 00:00 00:00
            //this is important for comparing but also for api events as they will send UTC-DateTimes to the app otherwise  
            if (isEqual)
            {
                CalendarItem e2 = obj as CalendarItem;

                if ((this.startDate.Kind == DateTimeKind.Unspecified || this.endDate.Kind == DateTimeKind.Unspecified) || (e2.startDate.Kind == DateTimeKind.Unspecified || e2.endDate.Kind == DateTimeKind.Unspecified))
                    throw new Exception("Unspecified DateTimeKind in CalendarItem.Equals! @ext: " + this.externalData);

                // Uses the same UTC normalisation as EqualsWithDiff.
                DateTime start1 = (e2.startDate.Kind != DateTimeKind.Utc && !e2.isAllDay) ? e2.startDate.ToUniversalTime() : e2.startDate;
                DateTime start2 = (this.startDate.Kind != DateTimeKind.Utc && !this.isAllDay) ? startDate.ToUniversalTime() : this.startDate;
                DateTime end1 = (e2.endDate.Kind != DateTimeKind.Utc && !e2.isAllDay) ? e2.endDate.ToUniversalTime() : e2.endDate;
                DateTime end2 = (this.endDate.Kind == DateTimeKind.Utc || isAllDay) ? this.endDate : this.endDate.ToUniversalTime();

                if (start1 != start2 || end1 != end2)
                    isEqual = false;
            }

            return isEqual;

        }

        /// <summary>
        /// Priority levels stored in the importance column; the values start at 1, so the enum's
        /// default of 0 has no name.
        /// </summary>
        public enum AppointmentImportance
        {
            Low = 1,
            Normal = 2,
            High = 3
        }

        /// <summary>
        /// Response states stored in responseStatus; None is 0, which makes it the default for a
        /// new item.
        /// </summary>
        public enum AppointmentResponse
        {
            None = 0,
            Organized = 1,
            Tentative = 2,
            Accepted = 3,
            Declined = 4,
            NotResponded = 5
        }
    }
}
