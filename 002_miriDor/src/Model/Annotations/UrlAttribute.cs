/*
 * Class-level attribute pairing a Method value with a URL, held in public writable fields.
 */
using System;

namespace miriDor.Model.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    class UrlAttribute : Attribute
    {
        public Method Method;
        public string Url;

        public UrlAttribute(Method method, string url){
            Method = method;
            Url = url;
        }


    }
}
