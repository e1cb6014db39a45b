/*
 * Data-free property marker; AllowMultiple keeps its default of false.
 */
using System;

namespace miriDor.Model.Annotations
{
    [AttributeUsageAttribute(AttributeTargets.Property)]
    class NotNull : Attribute
    {
    }
}
