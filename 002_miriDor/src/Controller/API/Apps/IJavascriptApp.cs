/*
 * Describes a loaded script app as seen from .NET. Named by Namespace, it runs its functions by
 * name, either queued or waiting for them, and exposes functions and hooks as
 * IJavascriptExecutable. It also takes hook objects and event callbacks registered from
 * Javascript, together with their IJavascriptContext.
 */
using CefGlue;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Core.Event;
using miriDor.Controller.API.Core.Mapping;
using miriDor.Event.Core;
using miriDor.Settings;

namespace miriDor.Controller.API.Apps
{
    /// <summary>
    /// A loaded script app: its functions, hooks and event callbacks.
    /// </summary>
    internal interface IJavascriptApp
    {
        string Namespace { get; }

        void ExecuteFunction(string functionName, params object[] parameter);

        void ExecuteFunctionSynchronously(string functionName, params object[] parameter);

        T ExecuteFunctionSynchronously<T>(string functionName, params object[] parameter);

        bool ValidateFunctionName(string functionName);

        bool UsesJavascriptHook(JavascriptHook hook);

        IJavascriptExecutable GetExecutableFunction(string functionName);

        IJavascriptExecutable GetExecutableHook(JavascriptHook hook);

        bool AddJavascriptHook(JavascriptHook hookName, CefV8Value javascriptObject, IJavascriptContext ctx);

        /// <summary>
        /// The requirement, the resolver and the argument mapper decide, per event type, whether
        /// and with which arguments the callback runs.
        /// </summary>
        void RegisterCallback(EventType type, Requirement req, CefV8Value function, ICallbackResolver resolve, IEventArgumentMapper argsMapper, IJavascriptContext ctx);
    }
}
