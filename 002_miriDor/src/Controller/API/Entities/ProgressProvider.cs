#region

using System;
using miriDor.Controller.API.Annotations;
using miriDor.Model.ApiEntities;

#endregion

namespace miriDor.Controller.API.Entities
{
    /// <summary>
    /// Tracked as a plain object that is neither weakly referenced nor kept alive. One provider
    /// contributes a single value to a ProgressHandler average.
    /// </summary>
    [TrackedObject(false, false)]
    internal class ProgressProvider : PlainObject, IDisposable
    {
        #region Public Events

        /// <summary>
        /// Fires if the Progress property changed
        /// </summary>
        public event EventHandler<ProgressHandlerEventArgs> OnProgressChange;

        /// <summary>
        /// Fires if this instance will be disposed
        /// </summary>
        public event EventHandler DisposeProvider;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the Progress, can only be changed using SetProgress.
        /// This will fire the OnProgressChange event.
        /// </summary>
        public int Progress { get; private set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Sets the progress.
        /// </summary>
        /// <param name="progress">
        ///     The progress.
        /// </param>
        public void SetProgress(int progress)
        {
            // The value is stored before the event fires so the handler's average already sees it.
            this.Progress = progress;
            if (this.OnProgressChange != null)
            {
                this.OnProgressChange(this, new ProgressHandlerEventArgs(progress));
            }
        }

        #endregion

        #region Implicit Interface Implementations

        #region IDisposable

        /// <summary>
        /// Disposes this progress container, disables the progress provider
        /// </summary>
        public void Dispose()
        {
            // Disposing only raises DisposeProvider so subscribed handlers detach. Progress keeps
            // its last value and SetProgress still works afterwards.
            if (this.DisposeProvider != null)
            {
                this.DisposeProvider(this, null);
            }
        }

        #endregion

        #endregion
    }
}
