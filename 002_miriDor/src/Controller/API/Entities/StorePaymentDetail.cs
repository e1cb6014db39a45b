/*
 * Payment detail holding a token, the last4 string and a card type.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class StorePaymentDetail : PlainObject
    {
        public string token { get; set; }
        public string last4 { get; set; }
        public string cardType { get; set; }
    }
}
