/*
 * Serves the feed to scripts: single entries, the first page of top-level entries, unread entries
 * and their count, adding comments, and rendering. Rendering goes through each entry's owning app.
 * Apps with the synchronous render hook have entries rendered in place by the static Render, which
 * EnrichFeedEntry also applies to an entry's replies. Apps with the async hook are rendered on a
 * separate thread through the script-facing render method. Each rendering failure falls back to
 * copying the raw content into contentHtml, and apps are looked up through LoadedApp so unloaded
 * namespaces yield null instead of an exception.
 */
using System;
using System.Linq;
using CefGlue;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Event.Core;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Apps;

namespace miriDor.Controller.API.StaticHandler
{
    /// <summary>
    /// Exposed to scripts as velveto.feed; created, changed and deleted FeedEntry events reach
    /// scripts as new, change and delete.
    /// </summary>
    [JavascriptBinding("velveto.feed")]
    [EntityEventBinding("new", EventType.EntityCreated, typeof(FeedEntry))]
    [EntityEventBinding("change", EventType.EntityChanged, typeof(FeedEntry))]
    [EntityEventBinding("delete", EventType.EntityDeleted, typeof(FeedEntry))]
    class FeedHandler : JavascriptHandler, INativeHandler
    {
        /// <summary>
        /// Hook whose name, via ToString, selects the app lifecycle method that AddComment runs.
        /// </summary>
        public const JavascriptHook HookCreateUserComment = JavascriptHook.CreateUserComment;

        #region Javascript API
        [
            JavascriptMethod("get", MethodExecution.Synchronized)
            ]
        public FeedEntry getFeedEntry(string feedId)
        {
            // Takes the first match for the id; with no match the result is null and is returned
            // without rendering.
            var result = DataContext.Fetch<FeedEntry>(f => f.feedId == feedId);
            var feedEntry = result.Count > 0 ? result[0] : null;
            if (feedEntry != null)
            {
                var app = LoadedApp(feedEntry.appNamespace);
                // Only a loaded app without the async hook gets synchronous rendering here; for an
                // unloaded app or an async one the entry is returned with its stored contentHtml.
                if (app != null && !app.UsesJavascriptHook(JavascriptHook.RenderNotificationAsync))
                {
                    Render(Controller, feedEntry);
                }
            }
            return feedEntry;
        }


        [
            NeedsAuthorization(Authorization.CoreApi, false),
            JavascriptMethod("all", MethodExecution.Synchronized)
            ]
        public PageEntity getFeedPage()
        {
            // Page 1 with up to 30 entries, holding only top-level entries whose parentId is null
            // or "0".
            var result = DataContext.Page<FeedEntry>(f => f.parentId == null || f.parentId == "0", 1, 30);
            foreach (var entry in result.Items)
            {
                var feed = (FeedEntry)entry;
                var app = LoadedApp(feed.appNamespace);
                // Entries of async-rendering apps, and of apps not loaded, get their replies attached
                // unrendered, newest activity first; an async-rendering app renders them itself.
                if (app != null && !app.UsesJavascriptHook(JavascriptHook.RenderNotificationAsync))
                {
                    // Renders the entry and, when it is a root, its replies too.
                    EnrichFeedEntry(DataContext, Controller, feed);
                }
                else
                {

                    feed.hierarchy = DataContext.Fetch<FeedEntry>(f => f.rootId == feed.feedId)
                                        .OrderByDescending(f => f.lastActivity.Ticks)
                                        .ToArray();
                }

            }

            return result;
        }

        [
           JavascriptMethod("countUnread", MethodExecution.Synchronized)
           ]
        public int getFeedCountUnread()
        {

            // The page items are discarded; only TotalItems is used, cast to int.
            var result = DataContext.Page<FeedEntry>(f => f.isRead == false, 1, 30);
            return (int)result.TotalItems;

        }


        [
            JavascriptMethod("getUnread", MethodExecution.Synchronized)
            ]
        public PageEntity getFeedUnread()
        {
            // Only the first page of 30 unread entries is returned; later pages are not reachable
            // through this method.
            var result = DataContext.Page<FeedEntry>(f => f.isRead == false, 1, 30);

            return result;
        }


        /// <summary>
        /// Adds a comment.
        /// </summary>
        /// <param name="parent">Instance of the parent feed entry.</param>
        /// <param name="comment">Comment text to be added.</param>
        [
            NeedsAuthorization(Authorization.CoreApi, false),
            JavascriptMethod("addComment", MethodExecution.Synchronized)]
        public void AddComment(FeedEntry parent, string comment)
        {
            // A null or empty comment is rejected before any hook runs.
            APIRequires.NotNullOrEmpty(comment, string.Format(ErrorTexts.ParameterNull, "comment"));
            try
            {
                // A null parent, a missing hook or a failing hook raises an exception here that
                // the catch only logs, so the script call returns normally.
                var method = Controller.GetLifecycleMethod(parent.appNamespace, HookCreateUserComment.ToString());
                method.ExecuteSynchronously(parent, comment);
            }
            catch (Exception ex)
            {
                Utilities.Logging.Logger.LogWithException("Add Comment: Couldn't find Hook EnqueueEvent - Should never happen due to UI check", ex, Utilities.Logging.LogLevel.enduser, Utilities.Logging.Severity.error);
            }
        }

        [JavascriptMethod("render", MethodExecution.Synchronized), NeedsAuthorization(Authorization.CoreApi, false)]
        public void Render(string appNamespace, CefV8Value feed)
        {
            var app = LoadedApp(appNamespace);

            // Does nothing for unloaded apps or apps without the async hook.
            if (app != null && app.UsesJavascriptHook(JavascriptHook.RenderNotificationAsync))
            {
                IJavascriptExecutable renderMethod = Controller.GetLifecycleMethod(appNamespace, JavascriptHook.RenderNotificationAsync.ToString());
                // The hook runs on a separate thread at app priority, so this call returns before
                // rendering finishes and reports nothing back.
                new SecureThread(delegate { renderMethod.Execute(feed); }).Start(TaskPrio.App);
            }
        }

        #endregion

        /// <summary>
        /// The app of the namespace, or null when it is not loaded (GetJavascriptApp throws then).
        /// </summary>
        private IJavascriptApp LoadedApp(string appNamespace)
        {
            IJavascriptApp app;
            return Controller.CurrentContext.Apps.TryGetValue(appNamespace, out app) ? app : null;
        }

        public static void Render(JavascriptEngine controller, FeedEntry feed)
        {

            try
            {
                // Throws for an unloaded namespace; the catch then falls back to the raw content.
                IJavascriptApp app = controller.GetJavascriptApp(feed.appNamespace);
                if (app.UsesJavascriptHook(JavascriptHook.RenderNotification))
                {
                    IJavascriptExecutable renderMethod = controller.GetLifecycleMethod(feed.appNamespace, JavascriptHook.RenderNotification.ToString());
                    // The app returns its rendered version of the entry; selected fields are
                    // copied onto the original entry rather than replacing it.
                    var newFeed = renderMethod.ExecuteSynchronously<FeedEntry>(feed);

                    if (newFeed != null)
                    {
                        // A blank rendered body falls back to the raw content.
                        if (String.IsNullOrWhiteSpace(newFeed.contentHtml))
                        {
                            feed.contentHtml = feed.content;
                        }
                        else
                        {
                            feed.contentHtml = newFeed.contentHtml;
                        }


                        if (!String.IsNullOrWhiteSpace(newFeed.pictureUrl))
                        {
                            // Resolved against the app's files; a blank pictureUrl from the app
                            // leaves the stored one unchanged.
                            feed.pictureUrl = FileUtil.getAppFilePath(feed.appNamespace, newFeed.pictureUrl);
                        }
                        // The title is copied even when the app left it null.
                        feed.title = newFeed.title;
                        if (newFeed.properties != null)
                        {
                            feed.properties = newFeed.properties;
                            if (feed.properties.customActions != null)
                            {
                                // Stamps each custom action with the entry's app namespace.
                                foreach (CustomAction act in feed.properties.customActions)
                                {
                                    act.appNamespace = feed.appNamespace;
                                }
                            }
                        }
                    }
                    else
                    {
                        feed.contentHtml = feed.content;
                    }
                }
                else
                {
                    feed.contentHtml = feed.content;
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.Logger.LogWithException("Error during Rendering: ", ex, Utilities.Logging.LogLevel.enduser, Utilities.Logging.Severity.error);
                feed.contentHtml = feed.content;
            }
        }

        public static void EnrichFeedEntry(Model.DataProvider.IDataContext dataContext, JavascriptEngine jsEngine, FeedEntry feed)
        {
            Render(jsEngine, feed);
            // Only root entries, with rootId "0", get replies attached: all entries whose rootId
            // is this entry's feedId.
            if (feed.rootId == "0")
            {
                var retVal = dataContext.Fetch<FeedEntry>(f => f.rootId == feed.feedId);
                if (retVal.Count > 0)
                {
                    // Newest activity first, e.g. ticks 100, 300, 200 sort to 300, 200, 100; each
                    // reply is then rendered individually.
                    feed.hierarchy = retVal.OrderByDescending(e => e.lastActivity.Ticks).ToArray();
                    foreach (var child in feed.hierarchy)
                    {
                        Render(jsEngine, child);
                    }
                }
            }
        }
    }
}
