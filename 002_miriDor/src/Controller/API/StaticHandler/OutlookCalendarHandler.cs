namespace miriDor.Controller.API.StaticHandler
{
    using System;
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
    ///     Implements the API which is used to read and write items in the Outlook Calendar.
    /// </summary>
    /// <example>
    /// You can use the following example to list all calendar items in the user's calendar:
    /// <code>
    ///  velveto.outlook.calendar.all(function(calItems)
    ///  {
    ///      console.info('Calendar items: ' + JSON.stringify(calItems));
    ///  });
    /// </code>
    /// </example>
    [JavascriptBinding("velveto.outlook.calendar")]
    [EventBinding("new", EventType.AppointmentCreated)]
    [EventBinding("change", EventType.AppointmentChanged)]
    [EventBinding("delete", EventType.AppointmentDeleted)]
    [EventBinding("respond", EventType.AppointmentResponded)]
    [JavascriptEnum("responseStatus", typeof(CalendarItem.AppointmentResponse))]
    [JavascriptEnum("importance", typeof(CalendarItem.AppointmentImportance))]
    internal class OutlookCalendarHandler : JavascriptHandler
    {
        /// <summary>
        /// Ninject sets this property after construction, so it is null inside a constructor and
        /// usable only once a bound method runs.
        /// </summary>
        [Ninject.Inject]
        public IApplicationContext ApplicationContext { get; set; }

        /// <summary>
        ///     Adds a calendar item with the given details
        /// </summary>
        /// <param name="item">
        ///     The calendar item details. The item is saved to
        ///     the default calendar of the application.
        /// </param>
        /// <param name="calendarId">optional, if omitted then the default calendar is updated</param>
        [JavascriptMethod("add", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Write, false)]
        public CalendarItem AddItem(CalendarItem item, string calendarId)
        {
            // The check compares the item's start date against DateTime.MinValue. A start date the
            // script never set stays at its default, which is this same value, so the check turns
            // it into an API error instead of passing it on to the calendar.
            var startDate = DateTime.MinValue;
            // The error text tells the caller that the start date still holds its initial value.
            APIRequires.Greater(startDate.Ticks, item.startDate.Ticks, ErrorTexts.CalendarItemStartDateInitial);
            // Calendar controller failures are rethrown as APIException so the script side gets
            // the message text. Other exception types pass through unchanged.
            try
            {
                // The current app namespace scopes the new item to the calling app. A null or
                // empty calendarId is passed on as is, and the summary of this parameter says the
                // default calendar is used then.
                return ApplicationContext.CreateCalendarItem(Controller.CurrentAppNamespace, calendarId, item);
            }
            catch (OutlookControllerException ex)
            {
                // Only the message is kept; the inner exception and its stack trace are not passed
                // on.
                throw new APIException(ex.Message);
            }
        }

        /// <summary>
        ///     Returns a specific calendar item based on its external id.
        /// </summary>
        /// <param name="externalId">The id of the calendar item</param>
        /// <returns>The calendar item identified by the externalId</returns>
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, false)]
        [JavascriptMethod("get", MethodExecution.Synchronized)]
        public CalendarItem GetItem(string externalId)
        {
            // An empty string is rejected as well as null, unlike the folder methods below, which
            // check only for null.
            APIRequires.NotNullOrEmpty(externalId, ErrorTexts.CalendarItemExternalIdNotNull);

            // The lookup is scoped by the current app namespace, so one app cannot address another
            // app's items by id.
            return ApplicationContext.GetCalendarItem(Controller.CurrentAppNamespace, externalId);
        }

        /// <summary>
        ///     Returns all calendar items in the default calendar.
        /// </summary>
        /// <returns>Array of CalendarItems</returns>
        [JavascriptMethod("all", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, false)]
        public CalendarItem[] GetItem()
        {
            // Items are listed for the calling app's namespace only.
            return ApplicationContext.ListCalendarItems(Controller.CurrentAppNamespace);
        }

        /// <summary>
        ///     Adds a folder to the Calendar.
        /// </summary>
        /// <param name="externalId">
        ///     The folder to add. An instance of outlook calendar folder for the
        ///     given name is created or a stored one is retrieved.
        /// </param>
        /// <param name="name">
        ///     The name of the folder
        /// </param>
        [JavascriptMethod("addCalendar", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Write, false)]
        public void AddCalendar(string externalId, string name)
        {
            // Only null is rejected here; an empty string reaches CreateCalendarFolder unchanged.
            APIRequires.NotNull(externalId, ErrorTexts.FolderExternalIdNotNull);
            // The name gets the same null-only check as the id.
            APIRequires.NotNull(name, ErrorTexts.FolderNameNotNull);

            // The namespace and external id together identify the folder. The summary says an
            // existing stored folder is returned rather than created twice.
            ApplicationContext.CreateCalendarFolder(Controller.CurrentAppNamespace, externalId, name);
        }

        /// <summary>
        ///     Returns a the folder with specific id.
        /// </summary>
        /// <param name="externalId">The external id of the folder</param>
        /// <returns>The folder.</returns>
        /// <example>
        ///  var folder = velveto.outlook.calendar.getCalendar("229384723987ab2334ccdd1");
        ///  console.info('Found folder: ' + JSON.stringify(folder));
        /// </example>
        [JavascriptMethod("getCalendar", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, false)]
        public Folder GetCalendar(string externalId)
        {
            // The folder is looked up in the database and filtered to appointment folders, so a
            // task folder with the same id is not returned here.
            APIRequires.NotNull(externalId, ErrorTexts.FolderExternalIdNotNull);
            // The item type is passed so that only calendar folders match.
            return ApplicationContext.GetDatabaseFolder(Controller.CurrentAppNamespace, externalId, rdoItemType.olAppointmentItem);
        }

        /// <summary>
        ///     Removes a folder from the outlook calendar and all the dependent
        ///     calendar items.
        /// </summary>
        /// <param name="externalId">The external id of the folder</param>
        /// <param name="deleteIfNonEmpty">
        ///     if false, the removal is cancelled if
        ///     the folder is not empty
        /// </param>
        /// <example>
        /// velveto.outlook.calendar.removeCalendar("229384723987ab2334ccdd1", function()
        /// {
        ///     console.log('Folder has been removed.');
        /// });
        /// </example>
        [JavascriptMethod("removeCalendar", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Write, false)]
        public void RemoveCalendar(string externalId, bool deleteIfNonEmpty)
        {
            // As with the other folder methods, only null is rejected.
            APIRequires.NotNull(externalId, ErrorTexts.FolderExternalIdNotNull);
            // Passing olAppointmentItem keeps this call from removing a task folder that shares
            // the external id. When deleteIfNonEmpty is false, a folder that still holds items is
            // kept.
            ApplicationContext.RemoveFolder(Controller.CurrentAppNamespace, externalId, rdoItemType.olAppointmentItem, deleteIfNonEmpty);
        }

        /// <summary>
        ///     Returns all calendar folders accessible by the app.
        /// </summary>
        /// <returns>All stored calendar folders</returns>
        /// <example>
        /// velveto.outlook.calendar.allCalendars(function(folders)
        /// {
        ///     console.info('Folders: ' + JSON.stringify(folders));
        /// });
        /// </example>
        [JavascriptMethod("allCalendars", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, false)]
        public Folder[] GetAllCalendars()
        {
            // Only folders belonging to the calling app's namespace are returned.
            return ApplicationContext.ListCalendarFolders(Controller.CurrentAppNamespace);
        }

        /// <summary>
        ///     Returns all calendar items starting from the current date time.
        /// </summary>
        /// <returns>Array of CalendarItems</returns>
        [JavascriptMethod("getFutureItems", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Read, false)]
        public CalendarItem[] GetFutureItems()
        {
            // "Future" is measured from the current date and time when the call runs, so repeated
            // calls can return fewer items.
            return ApplicationContext.GetFutureCalendarItem(Controller.CurrentAppNamespace);
        }

        /// <summary>
        /// Updates an existing calendar item.
        /// </summary>
        /// <param name="item">The item to update</param>
        /// <example>
        /// var item = velveto.outlook.calendar.get("987238972368"); // retrieves an existing calendar item
        /// item.changeKey = "Update"; // This could be any custom id e.g. as the ticket id in an external system
        /// item.subject = "Subject was changed."; // updates the item's subject
        ///         
        /// velveto.outlook.calendar.save(item); // saves the item back to Outlook's calendar
        /// </example>
        [JavascriptMethod("save", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Write, false)]
        public void UpdateItem(CalendarItem item)
        {
            // Unlike AddItem, this method checks the item for null before it goes to the
            // controller.
            APIRequires.NotNull(item, ErrorTexts.CalendarItemNotNull);

            // The error is wrapped the same way as in AddItem, so scripts see one exception type
            // for controller failures.
            try
            {
                // The item carries its own identity, so no separate id parameter is needed; the
                // namespace still limits which items it can reach.
                ApplicationContext.UpdateCalendarItem(Controller.CurrentAppNamespace, item);
            }
            catch (OutlookControllerException ex)
            {
                // Only the message is kept.
                throw new APIException(ex.Message);
            }
        }

        /// <summary>
        /// Removes a calendar item from the outlook calendar.
        /// </summary>
        /// <param name="item">The item to remove</param>
        /// <example>
        /// var item = velveto.outlook.calendar.get("987238972368"); // retrieves an existing calendar item
        /// velveto.outlook.calendar.remove(item); // removes the calendar item from the default calendar
        /// </example>
        [JavascriptMethod("remove", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Write, false)]
        public void RemoveItem(CalendarItem item)
        {
            // The message is built from the generic null-parameter text with the name "item".
            APIRequires.NotNull(item, string.Format(ErrorTexts.ParameterNull, "item"));

            // Controller failures become APIException with the same message.
            try
            {
                // Deletion is scoped by the app namespace, like every other call in this class.
                ApplicationContext.DeleteCalendarItem(Controller.CurrentAppNamespace, item);
            }
            catch (OutlookControllerException ex)
            {
                // Only the message is kept.
                throw new APIException(ex.Message);
            }
        }

        /// <summary>
        /// Opens a user interface for a specific calendar item
        /// </summary>
        /// <param name="item">The item to show</param>
        /// <example>
        /// var item = velveto.outlook.calendar.get("987238972368"); // retrieves an existing calendar item
        /// velveto.outlook.calendar.show(item); // opens the item in a window
        /// </example>
        [NeedsAuthorization(Authorization.Calendar, AuthorizationMode.Write, false)]
        [JavascriptMethod("show", MethodExecution.Synchronized)]
        public void ShowItem(CalendarItem item)
        {
            // Showing an item requires Write authorization, not Read, as the attribute above
            // states.
            APIRequires.NotNull(item, ErrorTexts.CalendarItemNotNull);
            // The window is opened through the application context for the calling app's
            // namespace.
            ApplicationContext.ShowCalendarItem(Controller.CurrentAppNamespace, item);
        }
    }
}
