/*
 * Script-mappable alert holding an alert type, message text and a custom action.
 */
using miriDor.Model.ApiEntities;
using miriDor.Settings;

namespace miriDor.Controller.API.Entities
{
    class Alert : PlainObject
    {
        public AlertType type { get; set; }
        public string message { get; set; }
        public CustomAction action { get; set; }
    }
}
