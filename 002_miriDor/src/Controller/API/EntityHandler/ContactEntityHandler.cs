/*
 * Gives a Contact entity that calls in from JavaScript save, remove and list-membership
 * operations, all written through the handler's DataContext. Contacts are linked to lists through
 * rows of the listMember table: lists reads them and addToList inserts one after its checks.
 */
using System.Linq;
using NPoco;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.EntityHandler
{
    class ContactEntityHandler : JavascriptEntityHandler<Contact>
    {
        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public bool saveContact()
        {
            Contact caller = GetCallerEntity();

            // An invalid email makes save return false without writing; a contact may have none.
            if (!string.IsNullOrWhiteSpace(caller.contactEmail) && !Contact.CheckEmail(caller.contactEmail))
            {
                return false;
            }

            DataContext.Save(caller);

            return true;
        }

        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        public bool removeContact()
        {
            Contact caller = GetCallerEntity();

            DataContext.Delete(caller);

            return true;
        }

        [JavascriptMethod("lists", MethodExecution.Synchronized)]
        public ContactList[] GetLists()
        {
            Contact caller = GetCallerEntity();
            // @0 is bound to contactId, and the subquery selects every listId the contact belongs
            // to in listMember. The result is stored on caller.Lists as well as returned.
            caller.Lists = DataContext.Fetch<ContactList>("WHERE listId IN (SELECT listId FROM listMember WHERE contactId = @0)", caller.contactId).ToArray();

            return caller.Lists;
        }

        [JavascriptMethod("addToList", MethodExecution.Synchronized)]
        public bool addToList(ContactList list)
        {
            IDataContext data = DataContext;

            // Each guard returns false without writing: a null list, a negative listId, a list or
            // contact that is not in the database, or an existing membership. A second add of the
            // same pair therefore returns false and inserts no duplicate row. A listId of 0 passes
            // this first check.
            if (list == null || list.listId < 0)
            {
                return false;
            }

            if (!data.Exists<ContactList>(list.listId))
            {
                return false;
            }

            Contact caller = GetCallerEntity();

            if (!data.Exists<Contact>(caller))
            {
                return false;
            }

            if (data.Fetch<ListMember>(lm => lm.contactId == caller.contactId && lm.listId == list.listId).Count > 0)
            {
                return false;
            }

            ListMember member = new ListMember();
            member.contactId = caller.contactId;
            member.listId = list.listId;

            data.Insert(member);

            return true;
        }
    }
}
