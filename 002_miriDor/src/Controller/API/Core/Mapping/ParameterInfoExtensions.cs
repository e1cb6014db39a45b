/*
 * Extension checks that tell the script-binding code whether a parameter or property is typed as a
 * raw V8 value, so it can be passed through without conversion.
 */
using System.Reflection;

namespace miriDor.Controller.API.Core.Mapping
{
    /// <summary>
    /// Extensions for Javascript Mapping on given types
    /// </summary>
    internal static class ParameterInfoExtensions
    {
        /// <summary>
        /// True only for exactly CefV8Value; derived or wrapper types do not match.
        /// </summary>
        public static bool IsJavascriptNative(this ParameterInfo info)
        {
            return (info.ParameterType == typeof(CefGlue.CefV8Value));
        }

        /// <summary>
        /// Property counterpart of the parameter check, comparing PropertyType against the same
        /// type.
        /// </summary>
        public static bool IsJavascriptNative(this PropertyInfo info)
        {
            return (info.PropertyType == typeof(CefGlue.CefV8Value));
        }
    }
}
