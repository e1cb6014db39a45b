using System;
using miriDor.Event.Core;

namespace miriDor.Event.Annotations
{
    /// <summary>
    /// This is an attribute which is placed on top of types implementing IEvent
    /// </summary>
    class EventForAttribute : Attribute
    {
        /// <summary>
        /// Event types the marked event class can be raised as; one class may cover several.
        /// </summary>
        public EventType[] Types { get; set; }
        public EventForAttribute(params EventType[] type)
        {
            Types = type;
        }
    }
}
