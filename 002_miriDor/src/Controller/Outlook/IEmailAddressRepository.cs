using System.Collections.Generic;
using Redemption;
using miriDor.Model.DataProvider;

namespace miriDor.Controller.Outlook
{
    /// <summary>
    /// Resolves the email addresses of a message's sender and recipients.
    /// </summary>
    interface IEmailAddressRepository
    {
        string[] QueryEmailAddresses(IRDOMail mail, IRDOSession session, bool recipientsOnly = false);

        Dictionary<string, string> QueryEmailAddressesWithId(IRDOMail mail, IRDOSession session, bool recipientsOnly = false);

        void UpdateBuffer(IDataContext ctx);
    }
}
