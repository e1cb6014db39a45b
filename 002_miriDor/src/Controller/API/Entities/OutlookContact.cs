/*
 * Carries a contact's data between the API and the stored Outlook entity model, as an
 * OutlookEntity of contact type. Names, addresses, e-mail entries, phone numbers and attachments
 * are plain properties. The three overridden ids fill the base's abstract members. ContactAddress
 * and ContactEmailAddress are small value holders serialized as plain objects.
 */
using System;
using System.Collections.Generic;
using Redemption;
using NPoco;
using miriDor.Model.Entities;
using miriDor.Model.EntityCore;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class OutlookContact : OutlookEntity
    {
        /// <summary>
        /// The type is fixed to Contact, and OutlookEntity.MapEntityType rejects Contact with an
        /// ArgumentException.
        /// </summary>
        public OutlookContact() : base(Settings.OutlookEntityType.Contact) {}

        public EmailAttachment[] attachments { get; set; }

        /// <summary>
        /// These dates are non-nullable, so an unset anniversary or birthday stays
        /// DateTime.MinValue.
        /// </summary>
        public DateTime anniversary { get; set; }
        
        public string assistantName { get; set; }

        public string billingInformation { get; set; }
        
        public DateTime birthday { get; set; }
        
        public bool isHtmlBody { get; set; }
        
        public string body { get; set; }
        
        public ContactEmailAddress[] emailAddresses { get; set; }
        
        public string title { get; set; }
        
        public string firstName { get; set; }
        
        public string middleName { get; set; }
        
        public string lastName { get; set; }
        
        public string suffix { get; set; }
        
        public string jobTitle { get; set; }
        
        public rdoFileUnderId fileAsType { get; set; }
        
        public string fileAs { get; set; }
        
        public rdoGender gender { get; set; }
        
        /// <summary>
        /// Keyed by number type, so a contact holds at most one number of each type.
        /// </summary>
        public Dictionary<PhoneNumberType, string> phoneNumbers { get; set; }
        
        public ContactAddress[] addresses { get; set; }
        
        public rdoMailingAddress postalAddressType { get; set; }
        
        public string department { get; set; }
        
        public string officeLocation { get; set; }
        
        public string profession { get; set; }
        
        public string nickname { get; set; }
        
        /// <summary>
        /// These overrides fill the abstract entryId, parentEntryId and storeId that OutlookEntity
        /// declares as non-null columns.
        /// </summary>
        public override String entryId { get; set; }
        
        public override String parentEntryId { get; set; }
        
        public override string storeId { get; set; }

        public string company { get; set; }

        public string managerName { get; set; }

        public string spouse { get; set; }
    }

    class ContactAddress : PlainObject
    {
        public string fullAddress { get; set; }
        public ContactAddressType addressType { get; set; }
        public String city { get; set; }
        public String country { get; set; }
        public String postalCode { get; set; }
        public String postOfficeBox { get; set; }
        public String state { get; set; }
        public String street { get; set; }
    }

    class ContactEmailAddress : PlainObject
    {
        public String emailAddress { get; set; }
        public String emailType { get; set; }
        public String displayName { get; set; }
        /// <summary>
        /// A separate id on each e-mail entry, distinct from the contact's own entryId.
        /// </summary>
        public String entryId { get; set; }
    }
}
