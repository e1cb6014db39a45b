/*
 * Class attribute, allowed several times on one class, that pairs a name with an enum Type. The
 * constructor stores both in settable properties.
 */
using System;

namespace miriDor.Controller.API.Annotations
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    class JavascriptEnumAttribute : Attribute
    {
        public string EnumName { get; set; }
        public Type EnumType { get; set; }

        public JavascriptEnumAttribute(string name, Type enumBinding)
        {
            EnumName = name;
            EnumType = enumBinding;
        }
    }
}
