/*
 * Store listing of an app: id, namespace, name, logo URL, rating and rating count, change log,
 * publisher, categories and current version. The nested objects convert recursively because each
 * one is a PlainObject.
 */
using miriDor.Model.ApiEntities;

namespace miriDor.Controller.API.Entities
{
    class StoreApp : PlainObject
    {
        public int id { get; set; }
        public string appNamespace { get; set; }
        public string name { get; set; }
        public string logoUrl { get; set; }
        public double rating { get; set; }
        public int ratingCount { get; set; }
        public string changeLog { get; set; }
        public StorePublisher publisher { get; set; }
        public AppCategory[] categories { get; set; }
        public StoreAppVersion currentVersion { get; set; }
    }
}
