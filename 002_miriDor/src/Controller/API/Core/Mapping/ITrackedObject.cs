using System;

namespace miriDor.Controller.API.Core.Mapping
{
    /// <summary>
    /// A tracked object that tells the registry when it may be forgotten.
    /// </summary>
    internal interface ITrackedObject
    {
        event EventHandler ReleaseObject;
    }
}
