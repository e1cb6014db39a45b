/*
 * Command that replays a task or appointment change as an event on the publisher. The old and new
 * entities are kept as JSON columns and deserialised by entity type on each read. The title is
 * rebuilt from the change type and the new entity's subject whenever the new JSON is set. Execute
 * runs the base status step first, then raises a TaskEvent or CalendarItemEvent marked as having
 * its requirement fulfilled.
 */
using NPoco;
using Newtonsoft.Json;
using miriDor.Controller.API.Events;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using System;
using System.Linq;
using System.Text;

namespace miriDor.Model.Entities
{
    /// <summary>
    /// Here commandId is assigned rather than generated, unlike in the base command table.
    /// </summary>
    [TableName("outlookAPICommand")]
    [PrimaryKey("commandId", AutoIncrement = false)]
    [ExplicitColumns]
    class OutlookAPICommand : Command
    {
        [Column]
        public int internalId { get; set; }

        [Column]
        public OutlookEntityType entityType { get; set; }
        [Column]
        public ChangeType eventChangeType { get; set; }
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        [Column]
        public string serializedOldObject { get; set; }
        /// <summary>
        /// Each read deserialises serializedOldObject again into the type that
        /// OutlookEntity.MapEntityType gives for entityType, so every read returns a fresh object
        /// and entityType must be set first. Writes store JSON with all visibility levels included.
        /// </summary>
        public OutlookEntity oldEntity
        {
            get
            {
                Type ret = OutlookEntity.MapEntityType(this.entityType);
                return (OutlookEntity)JsonConvert.DeserializeObject(serializedOldObject, ret);
            }

            set
            {
                this.serializedOldObject = value.GetJSONData(Annotations.Visibility.All);
            }
        }
        string _serialiedNewObject;
        [Annotations.Visibility(Annotations.Visibility.Hidden)]
        [Column]
        public string serializedNewObject {
            // Setting the JSON also recomputes title, which reads entityType, eventChangeType and
            // the new entity at that moment, so those must already be set for the title to match.
            get { return this._serialiedNewObject; }
            set
            {
                this._serialiedNewObject = value;
                updateTitle();
            }
        }

        public OutlookEntity newEntity
        {
            get
            {
                Type ret = OutlookEntity.MapEntityType(this.entityType);
                
                return (OutlookEntity)JsonConvert.DeserializeObject(this.serializedNewObject, ret);
            }

            // Stores JSON with all visibility levels; updateTitle then runs twice, once from the
            // serializedNewObject setter and once here.
            set
            {
                this.serializedNewObject = value.GetJSONData(Annotations.Visibility.All);
                updateTitle();
            }
        }

        /// <summary>
        /// Types the command as api; the base constructor assigns status New and schedules the
        /// command for now.
        /// </summary>
        public OutlookAPICommand() : base() 
        {
            this.type = CommandType.api;
        }

        /// <summary>
        /// Chains to the namespace constructor, so status and NextExecution are not initialised
        /// here.
        /// </summary>
        public OutlookAPICommand(string appNamespace, int internalId, OutlookEntityType type):base(appNamespace)
        {
            this.internalId = internalId;
            this.entityType = type;
            this.type = CommandType.api;
        }

        public override void Execute()
        {
            // Runs first, so the status moves to InProcess or Error and the next attempt is
            // scheduled even if no event can be built below.
            base.Execute();

            OutlookObjectEvent evt = null;
            if (entityType == OutlookEntityType.Task)
            {
                // A Change carries both the old and the new entity; any other change type carries
                // only the new entity plus the change type.
                if (this.eventChangeType == ChangeType.Change)
                {
                    Task oldTask = this.oldEntity as Task;
                    Task newTask = this.newEntity as Task;
                    evt = new TaskEvent(new TaskCommandEventArguments(this, oldTask, newTask) { Namespace = this.appNamespace });
                }
                else
                {
                    var itm = this.newEntity as Task;
                    evt = new TaskEvent(new TaskCommandEventArguments(this, itm, this.eventChangeType) { Namespace = this.appNamespace });
                }

            }
            else if (entityType == OutlookEntityType.Appointment)
            {
                if (this.eventChangeType == ChangeType.Change)
                {
                    CalendarItem oldCalendarItem = this.oldEntity as CalendarItem;
                    CalendarItem newCalendarItem = this.newEntity as CalendarItem;
                    evt = new CalendarItemEvent(new CalendarCommandEventArguments(this, oldCalendarItem, newCalendarItem) { Namespace = this.appNamespace });
                }
                else
                {
                    var itm = this.newEntity as CalendarItem;
                    evt = new CalendarItemEvent(new CalendarCommandEventArguments(this, itm, this.eventChangeType) { Namespace = this.appNamespace });
                }
               
            }

            if (evt != null)
            {
                evt.RequirementFullfilled = true;
                // EventPublisher must be set before Execute is called.
                this.EventPublisher.RaiseEvent(evt);
            }
            else
            {
                // Entity types other than Task and Appointment end here.
                throw new ArgumentException("Command for entitytype " + entityType.ToString() + " could not be executed due to missing event implementation!!");
            }
        }

        private void updateTitle()
        {
            StringBuilder sb = new StringBuilder();

            // The title is a prefix chosen by change type, empty for any other change type,
            // followed by the new entity's subject; for other entity types it stays empty.
            // Example: a changed task with subject "Report" gets the title "Change: Report".
            if (this.entityType == OutlookEntityType.Task)
            {
                
                if (this.eventChangeType == ChangeType.Change)
                {
                    sb.Append("Change: ");
                }
                else if (this.eventChangeType == ChangeType.Delete)
                {
                    sb.Append("Deletion: ");
                }
                else if (this.eventChangeType == ChangeType.New)
                {
                    sb.Append("Creation: ");
                }


                var task = this.newEntity as Task;
                sb.Append(task.subject);
            }
            else if (this.entityType == OutlookEntityType.Appointment)
            {

                if (this.eventChangeType == ChangeType.Change)
                {
                    sb.Append("Change: ");                    
                }
                else if (this.eventChangeType == ChangeType.Delete)
                {
                    sb.Append("Deletion: ");
                }
                else if (this.eventChangeType == ChangeType.New)
                {
                    sb.Append("Creation: ");
                }

                var item = this.newEntity as CalendarItem;
                sb.Append(item.subject);
            }

            this.title = sb.ToString();

            
        }
    }
}
