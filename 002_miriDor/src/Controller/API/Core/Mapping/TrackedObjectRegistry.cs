/*
 * Hands out string keys for objects and finds objects again by key. Objects implementing
 * ITrackedObject are held by strong references until they raise ReleaseObject. All others are held
 * by weak references, so they can be collected while still registered. Registering the same object
 * again returns its existing key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace miriDor.Controller.API.Core.Mapping
{
    class TrackedObjectRegistry : ITrackedObjectRegistry
    {
        /// <summary>
        /// Paired maps for strongly held objects; each entry in one has its mirror in the other.
        /// </summary>
        Dictionary<object, string> trackedObjectsByValue;
        Dictionary<string, object> trackedObjectsByKey;
        /// <summary>
        /// Paired maps for weakly held objects, keyed by the WeakReference instance itself.
        /// </summary>
        Dictionary<WeakReference, string> weakTrackedObjectsByValue;
        Dictionary<string, WeakReference> weakTrackedObjectsByKey;

        public TrackedObjectRegistry()
        {
            trackedObjectsByKey = new Dictionary<string, object>();
            trackedObjectsByValue = new Dictionary<object, string>();
            weakTrackedObjectsByKey = new Dictionary<string, WeakReference>();
            weakTrackedObjectsByValue = new Dictionary<WeakReference, string>();
        }

        public string RegisterObject(object o)
        {
            if (trackedObjectsByValue.ContainsKey(o))
                return trackedObjectsByValue[o];
            // A new WeakReference never equals a stored one, so the weak map is searched by
            // target; dead references are skipped, so a collected object's key is not returned.
            var weakRef = weakTrackedObjectsByValue.Keys.SingleOrDefault(r => r.IsAlive && r.Target == o);
            if (weakRef != null)
                return weakTrackedObjectsByValue[weakRef];

            // Keys are fresh GUID strings, so two registrations do not share one.
            string key = System.Guid.NewGuid().ToString();
            
            if (o is ITrackedObject)
            {
                trackedObjectsByValue[o] = key;
                trackedObjectsByKey[key] = o;
                (o as ITrackedObject).ReleaseObject += TrackedObjectRegistry_ReleaseObject;
            }
            else
            {
                weakRef = new WeakReference(o);
                weakTrackedObjectsByKey[key] = weakRef;
                weakTrackedObjectsByValue[weakRef] = key;
            }
            return key;
        }

        /// <summary>
        /// Unhooks itself before removing both map entries, so a repeated release event from the
        /// same object no longer reaches this handler.
        /// </summary>
        void TrackedObjectRegistry_ReleaseObject(object sender, EventArgs e)
        {
            if (!(sender is ITrackedObject))
                throw new Exception("TrackedObjectRegistry: Tried to release object which is not ITrackedObject!");
            (sender as ITrackedObject).ReleaseObject -= TrackedObjectRegistry_ReleaseObject;
            // Throws KeyNotFoundException if the sender was never registered.
            string key = trackedObjectsByValue[sender];
            trackedObjectsByValue.Remove(sender);
            trackedObjectsByKey.Remove(key);
        }

        public object GetObject(string key)
        {
            if(trackedObjectsByKey.ContainsKey(key))
                return trackedObjectsByKey[key];

            // A weak entry whose target was collected throws rather than returning null.
            if (weakTrackedObjectsByKey.ContainsKey(key))
            {
                var r = weakTrackedObjectsByKey[key];
                object o = r.Target;
                if (o != null)
                    return o;
                else
                    throw new Exception("TrackedObjectRegistry: Tried to access object which was already de-referenced!");
            }
            throw new Exception("TrackedObjectRegistry: Tried to access object which not found! (probably already de-referenced)");
        }
    }
}
