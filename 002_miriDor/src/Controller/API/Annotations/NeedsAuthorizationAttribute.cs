using System;
using miriDor.Controller.API.Authorizations;

namespace miriDor.Controller.API.Annotations
{
    /// <summary>
    /// Indicates that a class / method or property needs authorization in order to work
    /// </summary>
    internal class NeedsAuthorizationAttribute : Attribute, IAuthorization
    {
        /// <summary>
        /// Authorization needed by app
        /// </summary>
        public Authorization Authorization { get; private set; }

        /// <summary>
        /// Specifies the mode which is needed (all, save or read)
        /// </summary>
        public AuthorizationMode AuthorizationMode { get; private set; }

        /// <summary>
        /// Indicates if this authorization can be filtered via Filter property, e.g. for MailAttachmentDownload
        /// </summary>
        public bool SupportsFilter { get; private set; }

        /// <summary>
        /// Creates a new authorization
        /// </summary>
        /// <param name="auth"></param>
        public NeedsAuthorizationAttribute(Authorization auth, bool supportsFilter = false)
        {
            // This constructor defaults to Full mode, e.g. Authorization.CoreApi with mode Full
            // and no filter.
            this.Authorization = auth;
            this.AuthorizationMode = Authorizations.AuthorizationMode.Full;
            this.SupportsFilter = supportsFilter;
        }

        /// <summary>
        /// Creates a new authorization where the AuthorizationMode is defined
        /// </summary>
        /// <param name="auth"></param>
        public NeedsAuthorizationAttribute(Authorization auth, AuthorizationMode mode, bool supportsFilter = false)
        {
            this.Authorization = auth;
            this.AuthorizationMode = mode;
            this.SupportsFilter = supportsFilter;
        }
        
        /// <summary>
        /// The attribute only declares requirements. Filter and IsAuthorized always throw
        /// NotSupportedException.
        /// </summary>
        public string Filter
        {
            get { throw new NotSupportedException(); }
        }

        public bool IsAuthorized(string authorization)
        {
            throw new NotSupportedException();
        }
    }
}
