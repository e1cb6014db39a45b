/*
 * Wires the add-in's object graph into a Ninject kernel, starting from the Outlook Application
 * instance handed to the constructor. Load registers managers, the two SQLite data providers, the
 * JavaScript handler sets, the Outlook indexers and event classes, lifecycle strategies, upgrade
 * migrations and the Chromium view classes. Most bindings are singletons, so every consumer shares
 * one instance, while factories and a few helpers are transient and built fresh on each request.
 * Several interfaces have more than one binding and are meant to be injected as collections, and
 * some of those are split into groups by an attribute on the injection target.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Ninject;
using Ninject.Modules;
using Ninject.Parameters;
using miriDor.Action;
using miriDor.Action.Conditions;
using miriDor.Controller;
using miriDor.Controller.ApplicationState;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Commands;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.EntityHandler;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.StaticHandler;
using miriDor.Controller.API.Mapper;
using miriDor.Controller.API.Oauth;
using miriDor.Controller.Lifecycle;
using miriDor.Controller.Outlook;
using miriDor.Controller.Outlook.Events;
using miriDor.Controller.Outlook.Indexing;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Controller.Strategies;
using miriDor.Controller.Upgrade;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Settings;
using miriDor.Utilities.Logging;
using miriDor.View.Chromium;
using miriDor.View.OutlookIntegration;

namespace miriDor.Modules
{
    /// <summary>
    /// Ninject calls Load when the module is loaded into a kernel, so the Outlook application must
    /// be passed in through the constructor before that happens.
    /// </summary>
    internal class MainInjectModule : NinjectModule
    {
        /// <summary>
        /// Load reads this value once and hands it to the provider, so setting it after Load has
        /// run does not change what the kernel resolves.
        /// </summary>
        public Application outlookApp { get; set; }

        public MainInjectModule(Application outlookApp)
        {
            this.outlookApp = outlookApp;
        }

        public override void Load()
        {
            // No scope is set, so every request for Application goes through the provider built
            // here.
            Bind<Application>().ToProvider(new OutlookApplicationProvider(outlookApp));

            //Managers
            Bind<ConditionManager>().ToSelf().InSingletonScope();
            // This binding and the next bind the same type twice, so consumers should take all
            // conditions as a collection; Ninject throws when a single Condition is requested and
            // more than one binding matches.
            Bind<Condition>().To<ConditionExchangeConnected>().InSingletonScope();
            Bind<Condition>().To<ConditionInternetConnected>().InSingletonScope();
            Bind<TriggerManager>().ToSelf().InSingletonScope();
            // A multi-service binding: requests for the interface and for the concrete class both
            // return the same singleton ActionManager.
            Bind<IActionManager, ActionManager>().To<ActionManager>().InSingletonScope();
            Bind<UserParameters>().ToSelf().InSingletonScope();
            Bind<IEventPublisher>().To<EventPublisher>().InSingletonScope();

            // Both IDataProvider bindings are conditional on an attribute on the injection target,
            // so a target with neither attribute matches no binding. Each binding keeps its own
            // singleton, which gives one provider per database file.
            Bind<IDataProvider>().ToMethod(ctx => { return new PocoDataProvider(new SQLiteFileConnectionProvider(Constants.MainDatabasePath)); }).WhenTargetHas<MainProviderAttribute>().InSingletonScope();    //main database provider
            Bind<IDataProvider>().ToMethod(ctx => { return new PocoDataProvider(new SQLiteFileConnectionProvider(Constants.MessageDatabasePath)); }).WhenTargetHas<MessageProviderAttribute>().InSingletonScope(); //message database provider

            Bind<RemoteLogger>().ToSelf().InSingletonScope();

            //javascript handler
            Bind<JavascriptHandler>().To<ContactEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            // Every binding in this group applies only to targets marked with
            // EntityHandlerListAttribute, so a handler collection with that mark gets exactly this
            // set. A new entity handler must be added here with the same condition, or it will not
            // appear in that list.
            Bind<JavascriptHandler>().To<ListEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<PostEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<AppEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<FeedEntryEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<OutlookTaskEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<OutlookCalendarItemEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<PageEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<RequireContainerEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<CommandEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<OutlookMailEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<RibbonFactoryContainerHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<EmailAttachmentHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<FileHandleEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<OutlookShutdownEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<FolderHandleEntityHandler>().WhenTargetHas<EntityHandlerListAttribute>().InSingletonScope();

            // A second, separate handler set: only targets marked with StaticHandlerListAttribute
            // receive these bindings, and they never mix with the entity handler set above.
            Bind<JavascriptHandler>().To<VelvetoHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<ContactHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<ListHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<NotificationHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<PostHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<FeedHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<AppHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<SetupHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<SettingHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<OutlookHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<OutlookTaskHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<OutlookMailHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<OutlookCalendarHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<FileHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<StoreHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<UtilHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<AlertHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<CommandHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<VelvetoInternalHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();
            Bind<JavascriptHandler>().To<DialogHandler>().WhenTargetHas<StaticHandlerListAttribute>().InSingletonScope();

            //javascript apis
            Bind<JavascriptAppFactory>().ToSelf();
            // The app factory on the line above has no scope and is created fresh on each request,
            // while the two facades here are shared.
            Bind<AppFacade>().ToSelf().InSingletonScope();
            Bind<StoreFacade>().ToSelf().InSingletonScope();
            Bind<IJavascriptObjectMapper>().To<NativeObjectMapper>().InSingletonScope();
            // Only one ICustomObjectMapper is bound, so it can be injected as a single instance.
            Bind<ICustomObjectMapper>().To<RibbonNodeMapper>().InSingletonScope();
            Bind<ITrackedObjectRegistry>().To<TrackedObjectRegistry>().InSingletonScope();

            Bind<IRibbonRuntime>().To<RibbonNodeRuntime>().InSingletonScope();


            //Outlook
            Bind<BaseIndexerAction>().To<EmailIndexerAction>().InSingletonScope();
            // Together with the binding above, there are four indexer actions under
            // BaseIndexerAction, intended to be injected as a collection.
            Bind<BaseIndexerAction>().To<CalendarIndexerAction>().InSingletonScope();
            Bind<BaseIndexerAction>().To<TaskIndexerAction>().InSingletonScope();
            Bind<BaseIndexerAction>().To<FolderIndexerAction>().InSingletonScope();
            Bind<IApplicationContext>().To<OutlookController>().InSingletonScope();
            Bind<IEmailAddressRepository>().To<BufferedEmailAddressRepository>().InSingletonScope();
            Bind<NavigationControl>().ToSelf().InSingletonScope();
            Bind<VelvetoConfiguration>().ToSelf().InSingletonScope();
            Bind<OutlookEntityEventHandler>().ToSelf().InSingletonScope();
            Bind<OutlookStoreEventProvider>().ToSelf().InSingletonScope();
            // The event and queue factories are transient, while the job queue and scheduler below
            // are shared singletons.
            Bind<OutlookEventFactory>().ToSelf();
            Bind<OutlookEventQueueFactory>().ToSelf();
            Bind<OutlookIndexerJobQueue>().ToSelf().InSingletonScope();
            // Requests for the interface and for the concrete scheduler both resolve to one shared
            // instance.
            Bind<IOutlookEventScheduler, OutlookEventScheduler>().To<OutlookEventScheduler>().InSingletonScope(); ;

            //Lifecycle
            Bind<LifecycleController>().ToMethod(ctx =>
            {
                // A caller must pass exactly one parameter named "accountType" to Get. If it is
                // missing, param is null and the next line throws. If two share the name,
                // SingleOrDefault throws.
                IParameter param = ctx.Parameters.SingleOrDefault(p => p.Name == "accountType");
                // The value is expected to be a string holding the account type's integer form,
                // because that is how the strategy factories below are named.
                string accountType = (string) param.GetValue(ctx, ctx.Request.Target);
                // This is a named lookup against the bindings at 142 to 147. A value with no
                // matching name makes Ninject throw an activation error. Because the controller is
                // a singleton, the account type from the first resolution decides its factory for
                // the rest of the kernel's life.
                var factory = ctx.Kernel.Get<ILifecycleStrategyFactory>(accountType);
                var stateManager = ctx.Kernel.Get<IStateManager>();
                var eventPublisher = ctx.Kernel.Get<IEventPublisher>();
                
                return new LifecycleController(factory, stateManager, eventPublisher);
            }).InSingletonScope();
            // Names are the enum's integer value converted with ToString, so a caller must pass
            // that numeric string, not the enum member's name. EWS, Exchange and IMAP get
            // SyncedStrategyFactory; POP3, Other and Syncable get SimpleStrategyFactory.
            Bind<ILifecycleStrategyFactory>().To<SyncedStrategyFactory>().Named(((int)YclAccountType.EWS).ToString());
            Bind<ILifecycleStrategyFactory>().To<SyncedStrategyFactory>().Named(((int)YclAccountType.Exchange).ToString());
            Bind<ILifecycleStrategyFactory>().To<SyncedStrategyFactory>().Named(((int)YclAccountType.IMAP).ToString());
            Bind<ILifecycleStrategyFactory>().To<SimpleStrategyFactory>().Named(((int)YclAccountType.POP3).ToString());
            Bind<ILifecycleStrategyFactory>().To<SimpleStrategyFactory>().Named(((int)YclAccountType.Other).ToString());
            Bind<ILifecycleStrategyFactory>().To<SimpleStrategyFactory>().Named(((int)YclAccountType.Syncable).ToString());

            // Bound without a scope, so each request builds a new instance.
            Bind<TemplateLifecycleMethods>().ToSelf();

            Bind<IUpgradeMigration>().To<Migration03To04>().WhenUpgrade(System.Version.Parse("0.3.0.0"), System.Version.Parse("0.4.0.0"), VersionPart.MajorMinor);
            Bind<IUpgradeMigration>().To<Migration04DeleteBugtracker>().WhenUpgrade(System.Version.Parse("0.4.0.0"), System.Version.Parse("0.4.0.0"), VersionPart.MajorMinor);
            Bind<IUpgradeMigration>().To<MigrationFromBeta>().WhenUpgrade(System.Version.Parse("0.4.0.0"), System.Version.Parse("1.0.0.0"), VersionPart.MajorMinor);

            //Strategy
            Bind<IStateManager>().To<StateManager>().InSingletonScope();
            // IState has only this one binding here.
            Bind<IState>().To<InternetConnectedState>().InSingletonScope();
            Bind<IMapiProvider>().To<MAPISessionProvider>().InSingletonScope();
            // Strategies are transient; each request creates a new EmailStrategy.
            Bind<IStrategy>().To<EmailStrategy>();

            //command
            Bind<CommandManager>().ToSelf().InSingletonScope();
            // Unlike the shared CommandManager, the queue factory is transient.
            Bind<CommandQueueFactory>().ToSelf();

            //OAuth
            Bind<OAuthFacade>().ToSelf().InSingletonScope();

            //Chromium
            Bind<NavigationController, INavigationHandler>().To<NavigationController>().InSingletonScope();
            // The controller serves both as itself and as INavigationHandler, backed by one
            // singleton.
            Bind<ChromiumController>().ToSelf().InSingletonScope();
            // Binding the engine to its own type as a singleton means every component gets the
            // same JavaScript engine.
            Bind<JavascriptEngine>().To<JavascriptEngine>().InSingletonScope();
            Bind<DialogSchemeHandlerFactory>().ToSelf().InSingletonScope();
        }
    }
}
