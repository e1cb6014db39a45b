/*
 * Base persisted command: a row in the command table with an auto-incremented id, a status that
 * announces its changes through an optional event publisher, and a retry time. Subclasses override
 * Execute and call the base first. Delete removes the stored data when the id exists.
 */
using miriDor.Settings;
using System;
using miriDor.Controller.API.Annotations;
using NPoco;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;

namespace miriDor.Model.Entities
{
    [TableName("command")]
    [ExplicitColumns]
    [TrackedObject(false, true)]
    [PrimaryKey("commandId", AutoIncrement = true)]
    class Command : miriDor.Model.EntityCore.Entity
    {
        [Column]        
        public int commandId { get; set; }

        [Column]
        public string appNamespace{ get; set; }
        [Column]
        public CommandType type { get; set; }
        [Column]
        public DateTime creationDate { get; set; }
        /// <summary>
        /// title, description, NextExecution and EventPublisher have no Column attribute, so with
        /// ExplicitColumns they are not stored.
        /// </summary>
        public string title{ get; set; }
        public string description{ get; set; }

        public IEventPublisher EventPublisher { get; set; }

        CommandStatus _status;

        public CommandStatus status
        {
            get { return this._status; }
            // Raises an entity Change event only on a real change, only when a publisher is set,
            // and never for a move to New.
            set
            {
                if (value != this._status)
                {
                    this._status = value;
                    if (this.EventPublisher != null && value != CommandStatus.New)
                        this.EventPublisher.RaiseEvent(new EntityEvent(new EntityEventArguments(this, ChangeType.Change)));
                    
                }
            }
        }

        public DateTime NextExecution { get; set; }
        
        /// <summary>
        /// Does not chain to the parameterless constructor, so status and NextExecution keep their
        /// default values.
        /// </summary>
        public Command(string appNamespace)
        {
            this.appNamespace = appNamespace;
        }

        public Command()
        {
            this.status = CommandStatus.New;
            this.NextExecution = DateTime.Now;
        }
        /// <summary>
        /// Executes command
        /// </summary>
        public virtual void Execute()
        {
            // A second Execute while the status is still InProcess counts as a failed run:
            // InProcess becomes Error, and any other status becomes InProcess. Either way the next
            // attempt is set 15 minutes from now.
            this.NextExecution = DateTime.Now.AddMinutes(15);
            if (this.status == CommandStatus.InProcess)
                this.status = CommandStatus.Error;
            else
                this.status = CommandStatus.InProcess;
        }
        /// <summary>
        /// Deletes command data, needed for explicit subclass command deletion
        /// </summary>
        public virtual void Delete()
        {
            if (DataContext.Exists<Command>(commandId))
            {
                this.DataContext.Delete(this, false);
                this.DataContext.Delete<Command>(commandId);
            }
        }
    }
}
