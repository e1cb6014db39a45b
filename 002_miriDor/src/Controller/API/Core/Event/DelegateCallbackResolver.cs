/*
 * Filters event callbacks with a predicate over the event arguments. The expression is compiled
 * once in the constructor, and IsCallbackRelevant ignores the event type, because JavascriptApp
 * already groups callbacks by type.
 */
using System;
using System.Linq.Expressions;
using miriDor.Event.Core;
using miriDor.Controller.API.Core.Mapping;

namespace miriDor.Controller.API.Core.Event
{
    class DelegateCallbackResolver : ICallbackResolver
    {

        private Func<IEventArguments, Boolean> evalCallback;

        public JavascriptFunction ResolvedFunction { get; set; }

        public DelegateCallbackResolver(Expression<Func<IEventArguments, Boolean>> argumentBasedCallback)
        {
            evalCallback = argumentBasedCallback.Compile();
        }

        /// <summary>
        /// The type parameter is unused; the decision rests only on the arguments.
        /// </summary>
        public bool IsCallbackRelevant(EventType type, IEventArguments args)
        {
            return evalCallback.Invoke(args);
        }
    }
}
