/*
 * Attaches an event name and EventType to a class, which may carry several such bindings, together
 * with an argument mapper and a callback resolver. The two-argument constructor uses
 * SimpleCallbackResolver and SimpleArgumentMapper. The three-argument one builds the mapper from a
 * Type. The four-argument one builds both the mapper and the resolver from Types.
 */
using System;
using miriDor.Controller.API.Core.Event;
using miriDor.Event.Core;

namespace miriDor.Controller.API.Annotations
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    class EventBindingAttribute: Attribute
    {
        public EventBindingAttribute(String eventName, EventType type)
        {
            EventName = eventName;
            EventType = type;
            CallbackResolver = new SimpleCallbackResolver();
            ArgumentMapper = new SimpleArgumentMapper();
        }

        public EventBindingAttribute(String eventName, EventType type, Type mapperType)
        {
            EventName = eventName;
            EventType = type;
            CallbackResolver = new SimpleCallbackResolver();
            CreateMapper(mapperType);
        }

        public EventBindingAttribute(String eventName, EventType type, Type mapperType, Type resolverType)
        {
            EventName = eventName;
            EventType= type;
            CreateMapper(mapperType);
            CreateResolver(resolverType);
        }

        /// <summary>
        /// Creates mapperType through its public parameterless constructor and throws
        /// ArgumentException when the instance does not implement IEventArgumentMapper.
        /// </summary>
        private void CreateMapper(Type mapperType)
        {
            var t = Activator.CreateInstance(mapperType);
            if (!(t is IEventArgumentMapper))
            {
                throw new ArgumentException("Mapper does not inherit from IEventArgumentMapper!");
            }
            ArgumentMapper = t as IEventArgumentMapper;
        }

        private void CreateResolver(Type resolverType)
        {
            var t = Activator.CreateInstance(resolverType);
            if (!(t is ICallbackResolver))
            {
                throw new ArgumentException("Resolver does not inherit from ICallbackResolver!");
            }
            CallbackResolver = t as ICallbackResolver;
        }

        public String EventName { get; set; }
        public EventType EventType { get; set; }
        /// <summary>
        /// Public setters let a subclass such as EntityEventBindingAttribute replace the default
        /// resolver after the base constructor runs.
        /// </summary>
        public ICallbackResolver CallbackResolver { get; set; }
        public IEventArgumentMapper ArgumentMapper { get; set; }

    }
}
