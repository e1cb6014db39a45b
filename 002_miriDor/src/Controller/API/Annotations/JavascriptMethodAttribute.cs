/*
 * Tags a target with a method name and a MethodExecution mode, which is Synchronized unless the
 * constructor's second argument says otherwise.
 */
using System;
using System.Linq.Expressions;
using miriDor.Controller.API.Core.Event;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.API.Annotations
{
    enum MethodExecution
    {
        Synchronized,
        Asynchronous
    }

    class JavascriptMethodAttribute: Attribute
    {
        public MethodExecution MethodExecution { get; set; }
        public string MethodName { get; set; }

        /// <summary>
        /// Because exc has a default, the attribute can be written with only a name.
        /// </summary>
        public JavascriptMethodAttribute(String name, MethodExecution exc = MethodExecution.Synchronized)
        {
            MethodName = name;
            MethodExecution = exc;
        }
    }
}
