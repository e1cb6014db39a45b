using NPoco;
using System;
using System.Linq;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Model.Annotations;

namespace miriDor.Model.Entities
{
    /// <summary>
    /// This class represents a post which is the data model which is transferred to and from the velveto backend
    /// This class is marked as internal because Posts are part of the internal logic. Entities which should be used by apps
    /// don't derive from posts
    /// </summary>
    [PrimaryKey("postId", AutoIncrement=false)]
    [TableName("post")]
    [ExplicitColumns]
    [CreationUrl(Method.Post, "xxx")]
    [ValidationUrl(Method.Get, "xxx")]
    class Post : Entity
    {
        /// <summary>
        /// A 64-bit unique id
        /// </summary>
        [NotNull]
        [Column]
        [Uuid]
        public string postId
        {
            get;
            set;
        }

        [Column]
        public PostType type
        {
            get;
            set;
        }

        [Column]
        public string parentPostId
        {
            get;
            set;
        }

        [Column]
        public string rootPostId
        {
            get;
            set;
        }

        [Column]
        public int notificationId
        {
            get;
            set;
        }

        [Column]
        public string appNamespace
        {
            get;
            set;
        }

        /// <summary>
        /// Not marked as a column, so it is never read from or written to the post table; it stays
        /// null unless set elsewhere after loading.
        /// </summary>
        public App app
        {
            get;
            set;
        }

        [Column]
        [NotNull]
        public string contactId
        {
            get;
            set;
        }

        /// <summary>
        /// Not a column; only contactId is persisted, so this stays null unless set after loading.
        /// </summary>
        public Contact Contact
        {
            get;
            set;
        }

        [Column]
        public string content
        {
            get;
            set;
        }

        /// <summary>
        /// Stored as a plain DateTime; the shown code does not fix whether it holds local or UTC
        /// time.
        /// </summary>
        [Column]
        public DateTime createdAt
        {
            get;
            set;
        }

        [Column]
        public DateTime lastActivity
        {
            get;
            set;
        }

        [Column]
        public bool isRead
        {
            get;
            set;
        }

        [Column]
        public bool isTransferred
        {
            get;
            set;
        }

        [Column]
        public int commentCount
        {
            get;
            set;
        }

        [Column]
        public int childCount
        {
            get;
            set;
        }

        /// <summary>
        /// Not a column; childCount is stored separately and is not derived from this array.
        /// </summary>
        public Post[] ChildPosts
        {
            get;
            set;
        }

        /// <summary>
        /// Not a column, so references are never persisted with the post row.
        /// </summary>
        public Entity[] references
        {
            get;
            set;
        }
    }
}
