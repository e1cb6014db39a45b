using System.Collections.Generic;
using miriDor.Action.ActionCore;
using Redemption;

namespace miriDor.Controller.Outlook.Indexing
{
    /// <summary>
    /// Jobs for the item indexers, kept per item type. Adding a job asks the indexer registered for
    /// that type to run; the indexer takes all jobs of its type when it runs.
    /// One instance must be shared by everyone who adds or takes jobs.
    /// </summary>
    class OutlookIndexerJobQueue
    {
        private readonly object queueLock = new object();
        private Dictionary<rdoItemType, List<IndexJob>> jobs;
        private Dictionary<rdoItemType, IActionRequest> indexerTriggers;

        public OutlookIndexerJobQueue()
        {
            jobs = new Dictionary<rdoItemType, List<IndexJob>>();
            indexerTriggers = new Dictionary<rdoItemType, IActionRequest>();
        }

        /// <summary>
        /// A later registration for the same item type replaces the earlier one.
        /// </summary>
        public void RegisterIndexer(rdoItemType type, IActionRequest trigger)
        {
            lock (queueLock)
            {
                indexerTriggers[type] = trigger;
            }
        }

        /// <summary>
        /// A job equal to one already waiting (same mode and id) is not queued twice. The indexer of
        /// the job's type is asked to run in any case.
        /// </summary>
        public void AddJob(IndexJob job)
        {
            IActionRequest trigger;
            lock (queueLock)
            {
                List<IndexJob> typeJobs;
                if (!jobs.TryGetValue(job.ItemType, out typeJobs))
                {
                    typeJobs = new List<IndexJob>();
                    jobs[job.ItemType] = typeJobs;
                }

                if (!typeJobs.Exists(j => j.IndexMode == job.IndexMode && j.Id == job.Id))
                {
                    typeJobs.Add(job);
                }

                indexerTriggers.TryGetValue(job.ItemType, out trigger);
            }

            // Without a registered indexer the job waits for the next run of that indexer.
            if (trigger != null)
            {
                trigger.RequestExecution();
            }
        }

        /// <summary>
        /// Takes all waiting jobs of the type, in the order they were added; the list returned
        /// belongs to the caller.
        /// </summary>
        public List<IndexJob> GetJobs(rdoItemType type)
        {
            lock (queueLock)
            {
                List<IndexJob> typeJobs;
                if (!jobs.TryGetValue(type, out typeJobs))
                {
                    return new List<IndexJob>();
                }
                jobs.Remove(type);
                return typeJobs;
            }
        }
    }
}
