/*
 * Base for queues that buffer Outlook events and merge them before they are handled. AddEvent
 * hands each event to the subclass's Enqueue and stamps the time. IsReadyForExecution reports the
 * queue ready once ten seconds pass with no new event. AggregateQueue then merges pairs with the
 * subclass's MergeEvents until no pair merges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Events
{
    abstract class OutlookEventQueue
    {
        /// <summary>
        /// Shared by all queues; Interlocked gives concurrent constructors distinct Ids.
        /// </summary>
        private static int IdCount = 0;

        public List<OutlookEvent> Events { get; protected set; }
        /// <summary>
        /// Time of the last successful AddEvent; before any add it is DateTime.MinValue, so the
        /// queue reads as ready.
        /// </summary>
        protected DateTime LastEvent { get; set; }

        public long Id { get; private set; }

        public OutlookEventQueue()
        {
            Id = System.Threading.Interlocked.Increment(ref IdCount);
            Events = new List<OutlookEvent>();
        }

        public virtual bool IsReadyForExecution
        {
            get
            {
                // An event added 11 seconds ago makes the queue ready; one added 9 seconds ago
                // does not.
                if (DateTime.Now - LastEvent > TimeSpan.FromSeconds(10))
                {
                    return true;
                }
                return false;
            }
            private set { }
        }

        public void AddEvent(OutlookEvent evt)
        {
            Enqueue(evt);
            // Stamped only after Enqueue returns, so an event that Enqueue rejects with an
            // exception does not reset the wait.
            LastEvent = DateTime.Now;
        }

        public virtual void AggregateQueue()
        {
            Logger.Log("Aggregating queue " + Id + ": Items before = " + Events.Count, LogLevel.verbose);
            if (Events.Count == 1)
            {
                return;
            }

            bool remergeNeeded = true;

            while (remergeNeeded)
            {
                remergeNeeded = false;
                if (Events.Count == 1)
                {
                    break;
                }

                // Pass 0 compares only events of the same type, and pass 1 compares any pair, so
                // duplicates merge before mixed pairs; after any merge the list has changed, so
                // all loops break and restart from pass 0.
                for (int pass = 0; pass < 2; pass++)
                {
                    for (int i = 0; i < Events.Count; i++)
                    {
                        var baseEvt = Events[i];
                        for (int j = i + 1; j < Events.Count; j++)
                        {
                            var cmpEvt = Events[j];
                            if (pass == 0 && baseEvt.EventType != cmpEvt.EventType)
                            {
                                //Do not compare on first pass with different event types
                                continue;
                            }
                            var evt = MergeEvents(baseEvt, cmpEvt);
                            if (evt != null)
                            {
                                remergeNeeded = true;
                                // The merged event is appended and both inputs removed by
                                // reference, so the count drops by one per merge; when MergeEvents
                                // returns one of its inputs, Remove takes the earlier occurrence
                                // and leaves the appended one.
                                Events.Add(evt);
                                Events.Remove(baseEvt);
                                Events.Remove(cmpEvt);
                                break;
                            }
                        }
                        if (remergeNeeded) break;
                    }
                    if (remergeNeeded) break;
                }
            }
            Logger.Log("Queue aggregated, items after = " + Events.Count, LogLevel.verbose);
        }

        protected abstract void Enqueue(OutlookEvent evt);
        protected abstract OutlookEvent MergeEvents(OutlookEvent baseEvent, OutlookEvent cmpEvent);
        public abstract bool IsResponsible(OutlookEvent evt);
    }
}
