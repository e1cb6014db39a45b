/*
 * Hosts the embedded Chromium browser and ties it to the Outlook window and to dialogs. Initialize
 * starts a thread that sets up CEF, the JavaScript engine, the custom scheme handlers and the main
 * browser control, then blocks in a WinForms message loop until Shutdown exits it. When
 * NavigationController reports a navigation to the target, an STA thread polls for the Outlook
 * main window and its "Shell Embedding" child. Once that child is found, the browser is reparented
 * into it, fitted to it and shown, and later size changes of that window fit it again. Dialogs
 * take browsers from BrowserPool, which reuses freed instances keyed by CEF browser identifier,
 * and each dialog gets its own JavaScript context holding its DialogParameters.
 */
using CefGlue;
using CefGlue.Note;
using CefGlue.WebBrowser;
using CefGlue.Windows.Forms;
using Newtonsoft.Json;
using Ninject;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using miriDor.Controller;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Oauth;
using miriDor.Event.Core;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.View.Chromium;
using miriDor.View.WindowCore;

namespace miriDor.View.Chromium
{
    /// <summary>
    /// Recycles dialog browsers. An instance enters the dictionary only once its CEF browser
    /// reports creation, keyed by browser identifier, and is handed out again after FreeInstance
    /// marks it free.
    /// </summary>
    class BrowserPool
    {
        /// <summary>
        /// Guards the search-and-claim in GetBrowserInstance so two callers cannot take the same
        /// free instance.
        /// </summary>
        private object instanceLock = new object();

        private Dictionary<int, BrowserInstance> instances;

        public BrowserPool()
        {
            instances = new Dictionary<int, BrowserInstance>();
        }

        /// <summary>
        /// Returns an existing free instance, now marked occupied, or else a new one. A reused
        /// browser keeps its last page, because settings and url are applied only to new browsers.
        /// </summary>
        public BrowserInstance GetBrowserInstance(CefBrowserSettings settings, string url)
        {
            // first locate a not yet occupied instance
            lock (instanceLock)
            {
                var result = instances.Values.FirstOrDefault(b => b.Free);
                if (result != null)
                {
                    result.Free = false;
                    return result;
                }
            }
            // If none was found create a new one
            var newBrowser = new CefWebBrowser(settings, url);
            // The new instance is not stored yet and its Free flag starts false. It is recorded
            // only when AfterCreate fires with the real browser identifier.
            var newInstance = new BrowserInstance(newBrowser);
            newInstance.AfterCreate += newInstance_AfterCreate;
            return newInstance;

        }

        void newInstance_AfterCreate(object sender, CefAfterCreatedEventArgs e)
        {
            // Stores or overwrites the entry under the identifier CEF assigned. FreeInstance and
            // param.browserId in OpenDialog use the same value.
            instances[e.Browser.Identifier] = sender as BrowserInstance;
        }

        /// <summary>
        /// Precondition: browserId must belong to a created instance, otherwise the Dictionary
        /// indexer throws KeyNotFoundException. Only the flag changes; the browser stays alive for
        /// reuse.
        /// </summary>
        public void FreeInstance(int browserId)
        {
            instances[browserId].Free = true;
        }
    }

    /// <summary>
    /// Wraps a CefWebBrowser and records its identifier when CEF creates it. BrowserId stays 0
    /// until then, which OpenDialog uses to tell a ready browser from one still being created.
    /// </summary>
    class BrowserInstance
    {
        public event EventHandler<CefAfterCreatedEventArgs> AfterCreate;
        public CefWebBrowser Browser { get; set; }
        public int BrowserId { get; set; }
        public bool Free { get; set; }

        public BrowserInstance(CefWebBrowser browser)
        {
            Browser = browser;
            Browser.AfterCreated += Browser_AfterCreated;
        }

        /// <summary>
        /// BrowserId is set before AfterCreate is raised, so subscribers such as BrowserPool
        /// already see the final id.
        /// </summary>
        void Browser_AfterCreated(object sender, CefAfterCreatedEventArgs e)
        {
            BrowserId = e.Browser.Identifier;
            if (AfterCreate != null)
                AfterCreate(this, e);
        }
    }

    /// <summary>
    /// This class controls all the Chromium related matters.
    /// It embeds the chrome and loades the main.html from the Javascript folder
    /// Before the Chromium window get's loaded it's parent is set to the IE window of the outlook app
    /// It creates and registers the custom scheme handlers for oauth and dialog
    /// Furthermore it adjusts the size and placement by responding to navigations and IE resize calls
    /// </summary>
    class ChromiumController : CefApp, ISecondaryLogger
    {
        [Inject]
        public JavascriptEngine JavascriptController { get; set; }
        /// <summary>
        /// Compared with elapsed DateTime.Now.Ticks (100 ns each) in WaitForInternetExplorerWindow,
        /// as one budget shared by both of its polling loops.
        /// </summary>
        private const long MAX_PROCESSING = 100000000; // 10 Seconds

        private NavigationController navController;
        public bool Initialized { get; set; }
        /// <summary>
        /// Set once the browser has been reparented into the found window, so later discoveries
        /// only fit and show it.
        /// </summary>
        private bool Assigned { get; set; }
        /// <summary>
        /// Raised from the polling thread in WaitForInternetExplorerWindow with the found "Shell
        /// Embedding" handle.
        /// </summary>
        private event WindowFound InternetExplorerWindowFound;
        public event EventHandler<CefDocumentCompletedEventArgs> DocumentLoaded;

        CefWebBrowser webView;
        SubclassedWindow internetExplorerWindow;
        /// <summary>
        /// InitCore runs Application.Run on this context; Shutdown calls ExitThread on it to end
        /// that loop.
        /// </summary>
        System.Windows.Forms.ApplicationContext messageLoopContext;
        /// <summary>
        /// Last "Shell Embedding" handle found; the SizeChanged handler fits the browser to it
        /// again.
        /// </summary>
        IntPtr targetWindowPointer;
        IntPtr internetExplorerWindowPointer;
        IntPtr mainWindow;
        /// <summary>
        /// Working values of AdjustPositionSize: the target's screen rectangle and its top-left
        /// corner converted to client coordinates.
        /// </summary>
        Rectangle firstLevelRect;
        SafeNativeMethods.POINT topLeftCorner;

        IEventPublisher eventPublisher;
        OAuthFacade oAuthFacade;
        DialogSchemeHandlerFactory dialogFactory;
        /// <summary>
        /// Created in InitCore and reused by OpenDialog for pooled browsers, so dialogs depend on
        /// InitCore having run first.
        /// </summary>
        CefBrowserSettings browserSettings;
        BrowserPool browserPool;

        UserParameters userParameters;

        /// <summary>
        /// Only stores dependencies and wires handlers; no CEF work happens until Initialize.
        /// </summary>
        public ChromiumController(NavigationController navController, IEventPublisher publisher, OAuthFacade oAuthFacade,
            DialogSchemeHandlerFactory factory, BrowserPool pool, UserParameters param)
            : base()
        {
            this.navController = navController;
            eventPublisher = publisher;
            messageLoopContext = new System.Windows.Forms.ApplicationContext();
            this.oAuthFacade = oAuthFacade;
            this.dialogFactory = factory;
            this.browserPool = pool;
            this.userParameters = param;

            navController.NavigationTriggered += navController_NavigationTriggered;
            InternetExplorerWindowFound += ChromiumController_InternetExplorerWindowFound;

            Initialized = false;
            Assigned = false;
        }

        /// <summary>
        /// Function to refresh the current page
        /// </summary>
        public void RefreshChrome()
        {
            if (webView != null)
            {
                webView.Reload(true);
            }
        }

        public void ShowDevTools()
        {
            if (webView != null)
            {
                webView.ShowDevTools();
            }
        }

        /// <summary>
        /// Usefull if the core doesn't shutdown, causes a close of the CefWebBrowser Control
        /// and calls Cef.Shutdown and ExitThread
        /// </summary>
        public void Shutdown()
        {
            // Cef.Shutdown runs only if the main browser was created, and errors from closing that
            // browser are ignored so shutdown still goes ahead.
            if (webView != null)
            {
                try
                {
                    webView.Close();
                }
                catch {}
                Cef.Shutdown();
            }

            // Ends Application.Run in InitCore, which lets the initialization thread return.
            messageLoopContext.ExitThread();
        }

        /// <summary>
        /// Log implementation for Chromium, will log using JS consol api
        /// </summary>
        /// <param name="message"></param>
        /// <param name="severity"></param>
        /// <param name="level"></param>
        /// <param name="appNamespace"></param>
        public void Log(string message, Severity severity, LogLevel level, string appNamespace)
        {
            // Messages logged before InitCore marks the browser initialized are dropped, not
            // queued.
            if (Initialized)
            {
                var code = "console.";
                // Maps error, warning and info to console.error, console.warn and console.log.
                switch (severity)
                {
                    case Severity.error: code += "error"; break;
                    case Severity.warning: code += "warn"; break;
                    case Severity.info: code += "log"; break;
                    default: break;
                }
                // The message is escaped for a single-quoted JavaScript literal, so text such as
                // it's done stays inside the string instead of ending the call.
                code += "('" + StringUtil.JavaScriptStringEncode(message, false) + "')";
                try
                {
                    // Script failures are swallowed so logging never throws into the caller.
                    webView.ExecuteJavaScript(code, null, 0);
                }
                catch { }
            }
        }

        /// <summary>
        /// Logging of exceptions which a) uses the regualar log() method (because it referes to a JS call) and b)
        /// Adds the .ToString of the exception, e.g. stack trace.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="ex"></param>
        /// <param name="severity"></param>
        /// <param name="level"></param>
        /// <param name="appNamespace"></param>
        public void LogException(string message, Exception ex, Severity severity, LogLevel level, string appNamespace)
        {
            // ex.ToString() adds the exception type, message and stack trace. Routing through Log
            // keeps the same Initialized gate and console mapping.
            message += "\r\nException occurred: "  + ex.ToString();
            Log(message, severity, level, appNamespace);
        }

        protected override CefProxyHandler GetProxyHandler()
        {
            return base.GetProxyHandler();
        }

        /// <summary>
        /// Runs the initialization stuff in a new thread
        /// </summary>
        public void Initialize()
        {
            // Returns once an earlier run has marked the browser ready.
            if (Initialized)
                return;

            // InitCore ends in Application.Run, which blocks until Shutdown, so it needs its own
            // thread. Any exception there ends the loop and is only logged.
            SecureThread thread = new SecureThread(new ThreadStart(delegate()
            {
                try
                {
                    InitCore();
                }
                catch(Exception ex)
                {
                    Logger.LogWithException("Serious Chromium runtime error, ending message loop", ex, LogLevel.enduser, Severity.error);
                }
            }));
            thread.Start();
        }

        public DialogResult ShowMessageBox(string text, MessageBoxButtons buttons)
        {
            // The box is owned by the Outlook main window when that window has a handle, which
            // keeps it in front of Outlook; with no handle it is shown unowned.
            OutlookMainWindow outlook = navController.MainWindow;
            if (outlook.Handle != IntPtr.Zero)
            {
                return MessageBox.Show(outlook, text, "Message from App", buttons);
            }
            else
                return MessageBox.Show(text, "Message from App", buttons);
        }

        public void OpenDialog(string appNamespace, DialogParameters param)
        {
            // Relies on the browser settings from InitCore. The dialog URL is served by the
            // dialog.velveto scheme handler registered there.
            var browsInst = browserPool.GetBrowserInstance(browserSettings, "http://dialog.velveto/");

            ChromiumDialog dlg = new ChromiumDialog(browsInst.Browser, new DialogConfig()
            {
                Height = param.height,
                Width = param.width,
                Title = param.title,
                Resizable = param.resizable
            });

            // Enter App New -> has to be done for all changes..
            EventHandler newAppContext = (sender, args) =>
            {
                // Runs whenever an app is entered in the context and stores the dialog parameters
                // on the stack context only if they are missing there, so each new app context
                // still sees them.
                var ctx = sender as IJavascriptContext;
                if (!ctx.ContainsObjectInStackContext(ContextStackStorageKey.DialogParams))
                {
                    ctx.StoreObjectToStackContext(ContextStackStorageKey.DialogParams, param);
                }
            };

            // A nonzero BrowserId means a reused browser that CEF has already created, so the
            // context is set up now and the dialog page reloaded. Otherwise setup waits until the
            // browser is created.
            if (browsInst.BrowserId != 0)
            {
                var context = JavascriptController.CreateContext(browsInst.BrowserId, appNamespace);
                context.OnEnterApp += newAppContext;
                param.browserId = browsInst.BrowserId;
                context.StoreObjectToStackContext(ContextStackStorageKey.DialogParams, param);
                browsInst.Browser.LoadUrl("http://dialog.velveto/");
            }
            else
            {
                // Setup for a new browser is attached before CreateBrowserControl below, which
                // creates the browser. Errors are logged so opening the dialog is not aborted.
                browsInst.AfterCreate += (sender, args) =>
                {

                    try
                    {
                        var context = JavascriptController.CreateContext(args.Browser.Identifier, appNamespace);
                        context.OnEnterApp += newAppContext;
                        param.browserId = args.Browser.Identifier;
                        // Developer tools open automatically for new dialog browsers only in the
                        // DEVELOPER client branch.
                        if (Properties.Settings.Default.clientBranch == "DEVELOPER")
                            args.Browser.ShowDevTools();
                        context.StoreObjectToStackContext(ContextStackStorageKey.DialogParams, param);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWithException("Error while creating context for dialog in ns " + appNamespace, ex, LogLevel.enduser, Severity.error);
                    }
                };
            }

            // Runs when the user closes the dialog window. It notifies the native close callback
            // with DialogCloseSource.User, detaches the app-enter handler, frees the JavaScript
            // context and returns the browser to the pool.
            EventHandler userClose = (sender, args) =>
                {
                    try
                    {

                        if (param.closeCallbackNative != null)
                        {
                            param.closeCallbackNative.Execute(DialogCloseSource.User);
                        }
                        JavascriptController.GetContext(param.browserId).OnEnterApp -= newAppContext;
                        JavascriptController.FreeContext(param.browserId);
                        browserPool.FreeInstance(param.browserId);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWithException("Error while user close for dialog in ns " + appNamespace, ex, LogLevel.enduser, Severity.error);
                    }
                };

            // Applies sizes requested through the dialog parameters to the dialog window; errors
            // are logged.
            EventHandler<ResizeEventArgs> resize = (sender, args) =>
            {
                try
                {
                    dlg.Width = args.Width;
                    dlg.Height = args.Height;
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error while resize for dialog in ns " + appNamespace, ex, LogLevel.enduser, Severity.error);
                }
            };

            dlg.UserClose += userClose;
            param.OnResize += resize;
            // Close requested through the dialog parameters: userClose is detached before
            // dlg.Close(), so that handler and its native callback do not run for this close; the
            // browser then goes back to the pool.
            param.OnClose += (sender, args) =>
            {
                // Detaches newAppContext from whichever context is current at this moment, not
                // from one looked up by browserId.
                IJavascriptContext ctx = JavascriptController.CurrentContext;
                ctx.OnEnterApp -= newAppContext;
                param.OnResize -= resize;
                dlg.UserClose -= userClose;
                dlg.Close();
                dlg = null;
                browserPool.FreeInstance((sender as DialogParameters).browserId);
            };
            // The browser control is created only after every handler above is attached, including
            // the deferred AfterCreate setup.
            dlg.CreateBrowserControl();
            dlg.Show();
            dlg.Activate();
        }

        private void InitCore()
        {
            InitCef();
            // A non-empty proxy user name installs proxy credentials for web clients; otherwise
            // the library's default factory stays in place.
            if (!String.IsNullOrEmpty(userParameters["user.proxy.username"]))
            {
                // Need to set proxy auth handler
                var login = userParameters["user.proxy.username"];
                var password = userParameters["user.proxy.password"];
                // Uses reflection to replace the private static defaultFactory of
                // CefWebClientFactory with a Lazy that builds a ProxiedWebClientFactory from the
                // login and password read here.
                var field = typeof(CefWebClientFactory).GetField("defaultFactory", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                field.SetValue(null, new Lazy<CefWebClientFactory>(delegate()
                {
                    return new ProxiedWebClientFactory(login, password);
                }));
            }

            browserSettings = new CefBrowserSettings();
            // Developer tools are allowed, file URLs may read other file URLs, and plugins and
            // Java are disabled.
            browserSettings.DeveloperToolsDisabled = false;
            browserSettings.FileAccessFromFileUrlsAllowed = true;
            browserSettings.PluginsDisabled = true;
            browserSettings.JavaDisabled = true;

            webView = new CefWebBrowser(browserSettings, Constants.MainPageFile);

            // First we init and register our JS Engine
            JavascriptController.InitEngine();
            JavascriptController.RegisterExtensions();


            // Now we register the OAuth Handler and the Dialog Handler
            dialogFactory.JavascriptController = JavascriptController;
            // Requests to oauth.velveto go to OAuthFacade over both http and https. dialog.velveto
            // is served by the dialog factory, which was given the engine just above.
            Cef.RegisterSchemeHandlerFactory("https", "oauth.velveto", oAuthFacade);
            Cef.RegisterSchemeHandlerFactory("http", "oauth.velveto", oAuthFacade);
            Cef.RegisterSchemeHandlerFactory("http", "dialog.velveto", dialogFactory);
            Cef.AddCrossOriginWhitelistEntry("file://", "https", "", true);
            Cef.AddCrossOriginWhitelistEntry("file://", "http", "", true);
            Cef.AddCrossOriginWhitelistEntry("http://dialog.velveto/", "https", "", true);

            // Style the Chromium Window to avoid white-on-white flickering
            webView.BackColor = Color.White;
            // 600x400 is only an initial size; AdjustPositionSize later fits the browser to the
            // found window.
            webView.Dock = DockStyle.Fill;
            webView.Width = 600;
            webView.Height = 400;

            // Register some Event handler
            webView.AfterCreated += webView_AfterCreated;
            // DocumentCompleted is passed on to DocumentLoaded subscribers.
            webView.DocumentCompleted += webView_DocumentCompleted;

            // Will cause it to get a window handle and get rendered
            webView.CreateControl();
            // Set after CreateControl, so the window handle exists before
            // ChromiumController_InternetExplorerWindowFound, which waits on this flag, reparents
            // it.
            Initialized = true;

            // Run the message loop
            System.Windows.Forms.Application.Run(messageLoopContext);
        }

        void webView_AfterCreated(object sender, CefAfterCreatedEventArgs e)
        {
            try
            {
                // Creates the core JavaScript context under namespace "velveto", keyed by the main
                // browser identifier; the returned context is not used further here.
                var context = JavascriptController.CreateContext(e.Browser.Identifier, "velveto");
            }
            catch(Exception ex)
            {
                Logger.LogWithException("Error while creating core context", ex, LogLevel.enduser, Severity.error);
            }
        }

        /// <summary>
        /// This happens when the Internet Explorer window has been found
        /// 
        /// </summary>
        /// <param name="target"></param>
        /// <param name="lowest"></param>
        void ChromiumController_InternetExplorerWindowFound(IntPtr target, IntPtr lowest)
        {

            // Runs on the polling thread and blocks it in 100 ms steps until InitCore has created
            // the browser control.
            while (!Initialized)
                Thread.Sleep(100);

            if (!Assigned)
	        {
                // First discovery only: subclasses the found window to receive its size changes
                // and reparents the browser into it on the browser's UI thread; SetParent errors
                // are ignored.
                internetExplorerWindow = new SubclassedWindow(false);
                internetExplorerWindow.AssignHandle(target);
                internetExplorerWindow.SizeChanged += internetExplorerWindow_SizeChanged;
            
                webView.Invoke((MethodInvoker)delegate { try { SafeNativeMethods.SetParent(webView.Handle, target); } catch (Exception ex) { } });
 
                Assigned = true;
            }

            // Every discovery fits and shows the browser again and raises VelvetoActivationEvent,
            // even when it was already assigned.
            AdjustPositionSize(target);
            eventPublisher.RaiseEvent(new VelvetoActivationEvent());
            webView.Invoke((MethodInvoker)delegate { try { webView.Show(); } catch (Exception ex) { } });
        }

        private void InitCef()
        {
            var settings = new CefSettings();
            // Lets CEF process its messages on its own thread, separate from the WinForms loop
            // started in InitCore.
            settings.MultiThreadedMessageLoop = true;
            settings.CachePath = Constants.AppDataFolder + "/data/cache";
            settings.LogFile = Constants.AppDataFolder + "/log/CEF.log";
            settings.LogSeverity = CefLogSeverity.Verbose;
            // Passes --expose_gc to V8, which makes a gc() function available to scripts.
            settings.JavaScriptFlags = "--expose_gc";
            settings.AutoDetectProxySettingsEnabled = true;

            // Initialization errors are logged, not rethrown, so InitCore continues and creates
            // the browser anyway.
            try
            {
                Cef.Initialize(settings, null);
            }
            catch(Exception ex)
            {
                Logger.LogWithException("Error while Cef.Init", ex, LogLevel.enduser, Severity.error);
            }
        }

        void webView_DocumentCompleted(object sender, CefDocumentCompletedEventArgs e)
        {
            if (DocumentLoaded != null)
                DocumentLoaded(sender, e);
        }

        void AdjustPositionSize(IntPtr targetWindow)
        {
            // Example: with the window rectangle at screen (100,200) and the client area at screen
            // (108,230), ScreenToClient turns the corner into (-8,-30). The browser is placed
            // there with the full window width and height, so it covers the frame as well.
            firstLevelRect = SafeNativeMethods.GetWindowRectange(targetWindow);
            topLeftCorner = new SafeNativeMethods.POINT(firstLevelRect.Left, firstLevelRect.Top);
            SafeNativeMethods.ScreenToClient(targetWindow, ref topLeftCorner);
            int newX = topLeftCorner.X;
            int newY = topLeftCorner.Y;
            // The browser control is only touched on its own thread: called directly when already
            // there, otherwise through Invoke with the InvokeSetCoords delegate.
            if (!webView.InvokeRequired)
            {
                SetWebViewCoords(newX, newY);
                SetWebViewSize(firstLevelRect.Width, firstLevelRect.Height);
            }
            else
            {
                webView.Invoke(new InvokeSetCoords(this.SetWebViewCoords), newX, newY);
                webView.Invoke(new InvokeSetCoords(this.SetWebViewSize), firstLevelRect.Width, firstLevelRect.Height);
            }
        }

        private void SetWebViewCoords(int x, int y)
        {
            webView.Left = x;
            webView.Top = y;
        }

        private void SetWebViewSize(int width, int height)
        {
            webView.Width = width;
            webView.Height = height;
        }

        void internetExplorerWindow_SizeChanged(object sender, EventArgs e)
        {
            // Uses the handle stored by the last successful WaitForInternetExplorerWindow.
            AdjustPositionSize(targetWindowPointer);
        }

        void navController_NavigationTriggered(bool toTarget)
        {
            // true starts the search on a new STA thread so the caller is not blocked. false hides
            // the browser on its UI thread, if the browser exists yet.
            if (toTarget)
            {
                var Thread = new SecureThread(new ThreadStart(WaitForInternetExplorerWindow), ApartmentState.STA);
                Thread.Start();
            }
            else
            {
                if (webView != null)
                {
                    webView.Invoke((InvokeVisibility)webView.Hide);
                }
            }
        }

        void WaitForInternetExplorerWindow()
        {
            try
            {
                mainWindow = IntPtr.Zero;
                IntPtr shellEmbedding = IntPtr.Zero;
                IntPtr ieDocument = IntPtr.Zero;
                long startTicks = DateTime.Now.Ticks;

                // Polls every 100 ms. startTicks is not reset before the next loop, so both
                // searches share the 10 s budget: if the main window takes 7 s, "Shell Embedding"
                // gets about 3 s.
                while ((mainWindow = OutlookIntegration.NavigationControl.FindOutlookMainWindow()) == IntPtr.Zero)
                {
                    if (DateTime.Now.Ticks - startTicks >= MAX_PROCESSING)
                        break;
                    Thread.Sleep(100);
                }
                if (mainWindow == IntPtr.Zero)
                {
                    Logger.Log("Error finding main window in ChromiumController", LogLevel.enduser, false, Severity.error, "velveto");
                    return;
                }

                // Looks only for a direct child of the main window with class "Shell Embedding".
                while ((shellEmbedding = SafeNativeMethods.FindWindowEx(mainWindow, IntPtr.Zero, "Shell Embedding", null)) == IntPtr.Zero)
                {
                    if (DateTime.Now.Ticks - startTicks >= MAX_PROCESSING)
                        break;
                    Thread.Sleep(100);
                }
                // On failure the window tree under the main window is logged. targetWindowPointer
                // then becomes zero and no event is raised.
                if (shellEmbedding == IntPtr.Zero)
                {
                    Logger.Log(String.Format("Error finding IE shell window in ChromiumController with main = {0}", mainWindow.ToString("X8")), LogLevel.enduser, false, Severity.error, "velveto");
                    Logger.Log(SafeNativeMethods.EnumWindowTree(mainWindow), LogLevel.enduser, false, Severity.info, "velveto");
                }
                

                targetWindowPointer = shellEmbedding;

                if (targetWindowPointer != IntPtr.Zero)
                {
                    // Raised on this polling thread, so the handler's waiting and sizing run here.
                    InternetExplorerWindowFound(targetWindowPointer, internetExplorerWindowPointer);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWithException("Error while finding ie window..", ex, LogLevel.enduser, Severity.error);
            }
        }
    }

}
