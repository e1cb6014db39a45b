/*
 * Empty base that marks API data objects.
 */
using Newtonsoft.Json;
using miriDor.Model.Annotations;

namespace miriDor.Model.ApiEntities
{
    class PlainObject
    {
        public PlainObject() { }
    }
}
