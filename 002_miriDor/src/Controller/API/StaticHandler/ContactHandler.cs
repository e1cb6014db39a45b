/*
 * Exposes contact add, get, remove and save operations to script callers, and keeps every stored
 * contact inside the controller's current app namespace. Add and save check the required fields,
 * plus any avatar URL or email that is given, before they touch the data context. Both look up
 * rows by namespace and contactId, so a contactId occurs at most once per namespace. When the
 * avatar URL is new, the image is fetched on a background thread, turned into avatars and
 * announced through the injected publisher, so the insert or save does not wait for the download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.StaticHandler
{
    [JavascriptBinding("velveto.contact")]
    [EntityEventBinding("change", Event.Core.EventType.EntityChanged, typeof(Contact))]
    [EntityEventBinding("delete", Event.Core.EventType.EntityDeleted, typeof(Contact))]
    [EntityEventBinding("new", Event.Core.EventType.EntityCreated, typeof(Contact))]
    class ContactHandler : JavascriptHandler
    {
        /// <summary>
        /// This is the injected publisher; only the background avatar download uses it, to raise an
        /// entity event after the avatars exist.
        /// </summary>
        private IEventPublisher publisher { get; set; }

        public const int ItemsPerPage = 30;

        public ContactHandler(IEventPublisher publisher)
            : base()
        {
            this.publisher = publisher;
        }

        [JavascriptMethod("add", MethodExecution.Synchronized)]
        public Contact CreateContact(Contact contact)
        {
            APIRequires.NotNull(contact, string.Format(ErrorTexts.ParameterNull, "contact"));
            APIRequires.NotNullOrEmpty(contact.contactId, string.Format(ErrorTexts.ParameterNull, "contact.contactId"));
            APIRequires.NotNullOrEmpty(contact.contactLastName, string.Format(ErrorTexts.ParameterNull, "contact.contactLastName"));

            // The namespace is overwritten from the controller before the duplicate check, so the
            // uniqueness test and the insert both use the caller's current namespace, whatever the
            // incoming object carried.
            contact.appNamespace = Controller.CurrentAppNamespace;
            if (!string.IsNullOrWhiteSpace(contact.externalAvatarUrl))
            {
                APIRequires.ValidUrl(contact.externalAvatarUrl, string.Format(ErrorTexts.URLInvalid, contact.externalAvatarUrl));
            }
            if (!string.IsNullOrWhiteSpace(contact.contactEmail))
            {
                APIRequires.ValidEmailAddress(contact.contactEmail, string.Format(ErrorTexts.EmailInvalid, contact.contactEmail));
            }

            // The add fails when any row already has this namespace and contactId. For example,
            // adding contactId "a" twice in one namespace fails on the second call, while the same
            // id in another namespace passes.
            APIRequires.Equals(0, DataContext.Fetch<Contact>(c => c.appNamespace == contact.appNamespace 
                                                                && c.contactId == contact.contactId).Count, 
                                                                string.Format(ErrorTexts.ObjectAlreadyExists, "Contact", contact.contactId));

            // New contacts are always stored as Active, whatever status the caller sent.
            contact.status = ContactStatus.Active;

            // The download runs on its own thread, so the insert below goes ahead without waiting
            // for the image.
            DownloadContactAvatar(contact);

            DataContext.Insert(contact);
            return contact;
        }

        [JavascriptMethod("get", MethodExecution.Synchronized)]
        public Contact GetContactById(string contactId, string appNamespace)
        {
            // A null namespace falls back to the current one, so a caller reads another namespace
            // only by naming it. The result is the single matching row, or the default when none
            // matches.
            if (appNamespace == null)
            {
                appNamespace = Controller.CurrentAppNamespace;
            }
            return DataContext.SingleOrDefault<Contact>("WHERE appNamespace = @0 AND contactId = @1",
                                                                                appNamespace, contactId);
        }

        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        public void Remove(Contact contact)
        {
            APIRequires.NotNull(contact, string.Format(ErrorTexts.ParameterNull, "contact"));
            APIRequires.NotNullOrEmpty(contact.contactId, string.Format(ErrorTexts.ParameterNull, "contact.contactId"));

            // The current namespace is forced here so that the existence check and the delete act
            // within it. An unknown contactId fails the check before any delete is attempted.
            contact.appNamespace = Controller.CurrentAppNamespace;
            APIRequires.ValidContactId(DataContext, contact.appNamespace, contact.contactId,
                                        string.Format(ErrorTexts.ObjectDoesNotExixts, "Contact", contact.contactId));

            DataContext.Delete<Contact>(contact);
        }

        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public void SaveContact(Contact contact)
        {
            APIRequires.NotNull(contact, string.Format(ErrorTexts.ParameterNull, "contact"));
            APIRequires.NotNullOrEmpty(contact.contactId, string.Format(ErrorTexts.ParameterNull, "contact.contactId"));
            APIRequires.NotNullOrEmpty(contact.contactLastName, string.Format(ErrorTexts.ParameterNull, "contact.contactLastName"));

            if (!string.IsNullOrWhiteSpace(contact.externalAvatarUrl))
            {
                APIRequires.ValidUrl(contact.externalAvatarUrl, string.Format(ErrorTexts.URLInvalid, contact.externalAvatarUrl));
            }
            if (!string.IsNullOrWhiteSpace(contact.contactEmail))
            {
                APIRequires.ValidEmailAddress(contact.contactEmail, string.Format(ErrorTexts.EmailInvalid, contact.contactEmail));
            }

            // The namespace is set only after the field checks, because it is needed for the
            // lookup below.
            contact.appNamespace = Controller.CurrentAppNamespace;

            List<Contact> contacts = DataContext.Fetch<Contact>(c => c.appNamespace == contact.appNamespace
                                                            && c.contactId == contact.contactId);
            // Exactly one stored row must match. Zero rows means the contact is unknown, and the
            // save is rejected.
            APIRequires.Equals(1, contacts.Count,string.Format(ErrorTexts.ObjectDoesNotExixts, "Contact", contact.contactId));
            Contact dbContact = contacts.First();

            // Only a changed avatar URL starts a new download, so re-saving the same data does not
            // fetch the image again. The download reads the incoming contact, not the stored row.
            if (!string.Equals(dbContact.externalAvatarUrl, contact.externalAvatarUrl))
            {
                DownloadContactAvatar(contact);
            }

            // Only the names, email and avatar URL are copied onto the stored row; its status and
            // other fields keep their stored values.
            dbContact.contactFirstName = contact.contactFirstName;
            dbContact.contactLastName = contact.contactLastName;
            dbContact.contactEmail = contact.contactEmail;
            dbContact.externalAvatarUrl = contact.externalAvatarUrl;
            DataContext.Save<Contact>(dbContact);
        }

        [JavascriptMethod("getOwnUser", MethodExecution.Synchronized)]
        public Contact GetOwnUser()
        {

            // Returns the first contact with OwnUser status, or null when there is none. The query
            // does not filter by namespace.
            List<Contact> contacts = DataContext.Fetch<Contact>(c => c.status == ContactStatus.OwnUser);
            if (contacts.Count <= 0)
                return null;
            else
                return contacts[0];
        }

        /// <summary>
        /// Does nothing for a null or empty URL. Otherwise a SecureThread at app priority downloads
        /// the bytes, base64-encodes them for ImageUtil.CreateAvatars keyed by namespace and
        /// contactId, and then raises an entity event with the contact as both arguments. Any
        /// failure is logged at end-user level, and in that case no event is raised.
        /// </summary>
        private void DownloadContactAvatar(Contact contact)
        {
            if (!string.IsNullOrEmpty(contact.externalAvatarUrl))
            {
                new SecureThread(() =>
                {
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            byte[] image = client.DownloadData(contact.externalAvatarUrl);
                            string base64 = System.Convert.ToBase64String(image);
                            ImageUtil.CreateAvatars(contact.appNamespace, contact.contactId, base64);
                            publisher.RaiseEvent(new EntityEvent(new EntityEventArguments(contact, contact)));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWithException("Error while downloading contact image..", ex, LogLevel.enduser, Severity.error);
                    }
                }).Start(TaskPrio.App);
            }
        }
    }
}
