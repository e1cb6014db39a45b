// Stand-in for CefGlue's V8 context, exception and handler types (CefGlue.dll). A context is one page
// load of a browser: a Jint engine that lives until the browser navigates or closes. The contexts a
// thread has entered (by Enter, or by the stand-in while it runs a script) form a stack whose top is
// the current context.
using System;
using System.Collections.Generic;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;

namespace CefGlue
{
    public abstract class CefV8Handler
    {
        /// <summary>
        /// Called for a native function: obj is the JavaScript 'this', arguments is null when there are none.
        /// Return false: the call gives undefined. Otherwise a non-empty exception is thrown as an Error in
        /// the script, else returnValue is the result (undefined when null).
        /// </summary>
        protected internal abstract bool Execute(string name, CefV8Value obj, CefV8Value[] arguments, out CefV8Value returnValue, out string exception);
    }

    public sealed class CefV8Exception
    {
        private readonly string message;

        internal CefV8Exception(Exception ex)
        {
            var jsException = ex as JavaScriptException;
            message = "Uncaught " + (jsException != null ? SafeToString(jsException.Error) : ex.Message);
        }

        public string GetMessage()
        {
            return message;
        }

        private static string SafeToString(JsValue value)
        {
            try
            {
                return TypeConverter.ToString(value);
            }
            catch (Exception)
            {
                return value.ToString();
            }
        }
    }

    public sealed class CefV8Context
    {
        [ThreadStatic]
        private static List<CefV8Context> entered;

        internal readonly Engine Engine;
        internal readonly CefBrowser Browser;
        private bool valid = true;

        internal CefV8Context(CefBrowser browser)
        {
            Browser = browser;
            Engine = new Engine();
        }

        internal ObjectInstance Global
        {
            get { return Engine.Global; }
        }

        public bool IsValid
        {
            get { return valid; }
        }

        public static CefV8Context GetCurrentContext()
        {
            return entered == null || entered.Count == 0 ? null : entered[entered.Count - 1];
        }

        public static bool InContext()
        {
            return GetCurrentContext() != null;
        }

        public CefBrowser GetBrowser()
        {
            return Browser;
        }

        public CefFrame GetFrame()
        {
            return Browser.MainFrame;
        }

        public bool Enter()
        {
            if (!valid)
                return false;
            if (entered == null)
                entered = new List<CefV8Context>();
            entered.Add(this);
            return true;
        }

        public bool Exit()
        {
            if (GetCurrentContext() != this)
                return false;
            entered.RemoveAt(entered.Count - 1);
            return true;
        }

        public bool Eval(string code, out CefV8Value retval, out CefV8Exception exception)
        {
            retval = null;
            exception = null;
            if (!valid)
                return false;
            try
            {
                retval = new CefV8Value(Run(() => Engine.Evaluate(code, "eval")), this);
                return true;
            }
            catch (Exception ex)
            {
                exception = new CefV8Exception(ex);
                return false;
            }
        }

        /// <summary>Runs f with this context entered.</summary>
        internal JsValue Run(Func<JsValue> f)
        {
            Enter();
            try
            {
                return f();
            }
            finally
            {
                Exit();
            }
        }

        /// <summary>Runs a script in this context; an uncaught error goes to the console log as in a page.</summary>
        internal void RunScript(string code, string source, int startLine)
        {
            if (!valid)
                return;
            try
            {
                Run(() => { Engine.Execute(code, source); return JsValue.Undefined; });
            }
            catch (Exception ex)
            {
                Cef.WriteConsole("ERROR", new CefV8Exception(ex).GetMessage(), source, startLine);
            }
        }

        /// <summary>Calls a function in this context; an uncaught error goes to the console log.</summary>
        internal void CallFunction(JsValue function, JsValue thisObj, params JsValue[] args)
        {
            if (!valid)
                return;
            try
            {
                Run(() => Engine.Call(function, thisObj, args));
            }
            catch (Exception ex)
            {
                Cef.WriteConsole("ERROR", new CefV8Exception(ex).GetMessage(), Browser.Url, 0);
            }
        }

        internal void Invalidate()
        {
            valid = false;
        }
    }
}
