using System;

namespace miriDor.Action.Annotations
{
    /// <summary>
    /// Marks an action that is executed asynchronously.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class AsyncActionAttribute : Attribute
    {
    }
}
