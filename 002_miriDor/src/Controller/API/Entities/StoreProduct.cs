/*
 * Product with an id, a name, an integer recurrence and its prices. Each StoreProductPrice pairs a
 * currency and its symbol with an integer price.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class StoreProduct : PlainObject
    {
        public int id { get; set; }
        public string name { get; set; }
        public int recurrence { get; set; }
        public StoreProductPrice[] prices { get; set; }
    }

    class StoreProductPrice : PlainObject
    {
        public string currency { get; set; }
        public string currencySymbol { get; set; }
        public int price { get; set; }
    }
}
