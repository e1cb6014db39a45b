/*
 * Abstract base for Outlook events. It holds the current and old ids of the item and its parent,
 * plus store and global ids, with the source, type, data provider and address repository.
 * Subclasses derive values from a Redemption session and store, then handle the event.
 */
using System;
using Redemption;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.Outlook.Events
{
    internal abstract class OutlookEvent
    {
        #region Constructor

        protected OutlookEvent()
        {
        }

        #endregion Constructor

        public abstract void HandleEvent(IRDOSession session);
        public abstract void DeriveValues(IRDOSession session, IRDOStore store);

        public IDataProvider DataProvider { get; set; }
        public IEmailAddressRepository AddressRepository { get; set; }

        public OutlookEventSource EventSource { get; set; }
        public OutlookEventType EventType { get; set; }

        public string EntryId { get; set; }
        public string OldEntryId { get; set; }

        public string ParentEntryId { get; set; }
        public string OldParentEntryId { get; set; }

        public string StoreEntryId { get; set; }
        public string GlobalId { get; set; }

        /// <summary>
        /// Set from the local clock once, when the instance is created.
        /// </summary>
        public readonly DateTime CreationDate = DateTime.Now;

        /// <summary>
        /// Does nothing by default; subclasses may override it to act on a single mail item.
        /// </summary>
        public virtual void HandleItem(RDOMail mail)
        {
        }
    }
}
