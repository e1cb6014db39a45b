// Stand-in for Outlook as the add-in's host (see Program.cs): the part that runs in the add-in's
// AppDomain. It creates the Outlook application (the Office stand-in) over the mailbox, runs
// Outlook's thread with the main window, loads miriDor.dll and starts miriDor.ThisAddIn in VSTO's
// order (Application, Initialize, ribbon object, Startup, ribbon XML of the explorer), and runs
// the console's commands on Outlook's thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public class AddInDomain : MarshalByRefObject
    {
        internal Outlook.Application Outlook;
        internal RibbonHost Ribbon;
        internal Commands Commands;
        internal MainWindow Window;
        OutlookAddInBase addin;
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        Thread thread;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Starts Outlook's thread and the add-in on it.</summary>
        public void Start(string addinDir)
        {
            var ready = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                Outlook = new Outlook.Application();
                Ribbon = new RibbonHost(Outlook);
                Commands = new Commands(this);
                try
                {
                    Window = new MainWindow(this);
                }
                catch (Exception ex)
                {
                    // no display: Outlook runs without its window, the commands still work
                    Console.WriteLine("No window (" + ex.GetBaseException().Message + "); run under xvfb-run to get one.");
                    Window = null;
                }
                if (Window != null)
                {
                    Window.HandleCreated += (s, e) => ready.Set();
                    System.Windows.Forms.Application.Run(Window);
                    return;
                }
                ready.Set();
                foreach (var action in queue.GetConsumingEnumerable())
                    action();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            Run(() => LoadAddIn(addinDir), TimeSpan.FromMinutes(5));
        }

        /// <summary>Runs a console line on Outlook's thread; false once Outlook quits.</summary>
        public bool Execute(string line)
        {
            bool more = true;
            Run(() => more = Commands.Run(line), TimeSpan.FromSeconds(30));
            if (!more)
                thread.Join(TimeSpan.FromSeconds(10));
            return more;
        }

        /// <summary>
        /// Runs the action on Outlook's thread and waits for it. A callback that shows a dialog keeps
        /// that thread busy; then the console goes on and the next commands run in the dialog's loop.
        /// </summary>
        void Run(Action action, TimeSpan wait)
        {
            var done = new ManualResetEvent(false);
            Action guarded = () =>
            {
                try
                {
                    action();
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    ex = Unwrap(ex);
                    // a wrong command or an item / folder not found: the message says it all
                    Console.WriteLine("Error: " + (ex is ArgumentException || ex is System.Runtime.InteropServices.COMException || ex is FormatException ? ex.Message : ex.ToString()));
                }
                finally
                {
                    done.Set();
                }
            };
            if (Window != null)
                Window.BeginInvoke(guarded);
            else
                queue.Add(guarded);
            if (!done.WaitOne(wait))
                Console.WriteLine("(still running on Outlook's thread, e.g. a dialog is open)");
        }

        internal static Exception Unwrap(Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        void LoadAddIn(string addinDir)
        {
            string dll = Path.Combine(addinDir, "miriDor.dll");
            if (!File.Exists(dll))
            {
                Console.WriteLine("No add-in: " + dll + " is missing (build 002_miriDor). Outlook runs without it.");
                return;
            }
            Type type = Assembly.Load(AssemblyName.GetAssemblyName(dll)).GetType("miriDor.ThisAddIn");
            if (type == null)
            {
                Console.WriteLine("The add-in type miriDor.ThisAddIn is missing from miriDor.dll: the add-in cannot start. Outlook runs without it.");
                return;
            }
            addin = Activator.CreateInstance(type, true) as OutlookAddInBase;
            if (addin == null)
            {
                Console.WriteLine("miriDor.ThisAddIn does not derive from Microsoft.Office.Tools.Outlook.OutlookAddInBase: the add-in cannot start.");
                return;
            }
            addin.Application = Outlook;
            var startup = (IStartup)addin;
            Step("Initialize", startup.Initialize);
            Step("FinishInitialization", startup.FinishInitialization);
            Step("CreateRibbonExtensibilityObject", () => Ribbon.Extensibility = addin.RequestService(typeof(IRibbonExtensibility).GUID) as IRibbonExtensibility);
            Step("Startup", startup.OnStartup);
            Step("GetCustomUI", () => Ribbon.Load(RibbonHost.ExplorerRibbonId));
            if (Window != null)
                Window.ShowRibbon();
            Console.WriteLine("Add-in miriDor started.");
        }

        static void Step(string name, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.WriteLine("The add-in failed in " + name + ": " + Unwrap(ex));
            }
        }

        /// <summary>Outlook closes: the add-in's Shutdown, then the windows.</summary>
        internal void Quit()
        {
            if (addin != null)
                Step("Shutdown", ((IStartup)addin).OnShutdown);
            foreach (Outlook.Inspector inspector in Outlook.Inspectors)
                inspector.Close(Microsoft.Office.Interop.Outlook.OlInspectorClose.olDiscard);
            if (Window != null)
                Window.Close();
            else
                queue.CompleteAdding();
            Console.WriteLine("Outlook closed.");
        }
    }
}
