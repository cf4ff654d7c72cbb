using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace ResultProcessingToolData
{
    /// <summary>
    /// A custom implementation of System.Collections.IEnumerator that is thread-safe.
    /// </summary>
    /// <typeparam name="T">The type of collection the enumerator applies to.</typeparam>
    class ConcurrentEnumerator<T> : IEnumerator<T>
    {
        /// <summary>
        /// The underlying collection that the enumerator moves through.
        /// </summary>
        IEnumerator<T> InnerEnumerator { get; set; }
        object mSyncRoot;

        /// <summary>
        /// Gets the element in the collection at the current position of the enumerator.
        /// </summary>
        public T Current { get { return InnerEnumerator.Current; } }

        /// <summary>
        /// Initializes a new instance of the ConcurrentEnumerator class using the given underlying collection.
        /// </summary>
        /// <param name="enumerable">Collection the enumerator works on.</param>
        /// <param name="syncRoot">An object that is shared between every thread using the collection.
        /// </param>
        public ConcurrentEnumerator(IEnumerable<T> enumerable, object syncRoot)
        {
            // The lock is taken here and released only in Dispose, so the collection is frozen
            // against other threads for the whole enumeration. Dispose must run on the thread that
            // created the enumerator, because Monitor.Exit from another thread throws
            // SynchronizationLockException. An enumerator that is never disposed keeps the lock
            // held.
            Monitor.Enter(syncRoot);
            InnerEnumerator = enumerable.GetEnumerator();
            mSyncRoot = syncRoot;
        }

        /// <summary>
        /// Releases all resources used by the ConcurrentEnumerator.
        /// </summary>
        public void Dispose()
        {
            InnerEnumerator.Dispose();
            // Exiting only after disposing the inner enumerator keeps it from being touched
            // outside the lock.
            Monitor.Exit(mSyncRoot);
        }

        object System.Collections.IEnumerator.Current
        {
            get { return Current; }
        }

        /// <summary>
        /// Advances the enumerator to the next element of the collection.
        /// </summary>
        /// <returns>True if the enumerator moved to an element, false if the end of the collection is reached.</returns>
        public bool MoveNext()
        {
            return InnerEnumerator.MoveNext();
        }

        /// <summary>
        /// Sets the enumerator to its initial position. (Before the first element)
        /// </summary>
        public void Reset()
        {
            InnerEnumerator.Reset();
        }
    }
}
