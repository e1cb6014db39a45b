/*
 * Starts and stops the Outlook add-in. Startup builds a Ninject kernel, sends a launch notice,
 * then either creates the databases on a first start or loads the apps and upgrades them on a
 * later one. It then registers the loggers and starts navigation, Chromium and the ribbon runtime,
 * and starts the lifecycle on a background thread for a registered user, or after the setup
 * otherwise. The ribbon controller comes from CreateRibbonExtensibilityObject, which must have run
 * before Startup wires it to the runtime. Shutdown raises a shutdown event, waits for the apps
 * within a timeout, then stops the services it takes from the kernel.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Ninject;
using Ninject.Parameters;
using miriDor.Controller;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Commands;
using miriDor.Controller.API.Events;
using miriDor.Controller.API.StaticHandler;
using miriDor.Controller.Lifecycle;
using miriDor.Controller.Outlook;
using miriDor.Controller.Outlook.Events;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Controller.Upgrade;
using miriDor.Action;
using miriDor.Action.Trigger;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Modules;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.View.Chromium;
using miriDor.View.OutlookIntegration;

namespace miriDor
{
    /// <summary>
    /// The add-in class Outlook loads. Startup builds the kernel, creates or upgrades the databases,
    /// loads the apps and starts navigation, Chromium, the ribbon runtime and the lifecycle;
    /// Shutdown tells the apps and stops what Startup started.
    /// </summary>
    public partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        /// <summary>
        /// How long the apps may take to complete the shutdown event before Outlook closes.
        /// </summary>
        private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// One day, handed to the periodic trigger as 86400 seconds.
        /// </summary>
        private static readonly TimeSpan UpdateCheckPeriod = TimeSpan.FromDays(1);

        /// <summary>
        /// Stays null if Startup fails before the kernel is built, and Shutdown then does nothing.
        /// </summary>
        private IKernel kernel;
        /// <summary>
        /// Set by CreateRibbonExtensibilityObject; Startup only connects it to the runtime, the
        /// apps and the application context.
        /// </summary>
        private RibbonController ribbonController;

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            try
            {
                OutlookInfo.Initialize(this.Application);
                kernel = new StandardKernel(new MainInjectModule(this.Application));

                // Read before anything can create the database, so it tells a first start from a
                // later one; navigation gets the same flag.
                bool dbExists = File.Exists(Constants.MainDatabasePath);
                UserParameters userParameters = kernel.Get<UserParameters>();
                try
                {
                    // A first start sends the notice without user parameters. A failed notice is
                    // only logged, so the start goes on.
                    RestUtil.NotifyLaunch(dbExists ? userParameters : null);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Launch notice could not be sent", ex, LogLevel.enduser, Severity.warning);
                }

                AppFacade appFacade = kernel.Get<AppFacade>();
                if (!dbExists)
                {
                    CreateDatabases(userParameters, appFacade);
                }
                else
                {
                    // The apps are loaded before the version check, so migrations and the app
                    // upgrade run with them in place.
                    appFacade.LoadApps();
                    UpgradeIfNeeded(userParameters, appFacade);
                }

                // Secondary loggers are registered only now, so messages from the database and
                // upgrade steps reach only the primary logger.
                Logger.RegisterSecondaryLogger(kernel.Get<RemoteLogger>());
                // The resolved object is not kept; resolving it is the point of this line.
                kernel.Get<OutlookEntityEventHandler>();

                ChromiumController chromium = kernel.Get<ChromiumController>();
                Logger.RegisterSecondaryLogger(chromium);
                // A failure here is logged on its own, so Chromium, the ribbon and the lifecycle
                // still start.
                try
                {
                    kernel.Get<NavigationController>().Initialize(dbExists);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Navigation could not be started", ex, LogLevel.enduser, Severity.error);
                }
                chromium.Initialize();

                ribbonController.InitializeRuntime(kernel.Get<IRibbonRuntime>(), appFacade, kernel.Get<IApplicationContext>());

                StartLifecycle(userParameters);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("The add-in could not be started", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// First start: both databases, the initial data and the apps shipped in the apps folder,
        /// which are installed into the app cache as new (their install lifecycle runs on load).
        /// </summary>
        private void CreateDatabases(UserParameters userParameters, AppFacade appFacade)
        {
            // The data folder has to exist before either database file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Constants.MainDatabasePath));
            DatabaseGenerator generator = new DatabaseGenerator();
            generator.CreateDatabase(Constants.MainDatabaseName, Constants.MainDatabasePath);
            generator.CreateDatabase(Constants.MessageDatabaseName, Constants.MessageDatabasePath);
            generator.InitializeData(userParameters);
            // Storing the running version now makes the next start's UpgradeIfNeeded find the two
            // equal and skip the upgrade.
            userParameters[UserParameters.ClientVersion] = NativeUtil.GetMiriDorVersion();
            appFacade.SetupApps(Constants.AppsFolder);
        }

        /// <summary>
        /// A start with another version than the stored one runs the migrations bound for that
        /// step, re-installs the shipped apps and reports the new version.
        /// </summary>
        private void UpgradeIfNeeded(UserParameters userParameters, AppFacade appFacade)
        {
            string newVersion = NativeUtil.GetMiriDorVersion();
            string oldVersion = userParameters[UserParameters.ClientVersion];
            if (oldVersion == newVersion)
                return;

            Logger.Log("Upgrading from " + oldVersion + " to " + newVersion, LogLevel.enduser, false, Severity.info);
            // With no stored version, the backups and migrations are skipped, but the apps are
            // still re-installed and the version is stored.
            if (!String.IsNullOrEmpty(oldVersion))
            {
                // The old version fills the path placeholder, so each version gets its own backup;
                // a copy left from an earlier attempt is overwritten.
                File.Copy(Constants.MainDatabasePath, Constants.MainDatabaseBackupPath.Replace("{oldVersion}", oldVersion), true);
                File.Copy(Constants.MessageDatabasePath, Constants.MessageDatabaseBackupPath.Replace("{oldVersion}", oldVersion), true);
                // Version.Parse throws on a string that is not a version; that exception reaches
                // Startup's outer catch and the rest of the start is skipped.
                var upgrade = new UpgradeParameter { OldVersion = System.Version.Parse(oldVersion), NewVersion = System.Version.Parse(newVersion) };
                // The upgrade parameter goes along with the request, so the bindings can choose
                // migrations by the old and new version.
                foreach (IUpgradeMigration migration in kernel.GetAll<IUpgradeMigration>(upgrade))
                    migration.ExecuteMigration(UpgradeType.PostDbUpgrade);
            }
            appFacade.Upgrade(Constants.AppsFolder);
            // Stored only after the migrations and the app upgrade have finished; if either
            // throws, the old version stays and the next start tries again.
            userParameters[UserParameters.ClientVersion] = newVersion;
            try
            {
                // A failed report is only logged; the upgrade counts as done.
                RestUtil.UpdateLoginDetails(userParameters, newVersion, null);
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Login details could not be updated", ex, LogLevel.enduser, Severity.warning);
            }
        }

        /// <summary>
        /// A registered user boots; otherwise the post-install lifecycle runs once the setup has
        /// stored the account type.
        /// </summary>
        private void StartLifecycle(UserParameters userParameters)
        {
            VelvetoConfiguration configuration = kernel.Get<VelvetoConfiguration>();
            if (!configuration.IsSetupNecessary())
            {
                RunLifecycle(userParameters, LifecycleEvent.Boot);
                return;
            }
            // Nothing runs until the setup's confirmation succeeds; then the post-install
            // lifecycle runs instead of boot.
            configuration.SetupFinished += (s, args) => RunLifecycle(userParameters, LifecycleEvent.PostInstall);
        }

        private void RunLifecycle(UserParameters userParameters, LifecycleEvent lifecycleEvent)
        {
            // The lifecycle runs off Outlook's thread; as a background thread it does not keep the
            // process alive at exit.
            new Thread(() =>
            {
                try
                {
                    // Store eventing is started before the lifecycle event is handled.
                    kernel.Get<OutlookStoreEventProvider>().InitializeEventing();
                    // The account type string is handed to the controller's constructor as
                    // "accountType", which selects the strategy.
                    var lifecycle = kernel.Get<LifecycleController>(new ConstructorArgument("accountType", GetAccountType(userParameters)));
                    lifecycle.HandleLifecycleEvent(lifecycleEvent);
                    // Reached only when the lifecycle event went through; if it throws, no update
                    // check is scheduled.
                    ScheduleUpdater();
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Lifecycle " + lifecycleEvent + " could not be run", ex, LogLevel.enduser, Severity.error);
                }
            }) { IsBackground = true, Name = "Lifecycle" }.Start();
        }

        /// <summary>
        /// The self-update checks the server once the lifecycle has started the triggers; a check
        /// that fails is tried again a period later.
        /// </summary>
        private void ScheduleUpdater()
        {
            IActionManager actionManager = kernel.Get<IActionManager>();
            UpdaterAction updater = kernel.Get<UpdaterAction>();
            updater.Trigger = actionManager.BuildActionTrigger(new PeriodicalTrigger.Builder((int)UpdateCheckPeriod.TotalSeconds));
            actionManager.AddAction(updater);
        }

        /// <summary>
        /// The account type as the lifecycle bindings are named: the setup stores it; installs
        /// from before keep only the MAPI account type.
        /// </summary>
        private static string GetAccountType(UserParameters userParameters)
        {
            // A stored strategy value, such as "5", is returned as it is.
            string accountType = userParameters[UserParameters.UserAccountStoreType];
            if (!String.IsNullOrEmpty(accountType))
                return accountType;
            // Installs that kept only the MAPI type map it here: an ActiveSync account becomes
            // Syncable, so "5" is returned.
            var mapiType = (Redemption.rdoAccountType)int.Parse(userParameters[UserParameters.UserAccountType]);
            return ((int)VelvetoConfiguration.ToYclAccountType(mapiType)).ToString();
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            if (kernel == null)
                return;
            try
            {
                var args = new OutlookShutdownEventArgs();
                kernel.Get<IEventPublisher>().RaiseEvent(new OutlookShutdownEvent(args));
                // Polls every 100 ms for at most ShutdownTimeout; unfinished apps do not hold up
                // the rest of the shutdown.
                DateTime until = DateTime.Now + ShutdownTimeout;
                while (!args.IsFinished() && DateTime.Now < until)
                    Thread.Sleep(100);

                // All steps share one try block, so an exception in one stop skips every stop
                // after it.
                kernel.Get<JavascriptEngine>().Shutdown();
                kernel.Get<TriggerManager>().ShutDown();
                kernel.Get<CommandManager>().ShutDown();
                kernel.Get<IOutlookEventScheduler>().IsSchedulerThreadActive = false;
                kernel.Get<OutlookStoreEventProvider>().UninitializeEventing();
                kernel.Get<ChromiumController>().Shutdown();
                kernel.Get<NavigationController>().Shutdown();
                kernel.Get<NavigationControl>().CloseForm();
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error while shutting down", ex, LogLevel.enduser, Severity.error);
            }
            // Logged whether or not the shutdown steps failed.
            Logger.Log("Add-in shut down", LogLevel.enduser, false, Severity.info);
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // The new controller is kept in the field so Startup can hand it the runtime.
            ribbonController = new RibbonController();
            return ribbonController;
        }

        #region VSTO generated code

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
