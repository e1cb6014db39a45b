// Stand-in for the product's web service (see Program.cs): the listener and its route table.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace Server
{
    public class WebServer
    {
        /// <summary>Handles one request; route holds the values of the pattern's {names}.</summary>
        public delegate void Handler(HttpListenerContext context, Match route);

        private class Route
        {
            public string Method;
            public Regex Pattern;
            public Handler Handler;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Route> routes = new List<Route>();

        public WebServer(int port, IDictionary<string, string> options)
        {
            Port = port;
            Options = options;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; private set; }

        /// <summary>The command line's "--name value" pairs.</summary>
        public IDictionary<string, string> Options { get; private set; }

        /// <summary>Adds a route. pattern is a path whose {name} parts match one path segment.</summary>
        public void Map(string method, string pattern, Handler handler)
        {
            string regex = "^" + Regex.Replace(Regex.Escape(pattern), @"\\\{(\w+)}", "(?<$1>[^/]+)") + "/?$";
            routes.Add(new Route { Method = method, Pattern = new Regex(regex), Handler = handler });
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            Console.WriteLine(context.Request.HttpMethod + " " + path);
            try
            {
                foreach (Route route in routes)
                {
                    Match match = route.Pattern.Match(path);
                    if (route.Method == context.Request.HttpMethod && match.Success)
                    {
                        route.Handler(context, match);
                        return;
                    }
                }
                Reply(context, 404, "text/plain", "Not found: " + path);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                try
                {
                    Reply(context, 500, "text/plain", ex.Message);
                }
                catch (ObjectDisposedException)
                {
                    // The listener answered already (411 to a POST without a body); the handler did its work.
                }
            }
            finally
            {
                context.Response.Close();
            }
        }

        /// <summary>The fields of a form-encoded request body.</summary>
        public static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
        }

        public static void ReplyJson(HttpListenerContext context, object value)
        {
            Reply(context, 200, "application/json", JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        public static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
