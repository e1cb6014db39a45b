#region

using System;
using System.Linq;
using miriDor.Controller.API.Annotations;
using miriDor.Model.ApiEntities;

#endregion

namespace miriDor.Controller.API.Entities
{
    /// <summary>
    /// Tracked as a plain object that is neither weakly referenced nor kept alive, matching
    /// ProgressProvider.
    /// </summary>
    [TrackedObject(false, false)]
    internal class ProgressHandler : PlainObject
    {
        #region Constructors

        public ProgressHandler()
        {
        }

        /// <summary>
        /// Subscribes to every provider so their individual progress values are folded into one
        /// averaged value. A null array leaves the handler in manual mode, where SetProgress
        /// applies.
        /// </summary>
        public ProgressHandler(ProgressProvider[] providers)
        {
            this.progressProviders = providers;
            if (providers != null)
            {
                foreach (var provider in providers)
                {
                    provider.OnProgressChange += this.progressProvider_OnProgressChange;
                    provider.DisposeProvider += this.progressProvider_Dispose;
                }
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        ///     The progresschanged.
        /// </summary>
        public event EventHandler<ProgressHandlerEventArgs> OnProgressChange;

        /// <summary>
        /// The on completion.
        /// </summary>
        public event EventHandler<EventArgs> OnProgressFinish;

        #endregion

        #region Fields

        /// <summary>
        ///     The progress providers.
        /// </summary>
        private readonly ProgressProvider[] progressProviders;

        #endregion

        #region Methods

        /// <summary>
        /// Completes the handler and fires the finish event.
        /// </summary>
        public void Complete()
        {
            // The finish event is raised with null event args, so subscribers must not dereference
            // e.
            if (this.OnProgressFinish != null)
            {
                this.OnProgressFinish(this, null);
            }
        }

        /// <summary>
        /// Sets the progress only if no progress providers are set.
        /// Otherwise the given progress number will be ignored
        /// </summary>
        /// <param name="progress">
        /// The progress.
        /// </param>
        public void SetProgress(int progress)
        {
            // Manual progress is ignored whenever providers were supplied, even an empty array,
            // because the averaged provider value is the only source then.
            if (this.OnProgressChange != null && this.progressProviders == null)
            {
                this.OnProgressChange(this, new ProgressHandlerEventArgs(progress));
            }
        }

        /// <summary>
        /// If an progress provider will be disposed, unregister the event handlers.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void progressProvider_Dispose(object sender, EventArgs e)
        {
            (sender as ProgressProvider).OnProgressChange -= this.progressProvider_OnProgressChange;
            (sender as ProgressProvider).DisposeProvider -= this.progressProvider_Dispose;
        }

        /// <summary>
        /// If a progress provider changes it's progress, recalculating the total progress
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void progressProvider_OnProgressChange(object sender, ProgressHandlerEventArgs e)
        {
            if (this.OnProgressChange != null)
            {
                // The reported value is the integer-truncated mean of all providers, including
                // disposed ones whose last value stays in the array. For example, providers at 50,
                // 75 and 100 give 75, and 33 with 34 gives 33. An empty array would make Average
                // throw, but no provider can then raise this event.
                var eventArgs = new ProgressHandlerEventArgs((int)this.progressProviders.Select(p => p.Progress).Average());
                this.OnProgressChange(this, eventArgs);
            }
        }

        #endregion
    }

    /// <summary>
    /// Carries a progress value as an int. Its range is not checked, so callers decide the scale.
    /// </summary>
    internal class ProgressHandlerEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        ///     Gets or sets the percent finished.
        /// </summary>
        public int Percentage { get; set; }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     The progress handler event args.
        /// </summary>
        /// <param name="percentage">
        ///     The average progress.
        /// </param>
        public ProgressHandlerEventArgs(int percentage)
        {
            this.Percentage = percentage;
        }

        #endregion
    }
}
