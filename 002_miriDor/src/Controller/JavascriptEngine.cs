using Ninject;
using System;
using System.Collections.Generic;
using System.Linq;
using CefGlue;
using miriDor.Event.Core;
using miriDor.Controller.API.Core.Handler;
using miriDor.Utilities;
using miriDor.Action;
using miriDor.Controller.API;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Annotations;
using miriDor.Utilities.Logging;
using miriDor.Model.DataProvider;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Settings;
using miriDor.Model.Entities;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Authorizations;
using System.IO;
using miriDor.Controller.Events;
using miriDor.Controller.API.Events;

namespace miriDor.Controller
{
    internal class JavascriptEngine : IEventHandler
    {
        #region injected
        [Inject]
        public IActionManager ActionManager { get; set; }
        [Inject]
        public IEventPublisher EventPublisher { get; set; }
        public IJavascriptObjectMapper ObjectMapper { get; set; }
        #endregion

        #region contexts
        public Dictionary<int, IJavascriptContext> jsContexts;
        #endregion

        #region handlers
        private List<JavascriptHandler> entityHandler;
        private List<JavascriptHandler> staticHandler;
        #endregion

        #region dataProviders
        private IDataProvider dataProvider;
        #endregion

        #region apiBindings
        private AppFacade appFacade;
        #endregion

        #region apiConstants
        public const string LifecycleMethodInit = "init";
        public const string LifecycleMethodUpgrade = "upgrade";
        public const string LifecycleMethodLifecycle = "lifecycle";
        #endregion

        #region javascript properties
        public IJavascriptContext CurrentContext
        {
            get
            {
                if (CefV8Context.InContext() == false)
                {
                    // Outside V8 (app events raised on other threads, e.g. by the lifecycle's
                    // app state copy) the apps of the main page are meant: the context that
                    // holds the core app, or null before the page has loaded it.
                    return jsContexts.Values.FirstOrDefault(c => c.Apps.ContainsKey("velveto"));
                }
                // The context is keyed by the identifier of the browser that owns the V8 context
                // currently entered.
                int browser_id = CefV8Context.GetCurrentContext().GetBrowser().Identifier;
                if (jsContexts.ContainsKey(browser_id) == false)
                {
                    // A browser inside V8 but without a context from CreateContext is treated as
                    // an error rather than returning null.
                    throw new Exception("Current browser instance does not have a javascript context!");
                }
                return jsContexts[browser_id];
            }
        }
        public string CurrentAppNamespace
        {
            get
            {
                // Throws NullReferenceException when called outside a V8 context before the
                // main page has loaded the core app, because CurrentContext is null then.
                return CurrentContext.CurrentAppNamespace;
            }
        }

        public IJavascriptApp CurrentApp
        {
            get
            {
                // Throws KeyNotFoundException when the current namespace has no registered app.
                return CurrentContext.Apps[CurrentAppNamespace];
            }
        }

        public Dictionary<Type, JavascriptHandler> EntityHandler
        {
            get;
            private set;
        }
        #endregion

        #region controller management
        public bool LoadingActive { get; set; }
        public bool IsShuttingDown { get; set; }
        public int ActiveServerCalls
        {
            get
            {
                return safeCallCounter;
            }
        }
        public int ActiveBindingProcesses { get; set; }
        #endregion

        #region private properties
        private int safeCallCounter = 0;
        #endregion

        private bool velvetoLoaded=false;

        #region constructors and init routines
        public JavascriptEngine([EntityHandlerList] List<JavascriptHandler> entityHandler, [StaticHandlerList] List<JavascriptHandler> handler, [MainProvider] IDataProvider dataProvider, IJavascriptObjectMapper mapper, AppFacade appfacade)
        {
            // Save the local reference, as we need it later
            this.entityHandler = entityHandler;
            this.staticHandler = handler;

            // Create De-Serialization helper dictionary (only in controller)
            EntityHandler = JavascriptHandlerTypeUtil.GetEntityHandlerDictionary(entityHandler);

            // Save local provider reference and use it for handler
            this.dataProvider = dataProvider;

            // Save reference to mapper
            this.ObjectMapper = mapper;

            this.appFacade = appfacade;

            // create empty context dictionary
            this.jsContexts = new Dictionary<int, IJavascriptContext>();

            // iterate all known dynamic handlers
            foreach (JavascriptHandler jsHandler in entityHandler)
            {
                // this handler serves a type of object
                Type handlerType = (jsHandler as IObjectHandler).ObjectType;
                // add a prototype template for this object
                mapper.AddPrototypeTemplate(handlerType, new JavascriptPrototypeTemplate()
                {
                    Handler = jsHandler,
                    MethodNames = jsHandler.MethodMetadata.Keys.ToArray()
                });

                // Save reference of controller
                jsHandler.Controller = this;
            }

            // iterate all known static handlers
            foreach (JavascriptHandler jsHandler in handler)
            {
                // Save reference of controller
                jsHandler.Controller = this;
            }
        }

        public void InitEngine()
        {
            // Store the amount of active velveto apps
            ActiveBindingProcesses = appFacade.ActiveAppCount;

            // Register event for app load
            EventPublisher.RegisterEvent(EventType.AppLoad, this, Requirement.none);
            EventPublisher.RegisterEvent(EventType.AppUnload, this, Requirement.none);

        }
        #endregion

        #region engine control
        /// <summary>
        /// The indexer overwrites an existing context with the same id without clearing its apps or
        /// stack.
        /// </summary>
        public IJavascriptContext CreateContext(int id, string appNamespace = "velveto")
        {
            // Create new velveto javascript context
            JavascriptContext context = new JavascriptContext(appNamespace);

            // save context
            jsContexts[id] = context;

            // return it.
            return context;
        }



        public void RegisterExtensions()
        {
            // Get all known handlers but order them by api level
            var staticHandlerOrdered = staticHandler.OrderBy(h => h.APILevel).ToList();

            foreach (JavascriptHandler handler in staticHandlerOrdered)
            {
                // Register handlers as extensions for v8
                Cef.RegisterExtension(handler.APIPath, handler.GetExtensionScript(), handler);
            }
        }

        /// <summary>
        /// Reloads an app
        /// </summary>
        /// <returns></returns>
        public App ReloadApp(string appNamespace, bool synchronously = true)
        {
            // Get app from Database
            App app = appFacade.GetApp(appNamespace);

            // Check if app is existing
            if (CurrentContext.Apps.ContainsKey(appNamespace))
            {
                // Unload it if running
                this.UnloadApp(appNamespace, synchronously);
            }

            // Raise load event
            EventPublisher.RaiseEvent(new AppLoadedEvent(app));
            // Return it
            return app;
        }


        public void HandleEvent(AbstractEvent evt)
        {
            if (evt.EventType == EventType.AppLoad)
            {
                // Get app as first parameter
                App a = evt.EventArguments.GetArguments()[0] as App;
                // Event-driven loads always queue script loading instead of blocking.
                LoadAppScripts(a, false);
            }
            else if (evt.EventType == EventType.AppUnload)
            {
                // Get the app id which should be unloaded
                this.UnloadApp((evt.EventArguments.GetArguments()[0] as string), synchronously: false);
            }
        }

        public void LoadAppScripts(App app, bool synchronously = true)
        {
            // Every script is loaded through the velveto app's loadJsFile, so velveto must
            // already be registered in the current context. Otherwise the indexer throws.
            IJavascriptApp context = CurrentContext.Apps["velveto"];
            foreach (string path in app.scriptFiles)
            {
                if (synchronously)
                {
                    // The path is AppsFolder/appNamespace/path. For example, "main.js" for app "x"
                    // becomes AppsFolder\x\main.js.
                    context.ExecuteFunctionSynchronously("loadJsFile", app.appNamespace, Path.Combine(Constants.AppsFolder, app.appNamespace, path));
                }
                else
                {
                    context.ExecuteFunction("loadJsFile", app.appNamespace, Path.Combine(Constants.AppsFolder, app.appNamespace, path));
                }
            }
        }

        /// <summary>
        /// Unloads an app
        /// </summary>
        /// <param name="appNamespace">The appnamespace of the app which should be unloaded</param>
        /// <returns></returns>
        public void UnloadApp(string appNamespace, bool synchronously = true)
        {
            // Looked up before the existence check, so this throws whenever velveto is not
            // registered, even for an unknown namespace.
            IJavascriptApp context = CurrentContext.Apps["velveto"];

            // Check if app is existing
            if (CurrentContext.Apps.ContainsKey(appNamespace))
            {
                // Get app from Database
                App app = appFacade.GetApp(appNamespace);

                // Remove outlook ribbon (left menu panel)
                ActionManager.RemoveActionsOfNamespace(appNamespace);

                // Unsubscribe from all events
                EventPublisher.RemoveHandler((h) =>
                {
                    if (h is JavascriptApp && (h as JavascriptApp).Namespace == appNamespace)
                    {
                        return true;
                    }
                    return false;
                });

                // Iterate all app js files
                foreach (string script in app.scriptFiles)
                {
                    // Remove the script file of the app
                    if (synchronously)
                    {
                        // removeJSFile receives only the bare script name, not the combined path
                        // used when loading.
                        context.ExecuteFunctionSynchronously("removeJSFile", script, "js");
                    }
                    else
                    {
                        context.ExecuteFunction("removeJSFile", script, "js");
                    }
                }
                // Removed from Apps last. Until then the namespace still counts as loaded for
                // ReloadApp and GetJavascriptApp.
                CurrentContext.Apps.Remove(appNamespace);
            }
        }

        public IJavascriptApp GetJavascriptApp(string appNamespace)
        {
            if(!CurrentContext.Apps.ContainsKey(appNamespace))
            {
                throw new ArgumentException(String.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
            }
            return CurrentContext.Apps[appNamespace];
        }

        public IJavascriptExecutable[] GetHookRegistrations(JavascriptHook hook)
        {
            List<IJavascriptExecutable> executables = new List<IJavascriptExecutable>();
            // Only apps registered in the current browser's context are consulted. The order of
            // the result follows the dictionary's key order.
            foreach(string key in CurrentContext.Apps.Keys)
            {
                if(CurrentContext.Apps[key].UsesJavascriptHook(hook))
                    executables.Add(CurrentContext.Apps[key].GetExecutableHook(hook));
            }
            return executables.ToArray();
        }

        public IJavascriptExecutable GetLifecycleMethod(string appNamespace, string lifecycleMethod)
        {
            // Existence is checked against the database, not the context. An existing app that is
            // not loaded makes the indexer below throw KeyNotFoundException.
            if(!appFacade.IsAppExisting(appNamespace))
            {
                throw new ArgumentException(String.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
            }
            return CurrentContext.Apps[appNamespace].GetExecutableFunction(lifecycleMethod);
        }
        public void InitializeJavascriptApp(string appNamespace, IJavascriptApp jsApp)
        {
            try
            {
                // Load Javascript App 
                App app = LoadJavascriptApp(appNamespace, jsApp);
                // A null result means the app exists but is not fully authorized. It is not
                // registered in the context, and no hooks or events run for it.
                if (app == null)
                    return;

                // Let the app initiate
                if (app.active || app.appNamespace.Equals("velveto"))
                {
                    // Captured before the install branch clears WasInstalled, so
                    // AppInitializedEvent still reports a fresh install after the flag is reset.
                    bool freshInstall = app.WasInstalled;
                    try
                    {
                        
                        // Check if app was just installed and has a lifecycle method
                        if (freshInstall && jsApp.ValidateFunctionName(JavascriptEngine.LifecycleMethodLifecycle))
                        {
                            // Execute the install method
                            HandleLifecycleEvent(appNamespace, AppLifecycle.Install);

                            // Reset install bit in database
                            app.WasInstalled = false;
                        }
                        // Check if app was freshly upgraded and has an upgrade method
                        else if (app.WasUpdated && jsApp.ValidateFunctionName(JavascriptEngine.LifecycleMethodUpgrade))
                        {
                            // Execute the uprade method
                            jsApp.ExecuteFunctionSynchronously(JavascriptEngine.LifecycleMethodUpgrade, app.OldVersion, app.version);
                            Logger.Log("App " + appNamespace + " upgraded to " + app.version, LogLevel.enduser, false, miriDor.Utilities.Logging.Severity.info, "velveto");

                            // Reset upgrade bit in database
                            app.WasUpdated = false;
                        } else if (app.WasUpdated && jsApp.ValidateFunctionName(JavascriptEngine.LifecycleMethodLifecycle))
                        {
                            HandleLifecycleEvent(appNamespace, AppLifecycle.Upgrade, app.OldVersion, app.version);

                            // Reset upgrade bit in database
                            app.WasUpdated = false;
                        }

                        // Call the init method
                        jsApp.ExecuteFunctionSynchronously(JavascriptEngine.LifecycleMethodInit);
                        Logger.Log("App " + appNamespace + " initialized", LogLevel.enduser, false, miriDor.Utilities.Logging.Severity.info, "velveto");

                        // Check if app defined ribbon and create it if so
                        CreateAppRibbon(jsApp);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWithException("Error while initializing app " + appNamespace + ".", e, LogLevel.enduser, miriDor.Utilities.Logging.Severity.error);
                    }
                    // Set even when the velveto init above threw, because the exception is caught
                    // and logged. WaitForVelvetoLoad therefore ends after a failed init as well
                    // as a successful one.
                    if (app.appNamespace.Equals("velveto"))
                    {
                        velvetoLoaded = true;
                    }
                    // Raise load event, so other apps could enhance functional part of this app
                    EventPublisher.RaiseEvent(new AppInitializedEvent(app, freshInstall));
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on every path, including the early return for an unauthorized app and any
                // rethrown exception. This makes each call consume exactly one of the slots
                // counted from ActiveAppCount in InitEngine. Moving the decrement elsewhere leaves
                // the count too high or too low for anything waiting on it.
                ActiveBindingProcesses--;
            }
        }

        public void WaitForVelvetoLoad()
        {
            // Polls every 100 ms on the calling thread. IsShuttingDown, set by Shutdown, is the
            // only other exit, so this never returns if velveto never loads and shutdown never
            // starts.
            while(!velvetoLoaded && !IsShuttingDown)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public void HandleLifecycleEvent(string appNamespace, AppLifecycle lifecycle, params object[] param)
        {
            IJavascriptApp jsApp = GetJavascriptApp(appNamespace);
            // Silently does nothing for apps without a lifecycle function. Callers cannot tell
            // whether the hook ran.
            if (!jsApp.ValidateFunctionName(LifecycleMethodLifecycle))
                return;
            // Builds the lifecycle call as (lifecycle, param...). For example, Upgrade with
            // ("1.0", "1.1") becomes [Upgrade, "1.0", "1.1"]. With no params the array holds only
            // the lifecycle value.
            object[] lifecycleArguments = new object[param.Length + 1];
            lifecycleArguments[0] = lifecycle;
            for (int i = 1; i < lifecycleArguments.Length; i++)
            {
                lifecycleArguments[i] = param[i - 1];
            }
            jsApp.ExecuteFunctionSynchronously(JavascriptEngine.LifecycleMethodLifecycle,lifecycleArguments);
        }

        /// <summary>
        /// Gets called on first apps load
        /// </summary>
        /// <returns></returns>
        public App LoadJavascriptApp(string appNamespace, IJavascriptApp jsApp)
        {
            #region preparation
            if(!appFacade.IsAppExisting(appNamespace))
            {
                throw new ArgumentException(string.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
            }
            // Get app from DB
            App app = appFacade.GetApp(appNamespace);
            // Check if app is authorized
            if (!app.IsAuthorized)
            {
                Logger.Log("Provided app " + app.title + " is not fully authorized yet!", LogLevel.enduser, false, miriDor.Utilities.Logging.Severity.warning, "velveto");
                return null;
            }
            // check if init method exists
            jsApp.ValidateFunctionName(JavascriptEngine.LifecycleMethodInit);
            #endregion
            #region authorization
            // Check if App is authorizable
            if (app.authorizations.Count > 0 && jsApp is Authorizable)
            {
                // Cast it
                Authorizable authApp = jsApp as Authorizable;
                foreach (AppAuthorization auth in app.authorizations)
                {
                    // Grant authorization
                    authApp.GrantAuthorization(JavascriptAuthorization.FromEntity(auth));
                }
            }
            #endregion
            #region registration
            // Save it to the javascript context
            CurrentContext.Apps[appNamespace] = jsApp;
            #endregion
            // Return App
            return app;
        }

        /// <summary>
        /// Creates the ribbon for a loaded javascript app
        /// </summary>
        /// <param name="app">The javascript app</param>
        private void CreateAppRibbon(IJavascriptApp app)
        {
            // Check if app overrides method
            if(app.UsesJavascriptHook(JavascriptHook.CreateRibbons))
            {
                // Create container
                IJavascriptExecutable jsRibbon = app.GetExecutableHook(JavascriptHook.CreateRibbons);
                jsRibbon.ExecuteSynchronously(new RibbonFactoryContainer());
                Logger.Log("App " + app.Namespace + " created ribbon", LogLevel.enduser, false, miriDor.Utilities.Logging.Severity.info, "velveto");
            }
        }
        #endregion

        #region internal access methods

        public void NotifyWebRequestStart()
        {
            // Interlocked keeps the counter exact when server calls start and finish on different
            // threads. Every start must be matched by one finish, or ActiveServerCalls stays off
            // by one.
            System.Threading.Interlocked.Increment(ref safeCallCounter);
        }

        public void NotifyWebRequestFinish()
        {
            System.Threading.Interlocked.Decrement(ref safeCallCounter);
        }

        #endregion

        #region reloading
        /// <summary>
        /// Only the current browser's context is reset. Other entries in jsContexts keep their
        /// apps.
        /// </summary>
        public void ResetAppRuntimeLoad()
        {
            // Remove outlook ribbon (left menu panel)
            foreach (string appNamespace in CurrentContext.Apps.Keys)
            {
                ActionManager.RemoveActionsOfNamespace(appNamespace);
            }

            // Clear old apps
            CurrentContext.Apps.Clear();

            CurrentContext.ClearStack();

            appFacade.Reset();
        }
        #endregion

        #region shutdown
        internal void Shutdown()
        {
            IsShuttingDown = true;
        }
        #endregion

        #region context api
        internal IJavascriptContext GetContext(int id)
        {
            if (jsContexts.ContainsKey(id))
            {
                return jsContexts[id];
            } else
            {
                return null;
            }
        }

        internal void FreeContext(int id)
        {
            // Throws KeyNotFoundException for an unknown id, unlike GetContext, which returns
            // null.
            jsContexts[id].ClearStack();
            jsContexts[id].Apps.Clear();
            jsContexts.Remove(id);
        }
        #endregion
    }

    internal class ContextStackElement
    {
        public string AppNamespace { get; set; }
        public Dictionary<ContextStackStorageKey, object> Storage { get; set; }
    }
}
