/*
 * Data-free class marker that can be applied at most once.
 */
using System;

namespace miriDor.Model.Annotations
{
    [AttributeUsageAttribute(AttributeTargets.Class, AllowMultiple = false)]
    class DBView : Attribute
    {
        public DBView(){}
    }
}
