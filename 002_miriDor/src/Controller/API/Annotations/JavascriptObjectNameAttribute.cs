using System;

namespace miriDor.Controller.API.Annotations
{
    /// <summary>
    /// Name of the objects an object handler works on, as seen from Javascript.
    /// </summary>
    internal class JavascriptObjectNameAttribute : Attribute
    {
        public string Name { get; set; }

        public JavascriptObjectNameAttribute(string name)
        {
            this.Name = name;
        }
    }
}
