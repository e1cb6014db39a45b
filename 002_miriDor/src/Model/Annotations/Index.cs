/*
 * Property attribute naming a database index. It can be repeated, and properties with the same
 * name, as entryId and storeId in CalendarItem have, share one index.
 */
using System;

namespace miriDor.Model.Annotations
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    class Index : Attribute
    {
        public string IndexName { get; set; }
        public Index(string indexName)
        {
            this.IndexName = indexName;
        }
    }
}
