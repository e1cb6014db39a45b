/*
 * Maps each lifecycle event to an ExecutableStrategy, a chain of TemplateLifecycleMethods steps
 * joined with += that run in the order they were added when the caller invokes the chain. The
 * steps pause and restart the trigger, event and command schedulers, sync Outlook, run the
 * indexers, switch the navigation loader and raise a sync event. A boot chain's steps depend on
 * the InternetConnected state at the moment the chain is built, while a resume chain checks that
 * state only when it runs. TemplateLifecycleMethods gets all its collaborators through Ninject
 * property injection, so the kernel must fill them before any step runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ninject;
using miriDor.Action;
using miriDor.Action.ActionCore;
using miriDor.Controller.ApplicationState;
using miriDor.Controller.Outlook.Events;

namespace miriDor.Controller.Lifecycle
{
    internal class SyncedStrategyFactory : ILifecycleStrategyFactory
    {
        #region Templates

        /// <summary>
        /// Holds the step methods that every chain built here is made from.
        /// </summary>
        private TemplateLifecycleMethods templateMethods;
        /// <summary>
        /// Read for State.InternetConnected, when a boot chain is built and when a resume chain
        /// runs.
        /// </summary>
        private IStateManager stateManager;

        #endregion Templates

        #region Constructor and Strategy-Factory

        public SyncedStrategyFactory(TemplateLifecycleMethods template, IStateManager stateManager)
        {
            templateMethods = template;
            this.stateManager = stateManager;
        }

        public ExecutableStrategy GetStrategy(LifecycleEvent evt)
        {
            switch (evt)
            {
                case LifecycleEvent.PostInstall :
                    return BuildPostInstall();

                case LifecycleEvent.Boot:
                    return BuildBoot();

                case LifecycleEvent.Connect :
                    return BuildConnect();

                case LifecycleEvent.Resume :
                    return BuildResume();

                default :
                    // Any other event gets a chain that does nothing.
                    return new ExecutableStrategy( () => { return; } );
            }
        }

        private ExecutableStrategy BuildConnect()
        {
            // Schedulers are halted before the Outlook sync and the delta index, and restarted
            // only after both. The loader switched on here is switched off again by
            // SyncNotificationEvent at the end. The steps form one chain, so an exception thrown
            // by one step stops every step after it.
            ExecutableStrategy strategy = new ExecutableStrategy(() => { });            
            strategy += new ExecutableStrategy(templateMethods.HaltSchedulers);
            strategy += new ExecutableStrategy(templateMethods.ActivateLoader);
            strategy += new ExecutableStrategy(templateMethods.SyncOutlookAndWait);
            strategy += new ExecutableStrategy(templateMethods.RunIndexerDelta);
            strategy += new ExecutableStrategy(templateMethods.RunSchedulers);
            strategy += new ExecutableStrategy(templateMethods.SyncNotificationEvent);
            return strategy;
        }

        private ExecutableStrategy BuildResume() 
        {
            // Waits 10 seconds, then checks connectivity when the chain runs rather than when it
            // is built. It builds a fresh connect chain on each run; if the connection is down,
            // nothing happens.
            return new ExecutableStrategy(delegate
            {
                Thread.Sleep(10 * 1000);
                if (stateManager.Is(State.InternetConnected))
                {
                    BuildConnect().Invoke();
                }
            });
        }

        private ExecutableStrategy BuildBoot()
        {
            // The connected state is read once, here, so a chain built while offline stays offline
            // even if it is invoked later.
            ExecutableStrategy strategy = new ExecutableStrategy(() => { });
            if (stateManager.Is(State.InternetConnected))
            {
                strategy += new ExecutableStrategy(templateMethods.SyncOutlookAndWait);
                strategy += new ExecutableStrategy(templateMethods.RunIndexerDelta);
                strategy += new ExecutableStrategy(templateMethods.WaitForAppsLoad);
                strategy += new ExecutableStrategy(templateMethods.SyncAppState);
                strategy += new ExecutableStrategy(templateMethods.InvalidateRibbons);
                strategy += new ExecutableStrategy(templateMethods.RunSchedulers);
                strategy += new ExecutableStrategy(templateMethods.ScheduleIndexerActions);
                strategy += new ExecutableStrategy(templateMethods.SyncNotificationEvent);
            }
            else
            {
                // The offline branch skips the Outlook sync, delta index and app-state sync. It
                // ends by switching off the loader directly instead of raising the sync event.
                strategy += new ExecutableStrategy(templateMethods.WaitForAppsLoad);
                strategy += new ExecutableStrategy(templateMethods.InvalidateRibbons);
                strategy += new ExecutableStrategy(templateMethods.RunSchedulers);
                strategy += new ExecutableStrategy(templateMethods.ScheduleIndexerActions);
                strategy += new ExecutableStrategy(templateMethods.DeactivateLoader);
            }

            return strategy;
        }

        private ExecutableStrategy BuildPostInstall()
        {
            ExecutableStrategy strategy = new ExecutableStrategy(templateMethods.RunSchedulers);
            // RunIndexerFullAndSchedule returns as soon as its thread starts, so
            // SyncNotificationEvent fires without waiting for the full index to finish.
            strategy += new ExecutableStrategy(templateMethods.RunIndexerFullAndSchedule);
            strategy += new ExecutableStrategy(templateMethods.SyncNotificationEvent);
            return strategy;
        }
        
        #endregion Constructor and Strategy-Factory
    }

    internal class TemplateLifecycleMethods
    {
        /// <summary>
        /// Every property below is set by Ninject property injection and stays null until the
        /// kernel injects it.
        /// </summary>
        [Inject]
        public ActionManager ActionManager { get; set; }

        [Inject]
        public TriggerManager TriggerManager { get; set; }

        [Inject]
        public IOutlookEventScheduler EventScheduler { get; set; }

        [Inject]
        public API.Commands.CommandManager CommandManager { get; set; }

        [Inject]
        public IEnumerable<Outlook.Indexing.BaseIndexerAction> IndexerActions { get; set; }

        [Inject]
        public JavascriptEngine JavascriptEngine { get; set; }

        [Inject]
        public Outlook.IMapiProvider SessionProvider { get; set; }

        [Inject]
        public Event.Core.IEventPublisher EventPublisher { get; set; }

        [Inject]
        public View.Chromium.NavigationController NavController { get; set; }

        [Inject]
        public Outlook.Indexing.OutlookIndexerJobQueue IndexerQueue { get; set; }

        [Inject]
        public miriDor.Controller.Outlook.Ribbon.IRibbonRuntime RibbonRuntime { get; set; }

        [Inject]
        public API.Apps.StoreFacade StoreFacade { get; set; }

        [Inject]
        public API.Apps.AppFacade AppFacade { get; set; }

        #region Strategy-methods

        public void HaltSchedulers()
        {
            TriggerManager.HaltProcessing();
            EventScheduler.HaltProcessing();
            CommandManager.HaltProcessing();
        }

        public void RunSchedulers()
        {
            Utilities.Logging.Logger.Log("Lifecycle Event: Starting schedulers.. (tm&es)");

            // Each of the three schedulers is started if its thread is not active and continued
            // otherwise, so this step works both on first start and after HaltSchedulers.
            if (!TriggerManager.IsTriggerThreadActive)
                TriggerManager.StartUp();
            else
                TriggerManager.ContinueProcessing();

            if (!EventScheduler.IsSchedulerThreadActive)
                EventScheduler.StartScheduler();
            else
                EventScheduler.ContinueProcessing();

            // Lets the event queue drain before the command manager resumes. The 15 seconds are
            // passed as ticks, 150,000,000.
            EventScheduler.WaitForEmptyQueue(TimeSpan.FromSeconds(15).Ticks);

            if (!CommandManager.IsCommandThreadActive)
                CommandManager.Start();
            else
                CommandManager.ContinueProcessing();
        }

        public void InvalidateRibbons()
        {
            RibbonRuntime.Invalidate();
        }

        public void SyncAppState()
        {
            // Any exception is swallowed so that a failing store call does not stop the rest of
            // the boot chain.
            try
            {
                 API.Entities.StoreUsage appStore = StoreFacade.GetAppUsage();
                AppFacade.CopyAppState(appStore);
            }
            catch (Exception) {}
        }

        public void ScheduleIndexerActions()
        {
            Utilities.Logging.Logger.Log("Lifecycle Event: Scheduling indexer actions..");
            // Actions are scheduled in ascending Priority order, so the first ones get the
            // earliest offsets.
            IOrderedEnumerable<Outlook.Indexing.BaseIndexerAction> ordActions = IndexerActions.OrderBy(a => a.Priority);
            int offset = 0;
            foreach (var action in ordActions)
            {
                // Each action gets an external trigger with a periodic trigger added to it, with
                // period 1200 and an offset that grows by 300 per action. The first three actions
                // get offsets 0, 300 and 600.
                action.Trigger = TriggerManager.GetTrigger(new Action.Trigger.ExternalTrigger.Builder());
                action.Trigger.AddTrigger(new Action.Trigger.PeriodicalTrigger.Builder(20 * 60, offset));

                // Item indexers are also registered with the indexer queue under their item type,
                // using their trigger as the request.
                if (action is Outlook.Indexing.ItemIndexerAction)
                    IndexerQueue.RegisterIndexer((action as Outlook.Indexing.ItemIndexerAction).ResponsibleItemType, action.Trigger as IActionRequest);

                ActionManager.AddAction(action);
                offset += 5*60;
            }
        }

        public void RunIndexerFullAndSchedule()
        {
            // Runs on a separate thread at TaskPrio.App and returns at once. The full index
            // completes before the actions are scheduled, and an exception in either is logged
            // rather than thrown.
            new Utilities.SecureThread(delegate
            {
                try
                {
                    RunIndexerFull();
                    ScheduleIndexerActions();
                }
                catch (Exception ex)
                {
                    Utilities.Logging.Logger.LogWithException("Error while running indexer after setup", ex);
                }
            }).Start(Utilities.TaskPrio.App);
        }

        /// <summary>
        /// Starts a send/receive of every sync group of the Outlook session and waits until each
        /// one reported its end, at most two minutes in all, so the indexers that run next see the
        /// synced mailbox. A failing sync is logged and the chain goes on.
        /// </summary>
        public void SyncOutlookAndWait()
        {
            Utilities.Logging.Logger.Log("Lifecycle Event: Syncing Outlook..");
            var syncEnds = new List<ManualResetEvent>();
            var syncHandlers = new List<KeyValuePair<Microsoft.Office.Interop.Outlook.SyncObject, Microsoft.Office.Interop.Outlook.SyncObjectEvents_SyncEndEventHandler>>();
            Microsoft.Office.Interop.Outlook.SyncObjects syncObjects = null;
            try
            {
                syncObjects = SessionProvider.OutlookSession.SyncObjects;
                // Outlook collections are 1-based.
                for (int i = 1; i <= syncObjects.Count; i++)
                {
                    Microsoft.Office.Interop.Outlook.SyncObject syncObject = syncObjects[i];
                    var syncEnd = new ManualResetEvent(false);
                    // syncEnd is declared inside the loop, so each handler sets only its own
                    // event.
                    Microsoft.Office.Interop.Outlook.SyncObjectEvents_SyncEndEventHandler handler = () => syncEnd.Set();
                    syncObject.SyncEnd += handler;
                    syncEnds.Add(syncEnd);
                    // Pairs each sync object with its handler so the finally block can unhook
                    // exactly what was hooked.
                    syncHandlers.Add(new KeyValuePair<Microsoft.Office.Interop.Outlook.SyncObject, Microsoft.Office.Interop.Outlook.SyncObjectEvents_SyncEndEventHandler>(syncObject, handler));
                    syncObject.Start();
                }

                // One deadline covers all waits. If the first sync takes 90 seconds, the remaining
                // ones share 30. Waiting stops at the first sync that misses it.
                DateTime timeout = DateTime.Now.AddMinutes(2);
                foreach (var syncEnd in syncEnds)
                {
                    TimeSpan remaining = timeout - DateTime.Now;
                    if (remaining <= TimeSpan.Zero || !syncEnd.WaitOne(remaining))
                    {
                        Utilities.Logging.Logger.Log("Lifecycle Event: Outlook sync did not end in time, continuing..");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Utilities.Logging.Logger.LogWithException("Lifecycle Event: Error while syncing Outlook", ex);
            }
            finally
            {
                // Runs on success, timeout and failure. Only the objects hooked before any failure
                // are in the list. Handlers are removed before the events are closed, so a late
                // SyncEnd cannot set a closed event.
                foreach (var entry in syncHandlers)
                {
                    entry.Key.SyncEnd -= entry.Value;
                    Utilities.ComUtil.ReleaseObjects(entry.Key);
                }
                Utilities.ComUtil.ReleaseObjects(syncObjects);
                foreach (var syncEnd in syncEnds)
                {
                    syncEnd.Close();
                }
            }
        }

        public void RunIndexerDelta()
        {
            Utilities.Logging.Logger.Log("Lifecycle Event: Running delta indexer..");
            RunIndexer(false);
        }

        public void RunIndexerFull()
        {
            Utilities.Logging.Logger.Log("Lifecycle Event: Running full indexer..");
            RunIndexer(true);
        }

        private void RunIndexer(bool full)
        {
            // The same Priority order as scheduling. Each action is executed on this thread, one
            // after another.
            IOrderedEnumerable<Outlook.Indexing.BaseIndexerAction> ordActions = IndexerActions.OrderBy(a => a.Priority);

            foreach (var action in ordActions)
            {
                // In full mode, a Full index job for an item indexer's item type is queued before
                // that indexer executes. Delta mode queues nothing and only executes.
                if (full && action is Outlook.Indexing.ItemIndexerAction)
                    IndexerQueue.AddJob(new Outlook.Indexing.IndexJob() { IndexMode =  Outlook.Indexing.IndexMode.Full, ItemType = (action as Outlook.Indexing.ItemIndexerAction).ResponsibleItemType });

                // Elapsed wall time per indexer is logged in seconds. For example, 25,000,000
                // ticks is logged as 2.5.
                var startTicks = DateTime.Now.Ticks;
                action.Execute();
                var endTicks = DateTime.Now.Ticks;
                var time = TimeSpan.FromTicks(endTicks - startTicks);
                var seconds = time.TotalSeconds;
                Utilities.Logging.Logger.Log("Execution of indexer " + action.Key + " took " + seconds + "seconds");
            }
        }

        public void ActivateLoader()
        {
            NavController.LoaderActive = true;
        }

        public void DeactivateLoader()
        {
            NavController.LoaderActive = false;
        }

        public void SyncNotificationEvent()
        {
             Utilities.Logging.Logger.Log("Lifecycle Event: Sync event triggered..");

            // The loader is switched off before the sync event is raised. This matches the
            // ActivateLoader step earlier in the connect chain.
            DeactivateLoader();
            EventPublisher.RaiseEvent(new LifecycleSyncEvent());
        }

        public void WaitForAppsLoad()
        {
            // Polls every 100 ms. It returns only when no binding processes remain or the engine
            // is shutting down.
            while(JavascriptEngine.ActiveBindingProcesses > 0 && !JavascriptEngine.IsShuttingDown)
                Thread.Sleep(100);
        }

        #endregion Strategy-methods
    }
}
