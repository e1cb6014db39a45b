/*
 * Plain data shapes describing the stores offered to script code: a list of stores plus a choice
 * flag, and for each store a name, entry id, restriction text and severity.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class JsStoreInfo : PlainObject
    {
        public bool userChoiceRequired { get; set; }
        public JsStore[] stores { get; set; }
    }

    class JsStore : PlainObject
    {
        public string name { get; set; }
        public string entryId { get; set; }
        public string restriction { get; set; }
        public Utilities.Logging.Severity restrictionSeverity { get; set; }
    }
}
