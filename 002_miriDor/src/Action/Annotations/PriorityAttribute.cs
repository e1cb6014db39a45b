using System;

namespace miriDor.Action.Annotations
{
    /// <summary>
    /// Applies to classes only. A lower Priority value means a higher priority.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    class PriorityAttribute : Attribute
    {
        /// <summary>
        /// The lower the number, the higher the priority
        /// </summary>
        public int Priority { get; set;}

        public PriorityAttribute(int prio)
        {
            this.Priority = prio;
        }

    }
}
