/*
 * Exposes posts to script callers: creating posts written by the own-user contact, reading one
 * post or a page of posts, counting, saving and deleting. Creation finds the thread root by
 * walking parentPostId links upward and updates that post's lastActivity. It then inserts the new
 * post and reads it back by its generated postId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.StaticHandler
{
    [JavascriptBinding("velveto.post")]
    class PostHandler : JavascriptHandler
    {
        [JavascriptMethod("add", MethodExecution.Synchronized)]
        public Post createPost(string parentPostId, string text, Settings.PostType type)
        {
            // Empty or whitespace text returns null and writes nothing.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            Post post = new Post();

            // The author is the first contact with OwnUser status; if no such contact exists, no
            // post is created.
            List<Contact> owns = DataContext.Fetch<Contact>(c => c.status == Settings.ContactStatus.OwnUser);
            if (owns.Count <= 0)
                return null;

            post.contactId = owns[0].contactId;
            post.appNamespace = Controller.CurrentAppNamespace;

            post.content = text;
            post.createdAt = DateTime.Now;
            post.isRead = true;
            post.lastActivity = post.createdAt;
            post.type = type;
            // "0" marks a top-level post. It is replaced below when a parent id is given.
            post.rootPostId = "0";

            if (!string.IsNullOrWhiteSpace(parentPostId))
            {
                string rootId = parentPostId;
                string parentId;
                List<Post> parents;
                // Follows parentPostId upward until a post has no parent or an id is not found.
                // For example, with C→B→A where A has no parent, starting at C ends with rootId A.
                // A missing post ends the walk at that post's own id.
                do
                {
                    parents = DataContext.Fetch<Post>(p => p.postId == rootId);

                    if (parents.Count > 0)
                    {
                        parentId = parents[0].parentPostId;
                    }
                    else
                    {
                        parentId = "";
                    }

                    if (!string.IsNullOrWhiteSpace(parentId))
                    {
                        rootId = parentId;
                    }
                } while (!string.IsNullOrWhiteSpace(parentId));
                post.rootPostId = rootId;

                // parents holds the last post fetched in the loop, which is the root, so the
                // root's lastActivity is updated, not the direct parent's unless the two are the
                // same.
                if (parents.Count > 0)
                {
                    parents[0].lastActivity = post.createdAt;
                    DataContext.Save(parents[0]);
                }

            }

            post.parentPostId = parentPostId;
            // Insert returns the entity with its generated postId, and that id is used to reload
            // the stored row.
            string primaryKey = ((Post)this.DataContext.Insert(post)).postId;

            Post[] inserted = this.DataContext.Fetch<Post>(p => p.postId == primaryKey).ToArray();
            if (inserted.Length <= 0)
                return null;
            return inserted[0];
        }

        [JavascriptMethod("get", MethodExecution.Synchronized)]
        public Post GetPostById(string postId)
        {
            List<Post> posts = DataContext.Fetch<Post>(p => p.postId == postId);

            if (posts.Count <= 0)
                return null;
            else
                return posts[0];
        }

        [JavascriptMethod("all", MethodExecution.Synchronized)]
        public PageEntity GetPostsByPage(int pageNo)
        {
            // Negative page numbers return null; each page holds 30 posts.
            if (pageNo < 0)
                return null;
            return DataContext.Page<Post>(pageNo, 30);
        }

        [JavascriptMethod("count", MethodExecution.Synchronized)]
        public int CountPosts()
        {
            // The stored count is narrowed to int.
            return (int)DataContext.Count<Post>();
        }

        [JavascriptMethod("onChange", MethodExecution.Synchronized)]
        public void onChange()
        {

        }


        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        public bool remove(object obj)
        {
            // Any exception from the delete is swallowed and reported as false.
            try
            {
                DataContext.Delete<Post>(obj);
            }
            catch
            {
                return false;
            }
            return true;
        }

        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public bool savePost(Post post)
        {
            try
            {
                // A post without a postId is refused with false rather than saved; save errors
                // also come back as false.
                if (string.IsNullOrWhiteSpace(post.postId))
                {
                    return false;
                }
                DataContext.Save<Post>(post);
            }
            catch
            {
                return false;
            }
            return true;
        }

        [JavascriptMethod("query", MethodExecution.Synchronized)]
        public ContactList[] QueryLists()
        {
            return null;
        }
    }

}
