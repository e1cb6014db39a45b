/*
 * Picks what the process does from its first command-line argument. With none, it offers to
 * restart with elevation and then shows the support window. "--uninstall" shows the questionnaire
 * window. "--pre-restart" unpacks pending app bundles from zips beside the executable into the
 * apps folder. Any other argument ends the process without doing anything.
 */
using Ionic.Zip;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using welteTra;


namespace welteTra
{
   static class Program
   {
       [DllImport("shlwapi.dll", EntryPoint = "PathIsNetworkPath")]
       private static extern bool PathIsNetworkPath(string Path);
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string[] currentArgs = Environment.GetCommandLineArgs();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // GetCommandLineArgs puts the executable path at index 0, so a length of 1 means no
            // user arguments were given.
            if (currentArgs.Length <= 1)
            {
                CheckAdmin();
                Application.Run(new SupportForm());
                return;
            }

            if (currentArgs[1] == "--uninstall")
            {
                Application.Run(new Questionaire());
                return;
            }

            if (currentArgs[1] == "--pre-restart")
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                string zipPath = Path.Combine(baseDir, "com.velveto.basecamp.zip");
                if (File.Exists(zipPath))
                {
                    // A bundle is extracted only when its XML manifest already exists under apps;
                    // otherwise the zip is still deleted below and its contents are discarded.
                    if (File.Exists(Path.Combine(baseDir, "apps\\com.velveto.basecamp.xml")))
                    {
                        using (ZipFile zip = new ZipFile(zipPath))
                        {
                            // Files already in apps are overwritten without prompting, so the zip
                            // contents replace the installed copy.
                            zip.ExtractAll(Path.Combine(baseDir, "apps"), ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                    File.Delete(zipPath);
                }

                // These are the same steps as above, repeated for the second bundle, with zipPath
                // reused.
                zipPath = Path.Combine(baseDir, "com.velveto.facebook.zip");
                if (File.Exists(zipPath))
                {
                    if (File.Exists(Path.Combine(baseDir, "apps\\com.velveto.facebook.xml")))
                    {
                        using (ZipFile zip = new ZipFile(zipPath))
                        {
                            zip.ExtractAll(Path.Combine(baseDir, "apps"), ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                    File.Delete(zipPath);
                }
            }
        }




        private static void CheckAdmin()
        {
            if (!IsAdministrator())
            {
                DialogResult result = MessageBox.Show("This tool can gather more information if it's run with adminstrator privilegdes. Would you like to re-run with elevated rights?", "Allow elevated rights?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (result == DialogResult.Yes)
                {
                    // Restart program and run as admin
                    string exeName = Process.GetCurrentProcess().MainModule.FileName;
                    ProcessStartInfo startInfo = new ProcessStartInfo(exeName);
                    // The "runas" verb asks Windows to start the new process elevated, which shows
                    // a consent prompt.
                    startInfo.Verb = "runas";
                    // If the user declines that prompt, Process.Start throws, and nothing here
                    // catches it.
                    Process.Start(startInfo);
                    
                    // The new copy starts without arguments, so it takes the no-argument path
                    // again, this time elevated.
                    Environment.Exit(0);
                }
            }
        }

        public static bool IsAdministrator()
        {
            WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // Under UAC, an administrator running unelevated gets false here, so the prompt still
            // appears.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
