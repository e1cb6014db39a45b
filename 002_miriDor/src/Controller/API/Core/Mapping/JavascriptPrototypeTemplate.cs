/*
 * Pairs a list of method names with the single CefV8Handler that serves them.
 */
using CefGlue;
using System;

namespace miriDor.Controller.API.Core.Mapping
{
    internal class JavascriptPrototypeTemplate
    {
        public String[] MethodNames
        {
            get;
            set;
        }

        public CefV8Handler Handler
        {
            get;
            set;
        }
    }
}
