/*
 * Carries the app-initialized event. The constructor packs the app and whether it came from an
 * install into AppInitializedEventArguments, which the EventArguments property returns and lets
 * callers replace.
 */
using System;
using miriDor.Event.Annotations;
using miriDor.Event.Core;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.Events
{
    [EventFor(EventType.AppInitialized)]
    internal class AppInitializedEvent : AbstractEvent
    {
        private IEventArguments args;

        public AppInitializedEvent(App app, bool fromInstall)
        {
            args = new AppInitializedEventArguments{App = app, FromInstall = fromInstall};
        }

        public override IEventArguments EventArguments
        {
            get
            {
                return args;
            }
            set
            {
                args = value;
            }
        }
    }

    class AppInitializedEventArguments : IEventArguments
    {
        public App App { get; set; }

        public bool FromInstall { get; set; }

        /// <summary>
        /// Only App goes into the argument array; FromInstall is readable only from the arguments
        /// object itself.
        /// </summary>
        public Object[] GetArguments()
        {
            return new Object[] {App};
        }
    }
}
