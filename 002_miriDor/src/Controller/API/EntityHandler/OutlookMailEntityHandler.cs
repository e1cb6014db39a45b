/*
 * Binds the script-side send event to MailSend for Email objects; the handler adds no methods of
 * its own.
 */
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Event.Core;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.EntityHandler
{
    [EventBinding("send", EventType.MailSend)]
    internal class OutlookMailEntityHandler : JavascriptOutlookObjectHandler<Email>
    {
        
    }
}
