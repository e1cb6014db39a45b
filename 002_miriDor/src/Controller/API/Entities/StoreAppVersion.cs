/*
 * One released app version with the nested types it uses: version string, download URL, file hash,
 * release time, authorizations, per-language descriptions, pictures and an integer status. Each
 * picture carries its own per-language descriptions. Every type declared here is a PlainObject, so
 * their arrays are mapped element by element.
 */
using System;
using miriDor.Model.ApiEntities;
using miriDor.Model.Entities;

namespace miriDor.Controller.API.Entities
{
    class StoreAppVersion : PlainObject
    {
        public int id { get; set; }
        public string version { get; set; }
        public string downloadUrl { get; set; }
        public string fileHash { get; set; }
        public DateTime releasedAt { get; set; }
        public AppAuthorization[] authorizations { get; set; }
        public AppDescription[] descriptions { get; set; }
        public AppPicture[] pictures { get; set; }
        public int status { get; set; }
    }

    class AppDescription : PlainObject
    {
        public string language { get; set; }
        public string shortDescription { get; set; }
        public string longDescription { get; set; }
    }

    class AppPicture : PlainObject
    {
        public string pictureUrl { get; set; }
        public AppPictureDescription[] pictureDescriptions { get; set; }
    }

    class AppCategory : PlainObject
    {
        /// <summary>
        /// The category is a plain int; its values are not defined here.
        /// </summary>
        public int category { get; set; }
    }

    class AppPictureDescription : PlainObject
    {
        public string language { get; set; }
        public string description { get; set; }
    }
}
