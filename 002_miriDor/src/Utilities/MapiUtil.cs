/*
 * Resolves e-mail addresses from Outlook address entries and MAPI property sets, with matching
 * overloads for the Outlook interop object model and for Redemption objects. Each AddressEntry
 * overload returns the entry's own address when it contains "@". Otherwise it falls back to the
 * matching GetEmailAddressFromMapiFields overload, which reads a primary and an alternate property
 * tag chosen by the fromSender flag and the EX/SMTP type. For EX lookups, a multi-valued list
 * property is scanned for an "SMTP:" entry as a last resort. IsMapiNotFound classifies values
 * returned from Outlook access, and DumpMapiFields writes every property of a Redemption object to
 * the log.
 */
using Microsoft.Office.Interop.Outlook;
using System;
using System.Linq;
using miriDor.Utilities.Logging;

namespace miriDor.Utilities
{
    static class MapiUtil
    {
        /// <summary>
        /// Determines wheter the access to an outlook object was not possible due to missing MAPI
        /// </summary>
        public static bool IsMapiNotFound(this object o)
        {
            // Null is treated as not found as well, so a missing value and the two error codes
            // below are handled alike.
            if (o == null)
            {
                return true;
            }

            // Only a boxed Int32 is compared: an int equal to one of these two codes returns true,
            // while any other number or any non-int object, such as a string, returns false.
            if (o is Int32)
            {
                if ((int)o == -2146664191 || (int)o == -2147221233)
                {
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Get SMTP address from Redemption Address entry
        /// </summary>
        /// <param name="type">EX for exchange, SMTP for SMTP address</param>
        public static string GetEmailAddressFromAddressEntry(Redemption.RDOAddressEntry addressEntry, string type)
        {
            // A null entry yields null rather than throwing, so callers must handle a null result.
            if (addressEntry == null)
            {
                return null;
            }

            // The entry's SMTPAddress wins whenever it contains "@", whatever the type; the MAPI
            // fields are read only when it is blank or has no "@".
            if (!String.IsNullOrWhiteSpace(addressEntry.SMTPAddress) && addressEntry.SMTPAddress.Contains("@"))
            {
                return addressEntry.SMTPAddress;
            }

            // With no type the fallback is skipped, although the Redemption field reader would
            // otherwise treat null as SMTP.
            if (type == null)
            {
                return null;
            }

            // fromSender is passed as false, so the non-sender tag set from the else branch of the
            // field reader is used.
            return GetEmailAddressFromMapiFields( addressEntry, type, false );
        }

        /// <summary>
        /// Get SMTP address from interop AddressEntry
        /// </summary>
        /// <param name="type">EX for exchange, SMTP for SMTP address</param>      
        public static string GetEmailAddressFromAddressEntry(Microsoft.Office.Interop.Outlook.AddressEntry addressEntry, string type )
        {
            if (addressEntry == null)
            {
                return null;
            }

            // Uses the interop Address property; a value without "@" falls through to the MAPI
            // fields.
            if (!String.IsNullOrWhiteSpace(addressEntry.Address) && addressEntry.Address.Contains("@"))
            {
                return addressEntry.Address;
            }

            // The interop field reader calls type.Equals without a null check, so a null type must
            // stop here.
            if (type == null)
            {
                return null;
            }


            PropertyAccessor record = null;
            string address = null;
            record = addressEntry.PropertyAccessor;
            address = GetEmailAddressFromMapiFields(record, type, false);
            // The accessor is handed to ComUtil.FinalReleaseObjects only after the address string
            // has been read out of it, so this call must stay after the helper returns.
            Utilities.ComUtil.FinalReleaseObjects(record);
            return address;
        }

        /// <summary>
        /// Get SMTP/EX address from MAPI Fields in Outlook Object Model
        /// </summary>
        /// <param name="type">EX for exchange, SMTP for SMTP address</param>
        public static string GetEmailAddressFromMapiFields(PropertyAccessor record, string type, bool fromSender = false)
        {
            // The four tag variables are filled from one of two sets below; each set holds a
            // primary and an alternate tag for the SMTP and the EX lookup, and the primary is
            // always tried first.
            string smtpField = null;         
            string smtpFieldAlt = null;
            string exField = null;
            string exFieldAlt = null;
            string emailAddress = null;

            // fromSender selects the sender-side tags; the default false selects the tags that
            // both AddressEntry overloads rely on.
            if (fromSender)
            {
                smtpField = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F";
                smtpFieldAlt = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001E";
                exField = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
                exFieldAlt = "http://schemas.microsoft.com/mapi/proptag/0x5D01001E";
            }
            else
            {
                smtpField = "http://schemas.microsoft.com/mapi/proptag/0x3003001F";
                smtpFieldAlt = "http://schemas.microsoft.com/mapi/proptag/0x3003001E";
                exField = "http://schemas.microsoft.com/mapi/proptag/0x39FE001F";
                exFieldAlt = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
            }

            // type must be non-null here, since Equals is called on it; a type other than "EX" or
            // "SMTP", such as "ex" in lower case, matches neither branch and the method returns
            // null.
            if (type.Equals("EX"))
            {
                string exAddress = record.GetProperty(exField);
                string exAddressAlt = record.GetProperty(exFieldAlt);
                // A candidate is accepted only if it contains "@"; the primary tag wins, and the
                // alternate is used only when the primary is null or lacks "@".
                if (exAddress != null && exAddress.Contains("@"))
                {
                    emailAddress = exAddress;
                }
                else if (exAddressAlt != null && exAddressAlt.Contains("@"))
                {
                    emailAddress = exAddressAlt;
                }

                // The multi-valued list property is read only when neither EX tag produced an
                // address.
                if (String.IsNullOrWhiteSpace(emailAddress))
                {
                    // Lets try the Exchangedistribution list field http://schemas.microsoft.com/mapi/proptag/0x800F101E
                    string[] list = record.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x800F101E");
                    if (list != null)
                    {
                        foreach (var listEntry in list)
                        {
                            if (listEntry.StartsWith("SMTP:") && listEntry.Contains("@"))
                            {
                                emailAddress = listEntry.Split(new string[] { ":" }, StringSplitOptions.None)[1];
                                break;
                            }
                        }
                    }
                }

            }
            else if (type.Equals("SMTP"))
            {

                // The SMTP branch has no list fallback; if neither tag holds an "@", the result
                // stays null.
                string smtpAddress = record.GetProperty(smtpField);
                string smtpAddressAlt = record.GetProperty(smtpFieldAlt);

                if (smtpAddress != null && smtpAddress.Contains("@"))
                {
                    emailAddress = smtpAddress;
                }
                else if (smtpAddressAlt != null && smtpAddressAlt.Contains("@"))
                {
                    emailAddress = smtpAddressAlt;
                }
            }

            return emailAddress;
        }

        /// <summary>
        /// Get SMTP/EX address from Redemption fields
        /// </summary>
        /// <param name="type">EX for exchange, SMTP for SMTP address</param>
        public static string GetEmailAddressFromMapiFields(Redemption._MAPIProp record, string type, bool fromSender = false)
        {
            // Same lookup as the interop overload, reading tags through the Redemption indexer; it
            // differs in treating a null type like "SMTP" instead of requiring one.
            string smtpField = null;
            string smtpFieldAlt = null;
            string exField = null;
            string exFieldAlt = null;
            string emailAddress = null;

            if (fromSender)
            {
                smtpField = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001F";
                smtpFieldAlt = "http://schemas.microsoft.com/mapi/proptag/0x0C1F001E";
                exField = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
                exFieldAlt = "http://schemas.microsoft.com/mapi/proptag/0x5D01001E";
            }
            else
            {
                smtpField = "http://schemas.microsoft.com/mapi/proptag/0x3003001F";
                smtpFieldAlt = "http://schemas.microsoft.com/mapi/proptag/0x3003001E";
                exField = "http://schemas.microsoft.com/mapi/proptag/0x39FE001F";
                exFieldAlt = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";
            }

            // This null check is what lets a null type reach the SMTP branch below instead of
            // throwing.
            if (type != null && type.Equals("EX"))
            {
                string exAddress = record[exField];
                string exAddressAlt = record[exFieldAlt];
                if (exAddress != null && exAddress.Contains("@"))
                {
                    emailAddress = exAddress;
                }
                else if (exAddressAlt != null && exAddressAlt.Contains("@"))
                {
                    emailAddress = exAddressAlt;
                }

                if (String.IsNullOrWhiteSpace(emailAddress))
                {
                    // Lets try the Exchangedistribution list field http://schemas.microsoft.com/mapi/proptag/0x800F101E
                    string[] list = record["http://schemas.microsoft.com/mapi/proptag/0x800F101E"];
                    if (list != null)
                    {
                        foreach (var listEntry in list)
                        {
                            if (listEntry.StartsWith("SMTP:") && listEntry.Contains("@"))
                            {
                                emailAddress = listEntry.Split(new string[] { ":" }, StringSplitOptions.None)[1];
                                break;
                            }
                        }
                    }
                }

            }
            else if (type == null || type.Equals("SMTP"))
            {

                // Reached for "SMTP" and for a null type; any other type string returns null.
                string smtpAddress = record[smtpField];
                string smtpAddressAlt = record[smtpFieldAlt];

                if (smtpAddress != null && smtpAddress.Contains("@"))
                {
                    emailAddress = smtpAddress;
                }
                else if (smtpAddressAlt != null && smtpAddressAlt.Contains("@"))
                {
                    emailAddress = smtpAddressAlt;
                }
            }

            return emailAddress;
        }

        /// <summary>
        /// Log all MAPI fields to log file
        /// Only for debugging purposes
        /// </summary>
        internal static void DumpMapiFields(Redemption._MAPIProp mapiEntry)
        {
            Logger.Log("Logging MAPI fields..", LogLevel.enduser, false);
            // The property list is fetched once, and its entries are then read back by index.
            Redemption.PropList list = mapiEntry.GetPropList(0, true);
            // The loop runs from 1 through Count, matching the 1-based indexing used by this list.
            for (int i = 1; i <= list.Count; i++)
            {
                // Failures are caught per property, so an unreadable value is skipped and the loop
                // continues with the next id.
                try
                {
                    // Each id is used directly as the indexer key and is printed as eight hex
                    // digits, e.g. 255 becomes 000000FF.
                    int id = list[i];
                    object thisValue0 = mapiEntry[id];
                    // Object arrays are flattened into one line by StringUtil, string arrays are
                    // logged one element per line, and anything else uses its default string form.
                    if (thisValue0 is object[])
                    {
                        Logger.Log("Property " + id.ToString("X8") + " = " + StringUtil.ObjectArrayToString(thisValue0), LogLevel.enduser, false );
                    }
                    else if (thisValue0 is string[])
                    {
                        Logger.Log("Property[] " + id.ToString("X8") + " : ", LogLevel.enduser, false);
                        for (int k = 0; k < ((string[])thisValue0).Length; k++)
                            Logger.Log("  " + ((string[])thisValue0)[k], LogLevel.enduser, false);
                    }
                    else
                    {
                        Logger.Log("Property " + id.ToString("X8") + " = " + thisValue0, LogLevel.enduser, false);
                    }
                }
                catch(System.Exception)
                {
                }
            }
        }
    }
}
