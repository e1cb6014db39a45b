/*
 * Publisher record: id, name, a URL and a logo URL, a contact email and a comment.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class StorePublisher : PlainObject
    {        
        public int id { get; set; }
        public string name { get; set; }
        public string url { get; set; }
        public string logoUrl { get; set; }
        public string contactEmail { get; set; }
        public string comment { get; set; }
    }
}
