/*
 * Creates a DialogSchemeHandler for each request from a browser, taking the app namespace and the
 * dialog HTML file from the JavaScript context registered for that browser's identifier. When no
 * context exists, the browser is closed. On that path, and on any exception, an empty
 * DummySchemeHandler is returned instead.
 */
using System;
using CefGlue;
using miriDor.Controller;
using miriDor.Settings;
using miriDor.Utilities.Logging;
using miriDor.Controller.API.Entities;

namespace miriDor.View.Chromium
{
    /// <summary>
    /// The scheme handler factory.
    /// </summary>
    internal class DialogSchemeHandlerFactory : CefSchemeHandlerFactory
    {
        public const string HostName = "dialog.velveto";
        /// <summary>
        /// DialogSchemeHandler compares request URLs against BaseUrl exactly to recognise the
        /// base-page request.
        /// </summary>
        public const string BaseUrl = "http://" + HostName + "/";
        public JavascriptEngine JavascriptController { get; set; }
        
        protected override CefSchemeHandler Create(CefBrowser browser, string schemeName, CefRequest request)
        {
            try
            {
                // JavascriptController must be set before the first request; if it is null, the
                // call throws and the catch block returns a DummySchemeHandler.
                var jsContext = JavascriptController.GetContext(browser.Identifier);
                if (jsContext == null)
                {
                    miriDor.Utilities.Logging.Logger.Log("Error while determining context for browser #" + browser.Identifier, LogLevel.enduser, false, Severity.error);
                    browser.Close();
                    return new DummySchemeHandler();
                }

                // Stays empty when the context stack holds no dialog parameters.
                string filePath = "";
                if (jsContext.ContainsObjectInStackContext(ContextStackStorageKey.DialogParams))
                {
                    DialogParameters parameters = jsContext.GetObjectFromStackContext(ContextStackStorageKey.DialogParams) as DialogParameters;
                    filePath = parameters.htmlFile;
                }

                return new DialogSchemeHandler(jsContext.CurrentAppNamespace, filePath);
            }
            catch (Exception e)
            {
                Logger.LogWithException("Error while creating DialogSchemeHandler", e);
                return new DummySchemeHandler();
            }
        }
    }
}
