namespace miriDor.Controller.Outlook.Events
{
    /// <summary>
    /// Kind of Outlook object an event comes from. Only sources with FactoryTypes have an event
    /// and a queue implementation; events of the other sources are ignored.
    /// </summary>
    enum OutlookEventSource
    {
        Mail,

        [FactoryTypes(typeof(CalendarEvent), typeof(CalendarEventQueue))]
        Calendar,

        Contact,

        [FactoryTypes(typeof(TaskEvent), typeof(TaskEventQueue))]
        Task,

        Journal,

        Note,

        [FactoryTypes(typeof(FolderEvent), typeof(FolderEventQueue))]
        Folder
    }
}
