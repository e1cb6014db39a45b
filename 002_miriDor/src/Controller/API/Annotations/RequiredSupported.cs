/*
 * A marker attribute with no data; it has meaning only through its presence.
 */
using System;
using miriDor.Controller.API.Core;

namespace miriDor.Controller.API.Annotations
{
    class RequiredSupported : Attribute
    {
        public RequiredSupported()
        {
        }
    }
}
