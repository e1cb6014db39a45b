namespace miriDor.Controller.API.StaticHandler
{
    using CefGlue;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using miriDor.Controller.API.Annotations;
    using miriDor.Controller.API.Authorizations;
    using miriDor.Controller.API.Core.Handler;
    using miriDor.Controller.API.Entities;
    using miriDor.Controller.API.Exceptions;
    using miriDor.Controller.Outlook;
    using miriDor.Event.Core;
    using miriDor.Model.Entities;
    using miriDor.Settings;
    using miriDor.Utilities;
    using Redemption;
#pragma warning disable 1591
  
    /// <summary>
    /// Implements the API which is used to read and write items in the Outlook.
    /// </summary>
    /// <example>
    /// You can use the following example to list all tasks in the user's outlook:
    /// <code>
    ///  velveto.outlook.task.all(function(tasks)
    ///  {
    ///      console.info('Tasks: ' + JSON.stringify(tasks));
    ///  });
    /// </code>
    /// </example>
    [JavascriptBinding("velveto.outlook.task")]
    [EventBinding("new", EventType.TaskCreated)]
    [EventBinding("change", EventType.TaskChanged)]
    [EventBinding("delete", EventType.TaskDeleted)]
    [EventBinding("complete", EventType.TaskCompleted)]
    [JavascriptEnum("completionState", typeof(Task.TaskCompletionState))]
    [JavascriptEnum("completionStatus", typeof(Task.TaskCompletionState))]
    [JavascriptEnum("importance", typeof(Task.TaskImportance))]
    internal class OutlookTaskHandler : JavascriptHandler
    {
        /// <summary>
        /// Injected by Ninject after construction, like the calendar handler's context.
        /// </summary>
        [Ninject.Inject]
        public IApplicationContext ApplicationContext { get; set; }

        /// <summary>
        ///     Adds a task with the given details to the default task folder.
        /// </summary>
        /// <param name="task">The task details.</param>
        /// <param name="folderExternalId">Id of the folder, if omitted, default task folder is used</param>
        /// <returns>A task with the details</returns>
        /// <example>
        ///  var newTask = new velveto.task();
        ///  newTask.subject = 'A new task.';
        /// 
        ///  velveto.outlook.task.add(newTask, function(task)
        ///  {
        ///      console.info('A new task has been created.');
        ///  }, function()
        ///  {
        ///      console.error('The task could not be created.');  
        ///  });
        /// </example>
        [JavascriptMethod("add", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Write, false)]
        public Task AddTask(Task task, string folderExternalId)
        {
            // Only null is checked here; the task content is passed to the controller unchanged.
            APIRequires.NotNull(task, ErrorTexts.TaskNotNull);

            // Controller failures become APIException with the same message.
            try
            {
                // A null folderExternalId is passed on as is, and the parameter summary says the
                // default task folder is used then.
                return ApplicationContext.CreateTask(Controller.CurrentAppNamespace, folderExternalId, task);
            }
            catch (OutlookControllerException ex)
            {
                // Only the message is kept.
                throw new APIException(ex.Message);
            }
        }

        /// <summary>
        ///     Adds a task folder to Outlook. This folder will be accessible for this app.
        /// </summary>
        /// <param name="externalId">The external id of the folder</param>
        /// <param name="name">The name of the folder</param>
        [JavascriptMethod("addFolder", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Write, false)]
        public void AddTaskFolder(string externalId, string name)
        {
            // Only null is rejected; empty strings pass through.
            APIRequires.NotNull(externalId, ErrorTexts.FolderExternalIdNotNull);
            // The name gets the same null-only check.
            APIRequires.NotNull(name, ErrorTexts.FolderNameNotNull);

            // The folder is registered under the calling app's namespace.
            ApplicationContext.CreateTaskFolder(Controller.CurrentAppNamespace, externalId, name);
        }

        /// <summary>
        ///     Returns details for a given task folder.
        /// </summary>
        /// <param name="externalId">The external id of the folder</param>
        /// <returns>A task folder, if the id can be found, otherwise an exception is thrown.</returns>
        /// <example>
        /// var taskFolder = velveto.outlook.task.getFolder('My Folder.');
        /// </example>
        [JavascriptMethod("getFolder", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Read, false)]
        public Folder GetTaskFolder(string externalId)
        {
            // Only a null id is rejected.
            APIRequires.NotNull(externalId, ErrorTexts.FolderExternalIdNotNull);

            // olTaskItem limits the lookup to task folders, so a calendar folder with the same id
            // does not match.
            return ApplicationContext.GetDatabaseFolder(Controller.CurrentAppNamespace, externalId, rdoItemType.olTaskItem);
        }

        /// <summary>
        ///     Removes a task folder, including all dependent tasks from the Outlook the
        ///     user is logged into. The method attempts to remove all folders below the
        ///     default mail section with a mehtod provided by the Outlook API.
        /// </summary>
        /// <param name="externalId">The external id of the folder</param>
        /// <param name="deleteIfNotEmpty">
        ///     If false, the removal of the folder
        ///     is cancelled, if the folder is not empty
        /// </param>
        [JavascriptMethod("removeFolder", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Write, false)]
        public void RemoveTaskFolder(string externalId, bool deleteIfNotEmpty)
        {
            // Only a null id is rejected.
            APIRequires.NotNull(externalId, ErrorTexts.FolderExternalIdNotNull);

            // The item type keeps this call from removing a calendar folder that shares the
            // external id. When deleteIfNotEmpty is false, a folder that still holds tasks is
            // kept.
            ApplicationContext.RemoveFolder(Controller.CurrentAppNamespace, externalId, rdoItemType.olTaskItem, deleteIfNotEmpty);
        }

        /// <summary>
        ///     Returns all task folders that are accessible by the current application
        ///     and are stored in Outlook.
        /// </summary>
        /// <returns>An array of folders.</returns>
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Read, false)]
        [JavascriptMethod("allFolders", MethodExecution.Synchronized)]
        public Folder[] GetAllTaskFolder()
        {
            // Only folders of the calling app's namespace are listed.
            return ApplicationContext.ListTaskFolders(Controller.CurrentAppNamespace);
        }

        /// <summary>
        ///     Returns details for a given task in the Outlook task folder.
        /// </summary>
        /// <param name="externalId">The unique external identifier for the task.</param>
        /// <returns>
        ///     The task identified by the id. If the the external id does not
        ///     exist, an exception is thrown.
        /// </returns>
        [JavascriptMethod("get", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Read, false)]
        public Task GetTask(string externalId)
        {
            // No argument check happens here, so null or empty ids go straight to the controller,
            // unlike GetItem in the calendar handler.
            return ApplicationContext.GetTask(Controller.CurrentAppNamespace, externalId);
        }

        /// <summary>
        ///     Lists all tasks in the Outlook task folder.
        /// </summary>
        /// <param name="appNamespace">The namespace of the current application</param>
        /// <returns>An array of tasks</returns>
        [JavascriptMethod("all", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Read, false)]
        public Task[] ListTasks(string appNamespace)
        {
            // The appNamespace argument is ignored; the caller's own namespace is always used.
            return ApplicationContext.ListTasks(Controller.CurrentAppNamespace);
        }

        /// <summary>
        ///     Changes a task in the Outlook task folder.
        /// </summary>
        /// <param name="task">The task containing the details to update.</param>
        /// <example>
        /// var task = velveto.outlook.task.get('987623897632'); // retrieves an existing task
        /// 
        /// if(task != null){ // updates its subject
        ///    task.subject = 'Subject has been changed.';
        ///    task.changeKey = 'Updated';
        ///    
        ///    velveto.outlook.task.save(task);
        /// }
        /// </example>
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Write, false)]
        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public void SaveTask(Task task)
        {
            // Only null is rejected; the task content is passed on unchanged.
            APIRequires.NotNull(task, ErrorTexts.TaskNotNull);

            // Controller failures become APIException with the same message.
            try
            {
                // The task carries its own identity; the namespace limits which tasks it can
                // reach.
                ApplicationContext.UpdateTask(Controller.CurrentAppNamespace, task);
            }
            catch (OutlookControllerException ex)
            {
                // Only the message is kept.
                throw new APIException(ex.Message);
            }
        }

        /// <summary>
        ///     Removes a task from the Outlook task folder.
        /// </summary>
        /// <param name="task">The task to remove.</param>
        /// <example>
        /// var task = velveto.outlook.task.get('987623897632'); // retrieves an existing task
        /// 
        /// if(task != null){ // removes it from the Outlook task folder
        ///    velveto.outlook.task.remove(task);
        /// }
        /// </example>
        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Write, false)]
        public void RemoveTask(Task task)
        {
            // The message is built from the generic null-parameter text with the name "task".
            APIRequires.NotNull(task, string.Format(ErrorTexts.ParameterNull, "task"));

            // Controller failures become APIException with the same message.
            try
            {
                // Deletion is scoped by the app namespace.
                ApplicationContext.DeleteTask(Controller.CurrentAppNamespace, task);
            }
            catch (OutlookControllerException ex)
            {
                // Only the message is kept.
                throw new APIException(ex.Message);
            }
        }

        /// <summary>
        /// Opens a user interface for a specific task item
        /// </summary>
        /// <param name="task">The item to show</param>
        /// <example>
        /// var item = velveto.outlook.task.get("987238972368"); // retrieves an existing task item
        /// velveto.outlook.task.show(item); // opens the item in a window
        /// </example>
        [NeedsAuthorization(Authorization.Tasks, AuthorizationMode.Write, false)]
        [JavascriptMethod("show", MethodExecution.Synchronized)]
        public void ShowItem(Task task)
        {
            // Showing a task requires Write authorization, as the attribute above states.
            APIRequires.NotNull(task, string.Format(ErrorTexts.ParameterNull, "task"));
            // The window is opened through the application context for the calling app's
            // namespace.
            ApplicationContext.ShowTask(Controller.CurrentAppNamespace, task);
        }
    }
}
