using System.Linq;
using Xunit;

namespace velveto.Tests.Data
{
    public class ListTests
    {
        private const string Ns = "com.example.lists";

        [Fact]
        public void ListsHaveUniqueNamesMembersAndPages()
        {
            string script = DataApp.Script(Ns, "",
                @"var family = velveto.list.add('family'), work = velveto.list.add('work');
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
            using (var host = DataApp.Start(Ns, script, "Contacts"))
            {
                var lines = DataApp.Lines(host, Ns);
                Assert.Contains("same name null blank null", lines);
                Assert.Contains("members added true true false", lines);
                Assert.Contains("members ann,bob | ann,bob | null", lines);
                Assert.Contains("rename true office", lines);
                Assert.Contains("unchanged name false", lines);
                Assert.Contains("pages 2 30 2 3 1", lines);
                Assert.Contains("page 0 null", lines);
                Assert.Contains("remove true 32", lines);

                var lists = host.Rows("SELECT listId, listName FROM list");
                Assert.Equal(32, lists.Count);
                Assert.DoesNotContain(lists, l => l["listName"] == "office");
                string family = lists.Single(l => l["listName"] == "family")["listId"];
                Assert.Equal(new[] { "ann", "bob" }, host.Rows("SELECT contactId FROM listMember WHERE listId = " + family + " ORDER BY contactId").Select(m => m["contactId"]));
            }
        }
    }
}
