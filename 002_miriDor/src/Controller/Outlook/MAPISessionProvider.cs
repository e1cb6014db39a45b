/*
 * Lets Redemption share the running Outlook session. The constructor reads the MAPIOBJECT of the
 * Outlook application's Session once, and CreateSession binds each new RDOSession to that object.
 * The injected repository and the Outlook NameSpace are passed through unchanged.
 */
using Microsoft.Office.Interop.Outlook;
using Redemption;
using miriDor.Utilities.Logging;

namespace miriDor.Controller.Outlook
{
    class MAPISessionProvider : IMapiProvider
    {
        private Application outlookApp;
        private IEmailAddressRepository emailRepository;

        object MAPIOBJECT;

        public MAPISessionProvider(Application outlookApp, IEmailAddressRepository repo)
        {
            this.outlookApp = outlookApp;
            MAPIOBJECT = outlookApp.Session.MAPIOBJECT;
            this.emailRepository = repo;
        }

        public RDOSession CreateSession()
        {
            var session = RedemptionLoader.new_RDOSession();
            // Assigning this object attaches the RDOSession to Outlook's existing logon rather
            // than opening a new one.
            session.MAPIOBJECT = MAPIOBJECT;
            return session;
        }

        public IEmailAddressRepository GetEmailAddressRepository()
        {
            return emailRepository;
        }

        public NameSpace OutlookSession
        {
            get { return outlookApp.Session; }

        }
    }
}
