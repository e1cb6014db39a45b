/*
 * Converts values in both directions between .NET objects and V8 values, wraps V8 functions as
 * IJavascriptExecutable, and registers prototype templates per entity type.
 */
using System;
using CefGlue;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.API.Core.Mapping
{
    /// <summary>
    /// Maps values between .NET and Javascript (V8).
    /// </summary>
    internal interface IJavascriptObjectMapper
    {
        IJavascriptContext Context { get; }

        CefV8Value GetCefV8Value(object nativeObject);

        object GetNativeObject(CefV8Value javascriptValue, Type expectedType, IDataContext entityDataContext, IJavascriptContext ctx);

        object GetNativePrimitive(CefV8Value value);

        /// <summary>
        /// The overloads differ in what is given up front: the app namespace and the V8 context the
        /// function belongs to.
        /// </summary>
        IJavascriptExecutable CreateJavascriptFunction(CefV8Value cefFunction, IJavascriptContext ctx);

        IJavascriptExecutable CreateJavascriptFunction(string appNamespace, CefV8Value cefFunction, IJavascriptContext ctx);

        IJavascriptExecutable CreateJavascriptFunction(string appNamespace, CefV8Context functionContext, CefV8Value cefFunction, IJavascriptContext ctx);

        void AddPrototypeTemplate(Type entityType, JavascriptPrototypeTemplate proto);
    }
}
