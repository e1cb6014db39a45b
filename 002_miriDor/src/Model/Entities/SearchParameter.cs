/*
 * Untyped key/value string pair carried as an entity.
 */
using System;
using NPoco;

namespace miriDor.Model.Entities
{
    class SearchParameter : EntityCore.Entity
    {

        public String Key { get; set; }

        public String Value { get; set; }

        public SearchParameter()
            : base()
        {
        }

    }
}
