using System;

namespace miriDor.Controller.API.Core.Handler
{
    /// <summary>
    /// Handler whose methods run on a Javascript object of ObjectType (its prototype methods).
    /// </summary>
    internal interface IObjectHandler
    {
        Type ObjectType { get; }

        /// <summary>
        /// The object the current call runs on ("this" in Javascript).
        /// </summary>
        object CallingObject { get; set; }
    }
}
