/*
 * Builds event queues by reflection: the event source names a queue type, which must be
 * OutlookEventQueue or a subclass. That type is then constructed with the OutlookEventFactory this
 * factory was given, so every queue it creates shares that one event factory.
 */
using System;

namespace miriDor.Controller.Outlook.Events
{
    class OutlookEventQueueFactory
    {
        private OutlookEventFactory eventFactory;

        public OutlookEventQueueFactory(OutlookEventFactory fac)
        {
            this.eventFactory = fac;
        }

        public virtual OutlookEventQueue CreateQueue(OutlookEventSource forEvent)
        {
            Type result = forEvent.GetQueueTypeImpl();
            if(!typeof(OutlookEventQueue).IsAssignableFrom(result))
            {
                throw new Exception("Given OutlookEventType implementation does not subclass OutlookEventQueue!");
            }

            // Activator needs a constructor on the queue type that accepts the event factory; the
            // queue type is rejected above when GetQueueTypeImpl returns null.
            var instance = Activator.CreateInstance(result, eventFactory) as OutlookEventQueue;
            return instance;
        }
    }
}
