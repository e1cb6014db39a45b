using System.Collections.Generic;

namespace miriDor.Controller.Outlook
{
    /// <summary>
    /// The stores of the Outlook profile, with the store of the user's account and the default
    /// store. Holds plain values only, so it outlives the session it was read from.
    /// </summary>
    class ProfileInfo
    {
        /// <summary>
        /// Store the user's account delivers to; null if no account matches the address.
        /// </summary>
        public string AccountStoreId { get; set; }

        public string DefaultStoreId { get; set; }

        /// <summary>
        /// Every store of the profile, keyed by its entry id.
        /// </summary>
        public IDictionary<string, StoreInfo> Stores { get; set; }

        public ProfileInfo()
        {
            Stores = new Dictionary<string, StoreInfo>();
        }
    }

    /// <summary>
    /// One store of the profile and whether the add-in can keep its items and folders in it.
    /// </summary>
    class StoreInfo
    {
        public string Name { get; set; }

        public string EntryId { get; set; }

        /// <summary>
        /// The store has the folder tree holding mails, appointments and tasks.
        /// </summary>
        public bool HasIPMTree { get; set; }

        /// <summary>
        /// Custom folders can be created in the store (not in stores of ActiveSync accounts).
        /// </summary>
        public bool CanCreateFolder { get; set; }
    }
}
