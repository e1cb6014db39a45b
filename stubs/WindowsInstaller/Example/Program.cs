// Stand-in for Windows Installer running galvaVo's custom actions: it does the installer's part,
// setting the session properties (as msiexec takes PROPERTY=value on its command line), calling
// one custom action, and printing the resulting properties and the session log.
//   mono Example.exe DeterminePaths|SetupNotification [PROPERTY=value ...]
using System;
using galvaVo;
using Microsoft.Deployment.WindowsInstaller;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "DeterminePaths" && args[0] != "SetupNotification"))
            {
                Console.Error.WriteLine("usage: Example.exe DeterminePaths|SetupNotification [PROPERTY=value ...]");
                return 1;
            }

            var session = new Session();
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                if (eq > 0)
                    session[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }

            ActionResult result = args[0] == "DeterminePaths"
                ? CustomActions.DeterminePaths(session)
                : CustomActions.SetupNotification(session);

            Console.WriteLine(args[0] + ": " + result);
            Console.WriteLine("Properties:");
            foreach (var property in session.Properties)
                Console.WriteLine("  " + property.Key + " = " + property.Value);
            Console.WriteLine("Log:");
            foreach (string message in session.Messages)
                Console.WriteLine("  " + message);
            return result == ActionResult.Success ? 0 : 1;
        }
    }
}
