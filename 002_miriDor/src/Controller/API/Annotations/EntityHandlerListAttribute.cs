/*
 * Declares an empty attribute with no data, so it marks targets only by being present.
 */
using System;

namespace miriDor.Controller.API.Annotations
{
    class EntityHandlerListAttribute: Attribute
    {
    }
}
