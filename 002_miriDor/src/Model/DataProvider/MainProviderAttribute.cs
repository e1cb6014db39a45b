/*
 * Declares no members, so applying it only marks the target.
 */
using System;

namespace miriDor.Model.DataProvider
{
    internal class MainProviderAttribute : Attribute
    {
    }
}
