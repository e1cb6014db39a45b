/*
 * Maps an app's contact to the contact table, keyed by app namespace plus contact id, and derives
 * local avatar paths from those two keys. Two static checks validate input: CheckEmail tests an
 * address against a regular expression, and ConsistencyCheck requires an email, both names and a
 * defined status.
 */
using System;
using NPoco;
using miriDor.Model.EntityCore;
using System.IO;
using System.Text.RegularExpressions;
using miriDor.Model.Annotations;
using miriDor.Model.Exceptions;
using Newtonsoft.Json.Linq;

namespace miriDor.Model.Entities
{
    /// <summary>
    /// The composite key lets the same contactId exist once per app namespace.
    /// </summary>
    [CreationUrl(Method.Post, "xxx")]
    [ValidationUrl(Method.Get, "xxx")]
    [ExplicitColumns]
    [TableName("contact")]
    [PrimaryKey("appNamespace,contactId", AutoIncrement = false)]
    class Contact : Entity
    {
        [Annotations.NotNull]
        [Column]
        public String appNamespace { get; set; }

        [Column]
        [Annotations.NotNull]
        public String contactId { get; set; }

        [Column]
        public String contactEmail { get; set; }

        [Column]
        [Annotations.PrimarySortKey(SortKeyOrder.Ascending)]
        public String contactFirstName { get; set; }

        [Column]
        public String contactLastName { get; set; }

        [Column]
        [DefaultValue("0")]
        public Settings.ContactStatus status { get; set; }

        [Column]
        public bool notifies { get; set; }

        [Column]
        public bool follows { get; set; }

        [Column]
        public String aboutMe { get; set; }

        [Column]
        public String keywords { get; set; }

        [Column]
        public DateTime birthday { get; set; }

        [Column]
        public String externalAvatarUrl { get; set; }

        [Column]
        public DateTime joinDate { get; set; }

        [Column]
        public String externalData { get; set; }

        /// <summary>
        /// Checks for AvatarFolder\namespace\contactId.png but returns the relative form
        /// avatars\namespace\contactId.png. When that file is absent, the dummy avatar path is
        /// returned instead.
        /// </summary>
        public String ImageURL {
            get {
                if (File.Exists(Settings.Constants.AvatarFolder + "\\" + appNamespace + "\\" + contactId + ".png"))
                    return @"avatars\" + appNamespace + "\\" + contactId + ".png";

                return Settings.Constants.AvatarDummyFile;
            }
        }

        /// <summary>
        /// Looks for the _round.png variant and returns its full path under AvatarFolder. Unlike
        /// ImageURL, it has no dummy fallback and gives an empty string when the file is missing.
        /// </summary>
        public String NotificationImageURL
        {
            get
            {
                if (File.Exists(Settings.Constants.AvatarFolder + "\\" + appNamespace + "\\" + contactId + "_round.png"))
                    return Settings.Constants.AvatarFolder + "\\" + appNamespace + "\\" + contactId + "_round.png";

                return "";
            }
        }

        public ContactList[] Lists { get; set; }

        public static bool CheckEmail(string emailAddress)
        {  
            Regex regexEmail = new Regex(@"^([\w\.\-\+]+)@([\w\-]+)((\.(\w){2,})+)$");
            Match matchEmail = regexEmail.Match(emailAddress);
            return matchEmail.Success;
        }

        /// <summary>
        /// The email is checked only for content here, not with CheckEmail. A contact with status
        /// undefinded fails even when every text field is filled.
        /// </summary>
        public static bool ConsistencyCheck(Contact c)
        {
            if (String.IsNullOrWhiteSpace(c.contactEmail))
                return false;

            if (String.IsNullOrWhiteSpace(c.contactFirstName))
                return false;

            if (String.IsNullOrWhiteSpace(c.contactLastName))
                return false;

            if (c.status == Settings.ContactStatus.undefinded)
                return false;

            return true;
        }
    }


}
