/*
 * Declares the contract through which the Outlook side is reached, grouped into setup, calendar,
 * task, folder and inspector members. Every calendar member and every task member except ListTasks
 * takes the app namespace as its first argument. Inspector registration and lookup are split
 * across separate members, so a caller registers an inspector before looking it up by key.
 */
using Redemption;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Controller.Outlook;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;

namespace miriDor.Controller
{
    /// <summary>
    /// Outlook side of the application as the APIs, the ribbon and the views see it: setup, the
    /// apps' calendar items, tasks and folders, and the registered inspectors.
    /// </summary>
    interface IApplicationContext
    {
        IMapiProvider MapiProvider { get; }

        #region Setup

        bool IsSetupNecessary();
        /// <summary>
        /// statusCallback is an IJavascriptExecutable, the kind of object NotificationHandler
        /// builds from a script function and later calls through Execute.
        /// </summary>
        void ExecuteSetup(SetupContact contact, SetupSettings settings, IJavascriptExecutable statusCallback);
        void ContinueWithToken(string token, IJavascriptExecutable statusCallback);
        string[] GetApplicationAccounts();
        ProfileInfo GetStoreInfo(string emailAddress);

        #endregion

        #region Calendar

        CalendarItem CreateCalendarItem(string appNamespace, string folderExternalId, CalendarItem item);
        CalendarItem GetCalendarItem(string appNamespace, string externalId);
        CalendarItem[] GetFutureCalendarItem(string appNamespace);
        CalendarItem[] ListCalendarItems(string appNamespace);
        void UpdateCalendarItem(string appNamespace, CalendarItem item);
        void DeleteCalendarItem(string appNamespace, CalendarItem item);
        void ShowCalendarItem(string appNamespace, CalendarItem calItem);
        void CreateCalendarFolder(string appNamespace, string externalId, string name);
        Folder[] ListCalendarFolders(string appNamespace);

        #endregion

        #region Tasks

        Task CreateTask(string appNamespace, string folderExternalId, Task task);
        Task GetTask(string appNamespace, string externalId);
        /// <summary>
        /// The only member whose appNamespace is optional; a caller may omit it, which passes null.
        /// </summary>
        Task[] ListTasks(string appNamespace = null);
        void UpdateTask(string appNamespace, Task task);
        void DeleteTask(string appNamespace, Task task);
        void ShowTask(string appNamespace, Task task);
        void CreateTaskFolder(string appNamespace, string externalId, string name);
        Folder[] ListTaskFolders(string appNamespace);

        #endregion

        #region Folders and items

        /// <summary>
        /// The rdoItemType argument tells calendar, task or other folders apart, the same type
        /// OutlookIndexerJobQueue keys its jobs by.
        /// </summary>
        Folder GetDatabaseFolder(string appNamespace, string externalId, rdoItemType itemType);
        void RemoveFolder(string appNamespace, string externalId, rdoItemType itemType, bool cleanFolder);
        bool SupportsCustomFolders();
        void AttachAppData(OutlookEntity entity);
        void CleanOutlookItems(string appNamespace);

        #endregion

        #region Inspectors

        OutlookInspector GetInspector(string key);
        /// <summary>
        /// Both registration members return a string, the type of key that GetInspector and
        /// GetOutlookEntityFromInspector take.
        /// </summary>
        string RegisterInspector(Microsoft.Office.Interop.Outlook.Inspector inspector);
        string RegisterInlineInspector(Microsoft.Office.Interop.Outlook.Explorer explorer);
        OutlookEntity GetOutlookEntityFromInspector(string inspectorKey, object item);
        /// <summary>
        /// Takes the item as dynamic together with an RDOSession, unlike
        /// GetOutlookEntityFromInspector, which takes an inspector key.
        /// </summary>
        OutlookEntity GetOutlookEntityFromNative(dynamic item, RDOSession session);

        #endregion
    }
}
