/*
 * Carries one entity change for event delivery: the changed entity, the kind of change and, for
 * edits, the entity's earlier state.
 */
using miriDor.Event.Core;
using miriDor.Model.EntityCore;
using miriDor.Settings;

namespace miriDor.Model.DataProvider
{
    class EntityEventArguments : IEventArguments
    {
        public Entity EntityBeforeChange { get; set; }
        public Entity ChangedEntity { get; set; }
        public ChangeType ChangeType { get; set; }
        public string ChangedByNamespace { get; set; }

        public EntityEventArguments(Entity changedEntity, ChangeType changeType)
        {
            ChangedEntity = changedEntity;
            ChangeType = changeType;
        }
        
        /// <summary>
        /// Used for edits that have an earlier state, so the kind is always Change.
        /// </summary>
        public EntityEventArguments(Entity entityBeforeChange, Entity changedEntity)
        {
            EntityBeforeChange = entityBeforeChange;
            ChangedEntity = changedEntity;
            ChangeType = ChangeType.Change;
        }

        /// <summary>
        /// Items come in this order: change kind, changed entity, then the earlier entity only for
        /// Change. A Change built with the first constructor passes null as the third item.
        /// </summary>
        public object[] GetArguments()
        {
            if(ChangeType == ChangeType.Change)
                return new object[] {ChangeType, ChangedEntity, EntityBeforeChange};

            return new object[] {ChangeType, ChangedEntity};
        }
    }
}
