/*
 * Lets JavaScript save, remove and show calendar items: each method takes the calendar item the
 * script called on and hands it, with the current app namespace, to the injected application
 * context. Save and remove run on an app-priority background thread and only log failures, while
 * show runs inline on the calling thread.
 */
using CefGlue;
using miriDor.Model.Entities;
using Ninject;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;

namespace miriDor.Controller.API.EntityHandler
{
    class OutlookCalendarItemEntityHandler : JavascriptOutlookObjectHandler<CalendarItem>
    {
        #region Properties

        [Inject]
        public IApplicationContext ApplicationContext { set; get; }

        #endregion

        #region Public Methods

        [JavascriptMethod("save", MethodExecution.Synchronized)]
        public void UpdateItem()
        {
            // The caller and namespace are captured before the thread starts, so the lambda uses
            // the values from the moment of the call.
            CalendarItem caller = GetCallerObject();
            string currentNamespace = Controller.CurrentAppNamespace;
            // The method returns once the thread is started, so the script gets no result or error
            // from the update.
            new SecureThread(() =>
            {
                try
                {
                    ApplicationContext.UpdateCalendarItem(currentNamespace, caller);
                }
                catch (System.Exception exc)
                {
                    // Exceptions are caught and logged at end-user level, so a failed update never
                    // escapes the background thread.
                    Logger.LogWithException("App: " + currentNamespace + " - Error while updating calendar item..", exc, LogLevel.enduser, Severity.error);
                }
            }).Start(TaskPrio.App);
           
        }

        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        public void RemoveCalendarItem()
        {
            CalendarItem caller = GetCallerObject();
            string currentNamespace = Controller.CurrentAppNamespace;
            new SecureThread(() =>
            {
                try
                {
                    ApplicationContext.DeleteCalendarItem(currentNamespace, caller);
                }
                catch (System.Exception exc)
                {
                    Logger.LogWithException("App: " + currentNamespace + " - Error while deleting calendar item..", exc, LogLevel.enduser, Severity.error);
                }
            }).Start(TaskPrio.App);
        }

        [JavascriptMethod("show", MethodExecution.Synchronized)]
        public void ShowCalendarItem()
        {
            CalendarItem caller = GetCallerObject();
            string currentNamespace = Controller.CurrentAppNamespace;
            ApplicationContext.ShowCalendarItem(currentNamespace, caller);
        }

        #endregion

    }
}
