/*
 * Gives scripts the dialog API. open wraps the optional close callback and has the Chromium
 * controller open the dialog for the current app. showMessageBox and load act for the caller
 * directly; load builds an app from a script value and loads it under the current namespace. init,
 * close and resizeBy read the DialogParameters stored in the current context's stack storage and
 * throw when it is absent, so they work only when called from inside a dialog. close runs the
 * callback, fires the close event and then frees the dialog's context.
 */
#region

using System;
using System.Windows.Forms;
using Ninject;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Entities;
using miriDor.Controller.API.Exceptions;
using miriDor.Settings;
using miriDor.View.Chromium;

#endregion

namespace miriDor.Controller.API.StaticHandler
{
    /// <summary>
    /// Exposes the dialog API and the listed enums to scripts as velveto.dialog.
    /// </summary>
    [JavascriptBinding("velveto.dialog")]
    [JavascriptEnum("messageBoxButtons", typeof(MessageBoxButtons))]
    [JavascriptEnum("dialogResult", typeof(DialogResult))]
    [JavascriptEnum("closedBy", typeof(DialogCloseSource))]
    internal class DialogHandler : JavascriptHandler, INativeHandler
    {
        #region Public Properties

        [Inject]
        public ChromiumController Chromium { get; set; }

        [Inject]
        public JavascriptAppFactory AppFactory { get; set; }

        #endregion

        #region Public Methods and Operators

        [JavascriptMethod("open", MethodExecution.Synchronized)]
        public void OpenDialog(DialogParameters param)
        {
            // The callback is wrapped in the opener's current context, so CloseDialog can later
            // run it from inside the dialog.
            if (param.closeCallback != null)
            {
                param.closeCallbackNative = this.ObjectMapper.CreateJavascriptFunction(
                    param.closeCallback,
                    this.Controller.CurrentContext);
            }
            this.Chromium.OpenDialog(this.Controller.CurrentAppNamespace, param);
        }

        [JavascriptMethod("showMessageBox", MethodExecution.Synchronized)]
        public DialogResult ShowMessageBox(string text, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            // With no buttons argument the box shows only OK.
            return this.Chromium.ShowMessageBox(text, buttons);
        }

        [JavascriptMethod("load", MethodExecution.Synchronized)]
        public void LoadDialog(CefGlue.CefV8Value app)
        {
            try
            {
                var appNamespace = this.Controller.CurrentAppNamespace;
                IJavascriptApp javApp = this.AppFactory.GetJavascriptApp(
                    appNamespace,
                    this.ObjectMapper,
                    app,
                    this.Controller.CurrentContext);
                this.Controller.LoadJavascriptApp(appNamespace,javApp);
            }
            catch (ArgumentException e)
            {
                // Argument errors from building or loading the app reach the script as API
                // exceptions with the same message; other exceptions pass through unchanged.
                throw new APIException(e.Message);
            }
        }

        [JavascriptMethod("init", MethodExecution.Synchronized)]
        public void InitDialogApp()
        {
            if (!this.Controller.CurrentContext.ContainsObjectInStackContext(ContextStackStorageKey.DialogParams))
            {
                throw new APIException("dialog.init can only be called from dialog itself!");
            }
            var currentDialog = this.Controller.CurrentContext.GetObjectFromStackContext(
                                    ContextStackStorageKey.DialogParams) as DialogParameters;
            IJavascriptApp dApp = this.Controller.CurrentApp;
            // The dialog app's init function gets initParameter as its single argument when one
            // was given, and no arguments otherwise.
            if (currentDialog.initParameter != null)
            {
                dApp.ExecuteFunction("init", currentDialog.initParameter);
            }
            else
            {
                dApp.ExecuteFunction("init");
            }
        }

        [JavascriptMethod("close", MethodExecution.Synchronized)]
        public void CloseDialog(CefGlue.CefV8Value callbackVal = null)
        {
            if (!this.Controller.CurrentContext.ContainsObjectInStackContext(ContextStackStorageKey.DialogParams))
            {
                throw new APIException("dialog.close can only be called from dialog itself!");
            }
            var currentDialog = this.Controller.CurrentContext.GetObjectFromStackContext(
                                    ContextStackStorageKey.DialogParams) as DialogParameters;
            // The opener's callback gets DialogCloseSource.Code and, when the script passed one,
            // the value from close.
            if (currentDialog.closeCallbackNative != null)
            {
                if (callbackVal != null)
                {
                    currentDialog.closeCallbackNative.Execute(DialogCloseSource.Code, callbackVal);
                }
                else
                {
                    currentDialog.closeCallbackNative.Execute(DialogCloseSource.Code);
                }
            }
            // The callback and close event run before the dialog's browser context is freed by its
            // browserId.
            currentDialog.FireOnClose();
            this.Controller.FreeContext(currentDialog.browserId);
        }

        [JavascriptMethod("resizeBy", MethodExecution.Synchronized)]
        public void ResizeDialogBy(int wDelta, int hDelta)
        {
            if (!this.Controller.CurrentContext.ContainsObjectInStackContext(ContextStackStorageKey.DialogParams))
            {
                throw new APIException("dialog.resizeBy can only be called from dialog itself!");
            }
            var currentDialog = this.Controller.CurrentContext.GetObjectFromStackContext(
                                    ContextStackStorageKey.DialogParams) as DialogParameters;
            // Both deltas are passed through unchanged, so negative values shrink the dialog.
            currentDialog.ResizeBy(wDelta, hDelta);
        }

        #endregion
    }
}
