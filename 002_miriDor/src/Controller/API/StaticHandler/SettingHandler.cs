/*
 * Exposes settings to the embedded browser's JavaScript, where each method marked
 * [JavascriptMethod] runs synchronously under the name given in its attribute. Per-user values go
 * through UserParameters. Per-app key/value rows go through DataContext, scoped either to
 * Controller.CurrentAppNamespace or to an explicit namespace. Project-wide values go through
 * Properties.Settings by reflection. Settings UI is delegated to apps: the methods look up hook
 * registrations on Controller and run the app's JavaScript functions, falling back to built-in
 * HTML or plain database saving when an app provides no hook.
 */
using CefGlue;
using Newtonsoft.Json;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Model;
using miriDor.Model.Entities;
using miriDor.Settings;
using Ninject;
using NPoco;
using System;
using System.Collections.Generic;
using miriDor.Controller.API.Entities;
using Locale = miriDor.Controller.API.Entities.Locale;
using System.Linq;
using miriDor.Properties;
using System.Reflection;
using System.Globalization;
using System.Linq.Expressions;
using System.Collections;
using System.Resources;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.API.StaticHandler
{
    [JavascriptBinding("velveto.setting")]
    class SettingHandler : JavascriptHandler, INativeHandler
    {
        /// <summary>
        /// Hook identifiers under which apps register JavaScript functions; the methods below look
        /// them up through Controller or through the app object.
        /// </summary>
        public const JavascriptHook HookRenderSettingsView = JavascriptHook.RenderSettingsView;
        public const JavascriptHook HookRenderSettingsContainer = JavascriptHook.RenderSettingsContainer;
        public const JavascriptHook HookSaveSettings = JavascriptHook.SaveSettings;
        public const JavascriptHook HookRenderSidebarElement = JavascriptHook.RenderSidebarElement;
        public const JavascriptHook HookCreateRibbon = JavascriptHook.CreateRibbons;

        public const string ClientBranch = "clientBranch";
        public const string ClientBranchDeveloper = "DEVELOPER";
        public const string ClientBranchProductive = "PRODUCTIVE";

        /// <summary>
        /// User parameter key holding the locale; GetUITexts falls back to it when the caller
        /// passes no locale.
        /// </summary>
        public const string ParameterLocale = "user.locale";

        /// <summary>
        /// Set by Ninject property injection after construction; only read when rendering an app's
        /// settings view fails.
        /// </summary>
        [Inject]
        public AppFacade AppFacade { get; set; }

        [NeedsAuthorization(Authorization.CoreApi)]
        [JavascriptMethod("getSupportedLocales", MethodExecution.Synchronized)]
        public Locale[] GetSupportedLocales()
        {
            // Only en-US is offered, and it is flagged as default only when the current thread's
            // culture name matches exactly; a thread running en-GB leaves DefaultLocale unset.
            var locales = new Locale[] { new Locale() { LocaleKey = "en-US", LocaleName = "English" } };

            foreach (var locale in locales)
            {
                if(locale.LocaleKey.Equals(System.Threading.Thread.CurrentThread.CurrentCulture.Name))
                {
                    locale.DefaultLocale = true;
                }
            }

            return locales;
        }

        [JavascriptMethod("getUITexts", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public Dictionary<string, string> GetUITexts(string locale)
        {
            // Null, empty or whitespace input falls back to the user's stored locale, whose value
            // is cast to string.
            if (String.IsNullOrWhiteSpace(locale))
            {
                locale = (string)UserParameters.GetParameter(ParameterLocale);
            }

            var uiTexts = new Dictionary<string, string>();
            // Both createIfNotExists and tryParents are true, so a culture without its own
            // resources walks up through its parent cultures to the neutral resources instead of
            // yielding nothing.
            var resourceSet = UITexts.ResourceManager.GetResourceSet(new CultureInfo(locale), true, true);

            var enumerator = resourceSet.GetEnumerator();
            while (enumerator.MoveNext())
            {
                // Indexer assignment, so a repeated key keeps the last value instead of throwing.
                uiTexts[enumerator.Key.ToString()] = enumerator.Value.ToString();
            }

            return uiTexts;
        }

        [JavascriptMethod("getUserParameter", MethodExecution.Synchronized)]
        public string GetUserParameter(string key)
        {
            return (string) UserParameters.GetParameter(key);
        }

        [NeedsAuthorization(Authorization.CoreApi)]
        [JavascriptMethod("setUserParameter", MethodExecution.Synchronized)]
        public void SetUserParameter(string key, string value)
        {
            // The raw string is converted with UserParameter's explicit conversion before it is
            // stored.
            UserParameters.SetParameter(key, (UserParameter)value);
        }

        [JavascriptMethod("getAppParameter", MethodExecution.Synchronized)]
        public string GetAppParameter(string key)
        {
            // Only an exact single match returns its value; zero rows, or several rows for the
            // same namespace and key, both yield an empty string.
            var parameters = DataContext.Fetch<SettingParameter>(p => p.appNamespace == Controller.CurrentAppNamespace && p.key == key);
            
            if (parameters.Count == 1)
                return parameters[0].value;

            return "";
        }

        [JavascriptMethod("getAppParameters", MethodExecution.Synchronized)]
        public Dictionary<string, string> GetAppParameters()
        {
            var parameters = DataContext.Fetch<SettingParameter>(p => p.appNamespace == Controller.CurrentAppNamespace);
            // ToDictionary throws ArgumentException if two rows in the namespace share a key.
            return parameters.ToDictionary(param => param.key, param => param.value);
        }

        [JavascriptMethod("setAppParameter", MethodExecution.Synchronized)]
        public void SetAppParameter(string key, string value)
        {
            // Insert-or-update: a new row is inserted when none matches, otherwise only the first
            // match is overwritten and any further duplicates stay as they were.
            var parameters = DataContext.Fetch<SettingParameter>(p => p.appNamespace == Controller.CurrentAppNamespace && p.key == key);
            SettingParameter param = null;
            if (parameters.Count == 0)
            {
                param = new SettingParameter()
                {
                    appNamespace = Controller.CurrentAppNamespace,
                    key = key,
                    value = value
                };

                DataContext.Insert(param);
            }
            else
            {
                param = parameters.First();
                param.value = value;
                DataContext.Update(param);
            }
        }

        [JavascriptMethod("getSettingsHtml", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public string GetSettingsHtml(string appNamespace)
        {
            string retVal = "";
            try
            {
                // Any exception from looking up the app, fetching its hook or running it lands in
                // the catch, which replaces the output with a placeholder message.
                IJavascriptApp app = Controller.GetJavascriptApp(appNamespace);

                IJavascriptExecutable func = app.GetExecutableHook(HookRenderSettingsView);
                retVal = func.ExecuteSynchronously<string>(null);
            }
            catch
            {
                // The placeholder depends on whether the app is active: active apps get the
                // no-options text, inactive ones get the inactive-app text. An exception thrown
                // here reaches the caller.
                App myApp = AppFacade.GetApp(appNamespace);
        
                if (myApp.active)
                {
                    retVal = "<div class=\"EmptyOptions\">"+UITexts.SettingsNoOptions+" </div>";
                }
                else
                {
                    retVal = "<div class=\"EmptyOptions\">" + UITexts.SettingsAppInactive + " </div>";
                }
                
            }
            return retVal;
            
        }

        [JavascriptMethod("getSettingsContainer", MethodExecution.Synchronized)]
        public bool GetSettingContainer(string appNamespace, CefV8Value container)
        {
            IEnumerable<IJavascriptExecutable> funcs = Controller.GetHookRegistrations(SettingHandler.HookRenderSettingsContainer)
                                                                 .Where(fct => fct.Namespace == appNamespace);

            // Only the first matching function runs, with the V8 container as its argument; true
            // means one was found, false that the app registered none.
            foreach (IJavascriptExecutable func in funcs)
            {
                func.ExecuteSynchronously<string>(container);
                return true;
            }
            return false;

        }

        [JavascriptMethod("saveSettings", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public bool SaveSettings(string appNamespace, Dictionary<string, string> parameters)
        {
            
            bool result = false;
            IJavascriptApp app = Controller.GetJavascriptApp(appNamespace);

            // One SettingParameter per incoming key, tagged with the given namespace instead of
            // the current app's namespace.
            List<Object> list = new List<Object>();
            foreach (string key in parameters.Keys)
            {
                SettingParameter param = new SettingParameter();
                param.appNamespace = appNamespace;
                param.key = key;
                param.value = parameters[key];
                list.Add(param);
            }

            // When the app handles saving itself, the parameter array goes to its hook and the
            // hook's boolean is returned; nothing is written to the database in that branch.
            if (app.UsesJavascriptHook(SettingHandler.HookSaveSettings))
            {
                IJavascriptExecutable func = app.GetExecutableHook(SettingHandler.HookSaveSettings);
                result = func.ExecuteSynchronously<bool>(list.ToArray());
            }
            else
            {      
                // Otherwise each parameter is saved through DataContext.Save, and the result is
                // true once every save returns.
                foreach (SettingParameter param in list)
                {
                    DataContext.Save<SettingParameter>(param);
                }
                
                result = true;
            }

            return result;
            
        }

        [NeedsAuthorization(Authorization.CoreApi)]
        [JavascriptMethod("getSidebarElements", MethodExecution.Synchronized)]
        public string[] GetSidebarElements()
        {
            
            List<String> retVal = new List<string>();
            // Returns the namespace of every registration of the sidebar hook, so an app
            // registered twice appears twice.
            IJavascriptExecutable[] sidebarElems = Controller.GetHookRegistrations(SettingHandler.HookRenderSidebarElement);
            
            foreach (IJavascriptExecutable func in sidebarElems)
            {
                retVal.Add(func.Namespace);
            }

            return retVal.ToArray();
        }

        [NeedsAuthorization(Authorization.CoreApi)]
        [JavascriptMethod("renderSidebarElement", MethodExecution.Synchronized)]
        public void RenderSidebarElement(string appNamespace, CefV8Value container)
        {
            IEnumerable<IJavascriptExecutable> funcs = Controller.GetHookRegistrations(SettingHandler.HookRenderSidebarElement)
                                                                 .Where(fct => fct.Namespace == appNamespace);

            // Unlike GetSettingContainer, every matching function runs, and through Execute rather
            // than ExecuteSynchronously.
            foreach (IJavascriptExecutable func in funcs)
            {
                func.Execute(container);
            }
        }

        [JavascriptMethod("saveProjectSetting", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.CoreApi)]
        public bool saveProjectSetting(string name, string value)
        {
            try
            {
                // Looks up a public property of that name on the settings object, converts the
                // string to its type (for example "3" to an int for an int property) and persists
                // the settings.
                Type type = Properties.Settings.Default.GetType();
                PropertyInfo field = type.GetProperty(name);
                field.SetValue(Properties.Settings.Default, Convert.ChangeType(value, field.PropertyType), null);
                Properties.Settings.Default.Save();
                return true;
            }
            catch
            {
                // Any failure, whether an unknown name (null PropertyInfo), a failed conversion or
                // a failed save, is logged and reported as false.
                Logger.Log("Project Setting " + name + " does not exist.", LogLevel.enduser, false, Severity.error, "velveto");
                return false;
            }
        }

        [NeedsAuthorization(Authorization.CoreApi)]
        [JavascriptMethod("getProjectSetting", MethodExecution.Synchronized)]
        public string GetProjectSetting(string name)
        {
            Type type = Properties.Settings.Default.GetType();
            // There is no catch here: an unknown name leaves field null and throws, as does a null
            // property value on ToString.
            PropertyInfo field = type.GetProperty(name);
            return field.GetValue(Properties.Settings.Default, null).ToString();
            
        }

        [JavascriptMethod("getLogLevel", MethodExecution.Synchronized)]
        public int GetLogLevel()
        {
            return Properties.Settings.Default.logLevel;
        }
    }
}
