/*
 * Runs lifecycle strategies in response to app events, network reconnection and system resume.
 * HandleLifecycleEvent asks the factory for a strategy and runs it, with isHandlingEvent set
 * during the run. While that flag is set, reconnect, resume and published events are ignored;
 * because it starts true, nothing reacts until the first HandleLifecycleEvent call has finished.
 * Published VelvetoActivated and AppInitialized events are turned into a LifecycleSyncEvent.
 */
using System;
using System.Linq;
using miriDor.Action.Conditions;
using miriDor.Action.Trigger;
using miriDor.Action.Actions;
using miriDor.Action;
using miriDor.Model.DataProvider;
using miriDor.View;
using miriDor.Event;
using Microsoft.Win32;
using miriDor.Utilities;
using miriDor.Event.Core;
using miriDor.Controller.ApplicationState;
using miriDor.Utilities.Logging;
using System.Threading.Tasks;
using miriDor.Controller.API.Events;

namespace miriDor.Controller.Lifecycle
{
    class LifecycleController
    {
        private ILifecycleStrategyFactory lifecyleFactory;
        private IStateManager stateManager;
        private bool isHandlingEvent;

        public LifecycleController(ILifecycleStrategyFactory factory, IStateManager stateManager, IEventPublisher publisher)
        {
            this.lifecyleFactory = factory;
            this.stateManager = stateManager;
            this.isHandlingEvent = true;

            // One handler serves both registered event types; it republishes an event rather than
            // running a strategy itself.
            InlineEventHandler ieh = new InlineEventHandler((evt) =>
            {
                if (!isHandlingEvent)
                {
                    //AppInitialized from install causes recursion. We therefore ignore those
                    if (evt is AppInitializedEvent && (evt as AppInitializedEvent).EventArguments is AppInitializedEventArguments && ((evt as AppInitializedEvent).EventArguments as AppInitializedEventArguments).FromInstall)
                        return;
                    publisher.RaiseEvent(new LifecycleSyncEvent());
                }
            });

            publisher.RegisterEvent(EventType.VelvetoActivated, ieh, API.Core.Requirement.none);
            publisher.RegisterEvent(EventType.AppInitialized, ieh, API.Core.Requirement.none);

            SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
            stateManager.OnStateChange += new StateChangeHandler(stateManager_OnStateChange);
        }

        void stateManager_OnStateChange(State state, bool newState)
        {
            if (state == State.InternetConnected)
            {
                // Only a change to connected counts; losing the connection does nothing.
                if (newState && !isHandlingEvent)
                    HandleLifecycleEvent(LifecycleEvent.Connect);
            }
        }

        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume
                && !isHandlingEvent)
            {
                // Resume work runs on a pool task; its strategy sleeps 10 s, which would otherwise
                // hold the system event thread.
                Task.Factory.StartNew(() => HandleLifecycleEvent(LifecycleEvent.Resume));
            }
        }


        public void HandleLifecycleEvent(LifecycleEvent evt)
        {
            isHandlingEvent = true;
            // Errors from the factory or the strategy are logged, not rethrown, so the flag below
            // is cleared after a failed strategy too.
            try
            {
                Logger.Log("Lifecycle Event: Triggered by " + evt, LogLevel.enduser, false, Severity.info, "velveto");
                var strategy = lifecyleFactory.GetStrategy(evt);
                strategy();
            }
            catch (Exception ex)
            {
                Logger.LogWithException("LifecycleController: Error while handling event " + evt.ToString(), ex, LogLevel.enduser, Severity.error);
            }
            isHandlingEvent = false;
        }
    }
}
