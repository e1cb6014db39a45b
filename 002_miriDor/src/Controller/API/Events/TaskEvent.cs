/*
 * Task events mirror the calendar ones. TaskEvent is tagged with four task event types and picks
 * its concrete type from its arguments when it is constructed; Completed takes precedence over the
 * change kind. TaskEventArguments packs the changed task, an optional prior version and the change
 * kind into an object array. TaskCommandEventArguments appends a Command to that array. Because
 * the event type is fixed at construction, Completed must be set on the arguments before the
 * TaskEvent is created.
 */
using miriDor.Event;
using miriDor.Event.Core;
using miriDor.Event.Annotations;
using DotNetOpenAuth.OAuth.ChannelElements;
using miriDor.Controller.API.Authorizations;
using miriDor.Model.Entities;
using miriDor.Settings;

namespace miriDor.Controller.API.Events
{
    [EventFor(
        EventType.TaskCreated,
        EventType.TaskChanged,
        EventType.TaskDeleted,
        EventType.TaskCompleted
    )]
    class TaskEvent : OutlookObjectEvent
    {   
        public TaskEvent(TaskEventArguments args)
            : base(args, GetEventTypeForEntityEvent(args))
        {
            EventArguments = args;
            EntityType = OutlookEntityType.Task;
        }

        private static EventType GetEventTypeForEntityEvent(TaskEventArguments args)
        {
            // Example: a Change whose arguments have Completed set yields TaskCompleted, not
            // TaskChanged.
            if (args.Completed)
                return EventType.TaskCompleted;

            switch (args.ChangeType)
            {
                case ChangeType.New:
                    return EventType.TaskCreated;

                case ChangeType.Change:
                    return EventType.TaskChanged;

                case ChangeType.Delete:
                    return EventType.TaskDeleted;
            }
            // Any other ChangeType value falls through to the EventType whose numeric value is 0.
            return 0;
        }
    }

    class TaskEventArguments : OutlookObjectEventArguments
    {
        /// <summary>
        /// Read by TaskEvent at construction to choose TaskCompleted, and by GetArguments to choose
        /// the short payload.
        /// </summary>
        public bool Completed { get; set; }

        public TaskEventArguments(Task changedTask, ChangeType changeType)
        {
            this.ChangedObject = changedTask;
            this.ChangeType = changeType;
            this.ExternalId = changedTask.externalId;
            this.Namespace = changedTask.appNamespace;
        }

        public TaskEventArguments(Task oldTask, Task changedTask)
        {
            this.BeforeChange = oldTask;
            this.ChangedObject = changedTask;
            this.ChangeType = ChangeType.Change;
            this.ExternalId = changedTask.externalId;
            this.Namespace = changedTask.appNamespace;
        }

        public override object[] GetArguments()
        {
            // A completed task is passed on alone, dropping the change kind and the prior version.
            if (this.Completed)
                return new object[] { ChangedObject };

            if (this.ChangeType == ChangeType.Change)
                return new object[] { ChangeType, ChangedObject, BeforeChange };

            return new object[] { ChangeType, ChangedObject };
        }
    }

    // TaskEventArguments with a Command instance
    // This arguments are being created by application software itself
    // if user creates a task via app
    class TaskCommandEventArguments : TaskEventArguments
    {
        public Command Command { get; set; }

        public TaskCommandEventArguments(Command cmd, Task changedTask, ChangeType changeType) : base(changedTask, changeType)
        {
            Command = cmd;   
        }

        public TaskCommandEventArguments(Command cmd, Task oldTask, Task changedTask) : base(oldTask, changedTask)
        {
            this.Command = cmd;
        }

        /// <summary>
        /// Same shapes as the base, with Command always the last element.
        /// </summary>
        public override object[] GetArguments()
        {
            if (this.Completed)
                return new object[] { ChangedObject, Command };

            if (this.ChangeType == ChangeType.Change)
                return new object[] { ChangeType, ChangedObject, BeforeChange, Command };

            return new object[] { ChangeType, ChangedObject, Command };
        }
    }
}
