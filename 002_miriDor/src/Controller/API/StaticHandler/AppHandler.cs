/*
 * Exposes app management to scripts. It lets them load and look up apps, install and update them
 * from the store, push and pop app namespaces on the script context, call app functions, and query
 * or invalidate OAuth tokens. Calls are forwarded to the app, store and OAuth facades, the
 * controller and the data context; state is kept in those objects and in the controller's current
 * context. Its JavascriptBinding and EventBinding attributes bind these methods to "velveto.app"
 * and map its event names to event types. EnterContext and LeaveContext must be called in matching
 * pairs.
 */
using CefGlue;
using Ninject;
using System;
using System.Linq;
using System.Linq.Expressions;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Exceptions;
using miriDor.Controller.API.Oauth;
using miriDor.Controller.Events;
using miriDor.Controller.Outlook.Ribbon;
using miriDor.Event.Core;
using miriDor.Model.ApiEntities;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.StaticHandler
{
    /// <summary>
    /// Script API exposed as velveto.app. Methods without NeedsAuthorization can be called by any
    /// loaded app.
    /// </summary>
    [JavascriptBinding("velveto.app")]
    [EventBinding("appInit", EventType.AppInitialized)]
    [EventBinding("appUnload", EventType.AppUnload)]
    [EventBinding("oAuthSuccess", EventType.OAuthSuccessful)]
    internal class AppHandler : JavascriptHandler, INativeHandler
    {
        /// <summary>
        /// Builds script app objects from the JS object an app passes to load.
        /// </summary>
        private JavascriptAppFactory appFactory;
        /// <summary>
        /// Publishes events such as AppLoadedEvent to the rest of the application.
        /// </summary>
        private IEventPublisher changeHandler;
        /// <summary>
        /// Downloads app packages from the store for install and update.
        /// </summary>
        private StoreFacade storeFacade;
        private AppFacade appFacade;
        /// <summary>
        /// Requests authorization URLs and invalidates tokens for app OAuth services.
        /// </summary>
        private OAuthFacade oAuthFacade;
        
        /// <summary>
        /// Set by Ninject property injection after construction, not through the constructor.
        /// </summary>
        [Inject]
        public IRibbonRuntime ribbonRuntime { get; set; }


        public AppHandler(JavascriptAppFactory appFactory, IEventPublisher changeHandler, StoreFacade storeFacade, AppFacade appFacade, OAuthFacade oAuthfacade)
        {
            this.appFactory = appFactory;
            this.changeHandler = changeHandler;
            this.storeFacade = storeFacade;
            this.appFacade = appFacade;
            this.oAuthFacade = oAuthfacade;
   
        }

        /// <summary>
        /// Loads given App with an App JS Object
        /// </summary>
        /// <param name="nameSpace"></param>
        /// <param name="appObject"></param>
        [JavascriptMethod("load", MethodExecution.Synchronized)]
        public void LoadApp(string nameSpace, CefV8Value appObject)
        {
            // Only ArgumentException is turned into an APIException for the script; other
            // exceptions from the factory or controller propagate unchanged.
            try
            {
                Logger.Log("App " + nameSpace + " loading", LogLevel.enduser, false, Severity.info);
                var app = appFactory.GetJavascriptApp(nameSpace, ObjectMapper, appObject, Controller.CurrentContext);
                Controller.InitializeJavascriptApp(nameSpace, app);
                Logger.Log("App " + nameSpace + " loaded", LogLevel.enduser, false, Severity.info);

            }
            catch (ArgumentException ex)
            {
                throw new APIException(ex.Message);
            }
        }

        [JavascriptMethod("get", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public App GetApp(string appNamespace)
        {
            // An unknown namespace gives null to the script instead of an error.
            if (this.appFacade.IsAppExisting(appNamespace))
            {
                return this.appFacade.GetApp(appNamespace);                
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Enters a given app namespace into stack context
        /// Call this method before DataSets in Appscripts
        /// </summary>
        /// <param name="appNamespace"></param>
        /// <returns></returns>
        [JavascriptMethod("enterContext", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public string EnterContext(string appNamespace)
        {
            // Pushes the namespace before the token is stored, so the ManualContext lands on the
            // stack level that this EnterApp created.
            this.Controller.CurrentContext.EnterApp(appNamespace);
            // The token is the current local time in ticks as a string; LeaveContext must receive
            // the same string back.
            string token = DateTime.Now.Ticks.ToString();
            ManualContext ctx = new ManualContext();
            ctx.Token = token;
            ctx.AppNamespace = appNamespace;
            this.Controller.CurrentContext.StoreObjectToStackContext(ContextStackStorageKey.ManualContext, ctx);
            return token;
        }

        [JavascriptMethod("leaveContext", MethodExecution.Synchronized)]        
        public void LeaveContext(string token)
        {            
            // Reads the ManualContext stored under its key from the current stack context and pops
            // the app only when the token matches, so calls must unwind in the reverse order of
            // EnterContext.
            ManualContext other = (ManualContext)this.Controller.CurrentContext.GetObjectFromStackContext(ContextStackStorageKey.ManualContext);
            if (other.Token == token)
            {
                this.Controller.CurrentContext.LeaveApp(other.AppNamespace);                
            }
            else
            {
                throw new APIException("velveto.app.leaveContext: Token does not match the current stack level. Make sure to call leaveContext in the correct order");
            }
        }

        [JavascriptMethod("install", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public App InstallApp(StoreApp app)
        {            
            // Download, install, authorize and activate run in this order, so a newly installed
            // app is usable at once; if any step throws, the later steps are skipped.
            var resultFile = storeFacade.DownloadApp(app);            
            var localApp = appFacade.InstallApp(resultFile);
            appFacade.AuthorizeApp(localApp.appNamespace);
            appFacade.ActivateApp(localApp.appNamespace);
            return localApp;
        }

        [JavascriptMethod("update", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public App UpdateApp(StoreApp app)
        {
            // An update installs over the existing app without re-authorizing or re-activating it.
            // It then drops the app's ribbon nodes before reloading, so the reload registers them
            // again.
            var resultFile = storeFacade.DownloadApp(app);            
            var localApp = appFacade.InstallApp(resultFile);
            ribbonRuntime.UnregisterInstanceNodes(localApp.appNamespace);
            Controller.ReloadApp(localApp.appNamespace, true);
            return localApp;
        }

        [JavascriptMethod("all", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public App[] ListApps()
        {
            
            return this.appFacade.GetApps();
        }

        [JavascriptMethod("reportLoadError", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public void reportLoadError(string error)
        {
            // Lowers the controller's count of running binding processes by one, so a failed load
            // still counts as finished.
            Controller.ActiveBindingProcesses -= 1;
            Logger.Log(error, LogLevel.enduser, false, Severity.error);
        }

        /// <summary>
        /// Call a function by its method, must be a function in the window object e.g. onSettingsClick        
        /// </summary>
        /// <param name="method"></param>
        [JavascriptMethod("callFunctionName", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public void CallFunctionName(string nameSpace, string method, CefV8Value parameters)
        {
            // An unknown lifecycle method is ignored silently. The single CefV8Value is passed as
            // the only argument, so the script function receives the parameters object as its
            // first argument.
            var handler = Controller.GetLifecycleMethod(nameSpace, method);
            if (handler != null)
            {
                handler.ExecuteSynchronously(parameters);
            }
        }

        /// <summary>
        /// Call a function by its value
        /// </summary>
        /// <param name="method"></param>
        [JavascriptMethod("callFunction", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public void CallFunction(string nameSpace, CefV8Value method)
        {
            // Wraps the passed function under the given namespace and calls it synchronously with
            // no arguments.
            var handler = this.ObjectMapper.CreateJavascriptFunction(nameSpace, method, Controller.CurrentContext);
            if (handler != null)
            {
                handler.ExecuteSynchronously(new object[] {});
            }
        }

        [JavascriptMethod("getUpdates", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public void GetAppUpdates(CefV8Value successCbk)
        {
        }

        [JavascriptMethod("getOAuthUrlAsync", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public void GetOAuthUrlAsync(string appNamespace, string serviceName, CefV8Value urlCallback, CefV8Value successCallback)
        {
            // Both callbacks are wrapped under the "velveto" namespace, so they run as that
            // namespace rather than as the requesting app.
            var request = new OauthUrlRequest() { AppNamespace = appNamespace, ServiceName = serviceName,
                                UrlCallback = ObjectMapper.CreateJavascriptFunction("velveto", urlCallback, Controller.CurrentContext),
                                SuccessCallback = ObjectMapper.CreateJavascriptFunction("velveto", successCallback, Controller.CurrentContext)
            };

            // The request runs on a separate thread so the script call returns at once; a failure
            // is only logged, and this method itself never invokes either callback.
            var runner = new SecureThread(() =>
            {
                try
                {
                    this.oAuthFacade.RequestOAuthAuthorizationUrl(this.appFacade.GetApp(appNamespace), request);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error while requesting OAuth url.. ", ex, LogLevel.enduser, Severity.error);
                }                
            });

            runner.Start();
        }

        [JavascriptMethod("hasValidOAuthToken", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public bool HasValidOAuthToken(string appNamespace, string serviceName)
        {
            var res = DataContext.Fetch<AppOauthService>(s => s.appNamespace == appNamespace && s.serviceName == serviceName);
            // Exactly one stored service must match; zero or duplicate records are logged as an
            // invalid parameter and count as not authorized.
            if(res.Count == 1)
            {
                var service = res.First();
                // An empty or whitespace access token counts as not authorized, whatever its
                // expiration date.
                if(String.IsNullOrWhiteSpace(service.accessToken))
                {
                    return false;
                }
                // A token expiring exactly now already counts as expired. The expiry is kept in UTC.
                if(service.accessTokenExpirationDate <= SystemTime.Now().ToUniversalTime())
                {
                    return false;
                }
                return true;
            }
            else
            {
                Logger.Log("Invalid parameter. OAuth Service " + serviceName + " for app " + appNamespace + " does not exist", LogLevel.enduser, false, Severity.error);
                return false;
            }
            
        }

        /// <summary>
        /// No authorization attribute here: the check always uses the current app namespace, so a
        /// script can only ask about its own services.
        /// </summary>
        [JavascriptMethod("isOAuthed", MethodExecution.Synchronized)]
        public bool HasValidOAuthToken(string serviceName)
        {
            return this.HasValidOAuthToken(this.Controller.CurrentAppNamespace, serviceName);
        }

        [JavascriptMethod("invalidateAppOAuthToken", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public void InvalidateOAuthToken(string appNamespace, string serviceName)
        {
            var res = this.oAuthFacade.InvalidateOAuthToken(appNamespace, serviceName);
            // When the facade reports failure, the user gets an error alert whose action is a
            // native function backed by OAuthAlertCallback.
            if (!res)
            {
                var action = new CustomAction() { appNamespace = appNamespace };
                action.eventHandler = CefV8Value.CreateFunction("onAlertOauthClick", new OAuthAlertCallback(Controller));
                AlertHandler.RaiseAlert(new miriDor.Controller.API.Entities.Alert() { action = action, message = "Access for app " + this.appFacade.GetApp(appNamespace).title + " expired. Please authenticate in settings menu!", type = AlertType.error });
            }
        }

        /// <summary>
        /// Same restriction as isOAuthed: the namespace comes from the current app, not from the
        /// script.
        /// </summary>
        [JavascriptMethod("invalidateOAuthToken", MethodExecution.Synchronized)]
        public void InvalidateOAuthToken(string serviceName)
        {
            this.InvalidateOAuthToken(Controller.CurrentAppNamespace, serviceName);
        }

        [JavascriptMethod("getOAuthServiceNames", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public string[] GetOAuthServiceNames(string appNamespace)
        {
            var services = DataContext.Fetch<AppOauthService>(s => s.appNamespace == appNamespace);
            // Returns an empty array rather than null when the app has no OAuth services.
            if (services.Count == 0)
            {
                return new string[] { };
            }
            else
            {
                // Names are added in the order the data context returns the records, and
                // duplicates are kept.
                var result = new System.Collections.Generic.List<string>(services.Count);
                foreach (AppOauthService service in services)
                {
                    result.Add(service.serviceName);
                }
                return result.ToArray();                
            }
        }
        

        [JavascriptMethod("raiseAppLoaded", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public void RaiseAppLoaded(string appNamespace)
        {
            // First() throws InvalidOperationException when no app with that namespace is stored,
            // so no event is raised for an unknown namespace.
            var app = DataContext.Fetch<Model.Entities.App>(a => a.appNamespace == appNamespace).First();
            changeHandler.RaiseEvent(new AppLoadedEvent(app));
        }

        [JavascriptMethod("isHookRegistered", MethodExecution.Synchronized)]
        public bool IsHookRegistered(string appNamespace, string hook)
        {
            try
            {
                var app = this.Controller.GetJavascriptApp(appNamespace);
                // Enum.Parse is case-sensitive here and throws for an unknown hook name. That
                // exception, and one from a missing app or function, is caught below and returns
                // false.
                var hookValue = (JavascriptHook)Enum.Parse(typeof(JavascriptHook), hook);
                // The result itself is not used; the lookup completing without an exception is
                // what counts as registered.
                var function = app.GetExecutableFunction(hookValue.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [JavascriptMethod("getCurrentAppNamespace", MethodExecution.Synchronized)]
        public string GetCurrentAppNamespace()
        {
            return this.Controller.CurrentAppNamespace;
        }

        [JavascriptMethod("hasHigherVersion", MethodExecution.Synchronized)]
        public bool HasHigherVersion(string oldVersion, string newVersion)
        {
            // Both strings are parsed with Version.FromString; the result is true when the old
            // version is lower than the new one according to IsLower.
            var oldv = miriDor.Settings.Version.FromString(oldVersion);
            var newv = miriDor.Settings.Version.FromString(newVersion);
            return oldv.IsLower(newv);
        }


        #region private

        /// <summary>
        /// Stored on the stack context by EnterContext to pair a namespace with the token that
        /// LeaveContext must match.
        /// </summary>
        private class ManualContext
        {
            public string Token { get; set; }
            public string AppNamespace { get; set; }
        }

        #endregion
    }
}
