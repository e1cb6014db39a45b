/*
 * Marks a class, at most once, with the name of an alternative database.
 */
using System;

namespace miriDor.Model.Annotations
{
    [AttributeUsageAttribute(AttributeTargets.Class, AllowMultiple=false)]
    class AlternativeDatabase : Attribute
    {
        public String database { get; set; }

        public AlternativeDatabase(String database)
        {
            this.database = database;
        }
    }
}
