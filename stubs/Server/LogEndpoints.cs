// Stand-in for the product's web service (see Program.cs): the log endpoint that installer,
// uninstall questionnaire and add-in notices post their form fields to.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Server
{
    public class LogEndpoints
    {
        // Posted form fields by request path (user id and machine name), in arrival order.
        private readonly Dictionary<string, List<Dictionary<string, string>>> received = new Dictionary<string, List<Dictionary<string, string>>>();

        public void Register(WebServer server)
        {
            server.Map("POST", "/api/user/{user}/{machine}/log", Post);
            server.Map("GET", "/api/user/{user}/{machine}/log", List);
        }

        /// <summary>Records the form fields it receives.</summary>
        private void Post(HttpListenerContext context, Match route)
        {
            NameValueCollection form = WebServer.ReadForm(context.Request);
            var entry = form.AllKeys.Where(k => k != null).ToDictionary(k => k, k => form[k]);
            lock (received)
            {
                string key = Key(route);
                if (!received.ContainsKey(key))
                    received[key] = new List<Dictionary<string, string>>();
                received[key].Add(entry);
            }
            WebServer.ReplyJson(context, new { success = true });
        }

        /// <summary>Lists what was posted to the same path, as a JSON array of field objects.</summary>
        private void List(HttpListenerContext context, Match route)
        {
            lock (received)
            {
                List<Dictionary<string, string>> entries;
                WebServer.ReplyJson(context, received.TryGetValue(Key(route), out entries) ? entries : new List<Dictionary<string, string>>());
            }
        }

        private static string Key(Match route)
        {
            return route.Groups["user"].Value + "/" + route.Groups["machine"].Value;
        }
    }
}
