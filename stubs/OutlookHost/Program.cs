// Stand-in for Outlook as the host program of the add-in (Outlook.exe is not here). As Outlook loads
// a VSTO add-in, it creates an AppDomain whose base is the add-in's folder and whose configuration
// file is miriDor.dll.config, and runs everything there (AddInDomain). This default domain only
// forwards the console's lines, the Outlook user's actions, to that domain as strings.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace OutlookHost
{
    static class Program
    {
        /// <summary>Argument: the add-in's folder (default: the built 002_miriDor output). Commands come from stdin.</summary>
        static int Main(string[] args)
        {
            QuietWin32Stubs();
            string hostDir = AppDomain.CurrentDomain.BaseDirectory;
            string addinDir = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(hostDir, "..", "..", "..", "..", "002_miriDor", "src", "bin", "Debug"));
            var setup = new AppDomainSetup
            {
                ApplicationBase = addinDir,
                ApplicationName = "miriDor",
                ConfigurationFile = Path.Combine(addinDir, "miriDor.dll.config")
            };
            Console.WriteLine("Outlook (stand-in): add-in folder " + addinDir);
            if (!File.Exists(setup.ConfigurationFile))
                Console.WriteLine("  " + setup.ConfigurationFile + " is missing: the add-in runs without its configuration");

            AppDomain domain = AppDomain.CreateDomain("miriDor", null, setup);
            var addin = (AddInDomain)domain.CreateInstanceFromAndUnwrap(typeof(AddInDomain).Assembly.Location, typeof(AddInDomain).FullName);
            addin.Start(addinDir);

            Console.WriteLine("Type 'help' for the commands.");
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (!addin.Execute(line))
                    break;
            }
            if (line == null)
                addin.Execute("quit");

            int code = 0;
            try
            {
                AppDomain.Unload(domain);
            }
            catch (Exception ex)
            {
                Console.WriteLine("The add-in's AppDomain did not unload: " + ex.Message);
                code = 1;
            }
            // like Outlook's process, this one ends with its window, whatever threads the add-in left
            Environment.Exit(code);
            return code;
        }

        delegate void LogHandler(IntPtr domain, int level, IntPtr message, IntPtr data);

        static readonly LogHandler dropLog = (domain, level, message, data) => { };

        [DllImport("libMonoSupportW.so", EntryPoint = "monoeg_log_set_default_handler")]
        static extern void SetSupportWLogHandler(LogHandler handler, IntPtr data);

        /// <summary>
        /// Mono answers the add-in's user32 window calls (FindWindowEx, SetWindowPos, ...) with the
        /// stubs of libMonoSupportW, which find no window and print an assertion line on every call
        /// (their Windows Forms hook is never registered). Outlook's console has no such lines:
        /// that library's log goes nowhere. The handler lives in this domain, which outlives the
        /// add-in's.
        /// </summary>
        static void QuietWin32Stubs()
        {
            try
            {
                SetSupportWLogHandler(dropLog, IntPtr.Zero);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // no such library (not Mono on Linux): nothing prints those lines
            }
        }
    }
}
