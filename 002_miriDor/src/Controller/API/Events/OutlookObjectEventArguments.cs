/*
 * Base for the data an Outlook object event carries: the entity before and after the change, the
 * kind of change, and the owning app's external id and namespace, with GetArguments left to
 * subclasses.
 */
using miriDor.Settings;
using miriDor.Event.Core;
using miriDor.Model.EntityCore;

namespace miriDor.Controller.API.Events
{
    abstract class OutlookObjectEventArguments : IEventArguments
    {
        public OutlookEntity BeforeChange { get; set; }    
        public OutlookEntity ChangedObject { get; set; }
        public ChangeType ChangeType { get; set; }
        public string ExternalId { get; set; }
        public string Namespace { get; set; }

        public abstract object[] GetArguments();
    }
}
