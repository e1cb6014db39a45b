/*
 * Product entry holding only an id, a name and a currency.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class StoreOwnProduct : PlainObject
    {
        public int id { get; set; }
        public string name { get; set; }
        public string currency { get; set; }
    }
}
