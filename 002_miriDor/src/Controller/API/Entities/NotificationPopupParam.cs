/*
 * Popup parameters: image path, contact id, title and text, plus raw CefV8Value click and
 * eventParam values. INativeHandler lets the mapper assign those native values.
 */
using CefGlue;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class NotificationPopupParam : PlainObject, INativeHandler
    {
        public string imagePath { get; set; }
        public string contactId { get; set; }
        public string title { get; set; }
        public string text { get; set; }
        public CefV8Value click { get; set; }
        public CefV8Value eventParam { get; set; }
    }
}
