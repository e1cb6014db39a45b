/*
 * Resolves email addresses of a mail's recipients, and unless recipientsOnly is set its sender,
 * keyed by entry ID. For each recipient the code first checks a persisted addressBuffer table,
 * then the row's MAPI columns, then the address book. Results from every query collect in an
 * in-memory dictionary. UpdateBuffer must be called with a data context to write them to the table
 * and empty the dictionary. MapiRecipient turns each fetched row into typed fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Redemption;
using miriDor.Utilities;
using miriDor.Utilities.Logging;
using Microsoft.Office.Interop.Outlook;
using miriDor.Settings;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;

namespace miriDor.Controller.Outlook
{
    class BufferedEmailAddressRepository : IEmailAddressRepository
    {
        UserParameters userParams;
        IDataProvider provider;
        string ownMailAddress;

        /// <summary>
        /// Holds addresses resolved since the last UpdateBuffer, mapping entry ID to address, and
        /// it grows with every query until flushed.
        /// </summary>
        Dictionary<string, string> addressBuffer = new Dictionary<string, string>();

        /// <summary>
        /// The order must match the indexes MapiRecipient reads, 0 to 7, and the count must be 8,
        /// or its constructor throws.
        /// </summary>
        int[] recipientColumns = new int[] {
            0x0FFF0102, // PR_ENTRYID
            0x39FE001F, // PR_SMTP_ADDRESS (unicode)
            0x39FE001E, // PR_SMTP_ADDRESS (ansi)
            0x3003001F, // PR_EMAIL_ADDRESS (unicode)
            0x3003001E, // PR_EMAIL_ADDRESS (ansi)
            0x3002001F, // PR_ADDRTYPE (unicode)
            0x3002001E, // PR_ADDRTYPE (ansi)
            0x39000003  // PR_DISPLAY_TYPE
        };

        public BufferedEmailAddressRepository(UserParameters param, [MessageProvider]IDataProvider provider)
        {
            userParams = param;
            this.provider = provider;
        }

        /// <summary>
        /// Entry IDs are dropped, and the addresses come back in the dictionary's enumeration
        /// order.
        /// </summary>
        public string[] QueryEmailAddresses(IRDOMail mail, IRDOSession session, bool recipientsOnly = false)
        {
            Dictionary<string, string> data = QueryEmailAddressesWithId(mail, session, recipientsOnly);
            return data.Values.ToArray();
        }

        public Dictionary<string, string> QueryEmailAddressesWithId(IRDOMail mail, IRDOSession session, bool recipientsOnly = false)
        {
            Dictionary<string, String> buffer = QueryEmailAddressesInternal(mail, session, recipientsOnly);

            // Keys already pending are left alone, so the first address resolved for an entry ID
            // is the one flushed even if a later query finds another.
            foreach (string key in buffer.Keys)
            {
                if (!addressBuffer.ContainsKey(key))
                {
                    addressBuffer[key] = buffer[key];
                }
            }

            return buffer;
        }

        private string GetEmailAddressFromBuffer(IDataContext ctx, string entryId)
        {
            var result = ctx.ExecuteScalar<string>("SELECT emailAddress FROM addressBuffer WHERE entryId = @0", entryId);
            return result;
        }

        /// <summary>
        /// Writes each pending pair through the caller's context with REPLACE INTO. It then clears
        /// the dictionary so the next flush writes only addresses resolved afterwards.
        /// </summary>
        public void UpdateBuffer(IDataContext ctx)
        {
            foreach (string key in addressBuffer.Keys)
            {
                ctx.Execute("REPLACE INTO addressBuffer (entryId, emailAddress) VALUES (@0, @1)", key, addressBuffer[key]);
            }
            addressBuffer.Clear();
        }

        private Dictionary<string, string> QueryEmailAddressesInternal(IRDOMail mail, IRDOSession session, bool recipientsOnly = false)
        {
            if (ownMailAddress == null)
            {
                ownMailAddress = ((string)userParams["user.email"]).ToLower();
            }

            using (IDataContext ctx = provider.CreateDataContext(false, "velveto"))
            {

                RDORecipients recipients = mail.Recipients;
                MAPITable table = recipients.MAPITable;
                Dictionary<string, string> addresses = new Dictionary<string, string>();

                // Recipient rows are read only when there are 1 to 20. A mail with 21 recipients
                // gets no recipient addresses, though its sender is still added unless
                // recipientsOnly is set.
                if (table.RowCount > 0 && table.RowCount <= 20)
                {

                    table.Columns = recipientColumns;
                    table.GoToFirst();

                    // All rows are fetched in one call starting from the first. If fewer arrive,
                    // the shortfall is logged and the rows received are still processed.
                    object[] mapiRows = table.GetRows(table.RowCount);

                    if (mapiRows.Length < table.RowCount)
                    {
                        Logger.Log("Error in EmailIndexer: Recieved MAPI rows < requested!", LogLevel.enduser, false, Severity.error, "velveto");
                    }

                    foreach (object recpValues in mapiRows)
                    {
                        MapiRecipient recp = new MapiRecipient((object[])recpValues);

                        // Only rows with display type 0, or -1 when the column was missing, go on
                        // to be resolved.
                        if (recp.DisplayType >= 1)
                            continue;

                        if (recp.EntryId == null)
                        {
                            continue;
                        }

                        string emailAddress = GetEmailAddress(recp, session, ctx);
                        if (!String.IsNullOrWhiteSpace(emailAddress))
                        {
                            // A later row with the same entry ID overwrites the earlier address.
                            addresses[recp.EntryId] = emailAddress;
                        }
                    }

                }

                // The COM references to the table and recipients are released before the sender
                // lookup, which reads from the mail itself.
                ComUtil.FinalReleaseObjects(table, recipients);

                if (recipientsOnly)
                {
                    return addresses;
                }

                //Add Sender address
                object senderId = mail["http://schemas.microsoft.com/mapi/proptag/0x0C190102"];
                if (senderId != null)
                {
                    string entryId = StringUtil.ObjectArrayToString(senderId);
                    // The 001F variant of the address-type tag is used when it is present,
                    // otherwise the 001E variant.
                    string prAddressType = mail["http://schemas.microsoft.com/mapi/proptag/0x0C1E001F"] != null ? mail["http://schemas.microsoft.com/mapi/proptag/0x0C1E001F"] : mail["http://schemas.microsoft.com/mapi/proptag/0x0C1E001E"];
                    if (!String.IsNullOrWhiteSpace(entryId) && !String.IsNullOrWhiteSpace(prAddressType))
                    {
                        // Unlike recipients, the sender skips the addressBuffer table and the
                        // address book. Its address replaces any recipient entry that has the same
                        // entry ID.
                        string emailAddress = MapiUtil.GetEmailAddressFromMapiFields((_MAPIProp)mail, prAddressType, true);
                        if (!String.IsNullOrWhiteSpace(emailAddress))
                            addresses[entryId] = emailAddress;
                    }
                }

                return addresses;
            }
        }

        /// <summary>
        /// The address type is matched case-sensitively. "EX" reads the SMTP columns and "SMTP" the
        /// email-address columns. Each tries the unicode value before the ansi one and accepts it
        /// only if it contains "@". Any other type, such as "smtp", or no usable value falls
        /// through to the address book.
        /// </summary>
        private string GetEmailAddress(MapiRecipient recp, IRDOSession session, IDataContext ctx)
        {
            string buffer = GetEmailAddressFromBuffer(ctx, recp.EntryId);
            if (buffer != null)
                return buffer;

            string prAddressType = recp.AddressType != null ? recp.AddressType : recp.AddressTypeA;
            string emailAddress = null;

            if (prAddressType != null && prAddressType.Equals("EX"))
            {
                if (recp.SmtpAddress != null && recp.SmtpAddress.Contains("@"))
                {
                    emailAddress = recp.SmtpAddress;
                }
                else if (recp.SmtpAddressA != null && recp.SmtpAddressA.Contains("@"))
                {
                    emailAddress = recp.SmtpAddressA;
                }
            }
            else if (prAddressType != null && prAddressType.Equals("SMTP"))
            {
                if (recp.EmailAddress != null && recp.EmailAddress.Contains("@"))
                {
                    emailAddress = recp.EmailAddress;
                }
                else if (recp.EmailAddressA != null && recp.EmailAddressA.Contains("@"))
                {
                    emailAddress = recp.EmailAddressA;
                }
            }

            if (String.IsNullOrWhiteSpace(emailAddress))
            {
                //try address book
                emailAddress = LookupMailFromAddressBook(recp.EntryId, prAddressType, session);
            }

            

            return emailAddress;

        }

        private string LookupMailFromAddressBook(string entryId, string type, IRDOSession session)
        {
            // The first lookup passes MapiCacheOnly; if it yields no address, a second lookup is
            // made without flags.
            RDOAddressEntry res = session.GetAddressEntryFromID(entryId, Constants.MapiCacheOnly);
            string emailAddress = null;

            // An entry whose display type is not 0 yields null without the uncached retry.
            if (res.DisplayType != 0)
            {
                return null;
            }

            if (res != null)
            {
                emailAddress = MapiUtil.GetEmailAddressFromAddressEntry(res, type);
            }

            // The cached entry is released before res is reassigned to the full lookup, so its COM
            // reference is not left behind.
            if (String.IsNullOrWhiteSpace(emailAddress))
            {
                ComUtil.FinalReleaseObject(res);
                res = session.GetAddressEntryFromID(entryId);
                emailAddress = MapiUtil.GetEmailAddressFromAddressEntry(res, type);
            }

            ComUtil.FinalReleaseObjects(res);
            return emailAddress;
        }
    }
}
