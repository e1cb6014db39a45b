/*
 * Narrows an event binding to entity events. The base constructor stores the name and type and
 * sets the default resolver and mapper. A predicate over the event arguments then replaces the
 * resolver.
 */
using System;
using System.Linq.Expressions;
using miriDor.Controller.API.Core.Event;
using miriDor.Event.Core;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.Annotations
{
    internal class EntityEventBindingAttribute: EventBindingAttribute
    {
        public EntityEventBindingAttribute(string eventName, EventType eventType, Type entityType) : base(eventName, eventType)
        {
            var expEntityType = Expression.Constant(entityType);
            var param = Expression.Parameter(typeof (IEventArguments), "e");
            // Builds e => entityType.IsAssignableFrom((e as
            // EntityEventArguments).ChangedEntity.GetType()), which is true when the changed
            // entity's runtime type is entityType or derives from it.
            var callIsEntity = Expression.Call(expEntityType, typeof (Type).GetMethod("IsAssignableFrom"),
                Expression.Call(Expression.Property(Expression.TypeAs(param, typeof(EntityEventArguments)), typeof(EntityEventArguments).GetMethod("get_ChangedEntity")),typeof(object).GetMethod("GetType")));

            var lambdaExpr = Expression.Lambda<Func<IEventArguments, bool>>(callIsEntity, param);

            // Overwrites the SimpleCallbackResolver set by the base constructor, while
            // ArgumentMapper stays the base's SimpleArgumentMapper.
            CallbackResolver = new DelegateCallbackResolver(lambdaExpr);
        }
    }
}
