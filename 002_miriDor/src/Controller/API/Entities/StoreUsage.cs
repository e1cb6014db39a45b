/*
 * StoreUsage holds the allowed and active app counts plus one StoreAppUsage per used app, linking
 * a user id to the app, its version, an active flag, and install and validity times.
 * StoreAppUpdate describes an update by app id, namespace, version, core version id, release time,
 * download URL and file hash.
 */
using System;
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class StoreUsage : PlainObject
    {
        public int allowedAppCount { get; set; }
        public int activeAppCount { get; set; }
        public StoreAppUsage[] usedApps { get; set; }
    }

    class StoreAppUsage : PlainObject
    {
        public int user { get; set; }
        public StoreApp app { get; set; }
        public StoreAppVersion appVersion { get; set; }
        public bool isActive { get; set; }
        public DateTime installedAt { get; set; }
        public DateTime validUntil { get; set; }
    }

    class StoreAppUpdate : PlainObject
    {
        public int id { get; set; }
        public int appId { get; set; }
        public string appNamespace { get; set; }
        public string version { get; set; }
        public int coreVersionId { get; set; }
        public DateTime releasedAt { get; set; }
        public string downloadUrl { get; set; }
        public string fileHash { get; set; }
    }
}
