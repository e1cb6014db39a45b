using Microsoft.Office.Interop.Outlook;
using Redemption;

namespace miriDor.Controller.Outlook
{
    /// <summary>
    /// Gives access to the MAPI logon of the running Outlook.
    /// </summary>
    interface IMapiProvider
    {
        RDOSession CreateSession();

        IEmailAddressRepository GetEmailAddressRepository();

        NameSpace OutlookSession { get; }
    }
}
