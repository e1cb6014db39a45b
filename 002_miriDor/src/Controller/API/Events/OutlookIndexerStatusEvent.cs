/*
 * Wraps an action's status arguments in an event of type IndexerStatusUpdate, so the indexer's
 * progress can be raised and handled like any other event.
 */
namespace miriDor.Controller.API.Events
{
    using miriDor.Action.Actions;
    using miriDor.Event.Core;

    class OutlookIndexerStatusEvent : AbstractEvent
    {
        public OutlookIndexerStatusEvent(ActionStatusEventArgs args)
            : base(EventType.IndexerStatusUpdate)
        {
            this.EventArguments = args;
        }

        public override IEventArguments EventArguments { get; set; }
    }
}
