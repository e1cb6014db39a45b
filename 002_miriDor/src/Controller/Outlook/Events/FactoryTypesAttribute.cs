/*
 * Pairs an event class with a queue class; OutlookEventTypeExtensions reads this attribute from
 * OutlookEventSource enum members.
 */
namespace miriDor.Controller.Outlook.Events
{
    using System;

    class FactoryTypesAttribute : Attribute
    {
        public Type EventType { get; private set; }
        public Type QueueType { get; private set; }

        public FactoryTypesAttribute(Type eventType, Type queueType)
        {
            this.EventType = eventType;
            this.QueueType = queueType;
        }
    }
}
