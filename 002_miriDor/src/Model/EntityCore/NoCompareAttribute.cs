/*
 * Memberless marker attribute; lacking AttributeUsage, it may decorate any target.
 */
using System;

namespace miriDor.Model.EntityCore
{
    class NoCompareAttribute : Attribute {
    }
}
