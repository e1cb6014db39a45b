/*
 * Exposes getFileHandle to scripts on email attachment objects. It takes the attachment the call
 * was made on and wraps it, together with the injected application context, in a new
 * EmailAttachmentFileHandle, which scripts then use through the file handle methods.
 */
#region

using Ninject;
using miriDor.Controller.API.Annotations;
using miriDor.Controller.API.Core.Handler;
using miriDor.Controller.API.Entities;
using miriDor.Controller.Outlook.Entities;
using miriDor.Model.ApiEntities;

#endregion

namespace miriDor.Controller.API.EntityHandler
{
    internal class EmailAttachmentHandler : JavascriptObjectHandler<EmailAttachment>
    {
        #region Public Properties

        [Inject]
        public IApplicationContext ApplicationContext { get; set; }

        #endregion

        #region Public Methods and Operators

        [JavascriptMethod("getFileHandle", MethodExecution.Synchronized)]
        public FileHandle GetAttachmentFileHandle()
        {
            EmailAttachment caller = this.GetCallerObject();
            return new EmailAttachmentFileHandle(this.ApplicationContext, caller);
        }

        #endregion
    }
}
