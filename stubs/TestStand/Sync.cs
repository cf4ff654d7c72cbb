// Stand-in for TestStand's synchronization library (TSSyncLib): a blocking queue and a notification that
// stays set. Written from the utility's calls; not NI's code.
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.TestStand.Interop.API;

namespace TSSyncLib
{
    public enum WaitResult
    {
        WAIT_SUCCESS = 0,
        WaitObjectSignaled = 0,
        WAIT_TIMEOUT = 1,
        WaitTimedOut = 1,
        WaitAborted = 2,
        WAIT_ERROR = 2,
        WaitObjectDeleted = 3
    }

    public enum EnqueueResult { EnqueueResult_Success }

    public enum FullQueueOption { NeverBlock }

    public class SyncManager
    {
        public Queue CreateQueue(string name, int maximumNumberOfElements, out bool swappedToAdapter)
        {
            swappedToAdapter = false;
            return new Queue();
        }

        public Notification CreateNotification(string name, out bool swappedToAdapter)
        {
            swappedToAdapter = false;
            return new Notification();
        }
    }

    public class Queue
    {
        readonly Queue<PropertyObject> mElements = new Queue<PropertyObject>();

        // Adds an element at the back; byReference keeps the caller's object, else a copy is queued.
        public void Enqueue(bool atFront, FullQueueOption fullQueueOption, PropertyObject element, bool byReference, double timeoutInSeconds,
            object terminationMonitor, bool processWindowsMessages, out WaitResult waitResult, out EnqueueResult enqueueResult)
        {
            lock (mElements)
            {
                mElements.Enqueue(byReference ? element : element.Clone("", 0));
                Monitor.PulseAll(mElements);
            }
            waitResult = WaitResult.WAIT_SUCCESS;
            enqueueResult = EnqueueResult.EnqueueResult_Success;
        }

        // Blocks until an element is there.
        internal PropertyObject Dequeue()
        {
            lock (mElements)
            {
                while (mElements.Count == 0)
                    Monitor.Wait(mElements);
                return mElements.Dequeue();
            }
        }
    }

    public class Notification
    {
        readonly ManualResetEvent mSet = new ManualResetEvent(false);
        object mData;

        // Once set, it stays set: every waiter, now or later, sees it and its data.
        internal void Set(object data)
        {
            mData = data;
            mSet.Set();
        }

        public void Wait(PropertyObject dataOut, double timeoutInSeconds, object terminationMonitor, bool processWindowsMessages, out WaitResult waitResult)
        {
            bool signaled = mSet.WaitOne(timeoutInSeconds < 0 ? Timeout.Infinite : (int)(timeoutInSeconds * 1000));
            if (signaled && dataOut != null)
                dataOut.SetValInterface("", 0, mData);
            waitResult = signaled ? WaitResult.WAIT_SUCCESS : WaitResult.WAIT_TIMEOUT;
        }
    }
}
