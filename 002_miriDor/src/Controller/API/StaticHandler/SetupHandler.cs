/*
 * Drives the first-run setup wizard from JavaScript: it reports whether setup is needed, lists
 * mail accounts, proposes data stores for an account, checks and configures a web proxy, and
 * starts the setup and token steps. Account and setup work is delegated to the injected
 * IApplicationContext. The long-running calls wrap the JavaScript callback into an
 * IJavascriptExecutable on the calling thread. They then run the work on a SecureThread at
 * TaskPrio.App, so the JavaScript call returns at once and results come back through the callback.
 */
using CefGlue;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Controller.Outlook;
using miriDor.Model;
using miriDor.Model.Entities;
using miriDor.Settings;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.View;
using Newtonsoft.Json;
using Ninject;
using NPoco;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Net;

namespace miriDor.Controller.API.StaticHandler
{
    [JavascriptBinding("velveto.setup")]
    class SetupHandler : JavascriptHandler, INativeHandler
    {
        public const int StatusError = -1;
                
        /// <summary>
        /// Filled by Ninject property injection.
        /// </summary>
        [Inject]
        public IApplicationContext ApplicationContext { get; set; }

        [JavascriptMethod("isWizardRequired", MethodExecution.Synchronized)]
        public bool IsWizardRequired()
        {
            return ApplicationContext.IsSetupNecessary();
        }

        [JavascriptMethod("getOutlookAccounts", MethodExecution.Synchronized)]
        public string[] GetOutlookAccounts()
        {
            return ApplicationContext.GetApplicationAccounts();
        }

        [JavascriptMethod("validateAccountStore", MethodExecution.Synchronized)]
        public JsStoreInfo ValidateAccountStore(string emailAddress)
        {
            // userChoiceRequired starts true and is cleared only when the account store or the
            // default store has an IPM tree and allows folder creation; in that case exactly one
            // store is offered, with success severity.
            JsStoreInfo info = new JsStoreInfo();
            List<JsStore> jsStores = new List<JsStore>();
            ProfileInfo profile = ApplicationContext.GetStoreInfo(emailAddress);

            info.userChoiceRequired = true;
            // An empty AccountStoreId skips all candidates, so only the new-file option is
            // offered. A non-empty id is assumed to be a key of Stores.
            if (!string.IsNullOrEmpty(profile.AccountStoreId))
            {
                StoreInfo storeInfo = profile.Stores[profile.AccountStoreId];
                if (storeInfo.HasIPMTree && storeInfo.CanCreateFolder)
                {
                    jsStores.Add(new JsStore()
                    {
                        name = storeInfo.Name,
                        entryId = storeInfo.EntryId,
                        restrictionSeverity = Severity.success,
                        restriction = ""
                    });
                    info.userChoiceRequired = false;
                }
                else
                {
                    // Falls back to the default store when the account's own store cannot take
                    // folders.
                    StoreInfo defaultAccount = profile.Stores[profile.DefaultStoreId];
                    if (defaultAccount.HasIPMTree && defaultAccount.CanCreateFolder)
                    {
                        jsStores.Add(new JsStore()
                        {
                            name = defaultAccount.Name,
                            entryId = defaultAccount.EntryId,
                            restrictionSeverity = Severity.success,
                            restriction = ""
                        });
                        info.userChoiceRequired = false;
                    }
                    else
                    {
                        // Neither store qualifies, so each is still listed with a warning if it
                        // has an IPM tree; the default store is listed only when it differs from
                        // the account store.
                        if (storeInfo.HasIPMTree)
                        {
                            jsStores.Add(new JsStore()
                            {
                                name = storeInfo.Name,
                                entryId = storeInfo.EntryId,
                                restrictionSeverity = Severity.warning,
                                restriction = "This data file does not support custom folders, but all other functions will work"
                            });
                        }
                        if (defaultAccount.HasIPMTree && defaultAccount.EntryId != storeInfo.EntryId)
                        {
                            jsStores.Add(new JsStore()
                            {
                                name = defaultAccount.Name,
                                entryId = defaultAccount.EntryId,
                                restrictionSeverity = Severity.warning,
                                restriction = "This data file does not support custom folders, but all other functions will work"
                            });
                        }
                        // Both stores checked above failed the full test, so this loop cannot add
                        // them again; only other stores with an IPM tree that allow folder
                        // creation are added, marked info.
                        foreach (StoreInfo store in profile.Stores.Values)
                        {
                            if (store.HasIPMTree && store.CanCreateFolder)
                            {
                                jsStores.Add(new JsStore()
                                {
                                    name = store.Name,
                                    entryId = store.EntryId,
                                    restrictionSeverity = Severity.info,
                                    restriction = "This data file can be used without restrictions, but it's not connected to your account. A new velveto data file is recommended!"
                                });
                            }
                        }
                    }

                }
            }

            // Whenever the user must choose, an option with entry id "new" is appended last,
            // standing for a newly created dedicated data file.
            if (info.userChoiceRequired)
            {
                jsStores.Add(new JsStore()
                {
                    name = "New data file for velveto",
                    entryId = "new",
                    restrictionSeverity = Severity.success,
                    restriction = "This will create a velveto specific data file, which will contain all app created items"
                });
            }
            

            info.stores = jsStores.ToArray();
            return info;
        }

        [JavascriptMethod("execute", MethodExecution.Synchronized)]
        public void ExecuteSetup(SetupContact contact, SetupSettings settings, CefV8Value callbackFunc)
        {
            // The V8 callback is wrapped on the calling thread, using the current context, before
            // the work moves to the background thread.
            IJavascriptExecutable func = ObjectMapper.CreateJavascriptFunction("velveto",
                                                                               callbackFunc, Controller.CurrentContext);
            new SecureThread(new System.Threading.ThreadStart(() =>
            {
                try
                {
                    ApplicationContext.ExecuteSetup(contact, settings, func);
                }
                catch (Exception ex)
                {
                    Logger.LogWithException("Error during Setup Execution", ex, LogLevel.enduser, Severity.error);
                }
            })).Start(TaskPrio.App);
        }

        [JavascriptMethod("notifyWizardLaunch", MethodExecution.Synchronized)]
        public void NotifyWizardLaunch()
        {
            RestUtil.NotifyOpenWizard();
        }

        [JavascriptMethod("isProxyRequired", MethodExecution.Synchronized)]
        public bool IsProxyRequired()
        {
            // Asks the default proxy which proxy it would use for the service address; GetProxy
            // returns the same URI when requests go direct, so equality means no proxy is needed.
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            Uri finalProxy = proxy.GetProxy(new Uri("https://api.velveto.example/"));
            if (finalProxy.ToString() == "https://api.velveto.example/")
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        [JavascriptMethod("configureProxy", MethodExecution.Synchronized)]
        public bool ConfigureProxy()
        {
            ProxySettings ps = new ProxySettings();
            // ShowDialog blocks until the user closes the proxy dialog; the entered values are
            // then tested before anything is stored.
            ps.ShowDialog();
            try
            {
                WebRequest test = WebRequest.Create("https://api.velveto.example");
                test.Proxy = new WebProxy(ps.Address);
                // A blank username uses the current user's default network credentials; otherwise
                // the entered name and password are used.
                if (string.IsNullOrWhiteSpace(ps.Username))
                {
                    test.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                else
                {
                    test.Proxy.Credentials = new NetworkCredential(ps.Username, ps.Password);
                }
                // GetResponse throws on a failed request or an error status, which jumps to the
                // catch and returns false with nothing stored.
                test.GetResponse();
                // Only after a successful test request are the values kept in user parameters and
                // the proxy made the process-wide default for later WebRequests.
                UserParameters["user.proxy.address"] = (UserParameter)ps.Address;
                UserParameters["user.proxy.username"] = (UserParameter)ps.Username;
                UserParameters["user.proxy.password"] = (UserParameter)ps.Password;
                WebRequest.DefaultWebProxy = test.Proxy;
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        [JavascriptMethod("continueWithToken", MethodExecution.Synchronized)]
        public void ContinueWithToken(string token, CefV8Value callbackFunc)
        {
            // Same pattern as ExecuteSetup, with the callback wrapped here and the token step run
            // on a background thread, but without a try/catch around the call.
            IJavascriptExecutable func = ObjectMapper.CreateJavascriptFunction("velveto",
                                                                               callbackFunc, Controller.CurrentContext);
            new SecureThread(new System.Threading.ThreadStart(() =>
            {
                ApplicationContext.ContinueWithToken(token, func);
            })).Start(TaskPrio.App);
        }
    }
}
