/*
 * Exposes native methods to script code under the "velveto" binding. These methods register
 * periodic script callbacks, send OAuth-signed web requests for the calling app, open URLs in the
 * system browser, add and invalidate script hooks, and report visibility, online state and console
 * mode. Each method reads the calling app's namespace and script context from the inherited
 * Controller, so it acts for whichever app is current at call time. The OAuth method checks its
 * input on the calling thread, then hands the request to a SecureThread that sends it and reports
 * the outcome to the script's success or error function. NotifyWebRequestStart is called before
 * that thread starts, and the thread's exit paths call NotifyWebRequestFinish. A lazily built
 * alert function, kept in two fields shared across calls, lets an expired-token alert open the
 * app's settings through OAuthAlertCallback.
 */
using System;
using System.Linq;
using CefGlue;
using Newtonsoft.Json;
using Ninject;
using miriDor.Action;
using miriDor.Action.Trigger;
using miriDor.Action.ActionCore;
using miriDor.Action.Actions;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Oauth;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Exceptions;
using miriDor.Controller.ApplicationState;
using miriDor.Controller.RestServices;
using miriDor.Event;
using miriDor.Event.Core;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.View.OutlookIntegration;
using System.Net;
using System.IO;
using miriDor.View.Notification;

namespace miriDor.Controller.API.StaticHandler
{
    /// <summary>
    /// The attributes pair script-side names with the enum types, the binding name "velveto", and
    /// the event types for "activate" and "sync".
    /// </summary>
    [JavascriptEnum("changeType", typeof(ChangeType))]
    [JavascriptEnum("lifecycle", typeof(AppLifecycle))]
    [JavascriptEnum("formData", typeof(FormDataType))]
    [JavascriptEnum("ajaxMethod", typeof(WebRequestMethod))]
    [JavascriptEnum("requirement", typeof(Requirement))]
    [JavascriptBinding("velveto")]
    [EventBinding("activate", EventType.VelvetoActivated)]
    [EventBinding("sync", EventType.LifecycleSync)]
    class VelvetoHandler : JavascriptHandler, INativeHandler
    {
        /// <summary>
        /// Ninject sets these [Inject] properties after construction, so they cannot be used in the
        /// constructor; navHandler and oAuthFacade come in through the constructor instead.
        /// </summary>
        [Inject]
        public IActionManager ActionManager { get; set; }

        [Inject]
        public AppFacade AppFacade { get; set; }

        [Inject]
        public IStateManager StateManager{ get; set; }

        private INavigationHandler navHandler;
        private OAuthFacade oAuthFacade;
        public VelvetoHandler(INavigationHandler navHandler, OAuthFacade oAuthFacade)
        {
            this.navHandler = navHandler;
            this.oAuthFacade = oAuthFacade;
        }

        [JavascriptMethod("periodicCallback", MethodExecution = MethodExecution.Synchronized)]
        public bool RegisterCallback(int intervalInSeconds, CefV8Value jsFunction)
        {
            // The interval must be at least one second. Zero or a negative value is logged for the
            // end user and returns false to script instead of throwing.
            if (intervalInSeconds < 1)
            {
                Logger.Log(ErrorTexts.IntervallPositive, LogLevel.enduser, false, Severity.error);
                return false;
            }

            // A non-function value is rejected the same way.
            if (!jsFunction.IsFunction)
            {
                Logger.Log(ErrorTexts.JSFunctionInvalid, LogLevel.enduser, false, Severity.error);
                return false;
            }

            // The function is wrapped together with the current context, so the action can call it
            // later, outside this script call.
            IJavascriptExecutable executable = ObjectMapper.CreateJavascriptFunction(jsFunction, this.Controller.CurrentContext);
            var trigger = ActionManager.BuildActionTrigger(new PeriodicalTrigger.Builder(intervalInSeconds, intervalInSeconds));
            JavascriptCallbackAction action = new JavascriptCallbackAction(executable, trigger);
            // The action is registered under the current app namespace, which ties it to the
            // calling app.
            ActionManager.AddAction(action, this.Controller.CurrentAppNamespace);

            return true;
        }

        [JavascriptMethod("oauth", MethodExecution = MethodExecution.Synchronized)]
        public ProgressProvider DoOAuthRequest(AppOAuthRequest request)
        {
            // A null request, a blank service name (for example "   "), or a service the app does
            // not define is logged, and null is returned without sending anything.
            if (request == null)
            {
                Logger.Log(String.Format(ErrorTexts.OAuthInvalidRessource, ""), LogLevel.enduser, false, Severity.error);
                return null;
            }

            if (String.IsNullOrWhiteSpace(request.oauthServiceName))
            {
                Logger.Log(String.Format(ErrorTexts.OAuthInvalidRessource, request.oauthServiceName), LogLevel.enduser, false, Severity.error);
                return null;
            }

            App App = AppFacade.GetApp(this.Controller.CurrentAppNamespace);

            // The service name must be a key in the current app's oauthServices dictionary.
            if (!App.oauthServices.ContainsKey(request.oauthServiceName))
            {
                Logger.Log(String.Format(ErrorTexts.OAuthInvalidRessource, request.oauthServiceName), LogLevel.enduser, false, Severity.error);
                return null;
            }

            // The alert function is built once and reused. It is only rebuilt when it is missing
            // or no longer valid. Its wrapped form, alertExec, is later passed to
            // PrepareOAuthRequest.
            if (alertFunc == null || !alertFunc.IsValid)
            {
                alertFunc = CefV8Value.CreateFunction("onAlertOauthClick", new OAuthAlertCallback(this.Controller));
                alertExec = ObjectMapper.CreateJavascriptFunction(alertFunc, this.Controller.CurrentContext);
            }
            AppOauthService service = App.oauthServices[request.oauthServiceName];
            // With no access token, an error alert is raised whose action carries the app
            // namespace and alertFunc. When that function is run, OAuthAlertCallback opens the
            // settings for that namespace. No request is sent.
            if (String.IsNullOrWhiteSpace(service.accessToken))
            {
                Alert alert = new Alert();
                CustomAction action = new CustomAction();
                action.appNamespace = App.appNamespace;
                action.eventHandler = alertFunc;
                alert.action = action;
                alert.message = "Access for app " + App.title + " expired. Please authenticate in settings menu!";
                alert.type = AlertType.error;
                AlertHandler.RaiseAlert(alert);
                Logger.Log("Error while preparing oauth request: Access token is not available for service " + service.serviceName + " of app " + this.Controller.CurrentAppNamespace, LogLevel.enduser, false, Severity.warning);
                return null;
            }

            // The namespace and context are captured now because the worker thread runs after this
            // method returns, when the Controller's current app may be a different one.
            var currentNamespace = this.Controller.CurrentAppNamespace;
            IJavascriptContext context = this.Controller.CurrentContext;
            // This start notice is paired with the NotifyWebRequestFinish calls on the thread's
            // exit paths.
            this.Controller.NotifyWebRequestStart();
            IJavascriptExecutable error = request.error == null?null:ObjectMapper.CreateJavascriptFunction(request.error, context);
            IJavascriptExecutable success = request.success == null ? null : ObjectMapper.CreateJavascriptFunction(request.success, context);
            ProgressProvider progress = null;
            // A ProgressProvider is made only for uploads: a file, or at least one form entry of
            // type File. Otherwise null is returned and no progress is reported.
            if (request.file != null || (request.formData != null && request.formData.Count(d => d.type == FormDataType.File) > 0 ))
            {
                progress = new ProgressProvider();
            }

            // The thread's priority is derived from the captured namespace.
            new SecureThread(delegate()
            {
                try
                {
                    // The app is looked up again by the captured namespace. A null webRequest
                    // means preparation gave up, so only the finish notice is sent and no script
                    // callback runs here.
                    var webRequest = oAuthFacade.PrepareOAuthRequest(AppFacade.GetApp(currentNamespace), request, success, alertExec, error, progress);
                    if (webRequest == null)
                    {
                        this.Controller.NotifyWebRequestFinish();
                        return;
                    }
                    // GetResponse throws WebException for many HTTP error statuses, so most failed
                    // calls are handled in the catch below rather than in the else branch.
                    using (HttpWebResponse webResponse = webRequest.GetResponse() as HttpWebResponse)
                    {
                        using (var stream = new StreamReader(webResponse.GetResponseStream()))
                        {
                            string content = stream.ReadToEnd();
                            // Only 200 and 201 count as success. A 204, for example, goes to the
                            // error function with code 204 and its body.
                            if (webResponse.StatusCode == HttpStatusCode.OK || webResponse.StatusCode == HttpStatusCode.Created)
                            {
                                if (success != null)
                                {
                                    // The success function gets the body, the script's
                                    // callbackParameter, and the response headers as a dictionary.
                                    success.Execute(content, request.callbackParameter, webResponse.Headers.ToDictionary());
                                }
                            }
                            else if (webResponse.StatusCode != HttpStatusCode.OK && webResponse.StatusCode != HttpStatusCode.Created && error != null)
                            {
                                error.Execute(WebRequestError.InternalError, (int)webResponse.StatusCode, content, String.Format(ErrorTexts.OAuthCallFailed, request.oauthServiceName), request.callbackParameter);
                            }
                        }
                    }
                    this.Controller.NotifyWebRequestFinish();
                }
                catch (WebException webEx)
                {
                    try
                    {
                        // The finish notice is sent first, so the busy state clears even if
                        // reading the error response fails.
                        this.Controller.NotifyWebRequestFinish();
                        // Response is null when no HTTP response was received, such as on a
                        // connection failure; that case is handled in the else branch.
                        HttpWebResponse webResponse = (HttpWebResponse)webEx.Response;
                        using (webResponse)
                        {
                            if (webResponse != null)
                            {
                                using (var stream = new StreamReader(webResponse.GetResponseStream()))
                                {
                                    string responseContent = stream.ReadToEnd();

                                    // An empty body is replaced by the status name, e.g.
                                    // "NotFound" for a 404, so the error function always gets some
                                    // text.
                                    if (String.IsNullOrWhiteSpace(responseContent))
                                    {
                                        responseContent = webResponse.StatusCode.ToString();
                                    }

                                    if (error != null)
                                    {
                                        error.Execute(WebRequestError.InternalError, (int)webResponse.StatusCode, responseContent, String.Format(ErrorTexts.OAuthException, request.oauthServiceName, request.url, "not available"), request.callbackParameter);
                                    }
                                    else
                                    {
                                        miriDor.Utilities.Logging.Logger.LogWithException("Error in exception handling of DoOAuthRequest for " + request.url + " - " + responseContent, webEx, LogLevel.enduser, Severity.error);
                                    }
                                }
                            }
                            else
                            {
                                // Without a response, the failure is reported as status 500, with
                                // the exception text appended to the message.
                                if (error != null)
                                {
                                    error.Execute(WebRequestError.InternalError, 500, "Velveto Internal Error", String.Format(ErrorTexts.OAuthException, request.oauthServiceName, request.url) + "\r\n" + webEx.ToString(), request.callbackParameter);
                                }
                                else
                                {
                                    miriDor.Utilities.Logging.Logger.LogWithException("Error in exception handling of DoOAuthRequest" + request.url, webEx, LogLevel.enduser, Severity.error);
                                }
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // If handling the WebException itself fails, the failure is logged and the
                        // error function is tried once more. Anything thrown there is swallowed so
                        // the thread ends quietly.
                        miriDor.Utilities.Logging.Logger.LogWithException("Error in exception handling of DoOAuthRequest " + request.url, ex, LogLevel.enduser, Severity.warning);
                        try
                        {
                            if (error != null)
                            {
                                error.Execute(WebRequestError.InternalError, 500, "Velveto Internal Error", String.Format(ErrorTexts.OAuthException, request.oauthServiceName, request.url) + "\r\n" + webEx.ToString(), request.callbackParameter);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // For any other exception, it is logged, reported to the error function as
                        // a 500, and then the finish notice is sent.
                        miriDor.Utilities.Logging.Logger.LogWithException(String.Format(ErrorTexts.OAuthException, request.oauthServiceName, request.url), ex, LogLevel.enduser, Severity.warning);
                        if (error != null)
                        {
                            error.Execute(WebRequestError.InternalError, 500, "Velveto Internal Error", String.Format(ErrorTexts.OAuthException, request.oauthServiceName, request.url) + "\r\n" + ex.ToString(), request.callbackParameter);
                        }
                        this.Controller.NotifyWebRequestFinish();
                    }
                    catch (Exception exc)
                    {
                        miriDor.Utilities.Logging.Logger.LogWithException("Error in exception handling of DoOAuthRequest", exc, LogLevel.enduser, Severity.error);
                    }
                }

            }).Start(TaskPrio.ByNamespace(currentNamespace));

            // Returns at once while the request runs in the background; the value is null unless
            // the request is an upload.
            return progress;
        }

        [JavascriptMethod("openBrowser", MethodExecution = MethodExecution.Synchronized)]
        public bool OpenBrowser(String url)
        {
            Logger.Log("InOpenBrowser", LogLevel.enduser, false, Severity.info);
            // A null url opens a fixed default page instead of failing.
            if (url == null)
            {
                new SecureThread(delegate()
                {
                    System.Diagnostics.Process.Start("http://www.velveto.example/");
                }).Start(TaskPrio.Highest);
                return true;
            }
            //http://stackoverflow.com/questions/161738/what-is-the-best-regular-expression-to-check-if-a-string-is-a-valid-url
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("^(ht|f)tp(s?)\\:\\/\\/[0-9a-zA-Z]([-.\\w]*[0-9a-zA-Z])*(:(0-9)*)*(\\/?)([a-zA-Z0-9\\-\\.\\?\\,\\'\\/\\\\\\+&amp;%\\$#_=]*)?$");
            // The url must match the pattern, which accepts the http, https, ftp and ftps schemes;
            // a mismatch throws an APIException naming the url. The browser is started on a
            // SecureThread at highest priority, so the script call does not wait for
            // Process.Start.
            if (rx.IsMatch(url))
            {
                new SecureThread(delegate()
                {
                    System.Diagnostics.Process.Start(url);
                }).Start(TaskPrio.Highest);
            }
            else
            {
                throw new APIException(String.Format(ErrorTexts.URLInvalid, url));
            }
            return true;
        }

        [JavascriptMethod("addHook", MethodExecution = MethodExecution.Synchronized)]
        public void AddHook(string hook, CefV8Value jsFunction)
        {
            try
            {
                // Enum.Parse is case-sensitive and throws for unknown names. Any failure here,
                // including one inside AddJavascriptHook, becomes an APIException naming the hook.
                JavascriptHook hookType = (JavascriptHook)Enum.Parse(typeof(JavascriptHook), hook);
                this.Controller.CurrentApp.AddJavascriptHook(hookType, jsFunction, this.Controller.CurrentContext);
            }
            catch
            {
                throw new APIException(String.Format(ErrorTexts.JavascriptHookInvalid, hook));
            }
        }

        [JavascriptMethod("invalidateHook", MethodExecution = MethodExecution.Synchronized)]
        public void InvalidateHook(string hook)
        {
            try
            {
                // The parse only checks that the hook name is valid. Invalidation itself is done
                // by the script-side executeHook of the "velveto" app, called with the current
                // namespace and hook name.
                JavascriptHook hookType = (JavascriptHook)Enum.Parse(typeof(JavascriptHook), hook);
                var globalExecutable = this.Controller.GetJavascriptApp("velveto").GetExecutableFunction("executeHook");
                globalExecutable.ExecuteSynchronously(this.Controller.CurrentAppNamespace, hook);
            }
            catch
            {
                // Any failure, in the parse or in the script call, is reported with this generic
                // message.
                throw new APIException("Error on invalidating hook " + hook);
            }
        }

        [JavascriptMethod("isVisible", MethodExecution = MethodExecution.Synchronized)]
        public bool isVelvetoVisible()
        {
            // Visibility is answered by the navigation handler passed to the constructor.
            return this.navHandler.IsVelvetoVisible();
        }

        [JavascriptMethod("isOnline", MethodExecution = MethodExecution.Synchronized)]
        public bool isOnline()
        {
            // Online means the state manager is in the InternetConnected state.
            return this.StateManager.Is(State.InternetConnected);
        }

        [JavascriptMethod("consoleMode", MethodExecution = MethodExecution.Synchronized)]
        public void SwitchConsoleMode(bool active)
        {
            // Sets the ConsoleMode member inherited from the base handler.
            ConsoleMode = active;
        }

        /// <summary>
        /// Shared across DoOAuthRequest calls. alertFunc is attached to expired-token alerts, and
        /// alertExec is its wrapped form handed to PrepareOAuthRequest.
        /// </summary>
        private CefV8Value alertFunc;
        private IJavascriptExecutable alertExec;
    }

    /// <summary>
    /// Native code behind the script function attached to expired-token alerts. It opens the
    /// settings view for the app named on the object it is called on.
    /// </summary>
    class OAuthAlertCallback : CefV8Handler
    {
        private JavascriptEngine engine;
        public OAuthAlertCallback(JavascriptEngine engine)
        {
            this.engine = engine;
        }

        protected override bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception)
        {
            try
            {
                // The script runs in the frame of the current V8 context. appNamespace is
                // serialized with JsonConvert so it becomes a quoted, escaped literal, e.g. my"app
                // becomes "my\"app".
                var frame = CefV8Context.GetCurrentContext().GetFrame();
                var appNamespace = obj.GetValue("appNamespace").GetStringValue();
                frame.ExecuteJavaScript("velveto.view.store.openAppSettings({ 'appNamespace': " + JsonConvert.SerializeObject(appNamespace) + " });"
                    , frame.GetURL(), 0);
            }
            catch (Exception)
            {

            }
            // Errors above are swallowed, and null is always returned with no exception, so script
            // code never sees a failure from this call.
            returnValue = CefV8Value.CreateNull();
            exception = null;
            return true;
        }
    }
}
