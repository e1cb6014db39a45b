/*
 * Wraps a V8 function value together with the V8 context it came from and the app namespace it
 * runs under, and calls it from .NET in one of two ways. Execute posts an ExecuteFunctionTask to
 * the CEF UI thread and returns at once, so its failures are only logged. The ExecuteSynchronously
 * overloads must already run on the UI thread and report script errors as APIException. Every path
 * uses the same sequence: check that context and function are valid, enter the context, EnterApp
 * the namespace, map each argument through the object mapper, call with a null receiver, then
 * LeaveApp and exit the context in reverse order.
 */
using System;
using CefGlue;
using miriDor.Controller.API.Exceptions;
using miriDor.Utilities.Logging;
using miriDor.Utilities;

namespace miriDor.Controller.API.Core.Mapping
{
    /// <summary>
    /// Represents a instance of a JS method
    /// </summary>
    internal class JavascriptFunction : IJavascriptExecutable
    {

        /// <summary>
        /// The V8 context the function belongs to; it is entered around every call so the function
        /// runs in its own script environment.
        /// </summary>
        protected CefV8Context functionContext;
        /// <summary>
        /// The wrapped V8 function; each call checks IsValid before entering the context.
        /// </summary>
        protected CefV8Value function;
        /// <summary>
        /// Script API context whose EnterApp and LeaveApp calls bracket each invocation with this
        /// wrapper's Namespace.
        /// </summary>
        protected IJavascriptContext javascriptContext;
        /// <summary>
        /// Converts .NET arguments to V8 values before a call and converts the V8 result back
        /// afterwards.
        /// </summary>
        protected IJavascriptObjectMapper objectMapper;

        /// <summary>
        /// Exposes the wrapped V8 value so callers can hand the raw function on without invoking
        /// it.
        /// </summary>
        public CefV8Value NativeHandle
        {
            get { return function; }
        }

        public string Namespace { get; set; }

        public string FunctionName { get; set; }

        public JavascriptFunction(string ns, IJavascriptContext jsContext 
            , CefV8Context functionContext, CefV8Value function, IJavascriptObjectMapper mapper)
        {
            Namespace = ns;
            // The namespace comes from the caller, but the function name is read from the V8
            // function, so anonymous functions get whatever name V8 reports for them.
            FunctionName = function.GetFunctionName();
            javascriptContext = jsContext;
            this.functionContext = functionContext;
            this.function = function;
            objectMapper = mapper;
        }

        /// <summary>
        /// Fire-and-forget call: returns as soon as the task is queued, and the arguments are
        /// mapped later, on the UI thread, when the task runs.
        /// </summary>
        public void Execute(params object[] parameter)
        {
            if (parameter == null)
            {
                // A null params array becomes an empty one, so the function is called with zero
                // arguments instead of failing when the array length is read.
                parameter = new object[0];
            }

            ExecuteFunctionTask t = new ExecuteFunctionTask(this, javascriptContext, parameter, objectMapper);
            try
            {
                Cef.PostTask(CefThreadId.UI, t);
            }
            catch (Exception ex)
            {
                // Only a failure to queue the task surfaces here, wrapped with
                // Namespace_FunctionName; errors thrown while the task runs are logged inside the
                // task.
                throw new Exception("Function " + this.Namespace + "_" + this.FunctionName + " couldn't be posted to UI Thread!", ex);
            }
            
        }

        /// <summary>
        /// Calls the function on the current thread and converts its return value to T. Script
        /// errors throw APIException; an invalid function or a failed context entry is only logged
        /// and yields default(T).
        /// </summary>
        public T ExecuteSynchronously<T>(params object[] parameter)
        {
            // V8 contexts can only be entered on the CEF UI thread, so any other thread is refused
            // before anything is touched.
            if (!Cef.CurrentlyOn(CefThreadId.UI))
            {
                throw new Exception("Can only be executed in current context if on CEF UI Thread!");                
            }

            if (parameter == null)
            {
                parameter = new object[0];
            }
            object result = null;
            // If either the context or the function has been released, nothing is entered and the
            // call falls through to returning default(T).
            if (functionContext.IsValid && function.IsValid)
            {
                //Try to enter context for synchronous block

                bool entered = functionContext.Enter();
                if (entered)
                {
                    try
                    {
                        //Javascript API security
                        this.javascriptContext.EnterApp(Namespace);
                        try
                        {
                            CefV8Value resultObject;
                            //Create Parameter Array
                            CefV8Value[] parameterArray = new CefV8Value[parameter.Length];
                            for (int i = 0; i < parameterArray.Length; i++)
                            {
                                // Arguments are mapped one by one in order, so index i of the
                                // caller's array becomes argument i of the script function.
                                parameterArray[i] = objectMapper.GetCefV8Value(parameter[i]);
                            }

                            // CreateNull() is passed as the receiver, so inside the script `this`
                            // is null rather than a particular object.
                            resultObject = function.ExecuteFunctionWithContext(functionContext, CefV8Value.CreateNull(), parameterArray);

                            // A null result means the script threw. The finally blocks below leave the
                            // app and exit the context on every throw, which keeps the namespace stack
                            // and V8 context balanced.
                            if (resultObject == null)
                            {
                                var cefException = function.GetException();
                                if (cefException != null)
                                {
                                    throw new APIException("Error while executing function for " + Namespace + ": " + cefException.GetMessage());
                                }
                                else
                                {
                                    throw new APIException("Error while executing function for " + Namespace);
                                }
                            }

                            // The mapper is given typeof(T) so it can build the matching .NET
                            // type; a null here also falls through to default(T).
                            result = objectMapper.GetNativeObject(resultObject, typeof(T), null, javascriptContext);
                        }
                        finally
                        {
                            javascriptContext.LeaveApp(Namespace);
                        }
                    }
                    finally
                    {
                        functionContext.Exit();
                    }
                }
                else
                {
                    Logger.Log("Error entering function context, or function not valid: " + Namespace, LogLevel.enduser, false, Severity.error);
                }
            }
            else
            {
                Logger.Log("Error entering function context, or function not valid: " + Namespace, LogLevel.enduser, false, Severity.error);
            }
            // A null result returns default(T), for example 0 when T is int. Otherwise the cast to
            // T throws InvalidCastException if the mapper produced an object of a different type.
            if (result == null)
            {
                return default(T);
            }
            else
            {
                return (T)result;
            }            
        }

        /// <summary>
        /// Same sequence as the generic overload, but the script's return value is discarded; it is
        /// only checked for null so that a script error still throws.
        /// </summary>
        public void ExecuteSynchronously(params object[] parameter)
        {
            if (!Cef.CurrentlyOn(CefThreadId.UI))
            {
                throw new Exception("Can only be executed in current context if on CEF UI Thread!");                
            }

            if (parameter == null)
            {
                parameter = new object[0];
            }            
            if (functionContext.IsValid && function.IsValid)
            {
                //Try to enter context for synchronous block

                bool entered = functionContext.Enter();
                if (entered)
                {
                    try
                    {
                        //Javascript API security
                        this.javascriptContext.EnterApp(Namespace);
                        try
                        {
                            CefV8Value resultObject;

                            //Create Parameter Array
                            CefV8Value[] parameterArray = new CefV8Value[parameter.Length];
                            for (int i = 0; i < parameterArray.Length; i++)
                            {
                                parameterArray[i] = objectMapper.GetCefV8Value(parameter[i]);
                            }

                            resultObject = function.ExecuteFunctionWithContext(functionContext, CefV8Value.CreateNull(), parameterArray);

                            if (resultObject == null)
                            {
                                var cefException = function.GetException();
                                if (cefException != null)
                                {
                                    throw new APIException("Error while synchroniously executing function for " + Namespace + ": " + cefException.GetMessage());
                                }
                                else
                                {
                                    throw new APIException("Error while synchroniously executing function for " + Namespace);
                                }
                            }
                        }
                        finally
                        {
                            javascriptContext.LeaveApp(Namespace);
                        }
                    }
                    finally
                    {
                        functionContext.Exit();
                    }
                }
                else
                {
                    Logger.Log("Error entering function context, or function not valid: " + Namespace, LogLevel.enduser, false, Severity.error);
                }
            }
            else
            {
                Logger.Log("Error entering function context, or function not valid: " + Namespace, LogLevel.enduser, false, Severity.error);
            }
        }
   

        /// <summary>
        /// CEF task that performs one deferred call on the UI thread for Execute. It holds the
        /// wrapper, context, mapper and argument array until CEF runs it.
        /// </summary>
        private class ExecuteFunctionTask : CefTask
        {
                        
            private object[] parameters;
            private JavascriptFunction callback;
            private IJavascriptObjectMapper mapper;
            private IJavascriptContext ctx;

            public ExecuteFunctionTask(JavascriptFunction callback, IJavascriptContext ctx, object[] parameters, IJavascriptObjectMapper mapper)
            {
                this.ctx = ctx;
                this.callback = callback;
                this.parameters = parameters;
                this.mapper = mapper;
            }

            /// <summary>
            /// Runs on the thread the task was posted to. Nothing is thrown back to the poster;
            /// every outcome ends up in the log.
            /// </summary>
            protected override void Execute(CefThreadId threadId)
            {                   
                // These flags record what has been entered and not yet left, so the catch block
                // undoes exactly those steps.
                bool contextEntered = false, appEntered = false;
                try
                {
                    if(callback.functionContext.IsValid && callback.function.IsValid)
                    {
                        if (callback.functionContext.Enter())
                        {
                            contextEntered = true;
                            //Javascript API security
                            ctx.EnterApp(callback.Namespace);
                            appEntered = true;
                            
                            CefV8Value resultObject;

                            //Create Parameter Array
                            CefV8Value[] parameterArray = new CefV8Value[parameters.Length];
                            for (int i = 0; i < parameterArray.Length; i++)
                            {
                                parameterArray[i] = mapper.GetCefV8Value(parameters[i]);
                            }


                            resultObject = callback.function.ExecuteFunctionWithContext(callback.functionContext, CefV8Value.CreateNull(), parameterArray);

                            // A null result means the script failed. With no caller waiting, the
                            // error is logged rather than thrown, and the normal leave steps below
                            // still run.
                            if (resultObject == null)
                            {
                                var exception = callback.function.GetException();

                                if (exception != null)
                                {
                                    Logger.Log("Error while executing function for " + callback.Namespace + "_" + callback.FunctionName + ": " + exception.GetMessage(), LogLevel.enduser, false, Severity.error);
                                }
                                else
                                {
                                    Logger.Log("Error while executing function for " + callback.Namespace + "_" + callback.FunctionName, LogLevel.enduser, false, Severity.error);
                                }
                                
                            }                            
                            
                            // Each flag is cleared just before its leave call, so if that call
                            // throws, the catch block does not repeat it.
                            appEntered = false;
                            ctx.LeaveApp(callback.Namespace);
                            contextEntered = false;
                            callback.functionContext.Exit();
                        }
                        else
                        {
                            Logger.Log("Error entering function context, or function not valid: " + callback.Namespace + "_" + callback.FunctionName, LogLevel.enduser, false, Severity.error);
                        }
                    }
                    else
                    {
                        Logger.Log("Error entering function context, or function not valid: " + callback.Namespace + "_" + callback.FunctionName, LogLevel.enduser, false, Severity.error);
                    }
                    
                }
                catch (Exception ex)
                {
                    // The whole task body is wrapped here, so mapping errors, EnterApp failures
                    // and context errors are all logged under Namespace_FunctionName.
                    Logger.LogWithException("Error while executing CefTask on UI thread for " + callback.Namespace + "_" + callback.FunctionName, ex, LogLevel.enduser, Severity.error);
                    // After an exception only what was entered and not yet left is undone: the app
                    // when EnterApp and LeaveApp were not what failed, so no other app's entry is
                    // popped and no require callback runs twice, and the context in any case. A
                    // failure while leaving is only logged.
                    try
                    {
                        if (appEntered)
                        {
                            ctx.LeaveApp(callback.Namespace);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogWithException("Error while leaving Context while executing " + callback.Namespace + "_" + callback.FunctionName, e, LogLevel.enduser, Severity.error);
                    }
                    // The context is exited only when Enter succeeded and the normal-path Exit was
                    // not reached.
                    if (contextEntered)
                    {
                        callback.functionContext.Exit();
                    }
                    
                }
            }

        }

    }
}
