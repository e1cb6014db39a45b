/*
 * Builds OutlookEvent objects for an OutlookEventSource and hands each the shared message data
 * provider and email address repository that Ninject injected into this factory.
 */
using Ninject;
using System;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.Outlook.Events
{
	class OutlookEventFactory
	{
		private IDataProvider dataProvider;
		private IEmailAddressRepository emailRepo;

		public OutlookEventFactory([MessageProvider]IDataProvider messageProvider, IEmailAddressRepository repo)
		{
			this.dataProvider = messageProvider;
			this.emailRepo = repo;
		}
		
		public virtual OutlookEvent CreateEvent(OutlookEventSource type)
		{
			// The source object decides which concrete event class to build; returning null here
			// means no event is created and callers receive null.
			var eventType = type.GetEventTypeImpl();
			if(eventType == null)
				return null;
				
			if(!typeof(Events.OutlookEvent).IsAssignableFrom(eventType))
			{
				throw new Exception("Given OutlookEventType implementation does not subclass OutlookEvent!");
			}
				
			// Activator needs a parameterless constructor on the event class, so dependencies are
			// assigned through properties afterwards.
			var eventInstance = Activator.CreateInstance(eventType) as Events.OutlookEvent;
			
			// Dependency Injection
			eventInstance.EventSource = type;
			eventInstance.DataProvider = dataProvider;
			eventInstance.AddressRepository = emailRepo;
			
			return eventInstance;
		}
	}
}
