/*
 * Runs two apps in one add-in folder across two starts of the host. On the first start
 * com.example.posts creates the own user and its posts, comments and replies, and logs what the
 * post and feed APIs answer. Both scripts return early once their posts are stored, so the second
 * start, with the core feed script added, only renders the stored data through each app's
 * RenderNotification hook and its fallbacks.
 */
using System.Collections.Generic;
using System.Linq;
using velveto.Tests.AddIn;
using velveto.Tests.Store;
using Xunit;

namespace velveto.Tests.Data
{
    public class PostTests
    {
        private const string Ns = "com.example.posts", Other = "com.example.posts.other";

        [Fact]
        public void TheOwnUserPostsAndCommentsAndTheFeedRendersThroughTheAppsHook()
        {
            // Each L line is matched whole below. 'post true true me ...' says the id is all
            // digits, differs from the second post's id, and carries the own user's contactId and
            // the app's namespace. The remove line expects 4: the five adds minus Extra. The hook
            // answers an object with a non-text title only for 'Reply'.
            string script = DataApp.Script(Ns, "",
                @"if (velveto.post.count() > 0) return;   // the second start: the core page reads the feed
                  var me = velveto.contact.add({ contactId: 'me', contactFirstName: 'Me', contactLastName: 'Self', contactEmail: 'me@example.com' });
                  me.status = 1;
                  L('own user ' + me.save());
                  var post = velveto.post.add(null, 'Hello', 0), other = velveto.post.add(null, 'Other', 0);
                  var comment = velveto.post.add(post.postId, 'First comment', 0), reply = velveto.post.add(comment.postId, 'Reply', 0);
                  L('post ' + /^\d+$/.test(post.postId) + ' ' + (post.postId !== other.postId) + ' ' + post.contactId + ' ' + post.appNamespace);
                  L('comment of ' + (comment.parentPostId === post.postId) + ' ' + (reply.parentPostId === comment.postId));
                  L('no text ' + velveto.post.add(null, ' ', 0));
                  var entry = velveto.feed.get(post.postId);
                  L('feed ' + entry.contentHtml + ' ' + entry.title);
                  post.content = 'Hello again';
                  L('save ' + post.save() + ' ' + velveto.post.get(post.postId).content);
                  var extra = velveto.post.add(null, 'Extra', 0);
                  L('remove ' + extra.remove() + ' ' + velveto.post.count() + ' unread ' + velveto.feed.countUnread());",
                @",
  RenderNotification: function (entry) { return entry.content === 'Reply' ? { title: {} } : { contentHtml: '<b>' + entry.content + '</b>', title: 'Rendered' }; }");
            using (var host = new AddInHost())
            {
                // Only this app's manifest asks for Contacts, and its run is the one that adds and
                // saves the own user.
                host.AddApp(Ns, AddInHost.Manifest(Ns, "1.0", "Contacts"), new Dictionary<string, string> { { "main.js", script } });
                // This app's check uses its own NS, so on the second start it skips its run once
                // its own posts are stored. The feed asserted below expects its Second and Answer
                // posts from the first start.
                host.AddApp(Other, AddInHost.Manifest(Other, "1.0"), new Dictionary<string, string> { { "main.js", DataApp.Script(Other, "",
                    @"if (velveto.post.all(1).Items.some(function (p) { return p.appNamespace === NS; })) return;
                      var post = velveto.post.add(null, 'Second', 0);   // null until com.example.posts has made the own user
                      if (post) velveto.post.add(post.postId, 'Answer', 0);",
                    @",
  RenderNotification: function (entry) { return { contentHtml: '<i>' + entry.content + '</i>' }; }") } });
                host.Start();
                // T remove is the last line this app's run logs before 'done'. Quit lets the host
                // end before the log is read and before the same folder is started again.
                host.WaitForLog("T remove");
                host.Quit();
                var lines = DataApp.Lines(host, Ns);
                Assert.Contains("own user true", lines);
                Assert.Contains("post true true me " + Ns, lines);
                Assert.Contains("comment of true true", lines);
                Assert.Contains("no text null", lines);
                Assert.Contains("feed <b>Hello</b> Rendered", lines);
                Assert.Contains("save true Hello again", lines);
                Assert.Contains("remove true 4 unread 0", lines);
                Assert.Empty(host.Rows("SELECT uniqueId FROM idStore"));   // the pool was empty: the ids were made

                // Replies hang under their root post, the comment's reply too; the entries of an app
                // turned off are listed unrendered, and so is one whose hook answers what does not map
                // (Reply), after which the page's own calls are still its own.
                Service.AddCoreScript(host, "feed.js");
                host.Start();
                host.WaitForLog("Log for velveto: feed:");
                Assert.Contains("Log for velveto: feed: <b>Hello again</b> [<b>First comment</b>, Reply] | <b>Other</b> [] | Second [Answer]", host.Log);
                host.WaitForLog("Log for velveto: feed entry:");
                Assert.Contains("Log for velveto: feed entry: Second", host.Log);
                var post = host.Rows("SELECT * FROM post WHERE parentPostId IS NULL AND content = 'Hello again'").Single();
                Assert.Equal("me", post["contactId"]);
                Assert.Equal("0", post["rootPostId"]);
            }
        }
    }
}
