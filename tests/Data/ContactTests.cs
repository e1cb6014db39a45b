/*
 * Runs one script app through DataApp and checks both the lines its script logged with L and the
 * contact rows left in the database. The first script part registers handlers for new, changed and
 * deleted contacts, and the second part adds, saves, removes and lists contacts. The test waits
 * for the delete handler's line for 'cid' before it reads any lines, so the event lines it asserts
 * have been written by then.
 */
using System.Linq;
using Xunit;

namespace velveto.Tests.Data
{
    public class ContactTests
    {
        private const string Ns = "com.example.contacts";

        [Fact]
        public void AnAppKeepsItsContactsAndHearsOfTheirChanges()
        {
            // The calls cover the rejected cases as well as the accepted ones. An add with an
            // empty last name returns null, and so does an add that reuses the id 'ann'. An
            // entity's save returns false for an email without an at sign but true with no email
            // at all, or with a plus sign and a multi-level domain. A second addToList with the
            // same list returns false, and getOwnUser returns null.
            string script = DataApp.Script(Ns,
                @"velveto.contact.on('new', function (t, c) { L('new ' + c.contactId); });
                  velveto.contact.on('change', function (t, c, old) { L('change ' + c.contactFirstName + ' was ' + old.contactFirstName); });
                  velveto.contact.on('delete', function (t, c) { L('delete ' + c.contactId); });",
                @"var ann = velveto.contact.add({ contactId: 'ann', contactFirstName: 'Ann', contactLastName: 'Lee', contactEmail: 'ann@example.com' });
                  velveto.contact.add({ contactId: 'bob', contactFirstName: 'Bob', contactLastName: 'Ray', contactEmail: 'bob@example.com' });
                  velveto.contact.add({ contactId: 'cid', contactFirstName: 'Cid', contactLastName: 'Moe' });
                  L('no last name ' + velveto.contact.add({ contactId: 'eve', contactFirstName: 'Eve', contactLastName: '' }));
                  L('twice ' + velveto.contact.add({ contactId: 'ann', contactLastName: 'Lee' }));
                  velveto.contact.save({ contactId: 'bob', contactFirstName: 'Robert', contactLastName: 'Ray', contactEmail: 'bob@example.com' });
                  velveto.contact.remove({ contactId: 'cid' });
                  L('get ' + velveto.contact.get('bob').contactFirstName + ' ' + velveto.contact.get('cid'));
                  ann.contactLastName = 'Lee-Smith';
                  L('entity save ' + ann.save());
                  ann.contactEmail = 'no address';
                  L('bad email ' + ann.save());
                  var dan = velveto.contact.add({ contactId: 'dan', contactLastName: 'Dow' });
                  dan.contactFirstName = 'Dan';
                  L('no email ' + dan.save());
                  dan.contactEmail = 'dan+news@mail.example.info';
                  L('long domain email ' + dan.save());
                  var friends = velveto.list.add('friends');
                  L('to list ' + ann.addToList(friends) + ' again ' + ann.addToList(friends));
                  L('lists ' + names(ann.lists()));
                  L('own user ' + velveto.contact.getOwnUser());", "");
            using (var host = DataApp.Start(Ns, script, "Contacts"))
            {
                host.WaitForLog("T delete cid");
                var lines = DataApp.Lines(host, Ns);
                Assert.Contains("no last name null", lines);
                // The script only sees null from the rejected add, while the reason for it reaches
                // the host log under this text.
                Assert.Contains("The parameter contact.contactLastName must not be null or empty.", host.Log);
                Assert.Contains("twice null", lines);
                Assert.Contains("get Robert null", lines);
                Assert.Contains("entity save true", lines);
                Assert.Contains("bad email false", lines);
                Assert.Contains("no email true", lines);
                Assert.Contains("long domain email true", lines);
                Assert.Contains("to list true again false", lines);
                Assert.Contains("lists friends", lines);
                Assert.Contains("own user null", lines);
                Assert.Contains("new ann", lines);
                Assert.Contains("new bob", lines);
                // The change handler gets both the saved contact and its earlier state, so it can
                // log the new first name next to the old one.
                Assert.Contains("change Robert was Bob", lines);

                // The rows are ordered by contactId, so index 0 is 'ann', 1 is 'bob' and 2 is
                // 'dan'. 'cid' is gone because it was removed, and 'eve' was never stored.
                var contacts = host.Rows("SELECT * FROM contact WHERE appNamespace = '" + Ns + "' ORDER BY contactId");
                Assert.Equal(new[] { "ann", "bob", "dan" }, contacts.Select(c => c["contactId"]));
                Assert.Equal("Dan", contacts[2]["contactFirstName"]);
                Assert.Equal("dan+news@mail.example.info", contacts[2]["contactEmail"]);
                Assert.Equal("Lee-Smith", contacts[0]["contactLastName"]);
                Assert.Equal("ann@example.com", contacts[0]["contactEmail"]);
                Assert.Equal("Robert", contacts[1]["contactFirstName"]);
                // Single holds because the second addToList added no row, leaving exactly one
                // member.
                Assert.Equal("ann", host.Rows("SELECT contactId FROM listMember").Single()["contactId"]);
            }
        }
    }
}
