/*
 * Pairs a requirement with the delegate to run for it, and Execute calls that delegate with
 * RequestedRequirement. The tracked attribute makes the mapper give script a registry id that
 * resolves back to this same instance.
 */
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Annotations;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    [TrackedObject(false, false)]
    class RequireContainer : PlainObject
    {
        ExecuteRequireBlock handler;
        public Requirement RequestedRequirement { get; set; }

        public RequireContainer(ExecuteRequireBlock handler)
        {
            this.handler = handler;
        }

        public RequireContainer() {}

        public virtual void Execute()
        {
            handler(RequestedRequirement);
        }
    }

    class RequireContainer<T> : RequireContainer, IRequireData
    {
        ExecuteRequireBlock<T> handler;
        public object RequireData {get;set;}

        public RequireContainer(ExecuteRequireBlock<T> handler)
        {
            this.handler = handler;
        }

        public override void Execute()
        {
            // RequireData is cast to T, and default(T) is passed when it is null. A non-null value
            // of another type throws InvalidCastException.
            handler(RequestedRequirement, RequireData != null ? (T)RequireData : default(T));
        }
    }
}
