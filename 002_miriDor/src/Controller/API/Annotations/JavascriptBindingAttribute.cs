/*
 * Defines an attribute that carries one string Name, given through its constructor and settable
 * afterwards.
 */
using System;

namespace miriDor.Controller.API.Annotations
{
    internal class JavascriptBindingAttribute : Attribute
    {
        public string Name { get; set; }

        public JavascriptBindingAttribute(string name)
        {
            this.Name = name;
        }
    }
}
