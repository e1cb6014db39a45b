/*
 * Wraps a private Dictionary and raises OnValueChange synchronously after each mutation made
 * through the indexer, Add, Remove or Clear, in both the generic and the non-generic IDictionary
 * forms. Reads, lookups and enumeration go straight to the inner dictionary and raise no event.
 * The event carries only the affected key, so a handler that needs the new value must read it from
 * the dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace miriDor.Utilities
{
    class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IDictionary, ISerializable, IDeserializationCallback
    {
        /// <summary>
        /// ChangedKey is the key passed to the mutating call; after Clear it is default(TKey), e.g.
        /// null for string keys.
        /// </summary>
        internal class DictionaryValueChangeEventArgs : EventArgs
        {
            public TKey ChangedKey { get; set; }
        }

        private Dictionary<TKey, TValue> baseDict;

        public event EventHandler<DictionaryValueChangeEventArgs> OnValueChange;

        public ObservableDictionary()
        {
            baseDict = new Dictionary<TKey, TValue>();

        }

        /// <summary>
        /// Copies the given pairs into a new inner dictionary, so later changes to data are not
        /// seen here, and the copy raises no event.
        /// </summary>
        public ObservableDictionary(IDictionary<TKey, TValue> data)
        {
            baseDict = new Dictionary<TKey, TValue>(data);
        }

        public void Add(TKey key, TValue value)
        {
            // Dictionary.Add throws on a duplicate key before the event line is reached, so no
            // event fires for a rejected add.
            baseDict.Add(key, value);

            if (OnValueChange != null)
            {
                OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = key });
            }
        }

        public bool ContainsKey(TKey key)
        {
            return baseDict.ContainsKey(key);
        }

        public ICollection<TKey> Keys
        {
            // Keys and Values expose the inner dictionary's live collections, so they reflect
            // later changes.
            get { return baseDict.Keys; }
        }

        public bool Remove(TKey key)
        {
            // The event fires even when the key was absent and retval is false, so handlers can
            // receive keys that were never present.
            var retval = baseDict.Remove(key);
            if (OnValueChange != null)
            {
                OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = key });
            }
            return retval;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return baseDict.TryGetValue(key, out value);
        }

        public ICollection<TValue> Values
        {
            get { return baseDict.Values; }
        }

        public TValue this[TKey key]
        {
            get
            {
                return baseDict[key];
            }
            set
            {
                // The setter both inserts and overwrites, raising the event in either case,
                // including when the new value equals the old one.
                baseDict[key] = value;

                if (OnValueChange != null)
                {
                    OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = key });
                }
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            baseDict.Add(item.Key, item.Value);

            if (OnValueChange != null)
            {
                OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = item.Key });
            }
        }

        public void Clear()
        {
            baseDict.Clear();

            if (OnValueChange != null)
            {
                // No single key applies, so default(TKey) is sent; a handler cannot tell this
                // apart from a change to a key equal to default(TKey), such as 0 for int keys.
                OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = default(TKey) });
            }
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            // Matches only when the key is present and its value is equal under the default
            // comparer.
            return baseDict.Contains(item);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
        }

        public int Count
        {
            get { return baseDict.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes by key alone; item.Value is not compared, so a pair whose value differs
            // still removes the entry.
            var retval = baseDict.Remove(item.Key);
            if (OnValueChange != null)
            {
                OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = item.Key });
            }
            return retval;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return baseDict.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return baseDict.GetEnumerator();
        }

        #region IDictionary

        public void Add(object key, object value)
        {
            // The object key and value are cast to TKey and TValue, so arguments of another type
            // throw InvalidCastException before anything changes.
            baseDict.Add((TKey)key, (TValue)value);
            if (OnValueChange != null)
            {
                OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = (TKey)key });
            }
        }

        public bool Contains(object key)
        {
            return baseDict.ContainsKey((TKey)key);
        }

        IDictionaryEnumerator IDictionary.GetEnumerator()
        {
            // Dictionary's enumerator also implements IDictionaryEnumerator, so it can be returned
            // here unchanged.
            return baseDict.GetEnumerator();
        }

        public bool IsFixedSize
        {
            get { return false; }
        }

        ICollection IDictionary.Keys
        {
            get { return baseDict.Keys; }
        }

        public void Remove(object key)
        {
            baseDict.Remove((TKey)key);
            if (OnValueChange != null)
            {
                OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = (TKey)key });
            }
        }

        ICollection IDictionary.Values
        {
            get { return baseDict.Values; }
        }

        public object this[object key]
        {
            get
            {
                return baseDict[(TKey)key];
            }
            set
            {
                baseDict[(TKey)key] = (TValue)value;
                if (OnValueChange != null)
                {
                    OnValueChange(this, new DictionaryValueChangeEventArgs() { ChangedKey = (TKey)key });
                }
            }
        }

        public void CopyTo(Array array, int index)
        {
            throw new NotImplementedException();
        }

        public bool IsSynchronized
        {
            get { throw new NotImplementedException(); }
        }

        public object SyncRoot
        {
            get { throw new NotImplementedException(); }
        }

        public void OnDeserialization(object sender)
        {
            throw new NotImplementedException();
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
