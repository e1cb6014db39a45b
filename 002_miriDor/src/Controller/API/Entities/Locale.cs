/*
 * Locale entry with a key, a name and a flag marking the default locale.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class Locale : PlainObject
    {
        public string LocaleKey { get; set; }
        public string LocaleName { get; set; }
        public bool DefaultLocale { get; set; }
    }
}
