/*
 * Groups incoming Outlook events into queues and runs them on a background thread. EnqueueEvent
 * adds each event to the first queue that claims responsibility, creating a new queue from the
 * event's source if none does. Every 200 ms the loop takes out the queues that report ready,
 * aggregates them and calls each event's handler with a MAPI session owned by that thread. The
 * queue list is shared between callers and the loop, and is guarded by a single lock.
 * OnQueueOperation fires after each enqueue and after each queue has been executed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Redemption;
using miriDor.Utilities;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook.Events
{
	class OutlookEventScheduler: IOutlookEventScheduler
	{
		private bool eventProcessingHalted;
		/// <summary>
		/// Static, so every scheduler instance shares this one lock.
		/// </summary>
		private static readonly object listAndEnqueueLock = new object();
		private List<OutlookEventQueue> eventQueues;

		private OutlookEventQueueFactory queueFactory;
		private IMapiProvider mapiProvider;
		private RDOSession localMapiSession;
		public bool IsSchedulerThreadActive { get; set; }

		public event EventHandler OnQueueOperation;

		public List<OutlookEventQueue> EventQueues
		{
			get
			{
				// For threadsafety
				return eventQueues.ToList();
			}
		}

		public OutlookEventScheduler(OutlookEventQueueFactory factory, IMapiProvider provider)
		{
			this.eventQueues = new List<OutlookEventQueue>();
			this.queueFactory = factory;
			this.mapiProvider = provider;
		}

		public void EnqueueEvent(OutlookEvent evt)
		{
			Logger.Log("Enqueing event: " + evt.EventSource + " - " + evt.EventType + " - " + evt.EntryId , LogLevel.verbose, false);
			lock (listAndEnqueueLock)
			{
				// Find a matching queue
				bool foundQueue = false;
				// Only the first responsible queue receives the event; later queues are not
				// checked.
				foreach (OutlookEventQueue queue in this.eventQueues)
				{
					if (queue.IsResponsible(evt))
					{
						Logger.Log("Found responsible queue for event: " + queue.Id, LogLevel.verbose, false);
						queue.AddEvent(evt);
						foundQueue = true;
						break;
					}
				}
				if (!foundQueue)
				{
					Logger.Log("No responsible queue found, creating new queue..", LogLevel.verbose, false);
					var queue = this.queueFactory.CreateQueue(evt.EventSource);
					queue.AddEvent(evt);
					this.eventQueues.Add(queue);
				}
			}
			// Raised after the lock is released, so handlers do not run while holding it.
			if(OnQueueOperation != null)
				OnQueueOperation(this, null);
		}

		private void DoEventProcessing()
		{
			List<OutlookEventQueue> executableQueues = new List<OutlookEventQueue>();
			// Ready queues are removed while still locked, so events arriving during execution
			// start a new queue instead of joining one being run.
			lock (listAndEnqueueLock)
			{
				foreach (OutlookEventQueue queue in this.eventQueues)
				{
					if (queue.IsReadyForExecution)
						executableQueues.Add(queue);
				}
				foreach (OutlookEventQueue queue in executableQueues)
				{
					eventQueues.Remove(queue);
				}
			}
			// Handlers run outside the lock, so EnqueueEvent is not blocked by slow event
			// handling.
			foreach (OutlookEventQueue queue in executableQueues)
			{
				queue.AggregateQueue();
				foreach (OutlookEvent evt in queue.Events)
				{
					Logger.Log("Executing queue event " + evt.EventSource + " - " + evt.EventType, LogLevel.verbose, false);
					try
					{
						evt.HandleEvent(this.localMapiSession);
					}
					catch (Exception ex)
					{
						// One failing event is logged and the remaining events in the queue still
						// run.
						Logger.LogWithException("Error in HandleEvent of an " + evt.EventSource + " " + evt.EventType + " event " + evt.EntryId , ex, LogLevel.enduser, Severity.error);
					}
				}
				if (OnQueueOperation != null)
					OnQueueOperation(this, null);
			}
		}

		public void ContinueProcessing()
		{
			this.eventProcessingHalted = false;
		}

		public void HaltProcessing()
		{
			this.eventProcessingHalted = true;
		}

		/// <summary>
		/// A negative maxWaitTicks waits with no limit; ticks are 100 ns units, so 10,000,000 gives
		/// about one second, checked every 500 ms.
		/// </summary>
		public void WaitForEmptyQueue(long maxWaitTicks = -1)
		{
			DateTime startTime = DateTime.Now;

			while (eventQueues.Count > 0 && ( maxWaitTicks < 0 || (DateTime.Now - startTime).Ticks < maxWaitTicks))
			{
				System.Threading.Thread.Sleep(500);
			}
		}

		private void SchedulerMainLoop()
		{
			// The session is created on the scheduler thread and released once
			// IsSchedulerThreadActive is set to false and the loop exits.
			localMapiSession = this.mapiProvider.CreateSession();
			while (this.IsSchedulerThreadActive)
			{
				try
				{
					if (this.eventProcessingHalted)
					{	
						// While halted, events are still queued but not executed.
						System.Threading.Thread.Sleep(1000);
						continue;
					}
					this.DoEventProcessing();
					System.Threading.Thread.Sleep(200);
				}
				catch (Exception ex)
				{
					Logger.LogWithException("Error in OutlookScheduler main loop", ex, LogLevel.enduser, Severity.error);
				}
			}
			ComUtil.FinalReleaseObject(localMapiSession);
		}

		public void StartScheduler()
		{
			new SecureThread(delegate
			{
				this.IsSchedulerThreadActive = true;
				this.eventProcessingHalted = false;
				this.SchedulerMainLoop();
			}).Start(TaskPrio.App);
		}
	}
}
