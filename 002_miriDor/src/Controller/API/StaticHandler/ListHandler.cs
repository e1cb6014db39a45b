/*
 * Lets scripts create, read, page, count, rename and delete contact lists and read a list's
 * members. List names are kept unique: add refuses a name already used, and save refuses a name
 * used by another list. Failures come back as null or false rather than as exceptions.
 */
using System;
using System.Linq;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.StaticHandler
{
    /// <summary>
    /// Exposed to scripts as velveto.list; list names are kept unique by the add and save checks.
    /// </summary>
    [JavascriptBinding("velveto.list")]
    class ListHandler : JavascriptHandler
    {
        #region Javascript API
        [
            JavascriptMethod("add", MethodExecution.Synchronized)
            ]
        public ContactList createList(string listName)
        {
            // Blank names and names already in use yield null instead of a list; e.g. adding
            // "Friends" twice returns null the second time.
            if (String.IsNullOrWhiteSpace(listName))
            {
                return null;
            }

            var validation = DataContext.Fetch<ContactList>(l => l.listName == listName);

            if (validation.Count > 0)
            {
                return null;
            }

            ContactList contactList = new ContactList();
            contactList.listName = listName;

            // Insert's result supplies the new key, and the list is re-read by that key so the
            // caller gets the stored row, or null if it cannot be found.
            int primaryKey = ((ContactList)DataContext.Insert(contactList)).listId;

            var result = DataContext.Fetch<ContactList>(l => l.listId == primaryKey).ToArray();

            if (result.Length > 0)
            {
                return result[0];
            }
            else
            {
                return null;
            }
        }

        [
            JavascriptMethod("get", MethodExecution.Synchronized)
            ]
        public ContactList GetListById(int listId)
        {

            // First list with the id, or null.
            var result = DataContext.Fetch<ContactList>(l => l.listId == listId);

            if (result.Count > 0)
            {
                return result[0];
            }
            else
            {
                return null;
            }

        }

        [
            JavascriptMethod("all", MethodExecution.Synchronized)
            ]
        public PageEntity GetListsByPage(int pageNo)
        {
            // Negative page numbers give null; other pages hold up to 30 lists.
            if (pageNo < 0)
            {
                return null;
            }
            else
            {
                var result = DataContext.Page<ContactList>(pageNo, 30);

                return result;
            }
        }

        [
            JavascriptMethod("count", MethodExecution.Synchronized)
            ]
        public int CountLists()
        {
            // Total number of lists, cast to int.
            return (int)(DataContext.Count<ContactList>());
        }

        [
            JavascriptMethod("onChange", MethodExecution.Synchronized)
            ]
        public void onChange()
        {
            return;
        }

        [
            JavascriptMethod("remove", MethodExecution.Synchronized)
            ]
        public bool remove(object obj)
        {
            try
            {
                // True only when exactly one row is deleted; zero rows, more than one, or any
                // exception yield false.
                var retVal = DataContext.Delete<ContactList>(obj);

                if (retVal == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

        }

        [
            JavascriptMethod("save", MethodExecution.Synchronized)
            ]
        public bool saveList(ContactList list)
        {
            if (list == null)
            {
                return false;
            }

            // Null lists and blank names are refused before the database is queried.
            if (String.IsNullOrWhiteSpace(list.listName))
            {
                return false;
            }

            // The list itself is excluded, so saving it without a rename is allowed.
            var validation = DataContext.Fetch<ContactList>(l => l.listName == list.listName && l.listId != list.listId);

            if (validation.Count > 0)
            {
                return false;
            }

            try
            {
                // A listId of 0 is refused, so save never inserts; new lists are created through
                // add.
                if (list.listId == 0)
                {
                    return false;
                }
                else
                {
                    DataContext.Save<ContactList>(list);
                }

                return true;
            }
            catch
            {
                // Any exception from Save becomes false.
                return false;
            }
        }

        [
            JavascriptMethod("query", MethodExecution.Synchronized)
            ]
        public ContactList[] QueryLists()
        {
            return null;
        }

        [
            JavascriptMethod("getMembers", MethodExecution.Synchronized)
            ]
        public Contact[] GetListMembers(int listId)
        {
            // Unknown list ids give null.
            ContactList contactList = GetListById(listId);

            if (contactList == null)
            {
                return null;
            }
            // @0 is listId and @1 the calling app's namespace, so only that app's contacts found
            // in the list's listMember rows are returned; they are also set on the fetched list
            // object.
            contactList.members = DataContext.Fetch<Contact>("WHERE appNamespace = @1 AND contactId IN (SELECT contactId FROM listMember WHERE listId = @0)", listId, Controller.CurrentAppNamespace).ToArray();

            return contactList.members;
        }
        #endregion
    }
}
