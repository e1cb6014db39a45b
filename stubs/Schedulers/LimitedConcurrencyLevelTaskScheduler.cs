// Stand-in for LimitedConcurrencyLevelTaskScheduler, the TaskScheduler sample that ships with
// ParallelExtensionsExtras and the .NET documentation; no registry serves it. The add-in names it
// without importing System.Threading.Tasks.Schedulers (RibbonFactoryContainerHandler), as the
// documentation sample declares it, so it lives in the global namespace here.
// Runs queued tasks on thread-pool threads, never more than the given number at once, in the
// order they were queued.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
{
    private readonly LinkedList<Task> tasks = new LinkedList<Task>();
    private readonly int maxDegreeOfParallelism;
    private int runningWorkers;

    [ThreadStatic]
    private static bool isWorkerThread;

    public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
    {
        if (maxDegreeOfParallelism < 1)
            throw new ArgumentOutOfRangeException("maxDegreeOfParallelism");
        this.maxDegreeOfParallelism = maxDegreeOfParallelism;
    }

    public sealed override int MaximumConcurrencyLevel
    {
        get { return maxDegreeOfParallelism; }
    }

    protected sealed override void QueueTask(Task task)
    {
        lock (tasks)
        {
            tasks.AddLast(task);
            if (runningWorkers < maxDegreeOfParallelism)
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
                Task next;
                lock (tasks)
                {
                    if (tasks.Count == 0)
                    {
                        runningWorkers--;
                        return;
                    }
                    next = tasks.First.Value;
                    tasks.RemoveFirst();
                }
                TryExecuteTask(next);
            }
        }
        finally
        {
            isWorkerThread = false;
        }
    }

    protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        // Inline only on this scheduler's own workers, so the limit holds.
        if (!isWorkerThread)
            return false;
        if (taskWasPreviouslyQueued && !TryDequeue(task))
            return false;
        return TryExecuteTask(task);
    }

    protected sealed override bool TryDequeue(Task task)
    {
        lock (tasks)
        {
            return tasks.Remove(task);
        }
    }

    protected sealed override IEnumerable<Task> GetScheduledTasks()
    {
        lock (tasks)
        {
            return tasks.ToArray();
        }
    }
}
