/*
 * Exposes setProgress to scripts by forwarding the value to the ProgressHandler it was called on;
 * that handler ignores it when it was built with providers.
 */
#region

using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Entities;

#endregion

namespace miriDor.Controller.API.EntityHandler
{
    internal class ProgressHandlerHandler : JavascriptObjectHandler<ProgressHandler>
    {
        #region Public Methods and Operators

        [JavascriptMethod("setProgress", MethodExecution.Synchronized)]
        public void SetProgress(int progress)
        {
            ProgressHandler caller = this.GetCallerObject();
            caller.SetProgress(progress);
        }

        #endregion
    }
}
