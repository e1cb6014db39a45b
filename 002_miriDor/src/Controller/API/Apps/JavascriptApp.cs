/*
 * Exposes one JavaScript app object as named functions and event callbacks, all bound to the app's
 * namespace. AssignJavascriptObject and AddJavascriptHook fill appFunctions by wrapping V8
 * functions through the object mapper. The execute and get methods look those functions up by name
 * and throw ArgumentException when a name is absent. RegisterCallback stores callback metadata per
 * event type and subscribes this app to the publisher, which later calls HandleEvent. HandleEvent
 * either turns an event with an unmet requirement into a command for the command manager, or runs
 * each matching callback with mapped arguments.
 */
using System;
using System.Collections.Generic;
using miriDor.Event.Core;
using CefGlue;
using miriDor.Controller.API.Core.Mapping;
using System.Linq.Expressions;
using miriDor.Controller.API.Core;
using miriDor.Utilities.Logging;
using miriDor.Settings;
using miriDor.Controller.API.Core.Event;

using miriDor.Controller.API.Authorizations;

namespace miriDor.Controller.API.Apps
{
    class JavascriptApp : Authorizable, IEventHandler, IJavascriptApp
    {
        private IEventPublisher eventPublisher;

        /// <summary>
        /// Keys are either property names taken from the app object or hook enum values rendered
        /// with ToString, in one shared map, so a property whose name equals a hook name is treated
        /// as that hook by UsesJavascriptHook and GetExecutableHook.
        /// </summary>
        private Dictionary<String, IJavascriptExecutable> appFunctions = new Dictionary<string, IJavascriptExecutable>();
        /// <summary>
        /// One list per event type, filled in registration order; HandleEvent walks the list in
        /// that order.
        /// </summary>
        private Dictionary<EventType, List<EventCallbackMetadata>> eventCallbacks = new Dictionary<EventType, List<EventCallbackMetadata>>();

        private IJavascriptObjectMapper objectMapper;

        public string Namespace { get; set; }

        Commands.CommandManager cmdManager;

        /// <summary>
        /// The arguments are stored as given, with no null checks; the mapper and publisher are
        /// used later by the registration methods.
        /// </summary>
        public JavascriptApp(string ns, IJavascriptObjectMapper mapper, IEventPublisher publisher, Commands.CommandManager cmdManager)
        {
            this.objectMapper = mapper;
            this.Namespace = ns;
            this.eventPublisher = publisher;
            this.cmdManager = cmdManager;
        }

        // Read js object --> app hooks
        public void AssignJavascriptObject(CefV8Value javascriptObject, IJavascriptContext jsCtx)
        {
            // Get Current context
            CefV8Context ctx = CefV8Context.GetCurrentContext();

            // A null or non-object value throws before any keys are read, so the app gains no
            // functions.
            if (javascriptObject == null || !javascriptObject.IsObject)
            {
                throw new ArgumentException("App handler Object is missing");
            }

            CefStringList list = javascriptObject.GetKeys();

            for (int i = 0; i < list.Count; i++)
            {
                CefV8Value obj = javascriptObject.GetValue(list[i]);
                // Only function-valued properties become entries; properties holding numbers,
                // strings or objects are skipped without a message.
                if (obj.IsFunction)
                {
                    IJavascriptExecutable func = this.objectMapper.CreateJavascriptFunction(this.Namespace, obj, jsCtx);
                    // Dictionary.Add throws on a key that is already present, so assigning a
                    // second object that shares a function name fails partway through the loop.
                    appFunctions.Add(list[i], func);
                }
            }
        }

        public bool AddJavascriptHook(JavascriptHook hookName, CefV8Value javascriptObject, IJavascriptContext ctx)
        {
            if (javascriptObject.IsFunction)
            {
                IJavascriptExecutable func = this.objectMapper.CreateJavascriptFunction(this.Namespace, javascriptObject, ctx);
                // The indexer replaces an existing entry, unlike Add above, so a hook can override
                // a function of the same name.
                this.appFunctions[hookName.ToString()] = func;
                return true;
            }
            else
            {
                // A non-function hook is reported and signalled by the false return rather than by
                // an exception.
                Logger.Log("Couldn't add Javascript Hook" + hookName.ToString(), LogLevel.enduser, true, Severity.error);
                return false;
            }
        }

        /// <summary>
        /// Fire-and-forget counterpart of the synchronous overloads below; the parameter array is
        /// handed on unchanged to the wrapped function.
        /// </summary>
        public void ExecuteFunction(string functionName, object[] parameter)
        {
            if (!ValidateFunctionName(functionName))
            {
                throw new ArgumentException("Function " + functionName + " does not exist in app");
            }

            appFunctions[functionName].Execute(parameter);
        }

        public T ExecuteFunctionSynchronously<T>(string functionName, object[] parameter)
        {
            if (!ValidateFunctionName(functionName))
            {
                throw new ArgumentException("Function " + functionName + " does not exist in app");
            }

            return appFunctions[functionName].ExecuteSynchronously<T>(parameter);
        }

        public void ExecuteFunctionSynchronously(string functionName, object[] parameter)
        {
            if (!ValidateFunctionName(functionName))
            {
                throw new ArgumentException("Function " + functionName + " does not exist in app");
            }

            appFunctions[functionName].ExecuteSynchronously(parameter);
        }

        /// <summary>
        /// The dictionary uses the default string comparer, so the match is exact and
        /// case-sensitive.
        /// </summary>
        public bool ValidateFunctionName(string functionName)
        {
            return appFunctions.ContainsKey(functionName);

        }


        public bool UsesJavascriptHook(JavascriptHook hook)
        {
            return this.ValidateFunctionName(hook.ToString());
        }

        public IJavascriptExecutable GetExecutableFunction(string functionName)
        {
            if (!ValidateFunctionName(functionName))
            {
                throw new ArgumentException("Function " + functionName + " does not exist in app");
            }

            return appFunctions[functionName];
        }

        public IJavascriptExecutable GetExecutableHook(JavascriptHook hook)
        {
            return GetExecutableFunction(hook.ToString());
        }


        /// <summary>
        /// Each call wraps the function again, so registering the same function twice for one type
        /// adds two entries, and both run on every matching event.
        /// </summary>
        public void RegisterCallback(EventType type, Requirement req, CefV8Value function, ICallbackResolver resolve, IEventArgumentMapper argsMapper, IJavascriptContext ctx)
        {
            if (!this.eventCallbacks.ContainsKey(type))
            {
                // The list is created on first use of a type, so HandleEvent's ContainsKey check
                // tells whether any callback exists for that type.
                this.eventCallbacks[type] = new List<EventCallbackMetadata>();
            }
            
            this.eventCallbacks[type].Add(new EventCallbackMetadata { ArgumentMapper = argsMapper, CallbackResolver=resolve, EventType=type, CallbackFunction = objectMapper.CreateJavascriptFunction(Namespace, function, ctx)});

            // The publisher is notified on every call, including repeat calls for a type that
            // already has callbacks, each time with the requirement passed to that call.
            this.eventPublisher.RegisterEvent(type, this, req);
        }


        public void HandleEvent(Event.Core.AbstractEvent evt)
        {
            // An event type with no stored callbacks is logged and ignored.
            if (!this.eventCallbacks.ContainsKey(evt.EventType))
            {
                Logger.Log("Couldn't find Event Handler for:" + evt.EventType.ToString(), LogLevel.enduser, true, Severity.error);
                return;
            }

            // Check if requirements are fullfilled
            if (evt.Requirement != Requirement.none && !evt.RequirementFullfilled)
            { 
                // Requirements not fulfilled
                // Check if we can still fulfill requirements
                if (evt is Commands.ICommandFactory)
                {
                    // Reached only when the event carries a requirement that is not yet fulfilled:
                    // no callback runs, an event that can build a command is turned into one under
                    // this app's namespace, and any other such event is dropped.
                    Commands.ICommandFactory factory = evt as Commands.ICommandFactory;
                    Model.Entities.Command cmd = factory.CreateCommand(this.Namespace);

                    // The command manager persists and queues the command and tries to execute its
                    // queue at once.
                    this.cmdManager.AddCommand(cmd);
                }
            }
            else
            {
                // Requirement is none or already fulfilled, so every stored callback for the type
                // is tried.
                foreach (EventCallbackMetadata metaData in eventCallbacks[evt.EventType])
                {
                    // Each callback has its own resolver, so one event can trigger some callbacks
                    // of a type and skip others.
                    if (metaData.CallbackResolver.IsCallbackRelevant(evt.EventType, evt.EventArguments))
                    {
                        object[] args = metaData.ArgumentMapper.MapEventArgs(evt.EventArguments);

                        IJavascriptExecutable exe = metaData.CallbackFunction;
                        exe.Execute(args);
                    }
                }
            }

        }

        /// <summary>
        /// The authorization base class reads the app's identity through this method, which returns
        /// the same value as Namespace.
        /// </summary>
        public override string GetNamespace()
        {
            return this.Namespace;
        }
    }
}
