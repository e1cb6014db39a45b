/*
 * Tracks which JavaScript app is running as a stack of namespace frames, each with its own
 * key-value storage. The constructor pushes the bottom frame for the default namespace. EnterApp
 * pushes a frame for an app registered in Apps, and LeaveApp pops it after running any require
 * callbacks stored in that frame. Storage reads and writes always go to the top frame, so values
 * stored while inside an app disappear when that app is left.
 */
using Ninject;
using NPoco;
using System;
using System.Collections.Generic;
using miriDor.Controller.API.Apps;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Controller.API.Entities;
using miriDor.Controller.Outlook;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Settings;

namespace miriDor.Controller.API.Core
{
    internal class JavascriptContext : IJavascriptContext
    {
        private Stack<ContextStackElement> contextStack;
        
        public IDictionary<String, IJavascriptApp> Apps { get; set; }

        private string defaultNamespace;

        public event EventHandler OnEnterApp;

        public string CurrentAppNamespace
        {
            get
            {
                return contextStack.Peek().AppNamespace;
            }
        }

        public JavascriptContext(string defaultNamespace)
        {
            contextStack = new Stack<ContextStackElement>();
            contextStack.Push(new ContextStackElement()
            {
                AppNamespace = defaultNamespace,
                Storage = new Dictionary<Settings.ContextStackStorageKey, object>()
            });

            this.Apps = new Dictionary<string, IJavascriptApp>();
            this.defaultNamespace = defaultNamespace;
        }

        #region Storagage
        public void StoreObjectToStackContext(ContextStackStorageKey key, object obj)
        {
            // Adds or overwrites the value for the key in the top frame only.
            contextStack.Peek().Storage[key] = obj;
        }

        public object GetObjectFromStackContext(ContextStackStorageKey key)
        {
            // Only the top frame is searched, so a key stored in an outer frame is not found here.
            if (contextStack.Count == 0 || !contextStack.Peek().Storage.ContainsKey(key))
            {
                throw new Exception("No storage found for key " + key);
            }
            return contextStack.Peek().Storage[key]; 
        }

        public bool ContainsObjectInStackContext(ContextStackStorageKey key)
        {
            if (contextStack.Count == 0 || !contextStack.Peek().Storage.ContainsKey(key))
            {
                return false;
            }
            return true;
        }
        #endregion

        #region Error handling
        public void EnterApp(String appNamespace)
        {
            // Only namespaces already registered in Apps can be entered.
            if (!Apps.ContainsKey(appNamespace))
            {
                throw new ArgumentException(String.Format(ErrorTexts.AppNamespaceInvalid, appNamespace));
            }

            contextStack.Push(new ContextStackElement()
            {
                AppNamespace = appNamespace,
                Storage = new Dictionary<Settings.ContextStackStorageKey, object>()
            });

            // Listeners receive null event args.
            if (OnEnterApp != null)
            {
                OnEnterApp(this, null);
            }
        }

        public void LeaveApp(string appNamespace)
        {
            // Enter and leave calls must pair in nesting order; leaving any namespace other than
            // the top one throws before anything is popped.
            if (this.CurrentAppNamespace != appNamespace)
            {
                throw new Exception("Error in Context - LeaveApp - Current Ns " + this.CurrentAppNamespace + " != leaving context " + appNamespace);
            }

            try
            {
                // REQUIRE CALLBACK
                if (this.ContainsObjectInStackContext(ContextStackStorageKey.RequireContainerList))
                {
                    var list = this.GetObjectFromStackContext(ContextStackStorageKey.RequireContainerList) as List<RequireContainer>;
                    if (list != null)
                    {
                        foreach (var obj in list)
                        {
                            obj.Execute();
                        }
                    }
                }
            }
            finally
            {
                // The app is left even when a require callback throws.
                contextStack.Pop();
            }
        }
        #endregion

        /// <summary>
        /// Pops every frame but the bottom one, so after entered apps are discarded
        /// CurrentAppNamespace again reports the bottom frame, normally the default namespace.
        /// </summary>
        public void ClearStack()
        {
            while (contextStack.Count > 1)
            {
                contextStack.Pop();
            }
        }
    }
}
