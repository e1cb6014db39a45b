/*
 * Gives mail-indexing actions a shared lifecycle. Initialize opens a data context from the message
 * data provider and a mail session from the session provider. Derived DoProcessing code then works
 * with both, and ProcessingCleanUp disposes the context, releases the session and forces garbage
 * collection. Priority comes from a PriorityAttribute on the concrete class, and EnumSubfolders
 * flattens a default folder's tree into an array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Action.ActionCore;
using miriDor.Controller.Outlook.Events;
using miriDor.Model.DataProvider;
using miriDor.Settings;
using Newtonsoft.Json;
using Microsoft.Office.Interop.Outlook;
using DotNetOpenAuth.OAuth2.Messages;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Indexing
{
    internal abstract class BaseIndexerAction : AbstractAction, IActionRecurrable
    {
        protected abstract override bool DoProcessing();

        protected IDataProvider MessageDataProvider { get; set; }
        protected IDataContext DataContext { get; set; }
        protected Redemption.RDOSession OutlookSession { get; set; }
        protected IOutlookEventScheduler EventScheduler { get; set; }
        protected OutlookEventFactory EventFactory { get; set; }
        protected UserParameters UserParameters { get; set; }
        private IMapiProvider mailSessionProvider;

        public BaseIndexerAction(IMapiProvider sessionProvider, IDataProvider messageDataProvider, UserParameters param, IOutlookEventScheduler scheduler, OutlookEventFactory eventFactory, string key)
            : base(key)
        {
            mailSessionProvider = sessionProvider;
            MessageDataProvider = messageDataProvider;
            this.UserParameters = param;
            this.EventScheduler = scheduler;
            this.EventFactory = eventFactory;
        }

        /// <summary>
        /// Returns Priority set as Attribute. If no attribute is set, the lowest priority is returned
        /// Attribute: miriDor.Action.Annotations.PriorityAttribute
        /// </summary>
        public int Priority
        {
            // Reads the attribute with inheritance, so a subclass takes its base class's value
            // unless it declares its own. EmailIndexerAction's [Priority(9)] yields 9, and a class
            // without the attribute gets Int32.MaxValue.
            get
            {
                Type type = this.GetType();

                var attr = type.GetCustomAttributes(typeof(miriDor.Action.Annotations.PriorityAttribute), true);

                if (attr != null && attr.Length > 0)
                {
                    var actionAttr = attr[0] as miriDor.Action.Annotations.PriorityAttribute;

                    return actionAttr.Priority;
                }

                //Return lowest Value
                return Int32.MaxValue;
            }
        }

        /// <summary>
        /// Both objects are created per run here and released in ProcessingCleanUp, so the
        /// properties are only usable between these two calls.
        /// </summary>
        protected override void Initialize()
        {
            DataContext = MessageDataProvider.CreateDataContext();
            OutlookSession = mailSessionProvider.CreateSession();
        }

        protected override void ProcessingCleanUp()
        {
            DataContext.Dispose();
            // Release outlook objects
            miriDor.Utilities.ComUtil.FinalReleaseObject(OutlookSession);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // A second collection picks up objects that only became unreachable once the first
            // pass's finalizers had run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Returns the default folder first, then every descendant depth-first. For Inbox with
        /// children A (containing A1) and B, the result is [Inbox, A, A1, B].
        /// </summary>
        protected Redemption.RDOFolder[] EnumSubfolders(Redemption.rdoDefaultFolders type, Redemption.RDOStore store)
        {
            List<Redemption.RDOFolder> foldersToEnum = new List<Redemption.RDOFolder>();
            var root = store.GetDefaultFolder(type);
            foldersToEnum.Add(root);
            GetSubfolders(foldersToEnum, root);
            return foldersToEnum.ToArray();
        }

        private void GetSubfolders(List<Redemption.RDOFolder> folderList, Redemption.RDOFolder parent)
        {
            var subFolders = parent.Folders;
            // Redemption folder collections are indexed from 1, hence the range 1 through Count.
            for (int i = 1; i <= subFolders.Count; i++)
            {
                var current = subFolders.Item(i);
                folderList.Add(current);
                GetSubfolders(folderList, current);
            }
        }

        /// <summary>
        /// Always reports the action as valid, and SetRecurrableCondition below sets nothing.
        /// </summary>
        public bool IsValid()
        {
            return true;
        }

        public void SetRecurrableCondition()
        {
        }
    }
}
