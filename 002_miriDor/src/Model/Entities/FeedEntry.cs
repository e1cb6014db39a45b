/*
 * Read-only entity over the feed database view, which merges posts and notifications into one
 * timeline sorted by lastActivity, newest first. Only [Column] properties come from the view. App,
 * pictureUrl, contentHtml, properties and hierarchy are extra slots that NPoco leaves alone, so
 * the caller fills them.
 */
using System;
using System.Collections.Generic;
using NPoco;
using miriDor.Controller.API;
using miriDor.Model.Annotations;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;

namespace miriDor.Model.Entities
{
    [ExplicitColumns]
    [TableName("feed")]
    [PrimaryKey("feedId", AutoIncrement = false)]
    [DBView]
    [ExplicitSQL("CREATE VIEW \"feed\" AS \r\n                    SELECT postId AS feedId, 2" +
                 " AS feedType, type AS subType, parentPostId AS parentId, rootPostId AS rootId, appNamespace AS appNamespace, " +
                 "'' AS externalData, contactId AS contactId, lastActivity AS lastActivity, childCount AS childCount, isRead " +
                 "AS isRead, ' ' AS title, notificationId AS notifId, content AS content\r\n                    FROM post " +
                 "\r\n                    UNION\r\n                    SELECT notificationId AS feedId, 1" +
                 " AS feedType, type AS subType, parentNotificationId AS parentId, parentNotificationId AS rootId, appNamespace AS appNamespace, " +
                 "externalData AS externalData, contactId AS contactId, createdAt AS lastActivity, 0 AS childCount, isRead " +
                 "AS isRead, title AS title, NULL AS notifId, content AS content\r\n                    " +
                 "FROM notification\r\n                    ORDER BY lastActivity DESC;")]
    class FeedEntry : Entity
    {
        public FeedEntry()
        {
            // Starts properties with a fresh object so callers need no null check after
            // construction.
            this.properties = new FeedProperties();
        }

        [Column]
        public string feedId { get; set; }

        [Column]
        public int feedType { get; set; }

        [Column]
        public int subType { get; set; }

        [Column]
        public string parentId { get; set; }

        [Column]
        public string rootId { get; set; }

        [Column]
        public string appNamespace { get; set; }

        public App App { get; set; }

        [Column]
        public string externalData { get; set; }

        [Column]
        public string contactId { get; set; }

        [Visibility(Visibility.Hidden)]
        public Contact contact
        {
            get { 
            // Runs a query on every read, with nothing cached. Zero matches, or duplicates for the
            // same namespace and contactId, both yield null.
            List<Contact> list = DataContext.Fetch<Contact>(x => x.appNamespace == this.appNamespace && x.contactId == this.contactId);
            if (list.Count != 1)
                return null;
            return list[0];
            }
        }

        [Column]
        public DateTime lastActivity { get; set; }

        [Column]
        public int childCount { get; set; }

        [Column]
        public bool isRead { get; set; }

        [Column]
        public string title { get; set; }

        [Column]
        public string content { get; set; }

        [Column]
        public int notifId { get; set; }

        public string pictureUrl { get; set; }

        public string contentHtml { get; set; }

        public FeedProperties properties { get; set; }

        public FeedEntry[] hierarchy { get; set; }
    }
}
