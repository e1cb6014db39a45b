/*
 * Maps one recipient-table row of exactly eight values, in the column order
 * BufferedEmailAddressRepository requests, onto named properties. A value is copied only when it
 * is not a MAPI not-found marker and has the expected type. Missing or mistyped columns therefore
 * leave the string properties null.
 */
using System;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook
{
    class MapiRecipient
    {
        public String EntryId { get; set; }

        public String SmtpAddress { get; set; }
        public String SmtpAddressA { get; set; }

        public String EmailAddress { get; set; }
        public String EmailAddressA { get; set; }

        public String AddressType { get; set; }
        public String AddressTypeA { get; set; }

        public int DisplayType { get; set; }

        public MapiRecipient(object[] values)
        {
            // Any other count means the row and column list disagree, so the constructor throws
            // rather than read the wrong index.
            if (values.Length != 8)
            {
                throw new Exception("Error in MapiRecipient mapper: Mapi value count does not match expected");
            }

            // -1 marks a missing or non-int display type, which the repository still resolves as
            // it does 0.
            DisplayType = -1;

            if (!MapiUtil.IsMapiNotFound(values[0]) && values[0] is Object[])
            {
                // The entry ID arrives as an object array and is turned into the string key by
                // StringUtil.
                EntryId = StringUtil.ObjectArrayToString(values[0]);
            }

            if (!MapiUtil.IsMapiNotFound(values[1]) && values[1] is String)
            {
                SmtpAddress = (string)values[1];
            }

            if (!MapiUtil.IsMapiNotFound(values[2]) && values[2] is String)
            {
                SmtpAddressA = (string)values[2];
            }

            if (!MapiUtil.IsMapiNotFound(values[3]) && values[3] is String)
            {
                EmailAddress = (string)values[3];
            }

            if (!MapiUtil.IsMapiNotFound(values[4]) && values[4] is String)
            {
                EmailAddressA = (string)values[4];
            }

            if (!MapiUtil.IsMapiNotFound(values[5]) && values[5] is String)
            {
                AddressType = (string)values[5];
            }

            if (!MapiUtil.IsMapiNotFound(values[6]) && values[6] is String)
            {
                AddressTypeA = (string)values[6];
            }

            if (values[7] is int)
            {
                DisplayType = (int)values[7];
            }


        }

    }
}
