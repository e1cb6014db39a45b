namespace miriDor.Controller.Outlook.Events
{
    /// <summary>
    /// Queues Outlook events and processes them on its own thread.
    /// </summary>
    interface IOutlookEventScheduler
    {
        bool IsSchedulerThreadActive { get; set; }

        void EnqueueEvent(OutlookEvent evt);

        void HaltProcessing();

        void ContinueProcessing();

        void StartScheduler();

        void WaitForEmptyQueue(long maxWaitTicks = -1);
    }
}
