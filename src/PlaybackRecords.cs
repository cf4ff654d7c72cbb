/*
 * Holds the bookkeeping used while replaying serialized TestStand result records: per-execution
 * and per-thread records, operations waiting on a notification, and TSRRecord entries that carry a
 * record type, its property objects and a number drawn from the SerializedResultsProcessor.
 * ThreadRecord tracks, for each record type, whether it has been received or is still expected.
 * Once a thread runs out of data, FirstMissingRecordType picks the first expected record,
 * GetMissingRecordOrder ranks it, and GetMissingRecord builds a fake TSRRecord from the thread's
 * stored model data and UUT. ThreadRecord also rebases UUT and batch loop indices so that a split
 * file counts from one.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;
using TSSyncLib;

namespace ResultProcessingToolData
{
    /// <summary>
    /// On-the-fly step results collected for one execution, kept as separate lists of callback
    /// names, parent ids, result objects and thread ids.
    /// </summary>
    internal class OTFResults
    {
        public List<string> CallbackNames = new List<string>();
        public List<int> ParentIds = new List<int>();
        public List<PropertyObject> Results = new List<PropertyObject>();
        public List<int> ThreadIds = new List<int>();
    }

    /// <summary>
    /// Per-execution state shared by its threads; ThreadRecord.ExecutionRecord and
    /// TSRRecord.ExecutionRecord point back to it.
    /// </summary>
    internal class ExecutionRecord
    {
        public Execution Execution;
        public int ExecutionId;
        public ThreadRecord RootThreadRecord;
        public Notification ExitRequest;
        public Queue OriginalWorkQueue;
        public OTFResults OTFResults = new OTFResults();
    }

    /// <summary>
    /// Keeps only the TestStand thread of the given ThreadRecord, together with the notification,
    /// the record number and the record type.
    /// </summary>
    internal class PendingOperation
    {
        public Thread Thread;
        public Notification Notification;
        public ResultLogRecordTypes ResultLogRecordType;
        /// <summary>
        /// The -1 default is always replaced by the constructor's recordNumber.
        /// </summary>
        public double RecordNumber = -1;

        public PendingOperation(ThreadRecord threadRecord, Notification notification, double recordNumber, ResultLogRecordTypes resultLogRecordType)
        {
            Thread = threadRecord.Thread;
            Notification = notification;
            RecordNumber = recordNumber;
            ResultLogRecordType = resultLogRecordType;
        }
    }

    internal class UnbalancedRecord
    {
        public ResultLogRecordTypes ResultLogRecordType;
        public PropertyObject[] Objects;
        public bool NeedsSimulation;

        public UnbalancedRecord(ResultLogRecordTypes resultLogRecordType, PropertyObject[] objects, bool needsSimulation = false)
        {
            ResultLogRecordType = resultLogRecordType;
            Objects = objects;
            NeedsSimulation = needsSimulation;
        }
    }

    internal class TSRRecord
    {
        private double mRecordNumber;
        public int ThreadId;
        public int ExecutionId;
        public ThreadRecord ThreadRecord;
        public ExecutionRecord ExecutionRecord;
        public ResultLogRecordTypes ResultLogRecordType;
        public PropertyObject[] Objects;
        public bool Fake;
        public bool IsDeferredRestart;

        /// <summary>
        /// The record number comes from serializedResultsProcessor.GetNextTSRRecordNumber, which is
        /// passed the fake flag; ThreadRecord and ExecutionRecord are left null for the caller to
        /// set, as GetMissingRecord does.
        /// </summary>
        public TSRRecord(ResultLogRecordTypes resultLogRecordType, PropertyObject[] objects, SerializedResultsProcessor serializedResultsProcessor, int threadId, int executionId, bool fake = false)
        {
            ResultLogRecordType = resultLogRecordType;
            Objects = objects;
            mRecordNumber = serializedResultsProcessor.GetNextTSRRecordNumber(fake);
            ThreadId = threadId;
            ExecutionId = executionId;
            Fake = fake;
        }

        public double RecordNumber
        {
            get
            {
                return mRecordNumber;
            }
            set
            {
                mRecordNumber = value;
            }
        }

        // The continue testing flag of the pre batch and pre UUT records
        public bool ContinueTesting
        {
            get
            {
                // Short-circuits: Objects[6] is read only for PreBatch and PreUUT records, so
                // other types return false without touching the array; for those two types Objects
                // must hold at least seven entries.
                return (ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PreBatch
                    || ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PreUUT)
                    && Objects[6].GetValBoolean(string.Empty, 0);
            }
        }
    }

    /// <summary>
    /// State for one thread being replayed: its queue, parent and child threads, the operations
    /// waiting to be paired, the model objects needed to fake missing records, and one RecordState
    /// per ResultLogRecordTypes value.
    /// </summary>
    internal class ThreadRecord
    {
        public Thread Thread;
        public int NumberOfSockets;
        public Queue WorkQueue;
        public ExecutionRecord ExecutionRecord;
        public ThreadRecord ParentThreadRecord;
        public PendingOperation PendingBatchStartOperation;
        public PendingOperation PendingControllerBeginOperation;
        public PendingOperation PendingPreBatchOperation;
        public PendingOperation PendingPostBatchOperation;
        public bool ExitRequestSent;
        public bool OutOfData;
        public bool OutOfBatchData;
        public PropertyObject ModelThreadType;
        public PropertyObject ProcessModelClientPath;
        public PropertyObject StartDate;
        public PropertyObject StartTime;
        private PropertyObject mModelData;
        public PropertyObject UUT;
        public PropertyObject Results;
        public int ThreadId = -1;
        public int SocketIndex = -1;
        public List<ThreadRecord> ChildThreads = new List<ThreadRecord>();
        public List<PendingOperation> PendingChildSocketBeginOperations = new List<PendingOperation>();
        public List<PendingOperation> PendingChildSocketUUTStartOperations = new List<PendingOperation>();
        public List<PendingOperation> PendingChildSocketPostUUTOperations = new List<PendingOperation>();
        public List<PendingOperation> PendingChildSocketEndOperations = new List<PendingOperation>();
        /// <summary>
        /// Indexed by casting a ResultLogRecordTypes value to int, and sized by the number of enum
        /// values.
        /// </summary>
        private RecordState[] RecordStates = new RecordState[Enum.GetValues(typeof(ResultLogRecordTypes)).Length];
        /// <summary>
        /// NaN marks an index not yet captured; CaptureInitialUUTAndBatchLoopIndices fills each one
        /// once.
        /// </summary>
        public double InitialUUTLoopIndex = double.NaN;
        public double InitialBatchLoopIndex = double.NaN;

        public ThreadRecord()
        {
            // Every record type starts as NotReceived, so nothing is expected until
            // UpdateRecordMissingFlags sees a Begin, PreBatch or PreUUT.
            int count = RecordStates.Length;
            for (int index = 0; index < count; index++)
            {
                RecordStates[index] = RecordState.NotReceived;
            }
        }

        public PropertyObject ModelData
        {
            get
            {
                return mModelData;
            }
            set
            {
                // Storing model data also rewrites it: the assigned object is modified in place.
                mModelData = value;
                ClearModelDataRuntimeFields(mModelData);
            }
        }

        /// <summary>
        /// Sets Running to true on every element of TestSockets when that array exists; model data
        /// without TestSockets is left as is.
        /// </summary>
        private void ClearModelDataRuntimeFields(PropertyObject modelData)
        {
            if (modelData.Exists("TestSockets", 0))
            {
                PropertyObject testSockets = modelData.GetPropertyObject("TestSockets", 0);
                int numberOfSockets = testSockets.GetNumElements();
                for (int index = 0; index < numberOfSockets; index++)
                {
                    testSockets.GetPropertyObjectByOffset(index, 0).SetValBoolean("Running", 0, true);
                }
            }
        }

        /// <summary>
        /// Only the first value seen is kept: once a field is no longer NaN, later calls leave it
        /// alone, so it stays the baseline for rebasing. A missing UUTLoopIndex or
        /// BatchUUT.UUTLoopIndex leaves the matching field NaN.
        /// </summary>
        public void CaptureInitialUUTAndBatchLoopIndices(PropertyObject modelData, PropertyObject uut)
        {
            if (double.IsNaN(InitialUUTLoopIndex) && uut.Exists("UUTLoopIndex", 0))
            {
                InitialUUTLoopIndex = uut.GetValNumber("UUTLoopIndex", 0);
            }
            if (double.IsNaN(InitialBatchLoopIndex) && modelData.Exists("BatchUUT.UUTLoopIndex", 0))
            {
                InitialBatchLoopIndex = modelData.GetValNumber("BatchUUT.UUTLoopIndex", 0);
            }
        }

        // Rebases a loop index so that a split file starts counting at one and keeps the
        // original value in an attribute.
        private void UpdateLoopIndexField(PropertyObject propertyObject, string lookupString, double initialLoopIndex)
        {
            // Nothing changes when no baseline was captured or when the baseline is one or less,
            // since counting already starts at one; stored values below one are also left alone.
            if (!double.IsNaN(initialLoopIndex) && initialLoopIndex > 1)
            {
                double unadjustedLoopIndex = propertyObject.GetValNumber(lookupString, 0);
                if (unadjustedLoopIndex >= 1)
                {
                    // For example, a baseline of 5 and a stored index of 7 give 7 - 5 + 1 = 3, and
                    // the first UUT in the split file, index 5, becomes 1.
                    double adjustedLoopIndex = unadjustedLoopIndex - initialLoopIndex + 1;
                    PropertyObject loopIndexProperty = propertyObject.GetPropertyObject(lookupString, 0);
                    // The attribute doubles as a marker, so a field that was already rebased is
                    // not shifted a second time.
                    if (!loopIndexProperty.Attributes.Exists("NI.UnadjustedLoopIndex", 0))
                    {
                        loopIndexProperty.Attributes.SetValNumber("NI.UnadjustedLoopIndex", 1, unadjustedLoopIndex);
                        loopIndexProperty.SetValNumber(string.Empty, 0, adjustedLoopIndex);
                        // After the value is written, the attribute object is fetched, deleted and
                        // set again with a different options value, so it is re-added with those
                        // options and keeps the unadjusted number.
                        PropertyObject unadjustedAttribute = loopIndexProperty.Attributes.GetPropertyObject("NI.UnadjustedLoopIndex", 1);
                        loopIndexProperty.Attributes.DeleteSubProperty("NI.UnadjustedLoopIndex", 0);
                        loopIndexProperty.Attributes.SetPropertyObject("NI.UnadjustedLoopIndex", 513, unadjustedAttribute);
                    }
                }
            }
        }

        public void UpdateUUTAndBatchLoopIndicesForFileSplit(PropertyObject modelData, PropertyObject uut)
        {
            if (uut != null)
            {
                UpdateLoopIndexField(uut, "UUTLoopIndex", InitialUUTLoopIndex);
            }
            if (modelData != null)
            {
                // BatchUUT.UUTLoopIndex and BatchLoopIndex are both rebased against the batch
                // baseline; BatchLoopIndex is touched only when it exists.
                UpdateLoopIndexField(modelData, "BatchUUT.UUTLoopIndex", InitialBatchLoopIndex);
                if (modelData.Exists("BatchLoopIndex", 0))
                {
                    UpdateLoopIndexField(modelData, "BatchLoopIndex", InitialBatchLoopIndex);
                }
            }
        }

        /// <summary>
        /// False when no model thread type has been stored yet.
        /// </summary>
        public bool IsController
        {
            get
            {
                if (ModelThreadType == null)
                {
                    return false;
                }
                return ModelThreadType.GetValBoolean("IsController", 0);
            }
        }

        public bool IsTestSocket
        {
            get
            {
                if (ModelThreadType == null)
                {
                    return false;
                }
                return ModelThreadType.GetValBoolean("IsTestSocket", 0);
            }
        }

        public string ModelTypeString
        {
            get
            {
                // With no model data the type string is empty, so IsBatch and IsParallel are both
                // false.
                if (ModelData == null)
                {
                    return string.Empty;
                }
                return ModelData.GetValString("ModelType", 0);
            }
        }

        public bool IsBatch
        {
            get
            {
                // Exact, case-sensitive match against the ModelType string.
                return ModelTypeString == "Batch";
            }
        }

        public bool IsParallel
        {
            get
            {
                return ModelTypeString == "Parallel";
            }
        }

        public void UpdateRecordMissingFlags(TSRRecord tsrRecord)
        {
            // The record's own type is marked received first, which also clears an Expected state
            // left by an earlier Begin, PreBatch or PreUUT.
            RecordStates[(int)tsrRecord.ResultLogRecordType] = RecordState.Received;
            switch (tsrRecord.ResultLogRecordType)
            {
                case ResultLogRecordTypes.ResultLogRecordType_Begin:
                    // A Begin makes End expected until an End record arrives.
                    RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_End] = RecordState.Expected;
                    break;
                case ResultLogRecordTypes.ResultLogRecordType_PreBatch:
                    // A PreBatch or PreUUT whose continue testing flag is false adds no
                    // expectations, so nothing is faked for that batch or UUT.
                    if (tsrRecord.ContinueTesting)
                    {
                        RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_BatchStart] = RecordState.Expected;
                        RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_PostBatch] = RecordState.Expected;
                        RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_BatchDone] = RecordState.Expected;
                    }
                    break;
                case ResultLogRecordTypes.ResultLogRecordType_PreUUT:
                    if (tsrRecord.ContinueTesting)
                    {
                        RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_UUTStart] = RecordState.Expected;
                        RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_PostUUT] = RecordState.Expected;
                        RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_UUTDone] = RecordState.Expected;
                    }
                    break;
                default:
                    break;
            }
        }

        public ResultLogRecordTypes FirstMissingRecordType()
        {
            // Reports None while neither out-of-data flag is set.
            if (OutOfData || OutOfBatchData)
            {
                // The checks run in a fixed order: BatchStart, UUTStart, PostUUT, PostBatch,
                // UUTDone, BatchDone, and End last. For example, with PostUUT and UUTDone both
                // expected, PostUUT is returned first.
                if (RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_BatchStart] == RecordState.Expected)
                {
                    return ResultLogRecordTypes.ResultLogRecordType_BatchStart;
                }
                if (RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_UUTStart] == RecordState.Expected)
                {
                    return ResultLogRecordTypes.ResultLogRecordType_UUTStart;
                }
                if (RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_PostUUT] == RecordState.Expected)
                {
                    return ResultLogRecordTypes.ResultLogRecordType_PostUUT;
                }
                if (RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_PostBatch] == RecordState.Expected)
                {
                    return ResultLogRecordTypes.ResultLogRecordType_PostBatch;
                }
                if (RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_UUTDone] == RecordState.Expected)
                {
                    return ResultLogRecordTypes.ResultLogRecordType_UUTDone;
                }
                if (RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_BatchDone] == RecordState.Expected)
                {
                    return ResultLogRecordTypes.ResultLogRecordType_BatchDone;
                }
                // End is reported only when the thread is fully out of data; with OutOfBatchData
                // alone and only End expected, the result is None.
                if (OutOfData && RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_End] == RecordState.Expected)
                {
                    return ResultLogRecordTypes.ResultLogRecordType_End;
                }
            }
            return ResultLogRecordTypes.ResultLogRecordType_None;
        }

        /// <summary>
        /// Unlike FirstMissingRecordType, this ignores OutOfData and OutOfBatchData and checks only
        /// the six batch and UUT types, not End.
        /// </summary>
        public bool MissingRecordOtherThanEnd()
        {
            return RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_BatchStart] == RecordState.Expected
                || RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_UUTStart] == RecordState.Expected
                || RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_PostUUT] == RecordState.Expected
                || RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_PostBatch] == RecordState.Expected
                || RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_UUTDone] == RecordState.Expected
                || RecordStates[(int)ResultLogRecordTypes.ResultLogRecordType_BatchDone] == RecordState.Expected;
        }

        public int GetMissingRecordOrder(TSRRecord currentFileRecord)
        {
            ResultLogRecordTypes missingRecordType = FirstMissingRecordType();
            // When End is the first missing record but the current file record is neither Begin
            // nor End, the fake End gets rank 4, between PreUUT (3) and BatchStart (5), instead of
            // 12 or 13.
            if (currentFileRecord != null
                && currentFileRecord.ResultLogRecordType != ResultLogRecordTypes.ResultLogRecordType_Begin
                && currentFileRecord.ResultLogRecordType != ResultLogRecordTypes.ResultLogRecordType_End
                && missingRecordType == ResultLogRecordTypes.ResultLogRecordType_End)
            {
                return 4;
            }
            return GetMissingRecordOrder(missingRecordType, IsController);
        }

        /// <summary>
        /// Ranks record types so they can be compared: controller Begin (0) comes before socket
        /// Begin (1), socket End (12) comes before controller End (13), and None or any unlisted
        /// type gets int.MaxValue, the highest rank.
        /// </summary>
        public static int GetMissingRecordOrder(ResultLogRecordTypes resultLogRecordType, bool isController)
        {
            switch (resultLogRecordType)
            {
                case ResultLogRecordTypes.ResultLogRecordType_Begin:
                    if (isController)
                    {
                        return 0;
                    }
                    return 1;
                case ResultLogRecordTypes.ResultLogRecordType_PreBatch:
                    return 2;
                case ResultLogRecordTypes.ResultLogRecordType_PreUUT:
                    return 3;
                case ResultLogRecordTypes.ResultLogRecordType_BatchStart:
                    return 5;
                case ResultLogRecordTypes.ResultLogRecordType_UUTStart:
                    return 6;
                case ResultLogRecordTypes.ResultLogRecordType_OnTheFlyStepResults:
                    return 7;
                case ResultLogRecordTypes.ResultLogRecordType_PostUUT:
                    return 8;
                case ResultLogRecordTypes.ResultLogRecordType_PostBatch:
                    return 9;
                case ResultLogRecordTypes.ResultLogRecordType_UUTDone:
                    return 10;
                case ResultLogRecordTypes.ResultLogRecordType_BatchDone:
                    return 11;
                case ResultLogRecordTypes.ResultLogRecordType_End:
                    if (!isController)
                    {
                        return 12;
                    }
                    return 13;
                default:
                    return int.MaxValue;
            }
        }

        public TSRRecord GetMissingRecord(Engine engine, SerializedResultsProcessor serializedResultsProcessor)
        {
            // RecordStates is not changed here, so repeated calls return a record of the same type
            // until UpdateRecordMissingFlags marks that type received.
            ResultLogRecordTypes missingRecordType = FirstMissingRecordType();
            TSRRecord missingRecord = null;
            PropertyObject[] objects = null;
            switch (missingRecordType)
            {
                case ResultLogRecordTypes.ResultLogRecordType_BatchStart:
                case ResultLogRecordTypes.ResultLogRecordType_UUTStart:
                    // Start records are built from the stored model thread type, model data,
                    // client path, start date, start time and UUT, in that order.
                    objects = new PropertyObject[6];
                    objects[0] = ModelThreadType;
                    objects[1] = ModelData;
                    objects[2] = ProcessModelClientPath;
                    objects[3] = StartDate;
                    objects[4] = StartTime;
                    objects[5] = UUT;
                    break;
                case ResultLogRecordTypes.ResultLogRecordType_PostUUT:
                case ResultLogRecordTypes.ResultLogRecordType_UUTDone:
                case ResultLogRecordTypes.ResultLogRecordType_PostBatch:
                case ResultLogRecordTypes.ResultLogRecordType_BatchDone:
                    // Post and done records carry the model data, the UUT, a new string property
                    // holding "Data Missing", and a null fourth entry.
                    objects = new PropertyObject[4];
                    objects[0] = ModelData;
                    objects[1] = UUT;
                    objects[2] = engine.NewPropertyObject(PropertyValueTypes.PropValType_String, false, string.Empty, 0);
                    objects[2].SetValString(string.Empty, 0, "Data Missing");
                    objects[3] = null;
                    break;
                case ResultLogRecordTypes.ResultLogRecordType_End:
                    // End carries only the model data.
                    objects = new PropertyObject[1];
                    objects[0] = ModelData;
                    break;
            }
            // For None, objects stays null and null is returned; otherwise a fake record is
            // numbered by the processor and linked to this thread and to its ExecutionRecord,
            // which must be set.
            if (objects != null)
            {
                missingRecord = new TSRRecord(missingRecordType, objects, serializedResultsProcessor, ThreadId, ExecutionRecord.ExecutionId, true);
                missingRecord.ThreadRecord = this;
                missingRecord.ExecutionRecord = ExecutionRecord;
            }
            return missingRecord;
        }
    }
}
