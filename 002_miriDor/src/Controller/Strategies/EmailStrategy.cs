/*
 * Sends a TransferableEntity out in one of two ways. Register posts the entity's service-visible
 * JSON to its creation URL through an authenticated web request and returns the success flag from
 * the server's reply. Transfer mails the entity through Outlook as a plain-text attachment, with
 * its recipients in BCC. Both methods return true early when the entity reports that no work is
 * needed.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Outlook;
using miriDor.Settings;
using System.IO;
using miriDor.Utilities;
using miriDor.Model.Entities;
using System.Net;
using miriDor.Model.EntityCore;
using Newtonsoft.Json;

namespace miriDor.Controller.Strategies
{
    class EmailStrategy : IStrategy
    {
        private WebServiceFactory webServiceFactory;
        private Microsoft.Office.Interop.Outlook.Application outlookApp;
        private UserParameters userParameters;

        public EmailStrategy(WebServiceFactory webServiceFactory, Microsoft.Office.Interop.Outlook.Application outlookApp, UserParameters userParameters)
        {
            this.webServiceFactory = webServiceFactory;
            this.outlookApp = outlookApp;
            this.userParameters = userParameters;
        }

        public bool Register(TransferableEntity poco)
        {
            // An entity that needs no registration counts as success, so no request is sent.
            if (poco.NeedsRegistration() == false)
                return true;


            string json = poco.Entity.GetJSONData(Model.Annotations.Visibility.Service);
            HttpWebRequest result = webServiceFactory.GetAuthWebServiceRequest(poco.CreationUrl.Url, poco.CreationUrl.Method.ToString(), json, "application/json");
            try
            {
                using (HttpWebResponse response = result.GetResponse() as HttpWebResponse)
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    // ServerResult is stored before OnAfterRegistration runs, so the hook can read
                    // the raw reply. Parsing happens after the hook, so a reply that is not valid
                    // JSON has still run the hook and then ends in the catch with false.
                    poco.ServerResult = reader.ReadToEnd();
                    reader.Close();
                    poco.OnAfterRegistration();
                    RestServices.RestResult tmp = JsonConvert.DeserializeObject<RestServices.RestResult>(poco.ServerResult);
                    return tmp.success;
                }
            }
            catch (WebException)
            {
                // An HTTP error status or a failed connection gives false instead of an exception.
                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool Transfer(TransferableEntity poco)
        {
            // A missing or empty recipient list fails before the needs-transfer check, so such an
            // entity returns false even when no transfer is needed.
            if (poco.Recipients == null || poco.Recipients.Length == 0)
                return false;

            if (poco.NeedsTransfer() == false)
                return true;


            MailItem message = outlookApp.CreateItem(OlItemType.olMailItem);
            StringBuilder recipients = new StringBuilder();
            foreach(Contact c in poco.Recipients)
            {
                // Two contacts a@x and b@y give "a@x;b@y;", with a trailing separator.
                recipients.Append(c.contactEmail + ";");
            }

            // Using BCC hides each recipient's address from the others.
            message.BCC += recipients.ToString();
            message.Subject = poco.Name;

            // The file name is fixed inside the user's temp folder, so any earlier copy is removed
            // first.
            string tempPath = Path.GetTempPath() + "body.txt";

            if (File.Exists(tempPath))
                File.Delete(tempPath);

            StreamWriter sw = File.CreateText(tempPath);

            // Debug Data - Client Version used to send transfer object
            sw.WriteLine(poco.Name);
            // The file holds the entity name, the client version and the entity's string form, one
            // per line.
            sw.WriteLine((string)userParameters.GetParameter("client.version"));
            sw.WriteLine(poco.Entity);

            sw.Flush();
            sw.Close();

            // The body carries only the attachment's file name, and the data travels in the
            // attachment.
            message.Body = Path.GetFileName(tempPath);
            message.BodyFormat = OlBodyFormat.olFormatPlain;
            message.MessageClass = poco.Name;
            message.Attachments.Add(tempPath, OlAttachmentType.olByValue, System.Reflection.Missing.Value ,  System.Reflection.Missing.Value );

            message.Send();

            // The temp file is removed after sending.
            if (File.Exists(tempPath))
                File.Delete(tempPath);


            return true;
        }
    }
}
