/*
 * Keeps an in-memory cache of settings, stored as strings in a parameter table under the "velveto"
 * app namespace. The first get or set loads every row into the cache, and later reads come only
 * from memory. A write inserts a row when the key is not yet cached and otherwise updates it, then
 * refreshes the cache. The unread-notification count is cached but never written to storage.
 * UserParameter wraps the stored string and converts implicitly to and from string, bool, int and
 * an account-type enum.
 */
using System;
using System.Collections.Generic;
using miriDor.Model.DataProvider;
using miriDor.Model.Entities;

namespace miriDor.Settings
{
    class UserParameters
    {
        public const string ClientVersion = "client.version";
        public const string ClientUpdateRequired = "client.updateRequired";
        public const string UserName = "user.name";
        public const string UserId = "user.id";
        public const string UserHostName = "user.hostName";
        public const string UserPassword = "user.password";
        public const string UserEmail = "user.email";
        public const string UserDefaultStoreId = "user.defaultStore";
        public const string UserAccountStoreId = "user.accountStore";
        public const string UserAccountType = "user.accountType";
        public const string UserAccountStoreType = "user.accountStoreType";
        public const string UserVelvetoStore = "user.velvetoStore";
        public const string UserVelvetoStoreAccountType = "user.velvetoStoreType";
        public const string UserVelvetoStoreFolderSupport = "user.velvetoStoreSupportsFolders";
        public const string UserProxyAddress = "user.proxy.address";
        public const string UserProxyUsername = "user.proxy.username";
        public const string UserProxyPassword = "user.proxy.password";
        public const string UserSubscribed = "user.subscribed";
        public const string UserLocale = "user.locale";
        public const string SettingsTestMode = "settings.testmode";
        public const string SettingsMailActive = "settings.mailActive";
        public const string SettingsWSActive = "settings.webserviceActive";
        public const string SettingsDatabaseActive = "settings.databaseActive";
        public const string SettingsDummyValues = "settings.dummyValues";
        public const string IsEmailDiscussionMoveActive = "settings.moveEmailWithoutConfirmation";
        public const string IsEmailDiscussionMoveDontAsk = "settings.moveEmailDontAsk";
        public const string RemoteLoggerEnabled = "settings.remoteLogger";
        public const string UnreadNotificationCount = "notifications.unreadCount";
        public const string IndexerLastScanCalendar = "indexer.lastCalendarScan";
        public const string IndexerLastScanTask = "indexer.lastTaskScan";
        public const string IndexerLastScanMails = "indexer.lastMailScan";
        public const string IndexerScanDoneCalendar = "indexer.firstCalendarScanComplete";
        public const string IndexerScanDoneTask = "indexer.firstTaskScanComplete";
        public const string IsDeleteOfAppoinmentDecline = "settings.doDeclineOnDelete";

        /// <summary>
        /// Maps each loaded or set key to its value; whether a key is present here decides between
        /// insert and update, so it has to match the stored rows.
        /// </summary>
        Dictionary<string, UserParameter> dict = null;
        /// <summary>
        /// Becomes true only after LoadParameters has fetched the rows; until then every get or set
        /// starts with a load.
        /// </summary>
        bool initialized = false;
        private object loadLock = new object();
        IDataProvider dataProvider;

        /// <summary>
        /// The cache starts empty and nothing is read from storage until the first get or set.
        /// </summary>
        public UserParameters([MainProvider] IDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
            dict = new Dictionary<string, UserParameter>();
        }

        /// <summary>
        /// Returns null for an unknown key, which the implicit conversions turn into null, false or
        /// -1.
        /// </summary>
        public UserParameter GetParameter(string key)
        {
            if (!initialized)
            {
                LoadParameters();
            }

            if (dict.ContainsKey(key))
            {
                return dict[key];
            }
            else
                return null;
        }
       


        public void SetParameter(string key, UserParameter value)
        {
            if(!initialized)
            {
                LoadParameters();
            }

            // This key skips the database entirely, so a new instance will not see values set
            // here.
            if( key == UnreadNotificationCount)
            {
                dict[key] = value;
                return;
            }

            using (var ctx = dataProvider.CreateDataContext(false, "velveto"))
            {
                // A key missing from the cache gets an insert; an existing key is updated by
                // namespace and key.
                if (!dict.ContainsKey(key))
                {
                    ctx.Insert(new SettingParameter {appNamespace = "velveto", key = key, value = value.DbValue});
                }
                else
                {
                    ctx.Execute("UPDATE parameter SET value = @0 WHERE appNamespace = @1 AND key = @2",
                    value.DbValue, "velveto", key);
                }
            }
            // The cache changes only after the database call returns, so if the write throws, the
            // old value stays cached.
            dict[key] = value;
        }

        /// <summary>
        /// Copies every row of the namespace into the cache, replacing entries that have the same
        /// key.
        /// </summary>
        private void LoadParameters()
        {
            lock (loadLock)
            {
                using (var ctx = dataProvider.CreateDataContext(false, "velveto"))
                {
                    var list = ctx.Fetch<SettingParameter>(p => p.appNamespace == "velveto");
                    foreach (SettingParameter p in list)
                    {
                        dict[p.key] = new UserParameter { DbValue = p.value };
                    }
                    initialized = true;
                }
            }
        }

        /// <summary>
        /// Forwards to GetParameter and SetParameter, so indexing gets the same lazy load and the
        /// same persistence.
        /// </summary>
        public UserParameter this[string index]
        {
            get
            {
                return GetParameter(index);
            }
            set
            {
                SetParameter(index, value);
            }
        }
    }

    /// <summary>
    /// Holds the value exactly as the string stored in the database; the conversions below define
    /// how it is encoded.
    /// </summary>
    class UserParameter
    {
        public string DbValue { get; set; }

        public static implicit operator string(UserParameter p)
        {
            if (p == null) return null;
            return p.DbValue;
        }

        public static implicit operator bool(UserParameter p)
        {
            if (p == null) return false;
            // Only the exact text "1" is true; "0", "true" or any other text gives false.
            return p.DbValue.Equals("1");
        }

        public static implicit operator int(UserParameter p)
        {
            if (p == null) return -1;
            // Parses the stored text, so "3" gives 3; a null parameter gives -1.
            return int.Parse(p.DbValue);
        }

        public static implicit operator Redemption.rdoAccountType(UserParameter p)
        {
            // Goes through the int conversion, so a null parameter becomes the enum value cast
            // from -1.
            return (Redemption.rdoAccountType)(int)p;
        }

        public static implicit operator UserParameter(bool b)
        {
            // Stores booleans as "1" or "0", the encoding that the bool conversion reads back.
            return new UserParameter { DbValue = b ? "1" : "0" };
        }
        
        public static implicit operator UserParameter(string s)
        {
            return new UserParameter { DbValue = s };
        }
    }
}
