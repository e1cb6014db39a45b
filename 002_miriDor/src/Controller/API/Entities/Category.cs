/*
 * Carries a category's id and name, with an array of per-language name and description entries, as
 * plain API objects.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class Category : PlainObject
    {
        public int id { get; set; }
        public string name { get; set; }
        public CategoryDescription[] descriptions { get; set; }
    }

    class CategoryDescription : PlainObject
    {
        public string language { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }
}
