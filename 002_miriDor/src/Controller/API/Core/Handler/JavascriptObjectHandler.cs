/*
 * Base for handlers whose methods are called on JavaScript objects that map to instances of T
 * instead of a fixed API path. JavascriptHandler's Execute converts the receiver to T and stores
 * it in CallingObject before invoking the method, and GetCallerObject hands it back typed.
 */
using System;
using miriDor.Model.Entities;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.API.Core.Handler
{
    internal abstract class JavascriptObjectHandler<T> : JavascriptHandler, IObjectHandler where T : class
    {
        public Type ObjectType { get; set; }
        public object CallingObject { get; set; }

        public CefGlue.CefV8Value ObjectPrototype { get; set; }

        public JavascriptObjectHandler()
        {
            // Takes T as the first generic argument of the concrete type's direct base type.
            ObjectType = this.GetType().BaseType.GetGenericArguments()[ 0 ];
        }

        /// <summary>
        /// Gets the entity which called the current method.
        /// </summary>
        /// <returns>The calling entity</returns>
        public T GetCallerObject()
        {
            // A null CallingObject comes back as null; an object of another type makes the cast
            // throw InvalidCastException.
            return (T)CallingObject;
        }
    }
}
