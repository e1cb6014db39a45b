/*
 * An attribute holding two flags set by its constructor: whether to keep a strong reference, and
 * whether to skip the JavaScript-to-native mapping (the alwaysKeepNativeValues parameter).
 */
using System;

namespace miriDor.Controller.API.Annotations
{
    internal class TrackedObjectAttribute : Attribute
    {
        public bool KeepsStrongReference { get; set; }
        public bool NoJavascriptToNativeMapping { get; set; }
        public TrackedObjectAttribute(bool keepStrongReference, bool alwaysKeepNativeValues = false)
        {
            KeepsStrongReference = keepStrongReference;
            NoJavascriptToNativeMapping = alwaysKeepNativeValues;
        }
    }
}
