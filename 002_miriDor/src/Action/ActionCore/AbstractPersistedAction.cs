using miriDor.Action.Annotations;
using System;
using System.Linq;
using miriDor.Action.Trigger;
using miriDor.Model;
using miriDor.Model.Entities;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using miriDor.Event;
namespace miriDor.Action.ActionCore
{
    /// <summary>
    /// Persistence hooks: ActionManager calls PersistAction when a triggered action is queued and
    /// DeleteAction when it is removed.
    /// </summary>
    internal abstract class AbstractPersistedAction : AbstractAction
    {
        protected AbstractPersistedAction(string key)
            : base(key)
        {
        }

        /// <summary>
        /// Persists the current state of the action to data provider
        /// </summary>
        public virtual void PersistAction()
        {

        }

        /// <summary>
        /// Deletes the action from persistance - is executed after the execution os done
        /// </summary>
        public virtual void DeleteAction()
        {

        }
    }
}
