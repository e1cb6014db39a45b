/*
 * Runs a ThreadStart delegate in the background, either on a new thread with the requested
 * apartment state or on the thread pool. Any exception the delegate throws is logged, and OnFinish
 * is raised when it ends. A static constructor sets up six queued schedulers with priorities 0 to
 * 5, and Start accepts only a priority within that range; TaskPrio supplies the named values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using miriDor.Utilities.Logging;

namespace miriDor.Utilities
{
    class TaskPrio
    {
        public const int Highest = 0;
        public const int High = 0;
        public const int CoreAndUI = 1;
        public const int App = 3;

        /// <summary>
        /// Only "velveto" maps to CoreAndUI; every other namespace gets App.
        /// </summary>
        public static int ByNamespace(string ns)
        {
            switch (ns)
            {
                case "velveto":
                    return TaskPrio.CoreAndUI;
                default:
                    return TaskPrio.App;
            }
        }
    }

    class SecureThread
    {
        private static QueuedTaskScheduler taskQueue = null;
        private static TaskScheduler[] prioritySchedulers = null;

        static SecureThread()
        {
            taskQueue = new QueuedTaskScheduler();
            prioritySchedulers = new TaskScheduler[6];
        

            for (int i = 0; i < prioritySchedulers.Length; i++)
            {
                prioritySchedulers[i] = taskQueue.ActivateNewQueue(priority: i);
            }
        }

        ThreadStart threadDelegate = null;
        ApartmentState state;

        public event EventHandler OnFinish; 

        public SecureThread(ThreadStart start)
            : this(start, ApartmentState.MTA)
        {
            
        }

        public SecureThread(ThreadStart start, ApartmentState state)
        {
            threadDelegate = start;
            this.state = state;
        }

        public void Start(int priority = TaskPrio.App)
        {
            // With six schedulers, 6 or -1 is rejected, and the message reads "between 0 and 5".
            if (priority < 0 || priority >= prioritySchedulers.Length)
            {
                throw new Exception("Invalid priority, please specify a prio between 0 and " + (prioritySchedulers.Length - 1));
            }

            // Pool threads cannot be switched to STA, so an STA request gets a dedicated thread,
            // and SetApartmentState has to run before Start.
            if (this.state == ApartmentState.STA)
            {
                //use this to start a thread with apartment state STA!
                var thread = new Thread(_SafeStart);
                thread.SetApartmentState(this.state);
                thread.Start();
            }
            else
            {
                // MTA requests, the default of the one-argument constructor, run on a pool thread;
                // _SafeStart takes an object so that it fits both the WaitCallback and the thread
                // start signature.
                ThreadPool.QueueUserWorkItem(_SafeStart);
            }
        }

        private void _SafeStart(Object state)
        {
            try
            {
                threadDelegate();
            }
            catch (Exception e)
            {
                // Logging is guarded too, so a failing logger does not let an exception escape the
                // worker thread.
                try
                {
                    Logger.LogWithException("Unhandled exception in thread", e, LogLevel.enduser, Severity.error);
                }
                catch (Exception) { }
            }
            finally
            {
                // Raised from finally on the worker thread, after success or after a caught
                // exception, with null event args.
                if (OnFinish != null)
                {
                    OnFinish(this, null);
                }
            }
        }
    }
}
