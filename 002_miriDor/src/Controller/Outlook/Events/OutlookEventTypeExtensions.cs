/*
 * Resolves which event class and which queue class belong to an OutlookEventSource. It does this
 * by reading, through reflection, the FactoryTypesAttribute on the matching enum member. Results
 * are kept in two static dictionaries, so the reflection runs once per source value that has the
 * attribute.
 */
namespace miriDor.Controller.Outlook.Events
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    static class OutlookEventTypeExtensions
    {
        /// <summary>
        /// Only found results are cached; a source without the attribute returns null and is looked
        /// up again on every call.
        /// </summary>
        private static Dictionary<OutlookEventSource, Type> eventTypeBuffer = new Dictionary<OutlookEventSource, Type>();
        private static Dictionary<OutlookEventSource, Type> queueTypeBuffer = new Dictionary<OutlookEventSource, Type>();

        public static Type GetEventTypeImpl(this OutlookEventSource type)
        {
            if (OutlookEventTypeExtensions.eventTypeBuffer.ContainsKey(type))
            {
                return OutlookEventTypeExtensions.eventTypeBuffer[type];
            }

            // Finds the enum field by its name; for example, OutlookEventSource.Folder resolves to
            // the field named Folder.
            var member = type.GetType().GetMember(type.ToString()).First();
            var attributes = member.GetCustomAttributes(typeof(FactoryTypesAttribute), false);

            // If the member has no attribute, the method returns null.
            if (attributes.Length == 1)
            {
                FactoryTypesAttribute attributeData = attributes[0] as FactoryTypesAttribute;

                OutlookEventTypeExtensions.eventTypeBuffer[type] = attributeData.EventType;
                return attributeData.EventType;
            }

            return null;
        }


        public static Type GetQueueTypeImpl(this OutlookEventSource type)
        {
            if (OutlookEventTypeExtensions.queueTypeBuffer.ContainsKey(type))
            {
                return OutlookEventTypeExtensions.queueTypeBuffer[type];
            }

            // Same lookup as GetEventTypeImpl, but this one caches and returns QueueType.
            var member = type.GetType().GetMember(type.ToString()).First();
            var attributes = member.GetCustomAttributes(typeof(FactoryTypesAttribute), false);
            if (attributes.Length == 1)
            {
                FactoryTypesAttribute attributeData = attributes[0] as FactoryTypesAttribute;

                OutlookEventTypeExtensions.queueTypeBuffer[type] = attributeData.QueueType;

                return attributeData.QueueType;
            }
            return null;
        }
    }
}
