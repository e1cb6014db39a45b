/*
 * Lets script callers send a plain-text Outlook mail through an injected Outlook application.
 * Before sending, each mail authorization held by the calling app limits the recipient's domain.
 * The item is created and sent only when every such authorization lists that domain.
 */
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Authorizations;
using miriDor.Controller.API.Core;
using miriDor.Controller.API.Core.Handler;
using miriDor.Model.DataProvider;
using miriDor.Model.EntityCore;
using Outlook = Microsoft.Office.Interop.Outlook;
using miriDor.Event.Core;
using miriDor.Event.Annotations;
using System;
using miriDor.View.OutlookIntegration;

namespace miriDor.Controller.API.StaticHandler
{
    [JavascriptBinding("velveto.outlook.mail")]
    [EventBinding("new", EventType.NewMail)]
    internal class OutlookMailHandler : JavascriptHandler
    {
        public enum MailImportance
        {
            Low,
            Normal,
            High
        }
        
        [Ninject.Inject]
        public Microsoft.Office.Interop.Outlook.Application OutlookApplication { get; set; }

        [JavascriptMethod("send", MethodExecution.Synchronized)]
        [NeedsAuthorization(Authorization.Mails, AuthorizationMode.Write, false)]
        public void SendMail(string to, string content)
        {
            // Each mail authorization must allow the domain on its own. When the caller has no
            // mail authorization, no domain check runs.
            foreach (var auth in base.CallingAppAuthorizations)
            {
                if (auth.Authorization == Authorization.Mails)
                {
                    var filter = auth.Filter.Split(';');
                    var domain = to.Split('@')[1];

                    bool allowed = false;
                    foreach (string s in filter)
                    {
                        // This is an exact, case-sensitive match, so the filter
                        // "example.org;test.com" allows example.org but not Example.org or
                        // sub.example.org.
                        if (s.Equals(domain)) allowed = true;
                    }
                    if (!allowed)
                        throw new ArgumentException("To-Mail-Address is not allowed by permissions");
                }
            }

            Microsoft.Office.Interop.Outlook.MailItem mail = OutlookApplication.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
            mail.To = to;
            mail.Body = content;
            mail.Send();
        }
    }
}
