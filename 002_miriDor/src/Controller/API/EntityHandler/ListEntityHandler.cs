/*
 * Gives a ContactList entity that calls in from JavaScript save and remove operations, a query for
 * its members, and a way to add a contact to it through a listMember row.
 */
using System.Linq;
using NPoco;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.EntityHandler
{
    class ListEntityHandler : JavascriptEntityHandler<ContactList>
    {
        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public bool saveList()
        {
            ContactList caller = GetCallerEntity();

            // Save requires a positive listId and a non-blank name, so a list with id 0 or no name
            // is rejected without any write.
            if (caller.listId <= 0 || string.IsNullOrWhiteSpace(caller.listName))
            {
                return false;
            }

            DataContext.Save(caller);

            return true;
        }

        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        public bool removeList()
        {
            ContactList caller = GetCallerEntity();

            if (caller.listId <= 0)
            {
                return false;
            }

            DataContext.Delete(caller);

            return true;
        }

        [JavascriptMethod("getMembers", MethodExecution.Synchronized)]
        public Contact[] GetListMembers()
        {
            ContactList caller = GetCallerEntity();
            // The parameters bind by position: @0 is listId and @1 is the current app namespace.
            // Only contacts of the app currently running are returned, even when the list has
            // members from other namespaces.
            caller.members = DataContext.Fetch<Contact>("WHERE appNamespace = @1 AND contactId IN (SELECT contactId FROM listMember WHERE listId = @0)", caller.listId, Controller.CurrentAppNamespace).ToArray();

            return caller.members;
        }

        [JavascriptMethod("addContactToList", MethodExecution.Synchronized)]
        public bool AddContactToList(Contact contact)
        {
            // The contact is checked first, then the list. A null or negative listId, a missing
            // list or an existing membership each return false, so the same contact is never
            // inserted twice.
            if (!DataContext.Exists<Contact>(contact))
            {
                return false;
            }

            ContactList list = GetCallerEntity();

            if (list == null || list.listId < 0)
            {
                return false;
            }

            if (!DataContext.Exists<ContactList>(list.listId))
            {
                return false;
            }

            if (DataContext.Fetch<ListMember>(lm => lm.contactId == contact.contactId && lm.listId == list.listId).Count > 0)
            {
                return false;
            }

            ListMember member = new ListMember();
            member.contactId = contact.contactId;
            member.listId = list.listId;

            DataContext.Insert(member);

            return true;
        }
    }
}
