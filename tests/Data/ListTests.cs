/*
 * Starts two apps in one host, quits, and starts the host again over the same data. On its first
 * start the lists app creates lists and members, renames, pages and removes; on the second start
 * it finds lists already there and only reads the members of 'family'. The other app owns a
 * contact with the same id 'ann', which checks that member reads return only the reading app's
 * contacts. At the end the test checks the lists and members left in the database.
 */
using System.Collections.Generic;
using System.Linq;
using velveto.Tests.AddIn;
using Xunit;

namespace velveto.Tests.Data
{
    public class ListTests
    {
        private const string Ns = "com.example.lists", Others = "com.example.others";

        [Fact]
        public void ListsHaveUniqueNamesMembersAndPages()
        {
            // The first start makes 'family', 'work' and then 31 more lists, 33 in all, so with 30
            // items per page there are 2 pages and the second holds 3. Removing 'work' leaves 32.
            // Adding 'family' again or a blank name returns null, members of list 999 come back as
            // null, and page 0 returns null.
            string script = DataApp.Script(Ns, "",
                @"if (velveto.list.count() > 0) {   // the second start: com.example.others has a contact ann too
                      var listed = velveto.list.all(1).Items.filter(function (l) { return l.listName === 'family'; })[0];
                      L('members again ' + names(listed.getMembers()) + ' | ' + names(velveto.list.getMembers(listed.listId)));
                      return;
                  }
                  var family = velveto.list.add('family'), work = velveto.list.add('work');
                  L('same name ' + velveto.list.add('family') + ' blank ' + velveto.list.add(' '));
                  var ann = velveto.contact.add({ contactId: 'ann', contactLastName: 'Lee' }), bob = velveto.contact.add({ contactId: 'bob', contactLastName: 'Ray' });
                  L('members added ' + family.addContactToList(ann) + ' ' + family.addContactToList(bob) + ' ' + family.addContactToList(ann));
                  L('members ' + names(family.getMembers()) + ' | ' + names(velveto.list.getMembers(family.listId)) + ' | ' + velveto.list.getMembers(999));
                  work.listName = 'office';
                  L('rename ' + work.save() + ' ' + velveto.list.get(work.listId).listName);
                  L('unchanged name ' + velveto.list.save(velveto.list.get(family.listId)));
                  for (var i = 0; i < 31; i++) velveto.list.add('more ' + i);
                  var first = velveto.list.all(1), second = first.nextPage();
                  L('pages ' + first.TotalPages + ' ' + first.Items.length + ' ' + second.CurrentPage + ' ' + second.Items.length + ' ' + second.previousPage().CurrentPage);
                  L('page 0 ' + velveto.list.all(0));
                  L('remove ' + work.remove() + ' ' + velveto.list.count());");
            using (var host = new AddInHost())
            {
                host.AddApp(Ns, AddInHost.Manifest(Ns, "1.0", "Contacts"), new Dictionary<string, string> { { "main.js", script } });
                host.AddApp(Others, AddInHost.Manifest(Others, "1.0", "Contacts"), new Dictionary<string, string>
                    { { "main.js", DataApp.Script(Others, "", "if (!velveto.contact.get('ann')) velveto.contact.add({ contactId: 'ann', contactLastName: 'Other' });") } });
                host.Start();
                // Both apps must have finished before Quit, so that the second start runs over
                // their saved data.
                host.WaitForLog("Log for " + Others + ": T done");
                host.WaitForLog("Log for " + Ns + ": T done");
                host.Quit();
                host.Start();
                host.WaitForLog("T members again");
                var lines = DataApp.Lines(host, Ns);
                // Although the other app also has a contact 'ann', each list shows only the app's
                // own two members.
                Assert.Contains("members again ann,bob | ann,bob", lines);   // only the app's own contacts
                Assert.Contains("same name null blank null", lines);
                Assert.Contains("members added true true false", lines);
                Assert.Contains("members ann,bob | ann,bob | null", lines);
                Assert.Contains("rename true office", lines);
                Assert.Contains("unchanged name true", lines);
                // Reading the trace: 2 pages, 30 items on page 1, page 2 reached by nextPage with
                // 3 items, and previousPage returning to page 1.
                Assert.Contains("pages 2 30 2 3 1", lines);
                Assert.Contains("page 0 null", lines);
                Assert.Contains("remove true 32", lines);

                // The other app made no lists, so all 32 rows belong to the lists app, and the
                // renamed 'office' is gone because it was removed.
                var lists = host.Rows("SELECT listId, listName FROM list");
                Assert.Equal(32, lists.Count);
                Assert.DoesNotContain(lists, l => l["listName"] == "office");
                string family = lists.Single(l => l["listName"] == "family")["listId"];
                // The family list keeps exactly the two members added on the first start; the
                // repeated add of 'ann' made no second row.
                Assert.Equal(new[] { "ann", "bob" }, host.Rows("SELECT contactId FROM listMember WHERE listId = " + family + " ORDER BY contactId").Select(m => m["contactId"]));
            }
        }
    }
}
