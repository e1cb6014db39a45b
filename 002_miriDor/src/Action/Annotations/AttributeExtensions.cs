using System;

namespace miriDor.Action.Annotations
{
    internal static class AttributeExtensions
    {
        /// <summary>
        /// True if the type of the object (or a base type) is marked with the attribute T.
        /// </summary>
        public static bool HasAttribute<T>(this object obj) where T : Attribute
        {
            return obj.GetType().GetCustomAttributes(typeof(T), true).Length > 0;
        }
    }
}
