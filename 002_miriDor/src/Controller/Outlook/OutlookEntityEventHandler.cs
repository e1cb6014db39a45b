/*
 * Turns generic entity events about Outlook entities into calendar and task events. It subscribes
 * to entity created, changed and deleted events when constructed and drops changes made by the
 * entity's own app namespace. The rest are raised again as CalendarItemEvent or TaskEvent. A
 * change that moves a calendar item's response to Accepted, Declined or Tentative, or moves a task
 * to Completed, raises an extra flagged event before the ordinary change event.
 */
namespace miriDor.Controller.Outlook
{
    using miriDor.Controller.API.Core;
    using miriDor.Controller.API.Events;
    using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Settings;
using miriDor.Utilities.Logging;

    class OutlookEntityEventHandler : IEventHandler
    {
        private IEventPublisher eventPublisher;


        /// <summary>
        /// Registration happens in the constructor, so creating the handler is enough to start
        /// receiving the three entity event types.
        /// </summary>
        public OutlookEntityEventHandler(IEventPublisher publisher)
        {
            this.eventPublisher = publisher;
            eventPublisher.RegisterEvent(EventType.EntityCreated, this, Requirement.none);
            eventPublisher.RegisterEvent(EventType.EntityChanged, this, Requirement.none);
            eventPublisher.RegisterEvent(EventType.EntityDeleted, this, Requirement.none);
        }

        public void HandleEvent(AbstractEvent evt)
        {
            // Only entity events are expected here; any other argument type throws.
            if (!(evt.EventArguments is EntityEventArguments))
            {
                throw new System.Exception("OutlookEntityEventHandler was registered on non-entity events!!");
            }

            EntityEventArguments arg = (EntityEventArguments)evt.EventArguments;

            // Entities that are not Outlook entities are ignored without logging.
            if (!(arg.ChangedEntity is OutlookEntity))
            {
                return;
            }

            OutlookEntity changedEntity = arg.ChangedEntity as OutlookEntity;
            // Example: an entity with appNamespace "crm" changed by namespace "crm" raises no
            // event; the same change made by any other namespace is forwarded.
            if (arg.ChangedByNamespace == changedEntity.appNamespace)
            {
                return; //Entity was changed by the app - no need to raise a new event
            }


            if (evt.EventType == EventType.EntityCreated)
            {
                this.HandleCreation(changedEntity);
            }
            else if (evt.EventType == EventType.EntityChanged)
            {
                this.HandleChange(arg.EntityBeforeChange as OutlookEntity, changedEntity);
            }
            else if (evt.EventType == EventType.EntityDeleted)
            {
                this.HandleDeletion(changedEntity);
            }


        }

        private void HandleCreation(OutlookEntity createdEntity)
        {
            // App-created entities are skipped even when another namespace reported their
            // creation.
            if (createdEntity.IsAppCreated())
            {
                return;  //Entity was created by the app - no need to raise a new event
            }

            // Entities other than CalendarItem or Task raise nothing.
            if (createdEntity is CalendarItem)
            {
                CalendarEventArguments arg = new CalendarEventArguments(createdEntity as CalendarItem, ChangeType.New);
                CalendarItemEvent evt = new CalendarItemEvent(arg);
                this.eventPublisher.RaiseEvent(evt);
            }
            else if (createdEntity is Task)
            {
                TaskEventArguments arg = new TaskEventArguments(createdEntity as Task, ChangeType.New);
                TaskEvent evt = new TaskEvent(arg);
                this.eventPublisher.RaiseEvent(evt);
            }
        }

        private void HandleChange(OutlookEntity oldEntity, OutlookEntity newEntity)
        {
            if (newEntity is CalendarItem)
            {

                CalendarItem hook = oldEntity as CalendarItem;
                CalendarItem changedHook = newEntity as CalendarItem;

                // A change that EqualsEntity treats as no change produces no event.
                if (hook.EqualsEntity(changedHook))
                {
                    return;
                }

                CalendarEventArguments arg = new CalendarEventArguments(hook, changedHook);

                // A response moving from any other status to Accepted raises one event with
                // Responded set, followed by the ordinary change event; a move to any other status
                // raises only the change event.
                if (hook.responseStatus != changedHook.responseStatus)
                {
                    if (changedHook.responseStatus == CalendarItem.AppointmentResponse.Accepted ||
                        changedHook.responseStatus == CalendarItem.AppointmentResponse.Declined ||
                        changedHook.responseStatus == CalendarItem.AppointmentResponse.Tentative)
                    {
                        // A separate argument object keeps the Responded flag off the ordinary
                        // change event.
                        CalendarEventArguments respondArg = new CalendarEventArguments(hook, changedHook);
                        respondArg.Responded = true;
                        this.eventPublisher.RaiseEvent(new CalendarItemEvent(respondArg));
                    }
                }


                this.eventPublisher.RaiseEvent(new CalendarItemEvent(arg));
            }
            else if (newEntity is Task)
            {
                Task hook = oldEntity as Task;
                Task changedHook = newEntity as Task;

                if (hook.EqualsEntity(changedHook))
                {
                    return;
                }



                TaskEventArguments arg = new TaskEventArguments(hook, changedHook);

                // Completed is flagged only on the move into Completed, not when an already
                // completed task changes in some other way.
                if (hook.completionState != changedHook.completionState && changedHook.completionState == Task.TaskCompletionState.Completed)
                {
                    TaskEventArguments argComp = new TaskEventArguments(hook, changedHook);
                    argComp.Completed = true;
                    this.eventPublisher.RaiseEvent(new TaskEvent(argComp));
                }


                this.eventPublisher.RaiseEvent(new TaskEvent(arg));

            }
        }

        /// <summary>
        /// Deletions are forwarded without the app-created check used for creation.
        /// </summary>
        private void HandleDeletion(OutlookEntity deletedEntity)
        {
            if (deletedEntity is CalendarItem)
            {
                CalendarEventArguments arg = new CalendarEventArguments(deletedEntity as CalendarItem, ChangeType.Delete);
                CalendarItemEvent evt = new CalendarItemEvent(arg);
                this.eventPublisher.RaiseEvent(evt);
            }
            else if (deletedEntity is Task)
            {
                TaskEventArguments arg = new TaskEventArguments(deletedEntity as Task, ChangeType.Delete);
                TaskEvent evt = new TaskEvent(arg);
                this.eventPublisher.RaiseEvent(evt);
            }
        }

    }
}
