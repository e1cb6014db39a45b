// Stand-in for QueuedTaskScheduler of ParallelExtensionsExtras (System.Threading.Tasks.Schedulers),
// which no registry serves. Holds prioritised queues; each queue is a TaskScheduler, and the
// tasks of all queues run on thread-pool threads, at most ProcessorCount at once, always taking
// the next task from the queue with the lowest priority number (FIFO within a queue, queues of
// the same priority in the order they were activated).
using System.Collections.Generic;
using System.Linq;

namespace System.Threading.Tasks.Schedulers
{
    public class QueuedTaskScheduler
    {
        private readonly object sync = new object();
        private readonly List<PriorityQueue> queues = new List<PriorityQueue>();
        private readonly int concurrencyLevel = Environment.ProcessorCount;
        private int runningWorkers;

        [ThreadStatic]
        private static bool isWorkerThread;

        /// <summary>
        /// Creates a queue whose tasks are served before those of queues with a higher priority number.
        /// </summary>
        public TaskScheduler ActivateNewQueue(int priority)
        {
            var queue = new PriorityQueue(this, priority);
            lock (sync)
            {
                int index = queues.FindLastIndex(q => q.Priority <= priority) + 1;
                queues.Insert(index, queue);
            }
            return queue;
        }

        private void Enqueue(PriorityQueue queue, Task task)
        {
            lock (sync)
            {
                queue.Tasks.Enqueue(task);
                if (runningWorkers < concurrencyLevel)
                {
                    runningWorkers++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => RunWorker(), null);
                }
            }
        }

        private void RunWorker()
        {
            isWorkerThread = true;
            try
            {
                while (true)
                {
                    Task next = null;
                    PriorityQueue owner = null;
                    lock (sync)
                    {
                        owner = queues.FirstOrDefault(q => q.Tasks.Count > 0);
                        if (owner == null)
                        {
                            runningWorkers--;
                            return;
                        }
                        next = owner.Tasks.Dequeue();
                    }
                    owner.Run(next);
                }
            }
            finally
            {
                isWorkerThread = false;
            }
        }

        private sealed class PriorityQueue : TaskScheduler
        {
            private readonly QueuedTaskScheduler parent;
            internal readonly Queue<Task> Tasks = new Queue<Task>();
            internal readonly int Priority;

            internal PriorityQueue(QueuedTaskScheduler parent, int priority)
            {
                this.parent = parent;
                Priority = priority;
            }

            public override int MaximumConcurrencyLevel
            {
                get { return parent.concurrencyLevel; }
            }

            internal void Run(Task task)
            {
                TryExecuteTask(task);
            }

            protected override void QueueTask(Task task)
            {
                parent.Enqueue(this, task);
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            {
                // Inline only on the scheduler's own workers, so the concurrency limit holds; a
                // task still waiting in its queue is left there to keep the priority order.
                return isWorkerThread && !taskWasPreviouslyQueued && TryExecuteTask(task);
            }

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                lock (parent.sync)
                {
                    return Tasks.ToArray();
                }
            }
        }
    }
}
