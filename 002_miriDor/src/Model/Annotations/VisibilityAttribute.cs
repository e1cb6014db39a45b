using System;

namespace miriDor.Model.Annotations
{
    /// <summary>
    /// Tells to whom a member is visible when an entity is serialized: [Visibility(Visibility.Hidden)].
    /// A member without it is visible to all.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class VisibilityAttribute : Attribute
    {
        public Visibility Visibility { get; private set; }

        public VisibilityAttribute(Visibility visibility)
        {
            this.Visibility = visibility;
        }

        /// <summary>
        /// Filter All (e.g. full serialization) sees every member, Hidden ones too. Any other
        /// filter sees the members marked All or marked with that filter.
        /// </summary>
        public bool IsAvailableFor(Visibility filter)
        {
            if (filter == Visibility.All)
                return true;

            return this.Visibility == Visibility.All || this.Visibility == filter;
        }
    }
}
