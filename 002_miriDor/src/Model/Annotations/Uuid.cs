using System;

namespace miriDor.Model.Annotations
{
    /// <summary>
    /// Marks the key property that gets an id from the idStore table when the entity is inserted
    /// or saved without one.
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Property)]
    class Uuid : Attribute
    {
    }
}
