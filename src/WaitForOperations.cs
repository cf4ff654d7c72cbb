/*
 * Gathers pending operations and packs them into a TestStand array of containers, one element per
 * operation. The constructors and the Add overloads fill the list, and ToPropertyObject reads it;
 * every element carries its own Thread and Notification plus the one terminate flag held here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;

namespace ResultProcessingToolData
{
    public class WaitForOperations
    {
        /// <summary>
        /// The same object is written into every element, so all operations share one terminate
        /// flag.
        /// </summary>
        private PropertyObject mTerminateFlag;
        private Engine mEngine;

        private List<PendingOperation> mPendingOperations = new List<PendingOperation>();


        internal WaitForOperations(Engine engine, PropertyObject terminateFlag, List<PendingOperation> pendingOperations)
        {
            mTerminateFlag = terminateFlag;
            mEngine = engine;
            mPendingOperations.AddRange(pendingOperations);
        }

        internal WaitForOperations(Engine engine, PropertyObject terminateFlag, PendingOperation pendingOperation)
        {
            mTerminateFlag = terminateFlag;
            mEngine = engine;
            Add(pendingOperation);
        }

        internal void Add(PendingOperation pendingOperation)
        {
            mPendingOperations.Add(pendingOperation);
        }

        internal void Add(List<PendingOperation> pendingOperations)
        {
            mPendingOperations.AddRange(pendingOperations);
        }

        public PropertyObject ToPropertyObject()
        {
            PropertyObject root = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, true, string.Empty, 0);
            // The array must be sized before the loop so that each offset i exists; an empty list
            // yields a zero-element array.
            root.SetNumElements(mPendingOperations.Count, 0);

            for (int i = 0; i < mPendingOperations.Count; i++)
            {
                PendingOperation operation = mPendingOperations[i];
                PropertyObject subItem = root.GetPropertyObjectByOffset(i, 0);
                // InsertIfMissing creates each field on the fresh, empty element.
                subItem.SetValInterface("Thread", (int)PropertyOptions.PropOption_InsertIfMissing, operation.Thread);
                subItem.SetValInterface("Notification", (int)PropertyOptions.PropOption_InsertIfMissing, operation.Notification);
                subItem.SetValInterface("TerminateFlag", (int)PropertyOptions.PropOption_InsertIfMissing, mTerminateFlag);
            }

            return root;
        }
    }
}
