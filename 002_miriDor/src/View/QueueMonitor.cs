/*
 * Lists the scheduler's event queues. Each queue gets one line with its id, type name, event count
 * and readiness, followed by an indented line per event. The list is rebuilt in full in the
 * constructor and on every OnQueueOperation event. The handler is removed when the form closes, so
 * the scheduler stops calling into the closed form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using miriDor.Controller.Outlook.Events;

namespace miriDor.View
{
    /// <summary>
    /// Shows the Outlook event queues of the scheduler, one line per queue, refreshed whenever
    /// the scheduler adds or runs events.
    /// </summary>
    internal class QueueMonitor : Form
    {
        private OutlookEventScheduler scheduler;
        private ListBox queueList;

        public QueueMonitor(OutlookEventScheduler scheduler)
        {
            this.scheduler = scheduler;
            InitializeComponent();

            RefreshQueues();
            scheduler.OnQueueOperation += scheduler_OnQueueOperation;
        }

        /// <summary>
        /// BeginInvoke queues the rebuild on the UI thread and returns at once, so the scheduler's
        /// thread never waits for the redraw.
        /// </summary>
        void scheduler_OnQueueOperation(object sender, EventArgs e)
        {
            // Queue operations come from the scheduler's threads.
            if (queueList.InvokeRequired)
                queueList.BeginInvoke(new MethodInvoker(RefreshQueues));
            else
                RefreshQueues();
        }

        private void RefreshQueues()
        {
            // BeginUpdate and EndUpdate hold back repainting until every line is added.
            queueList.BeginUpdate();
            queueList.Items.Clear();
            foreach (OutlookEventQueue queue in scheduler.EventQueues)
            {
                queueList.Items.Add("Queue " + queue.Id + " (" + queue.GetType().Name + "): " + queue.Events.Count + " events" + (queue.IsReadyForExecution ? ", ready" : ""));
                // Works on a copy of the events, so the scheduler's threads can change the queue
                // while the lines are built.
                foreach (OutlookEvent evt in queue.Events.ToArray())
                {
                    queueList.Items.Add("    " + evt.EventSource + " " + evt.EventType + " " + evt.EntryId);
                }
            }
            queueList.EndUpdate();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            scheduler.OnQueueOperation -= scheduler_OnQueueOperation;
            base.OnFormClosed(e);
        }

        private void InitializeComponent()
        {
            this.queueList = new ListBox();
            this.SuspendLayout();
            // 
            // queueList
            // 
            this.queueList.Dock = DockStyle.Fill;
            this.queueList.HorizontalScrollbar = true;
            this.queueList.Name = "queueList";
            // 
            // QueueMonitor
            // 
            this.ClientSize = new Size(600, 400);
            this.Controls.Add(this.queueList);
            this.Name = "QueueMonitor";
            this.Text = "Outlook event queues";
            this.ResumeLayout(false);
        }
    }
}
