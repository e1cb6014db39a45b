/*
 * Holds what JavascriptApp.HandleEvent needs for one registered callback: the relevance filter,
 * the argument mapper and the wrapped JavaScript function.
 */
using miriDor.Controller.API.Core.Mapping;
using miriDor.Event.Core;

namespace miriDor.Controller.API.Core.Event
{
    class EventCallbackMetadata
    {
        public ICallbackResolver CallbackResolver { get; set; }
        public EventType EventType { get; set; }
        public IEventArgumentMapper ArgumentMapper { get; set; }
        public IJavascriptExecutable CallbackFunction { get; set; }

    }
}
