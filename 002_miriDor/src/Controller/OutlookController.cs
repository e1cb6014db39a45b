using System;
using System.Collections.Generic;
using System.Linq;
using Redemption;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using System.Runtime.InteropServices;
using System.IO;
using miriDor.Utilities;
using Ninject;
using miriDor.Controller.Outlook;
using miriDor.Settings;
using miriDor.Utilities.Logging;
using miriDor.Action;
using miriDor.Controller.Outlook.Mapper;
using miriDor.Model.EntityCore;
using drateVex;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Event.Core;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller
{
    /// <summary>
    /// API-Controller for Outlook specific storage methods.
    /// 
    /// IMPORTANT: All methods should include resource releasing code for all Redemption/Outlook Objects.
    /// </summary>
    class OutlookController : IApplicationContext
    {
        /// <summary>
        /// Open inspector windows keyed by the string id returned from RegisterInspector and
        /// RegisterInlineInspector. An entry stays until the inspector fires OnClose.
        /// </summary>
        private Dictionary<string, OutlookInspector> registeredInspectors;
        /// <summary>
        /// Next inspector id. It only grows and is never reset, so ids stay unique for the lifetime
        /// of this controller.
        /// </summary>
        private int inspectorCount;

        /// <summary>
        /// Database used for Outlook item, task and folder records. App records are read through
        /// MainDataProvider instead.
        /// </summary>
        [MessageProvider]
        [Inject]
        public IDataProvider DataProvider { get; set; }

        [MainProvider]
        [Inject]
        public IDataProvider MainDataProvider { get; set; }

        [Inject]
        public IMapiProvider MapiProvider { get; set; }

        [Inject]
        public IActionManager ActionManager { get; set; }

        [Inject]
        public VelvetoConfiguration OutlookConfiguration { get; set; }

        [Inject]
        public UserParameters UserParameters { get; set; }

        [Inject]
        public Outlook.Events.IOutlookEventScheduler OutlookEventScheduler { get; set; }

        [Inject]
        public IEventPublisher EventPublisher { get; set; }

        public OutlookController()
        {
            registeredInspectors = new Dictionary<string, OutlookInspector>();
        }

        #region IAppController Member

        public bool IsSetupNecessary()
        {
            return this.OutlookConfiguration.IsSetupNecessary();
        }

        public void ExecuteSetup(SetupContact contact, SetupSettings settings, IJavascriptExecutable statusCallback)
        {
            this.OutlookConfiguration.ExecuteSetup(contact, settings, statusCallback);
        }

        public void ContinueWithToken(string token, IJavascriptExecutable statusCallback)
        {
            this.OutlookConfiguration.ContinueWithToken(token, statusCallback);
        }

        public string[] GetApplicationAccounts()
        {
            RDOSession s = this.MapiProvider.CreateSession();
            RDOAccounts accounts = s.Accounts;

            var addressList = new List<string>();

            Logger.Log("Retrieving account list...", LogLevel.enduser, false, Severity.info, "velveto");
            // Redemption collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= accounts.Count; i++)
            {
                try
                {
                    // Errors are caught per account, so one unreadable account is logged and the
                    // remaining accounts are still listed.
                    RDOAccount account = accounts.Item(i);
                    Logger.Log("  Account: " + account.Name + " - " + account.AccountTypeStr + " - isExchange: " + account.IsExchange, LogLevel.enduser, false, Severity.info, "velveto");

                    string address = null;
                    switch (account.AccountType)
                    {
                        case rdoAccountType.atExchange:
                            address = MapiUtil.GetEmailAddressFromAddressEntry((account as RDOExchangeAccount).User, "EX");
                            if (String.IsNullOrEmpty(address))
                            {
                                // When no address can be read, the MAPI fields are dumped to the
                                // log to help diagnose it. The account is then left out of the
                                // result.
                                MapiUtil.DumpMapiFields((account as RDOExchangeAccount).User);
                            }
                            break;
                        case rdoAccountType.atIMAP:
                            address = (account as RDOIMAPAccount).SMTPAddress;
                            break;
                        case rdoAccountType.atPOP3:
                            address = (account as RDOPOP3Account).SMTPAddress;
                            break;
                        case rdoAccountType.atEAS:
                            address = (account as RDOEASAccount).Email;
                            break;
                        case rdoAccountType.atMAPI:
                            RDOAddressEntry addrEntry = account.CurrentUser;
                            if (addrEntry != null)
                            {
                                address = addrEntry.SMTPAddress;
                                if (String.IsNullOrWhiteSpace(address))
                                {
                                    MapiUtil.DumpMapiFields(addrEntry);
                                }
                                // The address entry is released here because it is only used
                                // inside this case.
                                ComUtil.FinalReleaseObject(addrEntry);
                            }
                            break;
                        default:
                            break;
                    }
                    // Accounts with a blank address are logged but not returned, so the array may
                    // be shorter than the account count.
                    if (!String.IsNullOrWhiteSpace(address))
                    {
                        addressList.Add(address);
                    }
                    Logger.Log("    Address: " + address, LogLevel.enduser, false, Severity.info, "velveto");
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("OutlookController: Error while retrieving account information", ex, LogLevel.enduser, Severity.error);
                }
            }

            return addressList.ToArray();
        }

        #endregion

        #region Calendar Methods

        /// <summary>
        /// This method checks a given calendar item object for validity.
        /// </summary>
        /// <param name="item">CalendarItem object, which will be checked.</param>
        public void CheckCalendarItemParam(string appNamespace, CalendarItem item, bool noDates = false)
        {
            if (appNamespace == null)
                throw new OutlookControllerException("Calendar Item Namespace may not be initial!");

            if (item == null)
                throw new OutlookControllerException(ErrorTexts.CalendarItemNotNull);

            if (String.IsNullOrWhiteSpace(item.externalId))
                throw new OutlookControllerException(ErrorTexts.CalendarItemExternalIdNotNull);

            // Deletions pass noDates because only the namespace and external id are needed to find
            // the record.
            if (noDates)
                return;

            // The order is checked only when both dates are set, because a Ticks value of 0 means
            // the date is unset. Equal start and end dates are allowed.
            if (item.startDate.Ticks != 0 && item.endDate.Ticks != 0)
            {
                if (item.endDate.Ticks < item.startDate.Ticks)
                    throw new OutlookControllerException(String.Format(ErrorTexts.DateGreater, "endDate", "startDate"));
            }
        }

        /// <summary>
        /// This method offers basic access to the Display() method of global Outlook objects.
        /// This method displays the given calendar item.
        /// </summary>
        /// <param name="calItem">CalendarItem, which should be shown.</param>
        public void ShowCalendarItem(string appNamespace, CalendarItem calItem)
        {
            //input validation
            if (calItem == null)
                throw new OutlookControllerException("CalenderItem may not be null!");

            Microsoft.Office.Interop.Outlook.AppointmentItem item;
            var nameSpace = MapiProvider.OutlookSession;
            using (IDataContext dataCtx = DataProvider.CreateDataContext())
            {
                //retrieve outlook calendar item by entryId
                if (!String.IsNullOrWhiteSpace(calItem.entryId))
                {
                    item = nameSpace.GetItemFromID(calItem.entryId, calItem.storeId) as Microsoft.Office.Interop.Outlook.AppointmentItem;
                }
                //retrieve outlook calendar item by externalId
                else if (!String.IsNullOrWhiteSpace(calItem.externalId) && !String.IsNullOrWhiteSpace(appNamespace))
                {
                    // If no database record matches, dbItem is null and reading its entryId
                    // throws.
                    CalendarItem dbItem = FindOutlookItemEntity<CalendarItem>(dataCtx, appNamespace, calItem.externalId);
                    item = nameSpace.GetItemFromID(dbItem.entryId, dbItem.storeId) as Microsoft.Office.Interop.Outlook.AppointmentItem;
                }
                else
                {
                    throw new OutlookControllerException("No unique identifier was provided, calendar item which should be updated cannot be identified!");
                }

                //display item if found
                item.Display(true);

                //Release all objects
                ComUtil.FinalReleaseObject(item);
            }
        }


        /// <summary>
        /// Creates a new calendar item in Outlook.
        /// </summary>
        /// <param name="item">CalendarItem object, which will be used for Outlook calendar item creation.</param>
        /// <returns>Calendar item entity, which was created.</returns>
        /// <exception cref="OutlookControllerException">If invalid parameters are given.</exception>
        public CalendarItem CreateCalendarItem(string appNamespace, string folderExternalId, CalendarItem item)
        {
            CheckCalendarItemParam(appNamespace, item);

            using (IDataContext dataCtx = this.DataProvider.CreateDataContext(true, appNamespace))
            {
                //check if item with the same external id already exists
                CalendarItem dbItem = FindOutlookItemEntity<CalendarItem>(dataCtx, appNamespace, item.externalId);

                if (dbItem != null)
                    throw new OutlookControllerException("Calendar item for external id " + item.externalId + " already exists!");

                try
                {
                    //suspend event handling
                    this.OutlookEventScheduler.HaltProcessing();

                    //get the Outlook instance;
                    RDOSession session = this.MapiProvider.CreateSession();
                    RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);

                    RDOFolder calFolder;
                    Model.Entities.Folder folder;

                    if (!string.IsNullOrWhiteSpace(folderExternalId))
                    {
                        // Without custom folder support, the item goes to the default calendar and
                        // a warning is logged instead of an error.
                        if (SupportsCustomFolders())
                        {
                            //Retrieve folder information from database
                            folder = GetFolderFromDatabase(dataCtx, appNamespace, folderExternalId, rdoItemType.olAppointmentItem);

                            if (folder == null)
                                throw new OutlookControllerException("Given folder " + folderExternalId + " does not exist!");

                            calFolder = store.GetFolderFromID(folder.entryId);
                        }
                        else
                        {
                            Logger.Log("OutlookController - CreateCalendarItem - Custom folders are not supported by Outlook for this email account! Use velveto.outlook.supportsFeature('customFolders') to check..", LogLevel.enduser, false, Severity.warning, "velveto");
                            calFolder = store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
                        }
                    }
                    else
                    {
                        //Use default folder.
                        calFolder = store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
                    }

                    RDOItems items = calFolder.Items;
                    RDOAppointmentItem newItem = items.Add() as RDOAppointmentItem;

                    item.CopyCalendarItemAttributes(newItem, appNamespace);

                    // ReceivedTime is set to the local time of creation.
                    newItem.ReceivedTime = DateTime.Now;

                    newItem.Save();


                    //create a calendar item entity for database/client communication
                    dbItem = newItem.AsCalendarItemEntity(MapiProvider.GetEmailAddressRepository(), session);
                    // The database row is inserted only after Outlook has saved the item, so the
                    // stored entryId is the one Outlook assigned.
                    dataCtx.Insert(dbItem);

                    //enable event processing again
                    this.OutlookEventScheduler.ContinueProcessing();

                    //release all objects
                    ComUtil.FinalReleaseObjects(newItem, items, calFolder, store, session);

                    return dbItem;
                }
                catch (Exception)
                {
                    this.OutlookEventScheduler.ContinueProcessing();
                    throw;
                }

            }
        }

        /// <summary>
        /// Retrieves a calendar item which was created by application with the external id.
        /// </summary>
        /// <param name="externalId">Id which was given by application.</param>
        /// <returns>Found calendar item entity or null.</returns>
        /// <exception cref="OutlookControllerException">External id is empty.</exception>
        public CalendarItem GetCalendarItem(string appNamespace, string externalId)
        {
            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                Model.EntityCore.OutlookEntity entity = FindOutlookItemEntity<CalendarItem>(dataCtx, appNamespace, externalId);

                if (entity == null)
                    return null;

                return entity as CalendarItem;
            }
        }

        /// <summary>
        /// Retrieves items from database which have an startDate greater than now.
        /// </summary>
        /// <param name="appNamespace">Outlook application namespace</param>
        /// <returns>outlook entities</returns>
        public CalendarItem[] GetFutureCalendarItem(string appNamespace)
        {
            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                var result = dataCtx.Fetch<CalendarItem>(c => c.appNamespace == appNamespace && 
                                                              c.startDate > DateTime.Now);

                return result.ToArray();
            }
        }

        /// <summary>
        /// Retrieves all calendar items for the selected appnamespace from database.
        /// </summary>
        /// <param name="appNamespace">Namespace of the calling app.</param>
        /// <returns>Entities list, never null.</returns>
        public CalendarItem[] ListCalendarItems(string appNamespace)
        {
            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                var result = dataCtx.Fetch<CalendarItem>(c => c.appNamespace == appNamespace);
                return result.ToArray();
            }
        }

        /// <summary>
        /// Updates an already existing calendar item.
        /// </summary>
        /// <param name="appNamespace">Namespace of the calling application.</param>
        /// <param name="item">Updated calendar item entity.</param>
        /// <exception cref="OutlookControllerException">Attributes are null, calendar item could not be found or no update was done..</exception>
        public void UpdateCalendarItem(string appNamespace, CalendarItem item)
        {
            CheckCalendarItemParam(appNamespace, item);
            using (IDataContext dataContext = this.DataProvider.CreateDataContext(true, appNamespace))
            {
                //get item from database
                CalendarItem dbItem = FindOutlookItemEntity<CalendarItem>(dataContext, appNamespace, item.externalId);

                if (dbItem == null)
                    throw new OutlookControllerException("Calendar item with externalId " + item.externalId + " was not found for update!");

                // Outlook and the database are written only when the incoming item differs from
                // the stored one. When nothing differs, the call does nothing and reports no
                // error.
                if (!item.EqualsEntity(dbItem))
                {
                    try
                    {
                        //suspend event handling
                        this.OutlookEventScheduler.HaltProcessing();

                        //get outlook object by from item
                        RDOSession session = this.MapiProvider.CreateSession();

                        RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);
                        var emailAdrRepo = MapiProvider.GetEmailAddressRepository();
                        //Retrieve outlook matching with dbItem from outlook store.
                        RDOAppointmentItem newItem = store.GetMessageFromID(dbItem.entryId) as RDOAppointmentItem;

                        if (newItem == null)
                        {
                            ComUtil.FinalReleaseObjects(store, session);
                            throw new OutlookControllerException("Requested calendar item could not be found in Outlook! No update was done..");
                        }

                        item.CopyCalendarItemAttributes(newItem, appNamespace);

                        newItem.Save();

                        // The database is updated from the saved Outlook item rather than from the
                        // caller's input, so it keeps whatever Outlook stored.
                        item = newItem.AsCalendarItemEntity(emailAdrRepo, session);
                        //Restore internalLocalId for updating database record.
                        item.internalLocalId = dbItem.internalLocalId;

                        dataContext.Update<CalendarItem>(item);

                        this.OutlookEventScheduler.ContinueProcessing();

                        ComUtil.FinalReleaseObjects(newItem, store, session);
                    }
                    catch (Exception)
                    {
                        this.OutlookEventScheduler.ContinueProcessing();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Delete a calendar item.
        /// </summary>
        /// <param name="item">Calendar item, which should be deleted.</param>
        /// <exception cref="OutlookControllerException">Calendar item null, no external id, requested item was not found in Outlook..</exception>
        public void DeleteCalendarItem(string appNamespace, CalendarItem item)
        {
            CheckCalendarItemParam(appNamespace, item, true);

            DeleteOutlookItem<CalendarItem>(appNamespace, item, rdoDefaultFolders.olFolderCalendar);
        }

        #endregion Calendar Methods

        #region Task Methods

        /// <summary>
        /// This method checks a given task object for validity.
        /// </summary>
        /// <param name="task">Task object, which will be checked.</param>
        public void CheckTaskParam(string appNamespace, Model.Entities.Task task, bool noDate = false)
        {
            if (appNamespace == null)
                throw new OutlookControllerException(String.Format(ErrorTexts.ParameterNull, "task.appNamespace"));

            if (task == null)
                throw new OutlookControllerException(ErrorTexts.TaskNotNull);

            if (String.IsNullOrWhiteSpace(task.externalId))
                throw new OutlookControllerException(ErrorTexts.TaskExternalIdNotNull);

            if (noDate)
                return;

            // As with calendar items, an unset date (Ticks 0) skips the check.
            if (task.startDate.Ticks > 0 && task.dueDate.Ticks > 0)
            {
                if (task.startDate > task.dueDate)
                {
                    // A start date equal to Constants.DateTimeNone in UTC means no start date, so
                    // it may be later than the due date.
                    if (task.startDate != Constants.DateTimeNone.ToUniversalTime())
                        throw new OutlookControllerException(String.Format(ErrorTexts.DateGreater, "task.dueDate", "task.startDate"));
                }
            }
        }

        /// <summary>
        /// Wraps the Display() method of task items. This method displays the given task item.
        /// </summary>
        /// <param name="appNamespace">Namespace of the app which called this method.</param>
        /// <param name="task">Task object, which should be shown.</param>
        /// <exception cref="OutlookControllerException">Task may not be null..</exception>
        public void ShowTask(string appNamespace, Model.Entities.Task task)
        {
            //input validation
            if (task == null)
                throw new OutlookControllerException("Task may not be null!");

            Microsoft.Office.Interop.Outlook.TaskItem item = null;

            using (IDataContext dataCtx = DataProvider.CreateDataContext())
            {
                //retrieve outlook task item item by entryId
                if (!String.IsNullOrWhiteSpace(task.entryId))
                {
                    item = MapiProvider.OutlookSession.GetItemFromID(task.entryId, task.storeId) as Microsoft.Office.Interop.Outlook.TaskItem;
                }
                //retrieve outlook task by externalId
                else if (!String.IsNullOrWhiteSpace(task.externalId) && !String.IsNullOrWhiteSpace(appNamespace))
                {
                    // If no database record matches, dbTask is null and the next line throws.
                    Model.Entities.Task dbTask = FindOutlookItemEntity<Model.Entities.Task>(dataCtx, appNamespace, task.externalId);
                    item = MapiProvider.OutlookSession.GetItemFromID(dbTask.entryId, dbTask.storeId) as Microsoft.Office.Interop.Outlook.TaskItem;
                }
                else
                {
                    throw new OutlookControllerException("No unique identifier was provided, task which should be shown cannot be identified!");
                }

                //display item if it was found
                item.Display(true);

                //Release all objects
                ComUtil.FinalReleaseObject(item);
            }
        }

        /// <summary>
        /// Creates a new task item in Outlook.
        /// </summary>
        /// <param name="task">Task object, which will be used for Outlook task creation.</param>
        /// <returns>Task entity, which was created.</returns>
        /// <exception cref="OutlookControllerException">If invalid parameters are given.</exception>
        public Model.Entities.Task CreateTask(string appNamespace, string folderExternalId, Model.Entities.Task task)
        {
            CheckTaskParam(appNamespace, task);

            using (IDataContext dataCtx = this.DataProvider.CreateDataContext(true, appNamespace))
            {
                //check if item with the same external id already exists
                Model.Entities.Task dbTask = FindOutlookItemEntity<Model.Entities.Task>(dataCtx, appNamespace, task.externalId);

                if (dbTask != null)
                    throw new OutlookControllerException("Task for external id " + task.externalId + " already exists!");

                try
                {
                    //suspend event handling
                    this.OutlookEventScheduler.HaltProcessing();

                    //get the Outlook instance;
                    RDOSession session = this.MapiProvider.CreateSession();
                    RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);

                    RDOFolder taskFolder;
                    Model.Entities.Folder folder;

                    if (!string.IsNullOrWhiteSpace(folderExternalId))
                    {
                        if (SupportsCustomFolders())
                        {
                            //Retrieve folder information from database
                            folder = GetFolderFromDatabase(dataCtx, appNamespace, folderExternalId, rdoItemType.olTaskItem);

                            if (folder == null)
                                throw new OutlookControllerException("Given folder " + folderExternalId + " does not exist!");

                            taskFolder = store.GetFolderFromID(folder.entryId);
                        }
                        else
                        {
                            Logger.Log("OutlookController - CreateTask - Custom folders are not supported by Outlook for this email account! Use velveto.outlook.supportsFeature('customFolders') to check..", LogLevel.enduser, false, Severity.warning, "velveto");
                            taskFolder = store.GetDefaultFolder(rdoDefaultFolders.olFolderTasks);
                        }
                    }
                    else
                    {
                        //Use default folder.
                        taskFolder = store.GetDefaultFolder(rdoDefaultFolders.olFolderTasks);
                    }

                    //Create new item and save.
                    RDOItems items = taskFolder.Items;
                    // Same sequence as CreateCalendarItem: save to Outlook first, then insert the
                    // row built from the saved item.
                    RDOTaskItem newItem = items.Add() as RDOTaskItem;
                    task.CopyTaskAttributes(newItem, appNamespace);
                    newItem.Save();

                    //create a task entity for database/client communication
                    dbTask = newItem.AsTaskEntity();
                    dataCtx.Insert(dbTask);

                    //enable event processing again
                    this.OutlookEventScheduler.ContinueProcessing();

                    //release all objects
                    ComUtil.ReleaseObjects(newItem, items, taskFolder, store, session);

                    return dbTask;
                }
                catch (Exception)
                {
                    this.OutlookEventScheduler.ContinueProcessing();
                    throw;
                } 

            }
        }

        /// <summary>
        /// Updates an already existing Outlook task item.
        /// </summary>
        /// <param name="task">Updated task entity item.</param>
        /// <exception cref="OutlookControllerException">Task was null, task not found or no update was done..</exception>
        public void UpdateTask(string appNamespace, Model.Entities.Task task)
        {
            CheckTaskParam(appNamespace, task);
            using (IDataContext dataContext = this.DataProvider.CreateDataContext(true, appNamespace))
            {
                //get item from database
                Model.Entities.Task dbTask = FindOutlookItemEntity<Model.Entities.Task>(dataContext, appNamespace, task.externalId);

                if (dbTask == null)
                    throw new OutlookControllerException("Task with externalId " + task.externalId + " was not found for update!");

                if (!task.EqualsEntity(dbTask))
                {
                    try
                    {
                        //suspend event handling
                        this.OutlookEventScheduler.HaltProcessing();

                        //get outlook object by from item
                        RDOSession session = this.MapiProvider.CreateSession();

                        RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);
                        //Retrieve outlook matching with task from outlook store.
                        RDOTaskItem newTaskItem = store.GetMessageFromID(dbTask.entryId) as RDOTaskItem;

                        if (newTaskItem == null)
                        {
                            ComUtil.FinalReleaseObjects(store, session);
                            throw new OutlookControllerException("Requested task could not be found in Outlook! No update was done..");
                        }

                        task.CopyTaskAttributes(newTaskItem, appNamespace);

                        newTaskItem.Save();

                        task = newTaskItem.AsTaskEntity();
                        //Restore internalLocalId for updating database record.
                        task.internalLocalId = dbTask.internalLocalId;

                        dataContext.Update<Model.Entities.Task>(task);

                        OutlookEventScheduler.ContinueProcessing();

                        ComUtil.FinalReleaseObjects(newTaskItem, store, session);
                    }
                    catch (Exception)
                    {
                        this.OutlookEventScheduler.ContinueProcessing();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Delete a task item.
        /// </summary>
        /// <param name="appNamespace">Namespace of the app which created this item.</param>
        /// <param name="task">Task item, which should be deleted.</param>
        /// <exception cref="OutlookControllerException">Task item null, no external id, requested item was not found in Outlook..</exception>
        public void DeleteTask(string appNamespace, Model.Entities.Task task)
        {
            CheckTaskParam(appNamespace, task, true);
            //Use general Delete*Item (custom entity type & folder type needed)
            DeleteOutlookItem<Model.Entities.Task>(appNamespace, task, rdoDefaultFolders.olFolderTasks);
        }

        /// <summary>
        /// Retrieves a task item which was created by application with the external id.
        /// </summary>
        /// <param name="appNamespace">Namespace of the app, which calls this method.</param>
        /// <param name="externalId">Id which was given by application.</param>
        /// <returns>Found task entity or null.</returns>
        /// <exception cref="OutlookControllerException">External id is empty.</exception>
        public Model.Entities.Task GetTask(string appNamespace, string externalId)
        {
            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                Model.EntityCore.OutlookEntity entity = FindOutlookItemEntity<Model.Entities.Task>(dataCtx, appNamespace, externalId);

                if (entity == null)
                    return null;

                return entity as Model.Entities.Task;
            }
        }

        /// <summary>
        /// Retrieves all tasks for the selected appnamespace from database.
        /// </summary>
        /// <param name="appNamespace">Namespace of the calling app.</param>
        /// <returns>Tasks list, never null.</returns>
        public Model.Entities.Task[] ListTasks(string appNamespace = null)
        {
            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                // Fetches tasks whose namespace equals the argument. The default null value is
                // passed through to the query as is.
                var result = dataCtx.Fetch<Model.Entities.Task>(t => t.appNamespace == appNamespace);

                return result.ToArray();
            }
        }

        #endregion Task Methods

        #region Folder Methods

        /// <summary>
        /// Creates a custom task folder for the application in the user mailbox.
        /// </summary>
        /// <param name="appNamespace">Namespace of the calling application.</param>
        /// <param name="externalId">Unique id in the context of the newly created folder.</param>
        /// <param name="name">Name of the new folder.</param>
        /// <exception cref="OutlookControllerException">Invalid parameters or folder not found.</exception>
        public void CreateTaskFolder(string appNamespace, string externalId, string name)
        {
            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                if (!CheckFolderCreation(dataCtx, appNamespace, externalId, rdoItemType.olTaskItem))
                    return;

                string finalName = DetermineFolderName(name, rdoDefaultFolders.olFolderTasks);
                CreateFolder(dataCtx, appNamespace, externalId, finalName, rdoDefaultFolders.olFolderTasks, rdoItemType.olTaskItem);
            }
        }

        /// <summary>
        /// Creates a custom calendar folder for the application in the user mailbox.
        /// </summary>
        /// <param name="appNamespace">Namespace of the calling application.</param>
        /// <param name="externalId">Unique id in the context of the newly created folder.</param>
        /// <param name="name">Name of the new folder.</param>
        /// <exception cref="OutlookControllerException">Invalid parameters or folder not found.</exception>
        public void CreateCalendarFolder(string appNamespace, string externalId, string name)
        {
            using (var dataCtx = DataProvider.CreateDataContext())
            {
                if (!CheckFolderCreation(dataCtx, appNamespace, externalId, rdoItemType.olAppointmentItem))
                    return;

                string finalName = DetermineFolderName(name, rdoDefaultFolders.olFolderCalendar);
                CreateFolder(dataCtx, appNamespace, externalId, finalName, rdoDefaultFolders.olFolderCalendar, rdoItemType.olAppointmentItem);
            }
        }

        /// <summary>
        /// Check for double names and add unique number
        /// </summary>
        public string DetermineFolderName(string name, rdoDefaultFolders targetFolder)
        {
            RDOSession session = this.MapiProvider.CreateSession();
            RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);
            RDOFolder parent = store.GetDefaultFolder(targetFolder);
            RDOFolders subFolders = parent.Folders;

            int counter = 0;
            try
            {
                // A missing name may surface either as a null result or as an exception. If it
                // throws, the catch returns the name currently being tried, which is treated as
                // free.
                RDOFolder found = subFolders.Item(name);
                if (found == null)
                {
                    ComUtil.FinalReleaseObjects(subFolders, parent, store, session);
                    return name;
                }
                // Numbering starts at 2 for the first duplicate. If "Tasks" exists, the next
                // candidate is "Tasks (2)", then "Tasks (3)", and so on until an unused name is
                // found.
                counter = 2;
                while (true)
                {
                    String retVal = name + " (" + counter + ")";
                    found = subFolders.Item(retVal);
                    if (found == null)
                    {
                        ComUtil.FinalReleaseObjects(subFolders, parent, store, session);
                        return retVal;
                    }
                    counter++;
                }
            }
            catch (Exception)
            {
                ComUtil.FinalReleaseObjects(subFolders, parent, store, session);
                // A counter of 0 means the lookup of the plain name itself threw, so the unchanged
                // name is returned.
                if (counter == 0)
                {
                    return name;
                }
                return name + " (" + counter + ")";
            }
        }

        /// <summary>
        /// This is the main folder creation method. It creates both, the Outlook folder object
        /// and the database entity for this folder.
        /// </summary>
        /// <param name="dataCtx">Database context to check and save the folder object.</param>
        /// <param name="appNamespace">Namespace of the app, which called this method.</param>
        /// <param name="externalId">External id for new folder object.</param>
        /// <param name="name">Name for new folder.</param>
        /// <param name="targetFolder">Default folder, which should be the new folders parent folder.</param>
        /// <param name="itemType">Type of items, which should be saved within this folder.</param>
        private void CreateFolder(IDataContext dataCtx, string appNamespace, string externalId, string name, rdoDefaultFolders targetFolder, rdoItemType itemType)
        {
            RDOSession session = this.MapiProvider.CreateSession();

            //Retrieve user store with IPM subtree. Local user mailbox is preferred over public mailboxes.
            RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);

            RDOFolder parent = store.GetDefaultFolder(targetFolder);
            RDOFolders subFolders = parent.Folders;

            //Create new folder as subfolder of the target default folder
            RDOFolder newFolder = subFolders.Add(name);
            newFolder.Save();

            //Mark folder to be an application folder by adding a hidden message with correct message class.
            RDOItems hiddenItems = newFolder.HiddenItems;
            // A hidden message with this message class and the two user properties below marks the
            // folder as belonging to an app. It stores the namespace and the external id.
            RDOMail identification = hiddenItems.Add("IPM.velveto.config");
            identification.Subject = "velveto.folderIdentification";
            RDOUserProperties properties = identification.UserProperties;

            //Add user properties to message for folder identification.
            RDOUserProperty nsProperty = properties.Add("velvetoNamespace", rdoUserPropertyType.olText);
            RDOUserProperty extIdProperty = properties.Add("velvetoExternalId", rdoUserPropertyType.olText);
            nsProperty.Value = appNamespace;
            extIdProperty.Value = externalId;
            identification.Save();

            // These objects are released early. newFolder, parent and store are still needed for
            // their EntryIDs in the database record and the group view.
            ComUtil.FinalReleaseObjects(extIdProperty, nsProperty, properties, identification, hiddenItems);

            //Create folder entity for database/client communication.
            Model.Entities.Folder folder = new Model.Entities.Folder();

            folder.folderName = name;
            folder.appNamespace = appNamespace;
            folder.externalId = externalId;
            folder.storeId = store.EntryID;
            folder.defaultItemType = itemType;
            folder.entryId = newFolder.EntryID;
            folder.parentEntryId = parent.EntryID;

            dataCtx.Insert(folder);

            //Get associated outlook module type from default folder.
            OutlookEnumMapperTo<rdoDefaultFolders, Microsoft.Office.Interop.Outlook.OlNavigationModuleType> modMapper = OutlookEnumMapper.From<rdoDefaultFolders>().To<Microsoft.Office.Interop.Outlook.OlNavigationModuleType>();
            Microsoft.Office.Interop.Outlook.OlNavigationModuleType moduleType = modMapper.GetValue(targetFolder);
            // Builds the navigation group suffix from the module enum name with "olModule"
            // removed. For example, olModuleCalendar gives " Calendar", so the group name becomes
            // "<app title> Calendar".
            string suffix = " " + moduleType.ToString().Replace("olModule", "");
            //Add folder to view
            try
            {
                AddFolderToGroupView(appNamespace, store.EntryID, newFolder.EntryID, moduleType, suffix);
            }
            catch (Exception ex)
            {
                Logger.LogAppException("Error while adding folder to group view with extId " + externalId, ex, appNamespace);
            }
            
            //Release outlook com objects.
            ComUtil.FinalReleaseObjects(newFolder, subFolders, parent, store, session);
        }

        private void AddFolderToGroupView(string appNamespace, string storeEntryId, string folderEntryId, Microsoft.Office.Interop.Outlook.OlNavigationModuleType type, string suffix)
        {
            using (var dataCtx = MainDataProvider.CreateDataContext())
            {
                App app = dataCtx.SingleOrDefault<App>((object)appNamespace);

                Microsoft.Office.Interop.Outlook.Application oApp = MapiProvider.OutlookSession.Application;
                Microsoft.Office.Interop.Outlook.Explorer explorer = oApp.ActiveExplorer();
                Microsoft.Office.Interop.Outlook.NavigationPane navPane = explorer.NavigationPane;
                Microsoft.Office.Interop.Outlook.NavigationModules modules = navPane.Modules;
                dynamic module = modules.GetNavigationModule(type);

                string groupName = app.title + suffix;

                //Get group number of new group
                dynamic groups = module.NavigationGroups;
                Microsoft.Office.Interop.Outlook.NavigationGroup newGroup = null;

                int i = 1;
                // Navigation groups are 1-based. A group whose name matches is reused; every other
                // group that is checked is released straight away.
                while (i <= groups.Count)
                {
                    dynamic current = groups.Item(i);
                    if (current.Name == groupName)
                    {
                        newGroup = current;
                        break;
                    }
                    else
                    {
                        ComUtil.FinalReleaseObject(current);
                    }
                    i++;
                }

                // A group named after the app title is created only when no existing group has
                // that name.
                if (newGroup == null)
                    newGroup = module.NavigationGroups.Create(groupName);

                Microsoft.Office.Interop.Outlook.NavigationFolders folders = newGroup.NavigationFolders;

                Microsoft.Office.Interop.Outlook.MAPIFolder outlookFolder = MapiProvider.OutlookSession.GetFolderFromID(folderEntryId, storeEntryId);
                try
                {
                    // Any error from setting InAppFolderSyncObject is ignored, and the folder is
                    // still added to the group.
                    outlookFolder.InAppFolderSyncObject = true;
                }
                catch (Exception) { }

                folders.Add(outlookFolder);

                ComUtil.FinalReleaseObjects(outlookFolder, folders, newGroup, groups, module, modules, navPane, explorer, oApp);
            }
        }

        /// <summary>
        /// This methods checks a folder object data for validity. It checks parameters and if the 
        /// destination folder allows custom subfolders.
        /// </summary>
        /// <param name="dataCtx">Database context to check the folder object for double items.</param>
        /// <param name="appNamespace">Namespace of the app, which called this method.</param>
        /// <param name="externalId">External id of the new folder.</param>
        /// <param name="itemType">Type of items, which will be contained in the new folder.</param>
        /// <returns>False when the account does not support custom folders and creation is skipped.</returns>
        private bool CheckFolderCreation(IDataContext dataCtx, string appNamespace, string externalId, rdoItemType itemType)
        {
            //Check email account, if custom folders are supported
            if (!SupportsCustomFolders())
            {
                Logger.Log("OutlookController - CreateFolder - Custom folders are not supported by Outlook for this email account! Skipping creation..", LogLevel.enduser, false, Severity.warning, "velveto");
                return false;
            }

            //Check if folder already exists
            Model.Entities.Folder existing = GetFolderFromDatabase(dataCtx, appNamespace, externalId, itemType);

            // An external id must be unique per namespace and item type. A task folder and a
            // calendar folder may share the same id.
            if (existing != null)
                throw new OutlookControllerException("Folder with externalId " + externalId + " already exists!");
            return true;
        }

        /// <summary>
        /// Lists all database entities for associated task or calendar folders.
        /// </summary>
        /// <param name="defaultItemType">Default item type of target folder, use olAppointmentItem or olTaskItem.</param>
        /// <returns>List of requested folder entities.</returns>
        private Model.Entities.Folder[] ListFolders(string appNamespace, rdoItemType defaultItemType)
        {
            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                // Item types are compared as ints so that the enum comparison in the query works
                // on the stored integer value.
                var result = dataCtx.Fetch<Model.Entities.Folder>(f => f.appNamespace == appNamespace && (int)f.defaultItemType == (int)defaultItemType);

                if (result.Count > 0)
                {
                    return result.ToArray();
                }
                else
                {
                    return new Model.Entities.Folder[0];
                }
            }
        }


        /// <summary>
        /// Lists all task folders, which were created with custom app namespace.
        /// </summary>
        /// <param name="appNamespace">Unique app identifier.</param>
        /// <returns>Array of folder objects or empty list.</returns>
        public Model.Entities.Folder[] ListTaskFolders(string appNamespace)
        {
            return ListFolders(appNamespace, rdoItemType.olTaskItem);
        }

        /// <summary>
        /// Lists all calendar folders, which were created with custom app namespace.
        /// </summary>
        /// <param name="appNamespace">Unique app identifier.</param>
        /// <returns>List of calendar folders or empty list.</returns>
        public Model.Entities.Folder[] ListCalendarFolders(string appNamespace)
        {
            return ListFolders(appNamespace, rdoItemType.olAppointmentItem);
        }

        /// <summary>
        /// Retrieves a database folder object created by the app namespace, with the folder type and folder external id.
        /// </summary>
        /// <param name="appNamespace">Namespace of the app, which called this method.</param>
        /// <param name="externalId">External folder id, which was used to create the folder for the app.</param>
        /// <param name="itemType">Optional, only olAppointmentFolder and olTaskFolder are supported.</param>
        /// <returns>Database folder entity or null.</returns>
        public Model.Entities.Folder GetDatabaseFolder(string appNamespace, string externalId, rdoItemType itemType)
        {
            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                return GetFolderFromDatabase(dataCtx, appNamespace, externalId, itemType);
            }
        }

        /// <summary>
        /// Deletes a folder associated with the appnamespace, the given external id and the optional item type.
        /// </summary>
        /// <param name="appNamespace">App namespace, which was used to create the folder.</param>
        /// <param name="externalId">External folder id, which was used to create the folder.</param>
        /// <param name="itemType">Only olAppointment and olTask supported, optional.</param>
        public void RemoveFolder(string appNamespace, string externalId, rdoItemType itemType, bool cleanFolder)
        {
            if (appNamespace == null || externalId == null)
                throw new OutlookControllerException("No unique identifier was provided, folder which should be deleted cannot be identified!");

            using (IDataContext dataCtx = this.DataProvider.CreateDataContext())
            {
                Model.Entities.Folder folder = GetFolderFromDatabase(dataCtx, appNamespace, externalId, itemType);

                if (folder == null)
                    throw new OutlookControllerException("Folder with externalId " + externalId + " does not exist!");
                
                Microsoft.Office.Interop.Outlook.MAPIFolder outFolder = MapiProvider.OutlookSession.GetFolderFromID(folder.entryId, folder.storeId);
                Microsoft.Office.Interop.Outlook.Items innerItems = outFolder.Items;

                // A folder that still holds items is deleted only when cleanFolder is set.
                // Otherwise the call throws and nothing is deleted, either in Outlook or in the
                // database.
                if (innerItems != null && innerItems.Count > 0 && !cleanFolder)
                {
                    ComUtil.FinalReleaseObjects(innerItems, outFolder);
                    throw new OutlookControllerException("Folder with externalId " + externalId + " cannot be deleted as it's not empty!");
                }

                //Loop and remove items.
                if (innerItems != null && innerItems.Count > 0)
                {
                    if (cleanFolder)
                    {
                        int itemCount = innerItems.Count;
                        for (int i = 0; i < itemCount; i++)
                        {
                            try
                            {
                                // Always removes index 1 because the collection is 1-based and
                                // shifts after each removal. The loop runs the item count taken
                                // before the first removal. An item that fails to remove is logged
                                // and skipped, and the later outFolder.Delete() still runs.
                                innerItems.Remove(1);
                            }
                            catch (Exception ex)
                            {
                                Logger.LogWithException("OutlookController: Error while non empty folder. Item already exists.", ex, LogLevel.enduser, Severity.warning);
                            }
                        }
                    }
                }

                // The Outlook folder is deleted before the database row, so if the Outlook delete
                // throws, the database record is kept.
                outFolder.Delete();
                dataCtx.Delete(folder);

                ComUtil.FinalReleaseObjects(outFolder, innerItems);
            }
        }

        /// <summary>
        /// Search for app folders with given externalId, appNamespace and itemType
        /// </summary>
        /// <returns>Null if not found</returns>
        public Model.Entities.Folder GetFolderFromDatabase(IDataContext dataCtx, string appNamespace, string externalId,
            rdoItemType itemType)
        {
            List<Model.Entities.Folder> result = dataCtx.Fetch<Model.Entities.Folder>(
                f => (f.appNamespace == appNamespace && f.externalId == externalId && (int)f.defaultItemType == (int)itemType));
            if (result.Count > 0)
            {
                // Duplicates are not rejected here; the first match is returned.
                return result[0];
            }
            return null;
        }

        #endregion

        public void AttachAppData(Model.EntityCore.OutlookEntity entity)
        {
            RDOSession session = this.MapiProvider.CreateSession();
            RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);
            RDOMail item = store.GetMessageFromID(entity.entryId);
            RDOUserProperties props = item.UserProperties;
            RDOUserProperty prop = props.Find("velvetoNamespace");

            // An item can be attached to only one namespace. If a namespace property is already
            // present, the call throws without changing the item.
            if (prop != null)
            {
                string ns = prop.Value;
                ComUtil.FinalReleaseObjects(prop, props, item, store, session);
                throw new Exception("Provided item is already attached to namespace " + ns);
            }
            prop = props.Add("velvetoNamespace", rdoUserPropertyType.olText);
            RDOUserProperty idProp = props.Add("velvetoExternalId", rdoUserPropertyType.olText);
            prop.Value = entity.appNamespace;
            idProp.Value = entity.externalId;

            // The external data property is written only when there is non-blank data.
            if (!String.IsNullOrWhiteSpace(entity.externalData))
            {
                RDOUserProperty dataProp = props.Add("velvetoExternalData", rdoUserPropertyType.olText);
                dataProp.Value = entity.externalData;
                ComUtil.FinalReleaseObject(dataProp);
            }

            item.Save();

            ComUtil.FinalReleaseObjects(idProp, prop, props, item, store, session);
        }

        #region Helper Methods

        /// <summary>
        /// This method contains all generic code used for deleting an item (calendar, task) by the app namespace.
        /// </summary>
        /// <typeparam name="T">Entitytype, which should be used for database query, or all Outlook items (CalendarItem, Task)</typeparam>
        /// <param name="item">Outlook entity which should be deleted with all underlying data.</param>
        private void DeleteOutlookItem<T>(string appNamespace, Model.EntityCore.OutlookEntity item, rdoDefaultFolders folder) where T : Model.EntityCore.OutlookEntity
        {
            // The data context is created with the namespace for the write, like the create and
            // update paths.
            using (IDataContext dataCtx = DataProvider.CreateDataContext(true, appNamespace))
            {
                T dbItem = FindOutlookItemEntity<T>(dataCtx, appNamespace, item.externalId);

                if (dbItem == null)
                    throw new OutlookControllerException(typeof(T).Name + " with externalId " + item.externalId + " was not found for deletion!");

                try
                {
                    //suspend event handling
                    OutlookEventScheduler.HaltProcessing();

                    RDOSession session = MapiProvider.CreateSession();
                    RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);

                    RDOMail outlookItem = store.GetMessageFromID(dbItem.entryId);
                    // The store and session are released before the null check, so the exception
                    // thrown below does not leave them held.
                    ComUtil.FinalReleaseObjects(store, session);

                    if (outlookItem == null)
                    {
                        throw new OutlookControllerException("Requested item could not be found in Outlook! No deletion was done..");
                    }

                    // The item is moved to Deleted Items rather than hard-deleted, and the
                    // database row is removed only after the Outlook delete succeeds.
                    outlookItem.Delete(redDeleteFlags.dfMoveToDeletedItems);
                    dataCtx.Delete(dbItem);

                    OutlookEventScheduler.ContinueProcessing();
                    ComUtil.FinalReleaseObjects(outlookItem);
                }
                catch (Exception)
                {
                    // HaltProcessing must always be paired with ContinueProcessing. Without this
                    // call, a failure would leave Outlook event handling suspended.
                    OutlookEventScheduler.ContinueProcessing();
                    throw;
                }
            }
        }

        /// <summary>
        /// This method finds an Outlook entity in the database shared with the client. The entity id will be used
        /// for querying. This method is used for all Outlook entities.
        /// </summary>
        /// <typeparam name="T">Entitytype, which should be used for database query, or all Outlook items (CalendarItem, Task)</typeparam>
        /// <param name="dataCtx">Database connection.</param>
        /// <param name="appNamespace">Namespace of the app, which calls this method.</param>
        /// <param name="externalId">ExternalId, which should be searched in database</param>
        /// <returns>Null if not found, OutlookEntity if found.</returns>
        /// <exception cref="OutlookControllerException">External id was formatted incorrectly or not supplied.</exception>
        private T FindOutlookItemEntity<T>(IDataContext dataCtx, string appNamespace, string externalId) where T : Model.EntityCore.OutlookEntity
        {
            Model.EntityCore.OutlookEntity item = null;

            //check if item with the same external id already exists
            List<T> itemList = dataCtx.Fetch<T>(t => (t.appNamespace == appNamespace && t.externalId == externalId));

            // If several rows share a namespace and external id, only the first one is used.
            if (itemList != null && itemList.Count > 0)
            {
                item = itemList[0];
            }
            else
            {
                return null;
            }


            return item as T;
        }


        /// <summary>
        /// Deletes all app specific data, which need to be synced with external app services. 
        /// </summary>
        /// <param name="appNamespace">Unique id for the application</param>
        public void CleanOutlookItems(string appNamespace)
        {
            //Retrieve db context for sql operations.
            IDataContext dataCtx = DataProvider.CreateDataContext();
            RDOSession session = MapiProvider.CreateSession();
            RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);
            //TASKS
            List<Model.Entities.Task> tasks = dataCtx.Fetch<Model.Entities.Task>(t => t.appNamespace == appNamespace);
            foreach (Model.Entities.Task task in tasks)
            {
                try
                {
                    RDOMail outlookTask = store.GetMessageFromID(task.entryId);
                    // Hard delete bypasses Deleted Items. The database row is removed even when
                    // the Outlook delete fails, so a missing or broken item never blocks the
                    // cleanup.
                    outlookTask.Delete(redDeleteFlags.dfHardDelete);
                }
                catch (Exception) { }
                dataCtx.Delete(task, true);
            }

            //FOLDERS
            List<Model.Entities.Folder> folders = dataCtx.Fetch<Model.Entities.Folder>(f => f.appNamespace == appNamespace);
            foreach (Model.Entities.Folder folder in folders)
            {
                try
                {
                    RDOFolder outlookFolder = store.GetFolderFromID(folder.entryId);
                    outlookFolder.Delete();
                }
                catch (Exception) { }
                dataCtx.Delete(folder, true);
            }

            //Workaround for broken items, which are not directly deleteable by mapi object method
            //related items.
            RDOFolder taskFolder = store.GetDefaultFolder(rdoDefaultFolders.olFolderTasks);
            RDOItems taskItems = taskFolder.Items;
            // Walks from Count down to 1 so that deleting item i does not shift the indexes still
            // to be visited.
            for (int i = taskItems.Count; i >= 1; i-- )
            {
                try
                {
                    // Only task items are checked. Any other item in the task folder is skipped.
                    if (!(taskItems[i] is RDOTaskItem))
                        continue;
                    Model.Entities.Task task = (taskItems[i] as RDOTaskItem).AsTaskEntity();
                    // This pass catches app-created tasks that still sit in the default folder
                    // even though their database rows were handled above. Every error is swallowed
                    // so that one broken item cannot stop the cleanup.
                    if (task.IsAppCreated())
                    {
                        taskItems[i].Delete(redDeleteFlags.dfHardDelete);
                    }
                }
                catch (Exception)
                {
                }
            }

            //CALENDAR ITEMS
            List<CalendarItem> calItems = dataCtx.Fetch<CalendarItem>(c => c.appNamespace == appNamespace);
            foreach (CalendarItem calItem in calItems)
            {
                try
                {
                    RDOMail outlookCalItem = store.GetMessageFromID(calItem.entryId);
                    outlookCalItem.Delete(redDeleteFlags.dfHardDelete);
                }
                catch (Exception) { }
                dataCtx.Delete(calItem, true);
            }
            
            RDOFolder calFolder = store.GetDefaultFolder(rdoDefaultFolders.olFolderCalendar);
            RDOItems calItems2 = calFolder.Items;
            // Same reverse walk as for tasks, applied to the default calendar folder.
            for (int i = calItems2.Count; i >= 1; i--)
            {
                try
                {
                    if (!(calItems2[i] is RDOAppointmentItem))
                        continue;
                    CalendarItem calItem = (calItems2[i] as RDOAppointmentItem).AsCalendarItemEntity(MapiProvider.GetEmailAddressRepository(), session);
                    if (calItem.IsAppCreated())
                    {
                        calItems2[i].Delete(redDeleteFlags.dfHardDelete);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// This method finds an redemption object stored in the Outlook object model. The entryID,
        /// which was stored in the database and the appnamespace/external id combinations in the user properties
        /// are used to identify the corresponding redemption entity. This method is used for tasks and calendar items.
        /// </summary>
        /// <param name="dataCtx">Database connection.</param>
        /// <param name="appNamespace">Namespace of the app, which calls this method.</param>
        /// <param name="externalId">External id which was supplied by app.</param>
        /// <param name="folder">Folder, in which the item should be searched.</param>
        /// <returns>Redemption object or null.</returns>
        private RDOMail FindOutlookItem(IDataContext dataCtx, string appNamespace, string externalId, rdoDefaultFolders folder)
        {
            RDOSession session = this.MapiProvider.CreateSession();
            RDOStore store = OutlookInbox.GetUserStoreWithIPMSubtree(session, this.UserParameters);
            RDOMail obj = null;
            switch (folder)
            {
                case rdoDefaultFolders.olFolderCalendar:
                    // Looks the entryId up in the table that matches the default folder. Any other
                    // folder value returns null.
                    List<CalendarItem> calendarItems = dataCtx.Fetch<CalendarItem>(i => (i.appNamespace == appNamespace && i.externalId == externalId));
                    if (calendarItems != null && calendarItems.Count > 0)
                        obj = store.GetMessageFromID(calendarItems[0].entryId);
                    break;
                case rdoDefaultFolders.olFolderTasks:
                    List<Model.Entities.Task> tasks = dataCtx.Fetch<Model.Entities.Task>(t => (t.appNamespace == appNamespace && t.externalId == externalId));
                    if (tasks != null && tasks.Count > 0)
                        obj = store.GetMessageFromID(tasks[0].entryId);
                    break;
            }
            return obj;
        }

        private string GetStoreLongId(int storeShortId)
        {
            IDataContext dataCtx = DataProvider.CreateDataContext();
            // Throws if no StoreEntry has this short id, because [0] is read without a check.
            StoreEntry entry = dataCtx.Fetch<StoreEntry>(s => s.storeId == storeShortId)[0];
            return entry.nativeStoreId;
        }

        /// <summary>
        /// Checks, if the email account is supporting the custom folder functionality.
        /// EAS accounts don't support the feature by Outlook.
        /// </summary>
        /// <returns>True if supported, false if not.</returns>
        public bool SupportsCustomFolders()
        {
            // This assumes "user.accountType" is always set. A null value would fail to unbox into
            // the enum.
            Redemption.rdoAccountType type = (Redemption.rdoAccountType)UserParameters["user.accountType"];

            if (type == rdoAccountType.atEAS)
            {
                return false;
            }

            //Check if velveto store supports folders.
            if (UserParameters["user.velvetoStoreSupportsFolders"] != null && (bool)UserParameters["user.velvetoStoreSupportsFolders"] == false)
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Retrieves store and account information belonging to an email address in Outlook.
        /// </summary>
        /// <param name="emailAddress">Smtp email address belonging to an user account.</param>
        /// <returns>Store infos or null.</returns>
        public ProfileInfo GetStoreInfo(string emailAddress)
        {
            RDOSession session = this.MapiProvider.CreateSession();
            // The session is released once the profile info is read. The returned ProfileInfo must
            // not rely on it afterwards.
            ProfileInfo info = OutlookConfiguration.GetProfileInfo(session, emailAddress);
            ComUtil.FinalReleaseObject(session);
            return info;
        }
        #endregion

        #region Inspector Methods
        public Model.EntityCore.OutlookEntity GetOutlookEntityFromInspector(string inspectorKey, object item)
        {
            if (item is Microsoft.Office.Interop.Outlook.MailItem)
            {
                return (item as Microsoft.Office.Interop.Outlook.MailItem).AsMailEntity(inspectorKey);
            }
            else if (item is Microsoft.Office.Interop.Outlook.AppointmentItem)
            {
                return (item as Microsoft.Office.Interop.Outlook.AppointmentItem).AsCalendarItemEntity(inspectorKey);
            }

            // Items other than mail and appointments come back as an empty Email, never as null.
            return new Email();
        }

        public Model.EntityCore.OutlookEntity GetOutlookEntityFromNative(dynamic item, RDOSession session)
        {
            dynamic obj = session.GetRDOObjectFromOutlookObject(item);

            if (obj is RDOAppointmentItem)
            {
                var emailAdrRepo = MapiProvider.GetEmailAddressRepository();
                return (obj as RDOAppointmentItem).AsCalendarItemEntity(emailAdrRepo, session);
            }
            else if (obj is RDOTaskItem)
            {
                return (obj as RDOTaskItem).AsTaskEntity();
            }
            else if (obj is RDOContactItem)
            {
                return (obj as RDOContactItem).AsContactEntity();
            }
            else if (obj is RDOMail)
            {
                var emailAdrRepo = MapiProvider.GetEmailAddressRepository();
                return (obj as RDOMail).AsMailEntity(emailAdrRepo);
            }
            // Objects of none of the listed Redemption types give null.
            return null;
        }

        /// <summary>
        /// Registers a inspector to velveto framework or returns the key of a already registered inspector.
        /// </summary>
        /// <param name="inspector">The newly opened inspector.</param>
        /// <returns>An already present key or a new one.</returns>
        public string RegisterInspector(Microsoft.Office.Interop.Outlook.Inspector inspector)
        {
            //check if inspector is already registered
            var tmp = registeredInspectors.Values.SingleOrDefault(i => i.InspectorInstance == inspector);

            if (tmp != null)
                return tmp.InspectorId; // inspector already present
            
            //retrieve new key and register inspector
            string tmpKey = (this.inspectorCount++).ToString();
            // The OnClose subscription below is the only path that removes this entry again.
            this.registeredInspectors[tmpKey] = new OutlookInspector(tmpKey, inspector, this.EventPublisher);
            
            //subscribe to the Close event of the inspector
            this.registeredInspectors[tmpKey].OnClose += OutlookController_OnClose;

            return tmpKey;
        }

        /// <summary>
        /// Registers a inline inspector to velveto framework or returns the key of a already registered inspector.
        /// </summary>
        /// <param name="explorer">The Explorer instance.</param>
        /// <returns>An already present key or a new one.</returns>
        public string RegisterInlineInspector(Microsoft.Office.Interop.Outlook.Explorer explorer)
        {
            //check if inspector is already registered
            var tmp = registeredInspectors.Values.SingleOrDefault(i => i.ExplorerInstance == explorer);

            if (tmp != null)
                return tmp.InspectorId; // inspector already present

            //retrieve new key and register inspector
            string tmpKey = (this.inspectorCount++).ToString();
            this.registeredInspectors[tmpKey] = new OutlookInspector(tmpKey, explorer, this.EventPublisher);

            //subscribe to the Close event of the inspector
            this.registeredInspectors[tmpKey].OnClose += OutlookController_OnClose;

            return tmpKey;
        }

        /// <summary>
        /// Called, when an inspector is closed. Removes the inspector from the framework.
        /// </summary>
        /// <param name="sender">Closed inspector instance.</param>
        /// <param name="e">Not used.</param>
        private void OutlookController_OnClose(object sender, EventArgs e)
        {
            // Removes the closed inspector from the registry and unhooks this handler, so a closed
            // window is never returned by GetInspector. The sender must be an OutlookInspector
            // whose id is still registered; otherwise the cast or the dictionary lookup throws.
            string key = (sender as OutlookInspector).InspectorId;
            this.registeredInspectors[key].OnClose -= OutlookController_OnClose;
            this.registeredInspectors.Remove(key);
        }

        /// <summary>
        /// Retrieves a inspector object for the provided handler id.
        /// </summary>
        /// <param name="key">Handler id for the provided inspector.</param>
        /// <returns>Inspector object or null if no inspector was found for handler id.</returns>
        public OutlookInspector GetInspector(string key)
        {
            if (this.registeredInspectors.ContainsKey(key))
                return registeredInspectors[key];

            return null;
        }

        #endregion

    }
}
