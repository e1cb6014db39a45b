/*
 * Stores a notification row with an auto-increment id and links it to its app and contact through
 * appNamespace and contactId. The app and contact properties run a database query on every read.
 * checkMandatoryFields validates the required text fields.
 */
using System;
using NPoco;
using miriDor.Model.EntityCore;
using miriDor.Utilities;

namespace miriDor.Model.Entities
{
    /// <summary>
    /// The database assigns notificationId on insert because the key is auto-increment.
    /// </summary>
    [PrimaryKey("notificationId", AutoIncrement = true)]
    [ExplicitColumns]
    [TableName("notification")]
    class Notification : Entity
    {
        [Annotations.NotNull]
        [Column]
        public int notificationId { get; set; }

        [Annotations.NotNull]
        [Column]
        public Settings.NotificationType type { get; set; }

        [Column]
        public String externalId { get; set; }

        [Column]
        public String appNamespace { get; set; }

        /// <summary>
        /// Queries by appNamespace on each read and yields null unless exactly one app matches.
        /// </summary>
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public App app
        {
            get
            {
                var ret = DataContext.Fetch<App>(a => a.appNamespace == this.appNamespace);
                if (ret.Count != 1)
                    return null;

                return ret[0];
            }
        }

        [Column]
        public String externalData { get; set; }

        [Column]
        public String contactId { get; set; }

        /// <summary>
        /// Filters on both appNamespace and contactId because a contact's key is composite; no
        /// match or several matches give null.
        /// </summary>
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        public Contact contact
        {
            get
            {
                var ret = DataContext.Fetch<Contact>(c => c.appNamespace == this.appNamespace && c.contactId == this.contactId);
                if (ret.Count != 1)
                    return null;

                return ret[0];
            }
        }

        [Column]
        public String title { get; set; }

        [Column]
        public String content { get; set; }

        [Column]
        public Boolean isRead { get; set; }

        [Column]
        public DateTime createdAt { get; set; }

        [Column]
        public int parentNotificationId { get; set; }

        /// <summary>
        /// The body is always required, but the title only for a top-level notification whose
        /// parentNotificationId is 0. A reply with parent 12 and an empty title passes.
        /// </summary>
        public static void checkMandatoryFields(Notification notif)
        {
            APIRequires.NotNull(notif, Settings.ErrorTexts.NotificationNull);
            APIRequires.NotNullOrEmpty(notif.content, Settings.ErrorTexts.NotificationEmptyBody);
            if (notif.parentNotificationId == 0)
            {
                APIRequires.NotNullOrEmpty(notif.title, Settings.ErrorTexts.NotificationEmptyTitle);
            }        
        }

    }
}
