using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ResultProcessingToolData
{
    /// <summary>
    /// A custom implementation of System.Collections.Generic.List that is thread-safe.
    /// </summary>
    /// <typeparam name="T">The type of collection the list contains.</typeparam>
    public class ConcurrentList<T> : IEnumerable<T>
    {
        /// <summary>
        /// Every access to mInnerList goes through mSyncRoot. This includes enumeration, which
        /// holds the lock until the enumerator is disposed.
        /// </summary>
        private List<T> mInnerList;
        private readonly object mSyncRoot = new object();

        /// <summary>
        /// Gets the object used to synchronize access to this list.
        /// </summary>
        public object SyncRoot { get { return mSyncRoot; } }

        /// <summary>
        /// Initializes a new instance of ConcurrentList class.
        /// </summary>
        public ConcurrentList()
        {
            mInnerList = new List<T>();
        }

        /// <summary>
        /// Initializes a new instance of ConcurrentList class using a pre-existing collection.
        /// </summary>
        /// <param name="other">A collection of items to populate the new list with.</param>
        public ConcurrentList(IEnumerable<T> other)
        {
            mInnerList = new List<T>(other);
        }

        /// <summary>
        /// Callers must already hold mSyncRoot, otherwise the count can change between this check
        /// and the access.
        /// </summary>
        private bool ValidIndex(int index)
        {
            return index >= 0 && index < mInnerList.Count;
        }

        /// <summary>
        /// Inserts an element into the list at a specified index, zero-indexed.
        /// </summary>
        /// <param name="index">The index to insert the item at.</param>
        /// <param name="item">The item to insert into the list.</param>
        public void Insert(int index, T item)
        {
            lock (mSyncRoot)
            {
                mInnerList.Insert(index, item);
            }
        }

        /// <summary>
        /// Removes the item at a specified index, zero-indexed.
        /// </summary>
        /// <param name="index">The index to remove the item at.</param>
        /// <returns>True if the item was removed, false otherwise.</returns>
        public bool TryRemoveAt(int index)
        {
            lock (mSyncRoot)
            {
                if (ValidIndex(index))
                {
                    mInnerList.RemoveAt(index);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets or sets the item in the list at the specified index, zero-indexed.
        /// </summary>
        /// <param name="index">The index to look for.</param>
        /// <returns>The item sought for, or default(T) in other cases.</returns>
        public T this[int index]
        {
            get
            {
                lock (mSyncRoot)
                {
                    // Out-of-range reads return default(T) rather than throwing, so a default
                    // result does not tell a missing slot from a stored default.
                    return ValidIndex(index) ? mInnerList[index] : default(T);
                }
            }
            set 
            {
                lock (mSyncRoot)
                {
                    // Unlike the getter, an out-of-range index here throws
                    // ArgumentOutOfRangeException from List.
                    mInnerList[index] = value;
                }
            }
        }

        /// <summary>
        /// Appends an new item to the end of the list.
        /// </summary>
        /// <param name="item">The item to add.</param>
        public void Add(T item)
        {
            lock (mSyncRoot)
            {
                mInnerList.Add(item);
            }
        }

        /// <summary>
        /// Removes all items from collection.
        /// </summary>
        public void Clear()
        {
            lock (mSyncRoot)
            {
                mInnerList.Clear();
            }
        }

        /// <summary>
        /// Gets the number of elements in the collection.
        /// </summary>
        public int Count { get { lock (mSyncRoot) { return mInnerList.Count; } } }

        /// <summary>
        /// Removes the first element from the collection equal to the specified item.
        /// </summary>
        /// <param name="item">The element to remove.</param>
        /// <returns>True if the element was successfully removed, false otherwise.</returns>
        public bool TryRemove(T item)
        {
            bool success = false;
            lock (mSyncRoot)
            {
                // Removes only the first item equal under the default equality for T; later
                // duplicates stay.
                success = mInnerList.Remove(item);
            }
            return success;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            // The returned enumerator takes the lock now, so other threads block until it is
            // disposed. Enumerate with foreach, or dispose it explicitly.
            return new ConcurrentEnumerator<T>(mInnerList, mSyncRoot);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new ConcurrentEnumerator<T>(mInnerList, mSyncRoot);
        }
    }

    /// <summary>
    /// A .Net data structure that combines elements of a Dictionary and a List to allow for ordered searching,
    /// with fast lookup time. A custom implementation of this structure that is thread-safe.
    /// </summary>
    /// <typeparam name="TKey">The type of the keys of the collection.</typeparam>
    /// <typeparam name="TValue">The type of the values of the collection.</typeparam>
    public class ConcurrentOrderedDictionary<TKey, TValue> : IEnumerable<TValue>
    {
        /// <summary>
        /// Invariant: mDictionary and mIndicesDictionary hold the same keys. mIndices and
        /// mOrderedValues are parallel lists in insertion order, and mIndices[i] is the map index
        /// of the value at mOrderedValues[i].
        /// </summary>
        Dictionary<TKey, TValue> mDictionary;
        List<TValue> mOrderedValues;
        List<int> mIndices;
        Dictionary<TKey, int> mIndicesDictionary;
        /// <summary>
        /// Only grows until Clear, so map indices are never reused and mIndices stays sorted
        /// ascending, which every BinarySearch call relies on.
        /// </summary>
        int NextIndex { get; set; }
        private readonly object mSyncRoot = new object();

        /// <summary>
        /// Gets the sync root for this instance.
        /// </summary>
        public object SyncRoot { get { return mSyncRoot; } }

        /// <summary>
        /// Initializes a new instance of the ConcurrentOrderedDictionary class.
        /// </summary>
        public ConcurrentOrderedDictionary()
        {
            mDictionary = new Dictionary<TKey, TValue>();
            mOrderedValues = new List<TValue>();
            mIndices = new List<int>();
            mIndicesDictionary = new Dictionary<TKey, int>();
            NextIndex = 0;
        }

        /// <summary>
        /// Initializes a new instance of the ConcurrentOrderedDictionary class, using the specified key
        /// comparer implementation.
        /// </summary>
        /// <param name="comparer">The equality comparer implementation used to compare keys.</param>
        public ConcurrentOrderedDictionary(IEqualityComparer<TKey> comparer)
        {
            mDictionary = new Dictionary<TKey, TValue>(comparer);
            mOrderedValues = new List<TValue>();
            mIndices = new List<int>();
            // Both dictionaries get the same comparer, so a key found in one is found in the
            // other.
            mIndicesDictionary = new Dictionary<TKey, int>(comparer);
            NextIndex = 0;
        }

        /// <summary>
        /// Determines whether the ConcurrentOrderedDictionary contains the supplied key.
        /// </summary>
        /// <param name="key">The key to search for.</param>
        /// <returns>True if the key is found, false if it is not present.</returns>
        public bool ContainsKey(TKey key)
        {
            lock (SyncRoot)
            {
                return mDictionary.ContainsKey(key);
            }
        }

        /// <summary>
        /// Removes all keys and values from the ConcurrentOrderedDictionary.
        /// </summary>
        public void Clear()
        {
            lock (SyncRoot)
            {
                mDictionary.Clear();
                mOrderedValues.Clear();
                mIndicesDictionary.Clear();
                mIndices.Clear();
                // Restarting at 0 is allowed only because every list and map is emptied together.
                NextIndex = 0;
            }
        }

        /// <summary>
        /// Attempts to add the specified key and value to the dictionary.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="value">The value of the element to add. This may be null.</param>
        /// <returns>True if the key/value pair was added to the ConcurrentOrderedDictionary successfully,
        /// false if the <paramref name="key"/> already exists (and thus was not added).</returns>
        public bool TryAdd(TKey key, TValue value)
        {
            lock (SyncRoot)
            {
                if (!mDictionary.ContainsKey(key))
                {
                    // All four structures are updated together under the lock, so the invariant
                    // holds between calls.
                    mDictionary.Add(key, value);
                    mOrderedValues.Add(value);
                    mIndicesDictionary.Add(key, NextIndex);
                    mIndices.Add(NextIndex);
                    NextIndex++;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Attempts to remove and return the value that has the specified key.
        /// </summary>
        /// <param name="key">The key of the element to remove and return.</param>
        /// <param name="value">When this method returns, contains the removed object from the dictionary,
        /// or the default value of the <paramref name="value"/> type if <paramref name="key"/> does not exist.</param>
        /// <returns>True if the item is successfully found and removed; otherwise, false. This method returns false if
        /// <paramref name="key"/> is not found in the ConcurrentOrderedDictionary.</returns>
        public bool TryRemove(TKey key, out TValue value)
        {
            lock (SyncRoot)
            {
                bool success = mDictionary.TryGetValue(key, out value);
                if (success)
                {
                    mDictionary.Remove(key);
                    var mapIndex = mIndicesDictionary[key];
                    mIndicesDictionary.Remove(key);
                    // Example: add a, b and c, which get map indices 0, 1 and 2, then remove b.
                    // mIndices becomes [0, 2] and mOrderedValues [a, c], and BinarySearch(2)
                    // returns 1, the position of c.
                    var listIndex = mIndices.BinarySearch(mapIndex);
                    mIndices.RemoveAt(listIndex);
                    mOrderedValues.RemoveAt(listIndex);
                }
                return success;
            }
        }

        /// <summary>
        /// Attempts to get the value for a given key in the ConcurrentOrderedDictionary. The value at key is normally
        /// fetched using this[key].
        /// </summary>
        /// <param name="key">Key search for.</param>
        /// <param name="value">Value found at the key.</param>
        /// <returns>True if the value was found, false if the key does not exist.</returns>
        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (SyncRoot)
            {
                return mDictionary.TryGetValue(key, out value);
            }
        }

        /// <summary>
        /// Attempts to get the index of the location of that a given key (and its value) are stored at.
        /// </summary>
        /// <param name="key">Key to search for.</param>
        /// <param name="index">The zero-indexed position of that key (and its value) in the container.
        /// Value returned when searching for values by their index through this.ValueByIndex(index).</param>
        /// <returns>True if the key was found, false if the key does not exist.</returns>
        public bool TryGetIndex(TKey key, out int index)
        {
            lock (SyncRoot)
            {
                int mapIndex;
                bool success = mIndicesDictionary.TryGetValue(key, out mapIndex);
                // The position in insertion order among current entries, matching
                // TryGetValueByIndex; -1 when the key is absent.
                index = success ? mIndices.BinarySearch(mapIndex) : -1;
                return success;
            }
        }

        /// <summary>
        /// Attempts to get the value for a given index in the ConcurrentOrderedDictionary. The value at key is normally
        /// fetched using this[key].
        /// </summary>
        /// <param name="index">The zero-indexed position of the key (and its value) in the container.
        /// </param>
        /// <param name="value">Value found at the key.</param>
        /// <returns>True if the value was found, false if the key does not exist.</returns>
        public bool TryGetValueByIndex(int index, out TValue value)
        {
            lock (SyncRoot)
            {
                // Count takes the same lock again. Monitor locks are reentrant, so this does not
                // deadlock.
                if (index >= 0 && index < Count)
                {
                    value = mOrderedValues[index];
                    return true;
                }
                else
                {
                    value = default(TValue);
                    return false;
                }
            }
        }

        /// <summary>
        /// Attempts to update the value of a given key that are stored at. TryUpdate(key, value) will work
        /// as a decent alternative to TryAdd and TryRemove + TryAdd combos, but the recommended usage is
        /// this[key] = value;
        /// </summary>
        /// <param name="key">Key of value to update.</param>
        /// <param name="value">New value to put in key.</param>
        /// <returns>True if the update was successful, false if the key was not found.</returns>
        public bool TryUpdate(TKey key, TValue value)
        {
            lock (SyncRoot)
            {
                if (mDictionary.ContainsKey(key))
                {
                    mDictionary[key] = value;
                    var mapIndex = mIndicesDictionary[key];
                    var listIndex = mIndices.BinarySearch(mapIndex);
                    // Only the value changes; the entry keeps its original position.
                    mOrderedValues[listIndex] = value;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the number of key/value pairs contained in the ConcurrentOrderedDictionary.
        /// </summary>
        public int Count { get { lock (SyncRoot) { return mDictionary.Count; } } }

        /// <summary>
        /// Gets the value associated with the specified index.
        /// </summary>
        /// <param name="index">The index of the key/value pair to find.</param>
        /// <returns>The value associated with the index, or with default(TValue) if the index is invalid.</returns>
        public TValue this[int index]
        {
            get 
            {
                lock (SyncRoot)
                {
                    TValue val;
                    TryGetValueByIndex(index, out val);
                    // An invalid index gives default(TValue), the same as a stored default value.
                    return val;
                }
            }
        }

        /// <summary>
        /// Gets or sets the value associated with the specified key. Setting values will add them, or replace
        /// the value, if the key is already present.
        /// </summary>
        /// <param name="key">The key of the key/value pair to locate.</param>
        /// <returns>The value associated with the key, or default(TValue) if the key is not present.</returns>
        public TValue this[TKey key] 
        {
            get 
            {
                lock (SyncRoot)
                {
                    TValue val;
                    TryGetValue(key, out val);
                    return val;
                }
            }
            set 
            {
                lock (SyncRoot)
                {
                    // Adding appends at the end; replacing an existing key keeps its position.
                    if (!mDictionary.ContainsKey(key))
                    {
                        TryAdd(key, value);
                    }
                    else
                    {
                        TryUpdate(key, value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public IEnumerator<TValue> GetEnumerator()
        {
            // Enumerates values only, in insertion order, holding the lock until disposed. Adding
            // or removing from the same thread during the loop makes List throw
            // InvalidOperationException.
            return new ConcurrentEnumerator<TValue>(mOrderedValues, SyncRoot);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new ConcurrentEnumerator<TValue>(mOrderedValues, SyncRoot);
        }
    }
}
