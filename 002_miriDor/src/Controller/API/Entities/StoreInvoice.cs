/*
 * Invoice record: id, description, transaction time, charged amount as an integer, a currency
 * string and the purchased product.
 */
using System;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class StoreInvoice : PlainObject
    {
        public int id { get; set; }
        public string description { get; set; }
        public DateTime transactionDate { get; set; }
        public int chargedAmount { get; set; }
        public string currency { get; set; }        
        public StoreProduct product { get; set; }
    }
}
