// Stand-in for CefGlue: the CEF UI thread of a multi-threaded message loop. One dedicated thread with a
// message queue runs every script, V8 handler call, scheme handler and posted CefTask; windows created
// from JavaScript calls (dialogs) live on it too.
using System;
using System.Threading;
using System.Windows.Forms;

namespace CefGlue
{
    /// <summary>
    /// Runs every posted action on one background STA thread, whose hidden Control gives it a
    /// Windows Forms message queue. Start waits until that queue exists, Post queues work through
    /// BeginInvoke and logs any exception to the console log, and Stop ends the message loop.
    /// </summary>
    internal static class JsThread
    {
        private static Thread thread;
        private static Control queue;

        public static bool IsCurrent
        {
            get { return thread != null && Thread.CurrentThread == thread; }
        }

        public static void Start()
        {
            if (thread != null)
                return;
            var ready = new ManualResetEvent(false);
            Exception failure = null;
            thread = new Thread(() =>
            {
                try
                {
                    var control = new Control();
                    var handle = control.Handle;
                    queue = control;
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                ready.Set();
                if (failure == null)
                    Application.Run();
            });
            thread.Name = "CEF UI (JavaScript)";
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            if (failure != null)
            {
                thread = null;
                throw new InvalidOperationException("The CEF UI thread could not start its message queue.", failure);
            }
        }

        public static void Stop()
        {
            var q = queue;
            var t = thread;
            queue = null;
            thread = null;
            if (q == null)
                return;
            q.BeginInvoke((MethodInvoker)Application.ExitThread);
            if (Thread.CurrentThread != t)
                t.Join(5000);
        }

        public static void Post(Action action)
        {
            var q = queue;
            if (q == null)
                throw new InvalidOperationException("CEF is not initialized (Cef.Initialize) or already shut down.");
            q.BeginInvoke((MethodInvoker)(() => Run(action)));
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Cef.WriteConsole("ERROR", "Unhandled error on the CEF UI thread: " + ex, "cefglue", 0);
            }
        }
    }
}
