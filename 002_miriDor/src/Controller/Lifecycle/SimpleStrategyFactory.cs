/*
 * Maps each lifecycle event to a strategy delegate built from the template methods, checking
 * network state through the state manager. Strategies are combined multicast delegates, so their
 * parts run in the order they were added. Events without a case get a no-op.
 */
using miriDor.Action;
using miriDor.Controller.ApplicationState;
using miriDor.Action.Actions;
using miriDor.Controller.Lifecycle;

namespace miriDor.Controller.Lifecycle
{
    class SimpleStrategyFactory : ILifecycleStrategyFactory
    {

        TemplateLifecycleMethods templateMethods;
        IStateManager stateManager;

        public SimpleStrategyFactory(TemplateLifecycleMethods template, IStateManager manager)
        {
            this.templateMethods = template;
            this.stateManager = manager;
        }

        #region ILifecycleStrategyFactory Members

        

        public ExecutableStrategy GetStrategy(LifecycleEvent evt)
        {
            switch (evt)
            {
                case LifecycleEvent.PostInstall:
                    return BuildPostInstall();
                case LifecycleEvent.Boot:
                    return BuildBoot();
                case LifecycleEvent.Connect:
                    return BuildConnect();
                case LifecycleEvent.Resume:
                    return BuildResume();
                default:
                    return () => { };
            }
        }
        #endregion

        /// <summary>
        /// Waits 10 s after resume before checking the network, and syncs notifications only if the
        /// network is connected at that point.
        /// </summary>
        private ExecutableStrategy BuildResume()
        {
            ExecutableStrategy strategy = () => 
            {
                System.Threading.Thread.Sleep(10 * 1000);
                if (stateManager.Is(State.InternetConnected))
                {
                    templateMethods.SyncNotificationEvent();
                }
            };
            return strategy;
        }

        private ExecutableStrategy BuildConnect()
        {
            ExecutableStrategy strategy = templateMethods.SyncNotificationEvent;
            return strategy;
        }

        /// <summary>
        /// Connectivity is checked when the strategy is built, not when it runs, so the choice
        /// between syncing and DeactivateLoader is fixed by the state at build time.
        /// </summary>
        private ExecutableStrategy BuildBoot()
        {
            ExecutableStrategy result = () => {};
            bool connected = stateManager.Is(State.InternetConnected);

            // Boot order: wait for apps, refresh ribbons, start schedulers and indexer scheduling,
            // then either sync or, when offline, deactivate the loader.
            result += templateMethods.WaitForAppsLoad;
            result += templateMethods.InvalidateRibbons;
            result += templateMethods.RunSchedulers;
            result += templateMethods.ScheduleIndexerActions;
            if (connected)
            {
                result += templateMethods.SyncAppState;
                result += templateMethods.SyncNotificationEvent;
            }
            else
            {
                result += templateMethods.DeactivateLoader;
            }   

            return result;
        }

        /// <summary>
        /// After install: schedulers, a full indexer run with scheduling, then a notification sync,
        /// with no connectivity check.
        /// </summary>
        private ExecutableStrategy BuildPostInstall()
        {
            ExecutableStrategy result = templateMethods.RunSchedulers;
            result += templateMethods.RunIndexerFullAndSchedule;
            result += templateMethods.SyncNotificationEvent;
            return result;
        }
    }
}
