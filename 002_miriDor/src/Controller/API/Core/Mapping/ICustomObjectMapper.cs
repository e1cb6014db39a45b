using System;
using CefGlue;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.API.Core.Mapping
{
    /// <summary>
    /// Mapper for the types named by its CustomMapper attribute; the core mapper hands those types
    /// to it.
    /// </summary>
    internal interface ICustomObjectMapper
    {
        IJavascriptObjectMapper CoreMapper { get; set; }

        object GetNativeObject(CefV8Value javascriptValue, Type expectedType, IDataContext entityDataContext, IJavascriptContext ctx);

        CefV8Value GetCefV8Value(object nativeObject);

        void AddPrototypeTemplate(Type entityType, JavascriptPrototypeTemplate proto);
    }
}
