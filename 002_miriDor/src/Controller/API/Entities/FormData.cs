/*
 * Names a form field together with its type and untyped value.
 */
using System;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class FormData : PlainObject
    {
        public String name { get; set; }
        public FormDataType type { get; set; }
        public Object value { get; set; }

    }
}
