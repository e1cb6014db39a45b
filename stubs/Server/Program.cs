// Stand-in for the product's web service: the lifecycle, store, user, log, version and OAuth
// backends whose URLs the code composes (galvaVo.LifecycleMethods, the add-in's Constants and
// RestUtil). The code's base URLs are settings; runs and tests point them at this program, which
// listens on 127.0.0.1 only.
//   mono Server.exe --port 8765 [--catalogue DIR]
using System;
using System.Collections.Generic;
using System.Threading;

namespace Server
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // "--name value" pairs; later endpoints read their own (e.g. "catalogue").
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (!args[i].StartsWith("--"))
                {
                    Console.Error.WriteLine("usage: Server.exe --port N [--catalogue DIR]");
                    return 1;
                }
                options[args[i].Substring(2)] = args[i + 1];
            }
            int port;
            if (!options.ContainsKey("port") || !int.TryParse(options["port"], out port))
            {
                Console.Error.WriteLine("usage: Server.exe --port N [--catalogue DIR]");
                return 1;
            }

            var server = Create(port, options);
            server.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ (Ctrl+C stops)");

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }

        /// <summary>The server with every endpoint registered, not yet started.</summary>
        public static WebServer Create(int port, IDictionary<string, string> options)
        {
            var server = new WebServer(port, options);
            new LogEndpoints().Register(server);
            new OAuthEndpoints().Register(server);
            new StoreEndpoints().Register(server);
            return server;
        }
    }
}
