// Stand-in for CefGlue's CefV8Value and CefStringList (CefGlue.dll): a JavaScript value of a page,
// held as a Jint value, with V8's type tests (objects include arrays, functions and dates; integral
// numbers in int range are ints), for-in keys, UTC dates and native functions backed by a CefV8Handler.
using System;
using System.Collections.Generic;
using System.Linq;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;

namespace CefGlue
{
    /// <summary>
    /// Wraps a Jint value, and keeps the page context only for objects, so IsValid turns false for
    /// an object once its context is invalidated, while primitives stay valid. Dates, objects,
    /// arrays and functions are built in the context entered on the calling thread, and the code
    /// throws InvalidOperationException when there is none. A native function made here goes
    /// through CallHandler, which turns an exception from the handler, or a non-empty exception it
    /// returns, into a JavaScript Error.
    /// </summary>
    public sealed class CefStringList
    {
        private readonly List<string> items;

        internal CefStringList(List<string> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public string this[int index]
        {
            get { return items[index]; }
        }

        public IEnumerable<string> AsEnumerable()
        {
            return items;
        }
    }

    public sealed class CefV8Value
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal readonly JsValue Value;
        /// <summary>The context an object belongs to; null for primitives, which need none.</summary>
        private readonly CefV8Context context;
        private CefV8Exception exception;

        internal CefV8Value(JsValue value, CefV8Context context)
        {
            Value = value ?? JsValue.Undefined;
            this.context = value is ObjectInstance ? context : null;
        }

        #region creation
        private static CefV8Context RequireContext()
        {
            var ctx = CefV8Context.GetCurrentContext();
            if (ctx == null)
                throw new InvalidOperationException("No V8 context is entered.");
            return ctx;
        }

        public static CefV8Value CreateNull()
        {
            return new CefV8Value(JsValue.Null, null);
        }

        public static CefV8Value CreateBool(bool value)
        {
            return new CefV8Value(value ? JsBoolean.True : JsBoolean.False, null);
        }

        public static CefV8Value CreateInt(int value)
        {
            return new CefV8Value(JsNumber.Create(value), null);
        }

        public static CefV8Value CreateDouble(double value)
        {
            return new CefV8Value(JsNumber.Create(value), null);
        }

        /// <summary>Local times are converted; other kinds are taken as UTC.</summary>
        public static CefV8Value CreateDate(DateTime value)
        {
            var ctx = RequireContext();
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            var milliseconds = (long)Math.Floor((utc - Epoch).TotalMilliseconds);
            return new CefV8Value(new JsDate(ctx.Engine, milliseconds), ctx);
        }

        public static CefV8Value CreateString(string value)
        {
            return new CefV8Value(new JsString(value ?? ""), null);
        }

        public static CefV8Value CreateObject()
        {
            var ctx = RequireContext();
            return new CefV8Value(new JsObject(ctx.Engine), ctx);
        }

        public static CefV8Value CreateArray(int length)
        {
            var ctx = RequireContext();
            return new CefV8Value(new JsArray(ctx.Engine, (uint)length, (uint)length), ctx);
        }

        /// <summary>A function that calls handler.Execute(name, this, arguments, ...).</summary>
        public static CefV8Value CreateFunction(string name, CefV8Handler handler)
        {
            var ctx = RequireContext();
            return new CefV8Value(CreateNativeFunction(ctx, name, handler), ctx);
        }

        internal static ClrFunction CreateNativeFunction(CefV8Context owner, string name, CefV8Handler handler)
        {
            return new ClrFunction(owner.Engine, name, (thisObj, args) => CallHandler(owner, name, handler, thisObj, args), 0, PropertyFlag.Configurable);
        }

        private static JsValue CallHandler(CefV8Context owner, string name, CefV8Handler handler, JsValue thisObj, JsValue[] args)
        {
            var ctx = CefV8Context.GetCurrentContext() ?? owner;
            if (thisObj.IsUndefined() || thisObj.IsNull())
                thisObj = ctx.Global;
            CefV8Value[] arguments = null;
            if (args.Length > 0)
                arguments = args.Select(a => new CefV8Value(a, ctx)).ToArray();

            CefV8Value returnValue;
            string exception;
            bool handled;
            try
            {
                handled = handler.Execute(name, new CefV8Value(thisObj, ctx), arguments, out returnValue, out exception);
            }
            catch (JavaScriptException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new JavaScriptException(owner.Engine.Intrinsics.Error, ex.Message);
            }
            if (!handled)
                return JsValue.Undefined;
            if (!string.IsNullOrEmpty(exception))
                throw new JavaScriptException(owner.Engine.Intrinsics.Error, exception);
            return returnValue == null ? JsValue.Undefined : returnValue.Value;
        }
        #endregion

        #region type tests
        /// <summary>An object stays valid while the page context it belongs to lives.</summary>
        public bool IsValid
        {
            get { return context == null || context.IsValid; }
        }

        public bool IsUndefined
        {
            get { return Value.IsUndefined(); }
        }

        public bool IsNull
        {
            get { return Value.IsNull(); }
        }

        public bool IsBool
        {
            get { return Value.IsBoolean(); }
        }

        /// <summary>A number with an integral value in int range (not -0).</summary>
        public bool IsInt
        {
            get
            {
                if (!Value.IsNumber())
                    return false;
                var d = Value.AsNumber();
                return d >= int.MinValue && d <= int.MaxValue && Math.Floor(d) == d && !(d == 0 && double.IsNegativeInfinity(1 / d));
            }
        }

        public bool IsDouble
        {
            get { return Value.IsNumber(); }
        }

        public bool IsDate
        {
            get { return Value.IsDate(); }
        }

        public bool IsString
        {
            get { return Value.IsString(); }
        }

        public bool IsObject
        {
            get { return Value is ObjectInstance; }
        }

        public bool IsArray
        {
            get { return Value.IsArray(); }
        }

        public bool IsFunction
        {
            get { return Value is Function || Value is BindFunction; }
        }
        #endregion

        #region values
        public bool GetBoolValue()
        {
            return TypeConverter.ToBoolean(Value);
        }

        public int GetIntValue()
        {
            return TypeConverter.ToInt32(Value);
        }

        public double GetDoubleValue()
        {
            return TypeConverter.ToNumber(Value);
        }

        /// <summary>Always DateTimeKind.Utc.</summary>
        public DateTime GetDateValue()
        {
            return Epoch.AddMilliseconds(Value.AsDate().DateValue);
        }

        public string GetStringValue()
        {
            return Value.IsString() ? Value.AsString() : TypeConverter.ToString(Value);
        }

        public string GetFunctionName()
        {
            return IsFunction ? TypeConverter.ToString(Value.AsObject().Get("name")) : "";
        }

        /// <summary>The exception thrown by the last ExecuteFunctionWithContext of this function, else null.</summary>
        public CefV8Exception GetException()
        {
            return exception;
        }
        #endregion

        #region properties
        private CefV8Value Wrap(JsValue value)
        {
            return new CefV8Value(value, context);
        }

        public bool HasValue(string key)
        {
            return IsObject && Value.AsObject().HasProperty(key);
        }

        public CefV8Value GetValue(string key)
        {
            return IsObject ? Wrap(Value.AsObject().Get(key)) : null;
        }

        public CefV8Value GetValue(int index)
        {
            return IsObject ? Wrap(Value.AsObject().Get(index)) : null;
        }

        /// <summary>"__proto__" sets the prototype, as in V8.</summary>
        public bool SetValue(string key, CefV8Value value)
        {
            return IsObject && Value.AsObject().Set(key, value == null ? JsValue.Undefined : value.Value);
        }

        public bool SetValue(int index, CefV8Value value)
        {
            return IsObject && Value.AsObject().Set(index, value == null ? JsValue.Undefined : value.Value);
        }

        /// <summary>Enumerable string keys, own and inherited, as for-in lists them.</summary>
        public CefStringList GetKeys()
        {
            var keys = new List<string>();
            var seen = new HashSet<string>();
            for (var o = IsObject ? Value.AsObject() : null; o != null; o = o.Prototype)
            {
                foreach (var key in o.GetOwnPropertyKeys(Types.String))
                {
                    var name = key.ToString();
                    if (!seen.Add(name))
                        continue;
                    var descriptor = o.GetOwnProperty(key);
                    if (descriptor != PropertyDescriptor.Undefined && descriptor.Enumerable)
                        keys.Add(name);
                }
            }
            return new CefStringList(keys);
        }

        public int GetArrayLength()
        {
            return IsArray ? (int)Value.AsArray().Length : 0;
        }
        #endregion

        /// <summary>
        /// Calls this function in context with obj as 'this' (the global object when obj is null). Returns
        /// null when the script throws; GetException then gives the error.
        /// </summary>
        public CefV8Value ExecuteFunctionWithContext(CefV8Context context, CefV8Value obj, CefV8Value[] arguments)
        {
            exception = null;
            if (!IsFunction || context == null || !context.IsValid)
                return null;
            var thisObj = obj == null || obj.IsNull || obj.IsUndefined ? context.Global : obj.Value;
            var args = arguments == null ? new JsValue[0] : arguments.Select(a => a == null ? JsValue.Undefined : a.Value).ToArray();
            try
            {
                return new CefV8Value(context.Run(() => context.Engine.Call(Value, thisObj, args)), context);
            }
            catch (Exception ex)
            {
                exception = new CefV8Exception(ex);
                return null;
            }
        }
    }
}
