using System.Collections.Generic;
using miriDor.Model.ApiEntities;
using miriDor.Settings;

namespace miriDor.Controller.Outlook.Ribbon
{
    /// <summary>
    /// What a ribbon callback acts on, handed to the app: the window kind, the selected items
    /// (Outlook entities or attachments) and the control's callback arguments.
    /// </summary>
    class RibbonCallbackContext : PlainObject
    {
        public RibbonTarget ribbonTarget { get; set; }

        public object[] items { get; set; }

        public Dictionary<string, object> parameters { get; set; }

        public RibbonCallbackContext()
        {
            parameters = new Dictionary<string, object>();
        }
    }
}
