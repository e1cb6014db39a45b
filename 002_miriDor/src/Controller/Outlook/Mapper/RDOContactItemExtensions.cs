/*
 * Converts a Redemption RDOContactItem into the OutlookContact API entity by copying scalar
 * properties one by one and gathering the item's fixed phone, address and e-mail slots into
 * collections. AsContactEntity is the only public entry point, and it calls the three private
 * helpers, which each read the same item and return only slots whose key value is not null, empty
 * or whitespace. Anniversary and birthday are cut to their date part and converted to UTC. The
 * body comes from HTMLBody or Body depending on the body format. Parent folder and store
 * identifiers are read as raw MAPI properties and turned into strings through StringUtil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Redemption;
using miriDor.Controller.API.Entities;
using miriDor.Utilities;

namespace miriDor.Controller.Outlook.Mapper
{
    static class RDOContactItemExtensions
    {
        /// <summary>
        /// BodyFormat value that makes AsContactEntity read HTMLBody; every other value falls
        /// through to the plain Body text.
        /// </summary>
        private const int HtmlBodyFormat = 2;

        /// <summary>
        /// Each property is read once, straight into the new entity, so the result is a snapshot
        /// that does not track later changes to the Outlook item.
        /// </summary>
        public static OutlookContact AsContactEntity(this RDOContactItem outlookContact)
        {
            var result = new OutlookContact();
            result.attachments = outlookContact.GetAttachments();
            // The DateTime built from ticks has Kind Unspecified, and ToUniversalTime treats that
            // as local time and shifts it by the local offset. For example, a midnight anniversary
            // on a machine at UTC+2 becomes 22:00 UTC on the previous day.
            result.anniversary = new DateTime(outlookContact.Anniversary.Date.Ticks).ToUniversalTime();
            result.assistantName = outlookContact.AssistantName;
            result.billingInformation = outlookContact.BillingInformation;
            result.birthday = new DateTime(outlookContact.Birthday.Date.Ticks).ToUniversalTime();
            // Only the HTML format sets isHtmlBody; on the plain-text branch the flag is never
            // assigned.
            if (outlookContact.BodyFormat == HtmlBodyFormat)
            {
                result.isHtmlBody = true;
                result.body = outlookContact.HTMLBody;
            }
            else
            {
                result.body = outlookContact.Body;
            }
            result.company = outlookContact.CompanyName;
            result.emailAddresses = GetEmailAddresses(outlookContact);
            result.title = outlookContact.Title;
            result.firstName = outlookContact.FirstName;
            result.middleName = outlookContact.MiddleName;
            result.lastName = outlookContact.LastName;
            result.suffix = outlookContact.Suffix;
            result.jobTitle = outlookContact.JobTitle;
            // FileUnderId and the FileAs text are copied side by side, with no check that they
            // agree.
            result.fileAsType = outlookContact.FileUnderId;
            result.fileAs = outlookContact.FileAs;
            result.gender = outlookContact.Gender;
            result.phoneNumbers = GetPhoneNumbers(outlookContact);
            result.addresses = GetAddresses(outlookContact);
            // Copied as is and not matched against the addresses list, so it can name an address
            // kind that GetAddresses left out because its full address was blank.
            result.postalAddressType = outlookContact.SelectedMailingAddress;
            result.department = outlookContact.Department;
            result.officeLocation = outlookContact.OfficeLocation;
            result.profession = outlookContact.Profession;
            result.nickname = outlookContact.NickName;
            result.managerName = outlookContact.ManagerName;
            result.spouse = outlookContact.Spouse;
            result.entryId = outlookContact.EntryID;
            // The item indexer reads the property by its MAPI tag, and
            // StringUtil.ObjectArrayToString turns the returned object into the string stored on
            // the entity.
            result.parentEntryId = StringUtil.ObjectArrayToString(outlookContact[MAPITags.PR_PARENT_ENTRYID]);
            result.storeId = StringUtil.ObjectArrayToString(outlookContact[MAPITags.PR_STORE_ENTRYID]);
            return result;
        }

        /// <summary>
        /// Adds one entry for each non-blank phone property under its own PhoneNumberType key.
        /// Every key is written at most once, so no assignment overwrites another. A contact with
        /// no numbers yields an empty dictionary, not null.
        /// </summary>
        private static Dictionary<PhoneNumberType, string> GetPhoneNumbers(RDOContactItem outlookContact)
        {
            var result = new Dictionary<PhoneNumberType, string>();
            if (!String.IsNullOrWhiteSpace(outlookContact.AssistantTelephoneNumber))
                result[PhoneNumberType.Assistant] = outlookContact.AssistantTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.BusinessTelephoneNumber))
                result[PhoneNumberType.Business] = outlookContact.BusinessTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.Business2TelephoneNumber))
                result[PhoneNumberType.Business2] = outlookContact.Business2TelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.BusinessFaxNumber))
                result[PhoneNumberType.BusinessFax] = outlookContact.BusinessFaxNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.CallbackTelephoneNumber))
                result[PhoneNumberType.Callback] = outlookContact.CallbackTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.CarTelephoneNumber))
                result[PhoneNumberType.Car] = outlookContact.CarTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.CompanyMainTelephoneNumber))
                result[PhoneNumberType.CompanyMain] = outlookContact.CompanyMainTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.HomeTelephoneNumber))
                result[PhoneNumberType.Home] = outlookContact.HomeTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.Home2TelephoneNumber))
                result[PhoneNumberType.Home2] = outlookContact.Home2TelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.HomeFaxNumber))
                result[PhoneNumberType.HomeFax] = outlookContact.HomeFaxNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.ISDNNumber))
                result[PhoneNumberType.ISDN] = outlookContact.ISDNNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.MobileTelephoneNumber))
                result[PhoneNumberType.Mobile] = outlookContact.MobileTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.OtherTelephoneNumber))
                result[PhoneNumberType.Other] = outlookContact.OtherTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.OtherFaxNumber))
                result[PhoneNumberType.OtherFax] = outlookContact.OtherFaxNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.PagerNumber))
                result[PhoneNumberType.Pager] = outlookContact.PagerNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.PrimaryTelephoneNumber))
                result[PhoneNumberType.Primary] = outlookContact.PrimaryTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.RadioTelephoneNumber))
                result[PhoneNumberType.Radio] = outlookContact.RadioTelephoneNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.TelexNumber))
                result[PhoneNumberType.Telex] = outlookContact.TelexNumber;
            if (!String.IsNullOrWhiteSpace(outlookContact.TTYTDDTelephoneNumber))
                result[PhoneNumberType.TTYTDD] = outlookContact.TTYTDDTelephoneNumber;
            return result;
        }

        /// <summary>
        /// Emits up to three addresses in the fixed order Home, Business, Other. Whether an address
        /// is kept depends only on its full address text. Its component fields are copied even when
        /// blank, and components filled in under a blank full address are dropped. For example,
        /// with only BusinessAddress set, the result is a one-element array typed Business.
        /// </summary>
        private static ContactAddress[] GetAddresses(RDOContactItem outlookContact)
        {
            var result = new List<ContactAddress>();
            if (!String.IsNullOrWhiteSpace(outlookContact.HomeAddress))
                result.Add(new ContactAddress()
                {
                    fullAddress = outlookContact.HomeAddress,
                    addressType = ContactAddressType.Home,
                    city = outlookContact.HomeAddressCity,
                    country = outlookContact.HomeAddressCountry,
                    postalCode = outlookContact.HomeAddressPostalCode,
                    postOfficeBox = outlookContact.HomeAddressPostOfficeBox,
                    state = outlookContact.HomeAddressState,
                    street = outlookContact.HomeAddressStreet
                });
            if (!String.IsNullOrWhiteSpace(outlookContact.BusinessAddress))
                result.Add(new ContactAddress()
                {
                    fullAddress = outlookContact.BusinessAddress,
                    addressType = ContactAddressType.Business,
                    city = outlookContact.BusinessAddressCity,
                    country = outlookContact.BusinessAddressCountry,
                    postalCode = outlookContact.BusinessAddressPostalCode,
                    postOfficeBox = outlookContact.BusinessAddressPostOfficeBox,
                    state = outlookContact.BusinessAddressState,
                    street = outlookContact.BusinessAddressStreet
                });
            if (!String.IsNullOrWhiteSpace(outlookContact.OtherAddress))
                result.Add(new ContactAddress()
                {
                    fullAddress = outlookContact.OtherAddress,
                    addressType = ContactAddressType.Other,
                    city = outlookContact.OtherAddressCity,
                    country = outlookContact.OtherAddressCountry,
                    postalCode = outlookContact.OtherAddressPostalCode,
                    postOfficeBox = outlookContact.OtherAddressPostOfficeBox,
                    state = outlookContact.OtherAddressState,
                    street = outlookContact.OtherAddressStreet
                });
            // Returns an empty array rather than null when all three full addresses are blank.
            return result.ToArray();
        }

        /// <summary>
        /// Checks e-mail slots 1 to 3 in order, keeping a slot only when its address text is
        /// non-blank. Type, display name and entry id are copied unchecked.
        /// </summary>
        private static ContactEmailAddress[] GetEmailAddresses(RDOContactItem outlookContact)
        {
            var result = new List<ContactEmailAddress>();
            if (!String.IsNullOrWhiteSpace(outlookContact.Email1Address))
                result.Add(new ContactEmailAddress()
                {
                    emailAddress = outlookContact.Email1Address,
                    emailType = outlookContact.Email1AddressType,
                    displayName = outlookContact.Email1DisplayName,
                    entryId = outlookContact.Email1EntryID
                });
            // An array index is not a slot number. If only Email2 and Email3 are set, index 0
            // holds Email2 and index 1 holds Email3.
            if (!String.IsNullOrWhiteSpace(outlookContact.Email2Address))
                result.Add(new ContactEmailAddress()
                {
                    emailAddress = outlookContact.Email2Address,
                    emailType = outlookContact.Email2AddressType,
                    displayName = outlookContact.Email2DisplayName,
                    entryId = outlookContact.Email2EntryID
                });
            if (!String.IsNullOrWhiteSpace(outlookContact.Email3Address))
                result.Add(new ContactEmailAddress()
                {
                    emailAddress = outlookContact.Email3Address,
                    emailType = outlookContact.Email3AddressType,
                    displayName = outlookContact.Email3DisplayName,
                    entryId = outlookContact.Email3EntryID
                });
            // Empty array when no slot has an address, so callers can enumerate without a null
            // check.
            return result.ToArray();
        }
    }
}
