using System.Collections.Generic;
using System.Linq;
using velveto.Tests.AddIn;
using Xunit;

namespace velveto.Tests.Data
{
    public class PostTests
    {
        private const string Ns = "com.example.posts";

        [Fact]
        public void TheOwnUserPostsAndCommentsAndTheFeedRendersThroughTheAppsHook()
        {
            string script = DataApp.Script(Ns, "",
                @"if (!velveto.contact.getOwnUser()) {
                      var me = velveto.contact.add({ contactId: 'me', contactFirstName: 'Me', contactLastName: 'Self', contactEmail: 'me@example.com' });
                      me.status = 1;
                      L('own user ' + me.save());
                      return;
                  }
                  var post = velveto.post.add(null, 'Hello', 0), comment = velveto.post.add(post.postId, 'First comment', 0);
                  L('post ' + post.postId + ' ' + post.contactId + ' ' + post.appNamespace);
                  L('comment ' + comment.postId + ' of ' + comment.parentPostId);
                  L('no text ' + velveto.post.add(null, ' ', 0));
                  var entry = velveto.feed.get(post.postId);
                  L('feed ' + entry.contentHtml + ' ' + entry.title);
                  post.content = 'Hello again';
                  L('save ' + post.save() + ' ' + velveto.post.get(post.postId).content);
                  L('remove ' + comment.remove() + ' ' + velveto.post.count() + ' unread ' + velveto.feed.countUnread());",
                @",
  RenderNotification: function (entry) { return { contentHtml: '<b>' + entry.content + '</b>', title: 'Rendered' }; }");
            using (var host = new AddInHost())
            {
                host.AddApp(Ns, AddInHost.Manifest(Ns, "1.0", "Contacts"), new Dictionary<string, string> { { "main.js", script } });
                host.Start();
                host.WaitForLog("T own user true");
                host.Quit();
                // The post ids, as the velveto backend hands them out.
                host.Rows("INSERT INTO idStore (uniqueId) VALUES ('7001'), ('7002'), ('7003')");

                host.Start();
                host.WaitForLog("T remove");
                var lines = DataApp.Lines(host, Ns);
                Assert.Contains("post 7001 me " + Ns, lines);
                Assert.Contains("comment 7002 of 7001", lines);
                Assert.Contains("no text null", lines);
                Assert.Contains("feed <b>Hello</b> Rendered", lines);
                Assert.Contains("save true Hello again", lines);
                Assert.Contains("remove true 1 unread 0", lines);

                var post = host.Rows("SELECT * FROM post").Single();
                Assert.Equal("Hello again", post["content"]);
                Assert.Equal("me", post["contactId"]);
                Assert.Equal("7003", host.Rows("SELECT uniqueId FROM idStore").Single()["uniqueId"]);
            }
        }
    }
}
