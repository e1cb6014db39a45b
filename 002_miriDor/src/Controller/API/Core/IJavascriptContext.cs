using System;
using System.Collections.Generic;
using miriDor.Controller.API.Apps;
using miriDor.Settings;

namespace miriDor.Controller.API.Core
{
    /// <summary>
    /// Context of one browser: the loaded apps and the stack of the apps currently running.
    /// </summary>
    internal interface IJavascriptContext
    {
        /// <summary>
        /// Namespace of the app on top of the stack.
        /// </summary>
        string CurrentAppNamespace { get; }

        IDictionary<String, IJavascriptApp> Apps { get; set; }

        /// <summary>
        /// Raised whenever an app is entered.
        /// </summary>
        event EventHandler OnEnterApp;

        void StoreObjectToStackContext(ContextStackStorageKey key, object obj);

        object GetObjectFromStackContext(ContextStackStorageKey key);

        bool ContainsObjectInStackContext(ContextStackStorageKey key);

        void EnterApp(String appNamespace);

        void LeaveApp(string appNamespace);

        void ClearStack();
    }
}
