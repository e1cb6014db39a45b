/*
 * Lets JavaScript save, remove and show Outlook tasks: each method passes the Task the script
 * called on, with the current app namespace, to the injected application context. Updates and
 * deletions are queued on an app-priority background thread and only logged on failure, while show
 * completes before returning.
 */
using CefGlue;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Annotations;
using miriDor.Model.Entities;
using Ninject;
using miriDor.Utilities.Logging;
using miriDor.Utilities;

namespace miriDor.Controller.API.EntityHandler
{
    class OutlookTaskEntityHandler : JavascriptEntityHandler<Task>
    {
        #region Properties

        [Inject]
        public IApplicationContext ApplicationContext { set; get; }

        #endregion

        #region Public Methods

        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public void UpdateTask()
        {
            Task caller = GetCallerObject();
            string currentNamespace = Controller.CurrentAppNamespace;
            // The work is started and not awaited, so a save call returns before the task has been
            // updated.
            new SecureThread(() =>
            {
                try
                {
                    ApplicationContext.UpdateTask(currentNamespace, caller);
                }
                catch (System.Exception exc)
                {
                    Logger.LogWithException("App: " + currentNamespace + " - Error while updating task..", exc, LogLevel.enduser, Severity.error);
                }
            }).Start(TaskPrio.App);
           
        }

        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        public void RemoveTask()
        {
            Task caller = GetCallerObject();
            string currentNamespace = Controller.CurrentAppNamespace;
            new SecureThread(() =>
            {
                try
                {
                    ApplicationContext.DeleteTask(currentNamespace, caller);
                }
                catch (System.Exception exc)
                {
                    // A failed delete is only logged, with the app namespace prefixed, and the
                    // script is not told.
                    Logger.LogWithException("App: " + currentNamespace + " - Error while deleting task..", exc, LogLevel.enduser, Severity.error);
                }
            }).Start(TaskPrio.App);
        }

        [JavascriptMethod("show", MethodExecution.Synchronized)]
        public void ShowTask()
        {
            Task caller = GetCallerObject();
            string currentNamespace = Controller.CurrentAppNamespace;
            // Unlike save and remove, show runs synchronously, and any exception it throws is not
            // caught here.
            ApplicationContext.ShowTask(currentNamespace, caller);
        }

        #endregion

    }
}
