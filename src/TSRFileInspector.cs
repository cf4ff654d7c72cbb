/*
 * Reads a TestStand result log one record at a time, wraps each non-ignored record in a
 * TSRRecordInfo, and files it into a tree keyed by execution id and then thread id (TSRFileInfo,
 * ExecutionInfos, ExecutionInfo, ThreadInfo). Validate then walks each thread's records in file
 * order, pairing opening and closing records and checking each record against the thread's role,
 * and attaches error strings to records. Invalid and GetReport at every level read the state
 * Validate leaves, so all records must be added before Validate, and Validate must run before any
 * report. TSRFileInspector.GetReport drives this whole sequence and also lists every record in
 * file order.
 */
using NationalInstruments.TestStand.Interop.API;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ResultProcessingToolData
{
    /// <summary>
    /// A class to hold a copy of all information contained in a TestStand tsr record.
    /// Because this class stores references to PropertyObject  and Thread Objects, instances of this class
    /// are not useful once the TSR file is closed.
    /// 
    /// </summary>
    internal class TSRRecordInfo
    {
        /// <summary>
        /// Index is assigned by TSRFileInspector.GetReport and counts only non-ignored records. The
        /// layout of Objects depends on the record type; this class reads element 3 of OnTheFly
        /// records and element 6 of PreBatch and PreUUT records.
        /// </summary>
        public TSRRecordInfo(ResultLogRecordTypes resultLogRecordType, int executionId, int threadId, PropertyObject[] objects, int index)
        {
            ResultLogRecordType = resultLogRecordType;
            ExecutionId = executionId;
            ThreadId = threadId;
            Objects = objects;
            Index = index;
        }

        /// <summary>
        /// Because Matched starts false, every record reads as invalid until Validate matches it;
        /// after Validate, a record is valid only if it was paired (or needs no partner) and
        /// collected no errors.
        /// </summary>
        public bool Invalid
        {
            get
            {
                return !Matched || Error.Count > 0;
            }
        }

        /// <summary>
        /// Returns an empty string when invalidItemsOnly is set and the record is valid. Example:
        /// prefix "\t", Index 3, an unmatched PreUUT with ContinueTesting true gives "\t3:
        /// ResultLogRecordType_PreUUT, ContinueTesting = True, Unmatched\n". The printed number is
        /// the file-wide Index, not the position within the thread.
        /// </summary>
        public string GetReport(int indexInThread, bool invalidItemsOnly, string linePrefix, bool addNewLine=true)
        {
            string report = string.Empty;
            if(invalidItemsOnly == false || Invalid)
            {
                report = linePrefix + Index.ToString() + ": " + ResultLogRecordType.ToString();
                switch (ResultLogRecordType)
                {
                    case ResultLogRecordTypes.ResultLogRecordType_PreBatch:
                    case ResultLogRecordTypes.ResultLogRecordType_PreUUT:
                        report += ", ContinueTesting = " + ContinueTesting.ToString();
                        break;
                    case ResultLogRecordTypes.ResultLogRecordType_OnTheFly:
                        // For OnTheFly records the fourth object is treated as an array, and its
                        // element count is reported as the number of results.
                        report += ", Number of results = " + Objects[3].GetNumElements().ToString();
                        break;
                }
                // Errors appear comma-separated, in the order Validate added them.
                if (Error.Count > 0)
                {
                    foreach(string info in Error)
                    {
                        report += ", " + info;
                    }
                }
                if (!Matched)
                {
                    report += ", Unmatched";
                }
                // The in-order listing passes false so that the thread summary can follow on the
                // same line.
                if (addNewLine)
                {
                    report += "\n";
                }
            }
            return report;
        }

        public ResultLogRecordTypes ResultLogRecordType;
        public int ExecutionId;
        public int ThreadId;

		public PropertyObject[] Objects;
        public bool Matched = false; //Set to true when a matching 'partner' record is found (e.g. PreBatch for PostBatch)
        public List<string> Error = new List<string>(); // Error contains strings describing the reason this record is invalid.
        /// <summary>
        /// Zero-based position in file order among kept records.
        /// </summary>
        public int Index;

        /// <summary>
        /// Back-reference set by ThreadInfo.Add; it is null until the record has been added to a
        /// thread.
        /// </summary>
        public ThreadInfo ThreadInfo;

        public bool ContinueTesting //Only valid for PreBatch and PreUUT records...
        {
            get
            {
                // The type test runs first, and && short-circuits, so Objects[6] is only read for
                // PreBatch and PreUUT records; every other type yields false.
                return (ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PreBatch || ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PreUUT) &&
                Objects[6].GetValBoolean(string.Empty, 0);
            }
        }
    }

    /// <summary>
    /// A class to hold a copy of all information contained by a TestStand tsr record about a 'thread'
    /// Because this class stores references to PropertyObject  and Thread Objects, instances of this class
    /// are not useful once the TSR file is closed.
    /// 
    /// Threads ids are absolute. i.e. no threads from two different execution will ever have the same
    /// ThreadId
    /// </summary>
    internal class ThreadInfo
    {
        /// <summary>
        /// The thread's records in the order they were added, which is file order. Validate depends
        /// on this order to pair records.
        /// </summary>
        List<TSRRecordInfo> mTSRRecordInfos = new List<TSRRecordInfo>();

        /// <summary>
        /// Both are taken from the Begin record's first two objects. They stay null if the thread
        /// has no Begin record, which makes IsController and IsTestSocket false and ModelTypeString
        /// empty.
        /// </summary>
        PropertyObject mModelThreadType;
        PropertyObject mModelData;

        /// <summary>
        /// Every record overwrites mThreadId, but ExecutionInfo routes records here by ThreadId, so
        /// the value is the same each time. A second Begin record replaces the model data captured
        /// from the first, even though Validate flags it as nested.
        /// </summary>
        public void Add(TSRRecordInfo tsrRecord)
        {
            mTSRRecordInfos.Add(tsrRecord);
            mThreadId = tsrRecord.ThreadId;
            if (tsrRecord.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_Begin)
            {
                mModelThreadType = tsrRecord.Objects[0];
                mModelData = tsrRecord.Objects[1];
                // GetValNumber returns a double; the cast to int truncates it.
                mNumberOfSockets = (int)tsrRecord.Objects[3].GetValNumber(string.Empty, 0);
                mSocketIndex = (int)tsrRecord.Objects[4].GetValNumber(string.Empty, 0);
            }
            tsrRecord.ThreadInfo = this;
        }

        /// <summary>
        /// Socket Index is a number less than NumberOfSockets. Returns -1 if no 'begin' record was found.
        /// </summary>
        public int SocketIndex
        {
            get { return mSocketIndex; }
        }

        /// <summary>
        /// Returns -1 if 'begin' record for this thread was not encountered.
        /// </summary>
        public int NumberOfSockets
        {
            get
            {
                return mNumberOfSockets;
            }
        }

        /// <summary>
        /// Reads the boolean subproperty "IsController" of the model thread type captured from the
        /// Begin record.
        /// </summary>
        public bool IsController
        {
            get
            {
                if(mModelThreadType == null)
                {
                    return false;
                }
                return mModelThreadType.GetValBoolean("IsController", 0);
            }
        }

        public bool IsTestSocket
        {
            get
            {
                if (mModelThreadType == null)
                {
                    return false;
                }
                return mModelThreadType.GetValBoolean("IsTestSocket", 0);
            }
        }

        /// <summary>
        /// Reads the "ModelType" string of the model data captured from the Begin record.
        /// </summary>
        public string ModelTypeString
        {
            get
            {
                if (mModelData == null)
                {
                    return string.Empty;
                }
                
                return mModelData.GetValString("ModelType", 0);
            }
           
        }

        /// <summary>
        /// Makes one pass that holds one "open" slot for each pair: Begin/End, PreBatch/PostBatch,
        /// BatchStart/BatchDone, PreUUT/PostUUT and UUTStart/UUTDone. An opener fills its empty
        /// slot, and the matching closer marks both records Matched and empties the slot. Openers
        /// still open at the end stay unmatched. Trace for a test-socket thread: Begin,
        /// PreUUT(continue), UUTStart, OnTheFly, UUTDone, PostUUT, PreUUT(stop), End. Every record
        /// matches and none gets an error.
        /// </summary>
        public void Validate()
        {
            TSRRecordInfo currentBeginRecordInfo = null;
            TSRRecordInfo currentPreBatchRecordInfo = null;
            TSRRecordInfo currentBatchStartRecordInfo = null;
            TSRRecordInfo currentPreUUTRecordInfo = null;
            TSRRecordInfo currentUUTStartRecordInfo = null;

            // Reset so that a repeated call recomputes the first invalid record.
            mFirstInvalidRecordIndex = -1;
            for (int index = 0; index < mTSRRecordInfos.Count; ++index)
            {
                // Set by any check below; it feeds mFirstInvalidRecordIndex.
                var invalidRecord = false;

                var record = mTSRRecordInfos[index];
                if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_Begin)
                {
                    if(currentBeginRecordInfo == null)
                    {
                        currentBeginRecordInfo = record;
                    }
                    else
                    {
                        // The nested Begin is not stored, so it stays unmatched, and the next End
                        // pairs with the first Begin.
                        record.Error.Add("Unexpected nested Begin record.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_End)
                {
                    if (currentBeginRecordInfo != null)
                    {
                        currentBeginRecordInfo.Matched = true;
                        currentBeginRecordInfo = null;
                        record.Matched = true;
                    }
                    else
                    {
                        record.Error.Add("Unmatched End record.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PreBatch)
                {
                    // If a PreBatch is already open, even one with ContinueTesting false takes the
                    // nested-error branch. The role and Begin checks below run whichever pairing
                    // branch was taken.
                    if (!record.ContinueTesting && currentPreBatchRecordInfo == null)
                    {
                        record.Matched = true; // Ends testing: nothing follows to match it
                    }
                    else if (currentPreBatchRecordInfo == null)
                    {
                        currentPreBatchRecordInfo = record;
                    }
                    else
                    {
                        record.Error.Add("Unexpected nested PreBatch record.");
                        invalidRecord = true;
                    }
                    // The role check applies on top of the pairing result, so one record can
                    // collect several errors.
                    if(!IsController)
                    {
                        record.Error.Add("PreBatch record in non-controller thread.");
                        invalidRecord = true;
                    }
                    if (currentBeginRecordInfo == null)
                    {
                        record.Error.Add("PreBatch record without prior Begin record.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_BatchStart)
                {
                    // BatchStart pairs only with BatchDone; it is independent of the PreBatch
                    // slot.
                    if (currentBatchStartRecordInfo == null)
                    {
                        currentBatchStartRecordInfo = record;
                    }
                    else
                    {
                        record.Error.Add("Unexpected nested BatchStart record.");
                        invalidRecord = true;
                    }
                    if (!IsController)
                    {
                        record.Error.Add("BatchStart record in non-controller thread.");
                        invalidRecord = true;
                    }
                    if (currentBeginRecordInfo == null)
                    {
                        record.Error.Add("BatchStart record without prior Begin record.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PreUUT)
                {
                    // Same pairing logic as PreBatch, but the role required is test socket rather
                    // than controller.
                    if (!record.ContinueTesting && currentPreUUTRecordInfo == null)
                    {
                        record.Matched = true; // Ends testing: nothing follows to match it
                    }
                    else if (currentPreUUTRecordInfo == null)
                    {
                        currentPreUUTRecordInfo = record;
                    }
                    else
                    {
                        record.Error.Add("Unexpected nested PreUUT record.");
                        invalidRecord = true;
                    }
                    if (!IsTestSocket)
                    {
                        record.Error.Add("PreUUT record in non-testsocket thread.");
                        invalidRecord = true;
                    }
                    if (currentBeginRecordInfo == null)
                    {
                        record.Error.Add("PreUUT record without prior Begin record.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_UUTStart)
                {
                    // UUTStart pairs only with UUTDone; it is independent of the PreUUT slot.
                    if (currentUUTStartRecordInfo == null)
                    {
                        currentUUTStartRecordInfo = record;
                    }
                    else
                    {
                        record.Error.Add("Unexpected nested UUTStart record.");
                        invalidRecord = true;
                    }
                    if (!IsTestSocket)
                    {
                        record.Error.Add("UUTStart record in non-testsocket thread.");
                        invalidRecord = true;
                    }
                    if (currentBeginRecordInfo == null)
                    {
                        record.Error.Add("UUTStart record without prior Begin record.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_OnTheFly)
                {
                    // OnTheFly needs no partner, so it is matched at once and can be invalid only
                    // through the context checks. In test-socket threads it requires open Begin,
                    // PreUUT and UUTStart records; a thread that is neither controller nor test
                    // socket gets no checks.
                    record.Matched = true;
                    if (IsTestSocket)
                    {
                        if (currentBeginRecordInfo == null)
                        {
                            record.Error.Add("OnTheFly record without prior Begin record.");
                            invalidRecord = true;
                        }
                        if (currentPreUUTRecordInfo == null)
                        {
                            record.Error.Add("OnTheFly record without prior PreUUT record.");
                            invalidRecord = true;
                        }
                        if (currentUUTStartRecordInfo == null)
                        {
                            record.Error.Add("OnTheFly record without prior UUTStart record.");
                            invalidRecord = true;
                        }
                    }
                    // A thread flagged as both controller and test socket is not rejected here.
                    if(IsController && !IsTestSocket)
                    {
                        record.Error.Add("OnTheFly record in controller thread.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_BatchDone)
                {
                    // BatchDone needs an open Begin but does not close it; only End does.
                    if (currentBeginRecordInfo == null)
                    {
                        record.Error.Add("BatchDone record without prior Begin record.");
                        invalidRecord = true;
                    }
                    if (currentBatchStartRecordInfo == null)
                    {
                        record.Error.Add("BatchDone record without prior BatchStart record.");
                        invalidRecord = true;
                    }
                    else
                    {
                        currentBatchStartRecordInfo.Matched = true;
                        currentBatchStartRecordInfo = null;
                        record.Matched = true;
                    }
                    if (!IsController)
                    {
                        record.Error.Add("BatchDone record in non-controller thread.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PostBatch)
                {
                    // PostBatch closes the open PreBatch. A PreBatch that matched itself because
                    // it stopped testing is never in the slot, so it cannot be closed here.
                    if (currentBeginRecordInfo == null)
                    {
                        record.Error.Add("PostBatch record without prior Begin record.");
                        invalidRecord = true;
                    }
                    if (currentPreBatchRecordInfo == null)
                    {
                        record.Error.Add("PostBatch record without prior PreBatch record.");
                        invalidRecord = true;
                    }
                    else
                    {
                        currentPreBatchRecordInfo.Matched = true;
                        currentPreBatchRecordInfo = null;
                        record.Matched = true;
                    }
                    if (!IsController)
                    {
                        record.Error.Add("PostBatch record in non-controller thread.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_UUTDone)
                {
                    // UUTDone closes the open UUTStart and leaves PreUUT open for PostUUT.
                    if (currentBeginRecordInfo == null)
                    {
                        record.Error.Add("UUTDone record without prior Begin record.");
                        invalidRecord = true;
                    }
                    if (currentUUTStartRecordInfo == null)
                    {
                        record.Error.Add("UUTDone record without prior UUTStart record.");
                        invalidRecord = true;
                    }
                    else
                    {
                        currentUUTStartRecordInfo.Matched = true;
                        currentUUTStartRecordInfo = null;
                        record.Matched = true;
                    }
                    if (!IsTestSocket)
                    {
                        record.Error.Add("UUTDone record in non-testsocket thread.");
                        invalidRecord = true;
                    }
                }
                else if (record.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PostUUT)
                {
                    // PostUUT closes the open PreUUT, in the same way PostBatch closes PreBatch.
                    if (currentBeginRecordInfo == null)
                    {
                        record.Error.Add("PostUUT record without prior Begin record.");
                        invalidRecord = true;
                    }
                    if (currentPreUUTRecordInfo == null)
                    {
                        record.Error.Add("PostUUT record without prior PreUUT record.");
                        invalidRecord = true;
                    }
                    else            
                    {
                        currentPreUUTRecordInfo.Matched = true;
                        currentPreUUTRecordInfo = null;
                        record.Matched = true;
                    }
                    if (!IsTestSocket)
                    {
                        record.Error.Add("PostUUT record in non-testsocket thread.");
                        invalidRecord = true;
                    }
                }

                // Keeps only the earliest record that got an error in this pass.
                if(invalidRecord && mFirstInvalidRecordIndex < 0)
                {
                    mFirstInvalidRecordIndex = index;
                }
            }


            // A second pass is needed because an opener is marked Matched only when its closer is
            // reached later, so it cannot be judged during the first pass.
            for (int index = 0; index < mTSRRecordInfos.Count; ++index)
            {
                if (mTSRRecordInfos[index].Matched == false)
                {
                    mFirstUnmatchedRecordIndex = index;
                    break;
                }
            }
        }

        /// <summary>
        /// Both indices start at -1, so the thread reads as valid until Validate has run.
        /// </summary>
        public bool Invalid
        {
            get
            {
                return (mFirstInvalidRecordIndex >= 0) || mFirstUnmatchedRecordIndex >= 0;
            }
        }

        /// <summary>
        /// Builds a header line, then one line per record indented by one more tab. Example:
        /// "\tThread 5, (Model Type:X), (Test Socket 0 of 2), Number of Records: 8\n". SocketIndex
        /// and NumberOfSockets print -1 when there was no Begin record. The record count covers all
        /// records even when only invalid ones are listed.
        /// </summary>
        public string GetReport(bool invalidItemsOnly, string linePrefix, bool showRecords = true)
        {
            string report = string.Empty;
            if (invalidItemsOnly == false || Invalid)
            { 
                report = linePrefix + "Thread " + mThreadId.ToString() + ", (Model Type:" + ModelTypeString + "), " + (IsController ? "(Controller)" : "");
                report += (IsTestSocket ? "(Test Socket " + SocketIndex.ToString() + " of " + NumberOfSockets.ToString() + ")" : "") + ", Number of Records: " + mTSRRecordInfos.Count.ToString() + "\n";
                if (showRecords)
                {
                    // Strings are immutable, so this extra tab affects only the record lines built
                    // here, not the caller's prefix.
                    linePrefix += "\t";
                    for (int index = 0; index < mTSRRecordInfos.Count; ++index)
                    {
                        var recordInfo = mTSRRecordInfos[index];
                        if (invalidItemsOnly == false || recordInfo.Invalid)
                        {
                            report += recordInfo.GetReport(index, invalidItemsOnly, linePrefix, addNewLine: true);
                        }
                    }
                }
            }
            return report;
        }

        private int mSocketIndex = -1;
        private int mNumberOfSockets = -1;
        private int mFirstInvalidRecordIndex = -1;
        private int mFirstUnmatchedRecordIndex = -1;
        private int mThreadId = -1;
    }

    /// <summary>
    ///  A structure for holding information about which threads exist in an execution. 
    ///  This class represents the data in a tsr 'execution'
    ///  In a TestStand results file, an execution is all the records from a [toplevel] sequence context
    ///  See the ResultLogRecordTypes.ResultLogRecordType_Begin record.
    /// </summary>
    internal class ExecutionInfo
    {
        /// <summary>
        /// Both ids stay -1 until a Begin record is added.
        /// </summary>
        public int ExecutionId { get { return mExecutionId; } }
        public int ParentExecutionId { get { return mParentExecutionId; } }

        /// <summary>
        /// A ThreadInfo is created the first time a thread id appears. The Begin record's seventh
        /// object is read as the parent execution id, truncated to int.
        /// </summary>
        public void Add(TSRRecordInfo tsrRecord)
        {
            if (!mThreads.ContainsKey(tsrRecord.ThreadId))
            {
                mThreads.Add(tsrRecord.ThreadId, new ThreadInfo());
            }
            mThreads[tsrRecord.ThreadId].Add(tsrRecord);
            if (tsrRecord.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_Begin)
            {
                mParentExecutionId = (int)tsrRecord.Objects[6].GetValNumber(string.Empty, 0);
                mExecutionId = tsrRecord.ExecutionId;
            }
        }
        /// <summary>
        /// Threads are validated one at a time; nothing is checked across threads or across
        /// executions.
        /// </summary>
        public void Validate()
        {
            foreach (var threadInfo in mThreads.Values)
            {
                 threadInfo.Validate();
            }
        }

        /// <summary>
        /// True if any thread is invalid; an execution with no threads is valid.
        /// </summary>
        public bool Invalid
        {
            get
            {
                foreach (var threadInfo in mThreads.Values)
                {
                    if (threadInfo.Invalid)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Prints the header line with the count of all threads, then only the threads that pass
        /// the filter, indented one more tab.
        /// </summary>
        public string GetReport(bool invalidItemsOnly, string linePrefix)
        {
            string report = string.Empty;
            if (invalidItemsOnly == false || Invalid)
            {
                report =  linePrefix + "Execution " + mExecutionId.ToString() + ", Number of Threads: " + mThreads.Count.ToString() + "\n";
                linePrefix += "\t";
                foreach (var threadInfo in mThreads.Values)
                {
                    if (invalidItemsOnly == false || threadInfo.Invalid)
                    {
                        report += threadInfo.GetReport(invalidItemsOnly, linePrefix);
                    }
                }
            }
            return report;
        }


        private Dictionary<int, ThreadInfo> mThreads = new Dictionary<int, ThreadInfo>();//All ThreadInfos for the RecordInfos represented by this Execution Info
        private int mExecutionId = -1;
        private int mParentExecutionId = -1;
    }

    /// <summary>
    ///  A structure for holding information about all executions in a tsr. This class represents the data in a tsr file.
    /// </summary>
    internal class ExecutionInfos
    {
        /// <summary>
        /// Routes each record by its execution id and creates the ExecutionInfo the first time that
        /// id appears.
        /// </summary>
        public void Add(TSRRecordInfo tsrRecord)
        {
            if (!mExecutions.ContainsKey(tsrRecord.ExecutionId))
            {
                mExecutions.Add(tsrRecord.ExecutionId, new ExecutionInfo());
            }
            mExecutions[tsrRecord.ExecutionId].Add(tsrRecord);
        }

        public void Validate()
        {
            foreach (var executionInfo in mExecutions.Values)
            {
                executionInfo.Validate();
            }
        }

        /// <summary>
        /// True if any execution is invalid; an empty file reads as valid.
        /// </summary>
        public bool Invalid
        {
            get
            {
                foreach (var executionInfo in mExecutions.Values)
                {
                    if (executionInfo.Invalid)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The header counts all executions, even when only the invalid ones are listed below it.
        /// </summary>
        public string GetReport(bool invalidItemsOnly, string linePrefix)
        {
            string report = string.Empty;
            if (invalidItemsOnly == false || Invalid)
            {
                report = linePrefix + "Number of Executions: " + mExecutions.Count.ToString() + "\n";
                linePrefix += "\t";
                foreach (var execution in mExecutions.Values)
                {
                    if (invalidItemsOnly == false || execution.Invalid)
                    {
                        report += execution.GetReport(invalidItemsOnly, linePrefix);
                    }
                }
            }
            return report;
        }

        private Dictionary<int, ExecutionInfo> mExecutions = new Dictionary<int, ExecutionInfo>(); //executionid, ExecutionInfo
    }

    /// <summary>
    ///  A structure for holding information about all records in a tsr. This class represents the data in a tsr file.
    /// </summary>
    internal class TSRFileInfo
    {
        /// <summary>
        /// Adds one record to the tree through ExecutionInfos, which files it by execution id and
        /// then thread id.
        /// </summary>
        public void Add(TSRRecordInfo tsrRecord)
        {
            mExecutionInfos.Add(tsrRecord);
        }
        public void Validate()
        {
            mExecutionInfos.Validate();
        }

        public bool Invalid
        {
            get
            {
                return mExecutionInfos.Invalid;
            }
        }

        /// <summary>
        /// The "Showing:" line is always present; with invalidItemsOnly set and no invalid items,
        /// it is the only text returned.
        /// </summary>
        public string GetReport(bool invalidItemsOnly, string linePrefix)
        {
            return "Showing: " + (invalidItemsOnly ? "Invalid Items Only" : "All Items") + "\n"
                + mExecutionInfos.GetReport(invalidItemsOnly, linePrefix);
        }
        private ExecutionInfos mExecutionInfos = new ExecutionInfos();
    }

    /// <summary>
    /// A class for reading and validating individual TSR files
    /// </summary>
    public static class TSRFileInspector
    {
        /// <summary>
        /// Opens the log, reads every record, closes the log, validates, and returns the full text.
        /// The text holds the path, the log flags, a Valid/Invalid verdict, the grouped tree, and
        /// then a flat list of records in file order.
        /// </summary>
        public static string GetReport(NationalInstruments.TestStand.Interop.API.Engine engine, string path, bool invalidItemsOnly)
        {
            string report = string.Empty;

            ResultLog readLog = engine.NewResultLog();
            // Exceptions from NewResultLog or Open are not caught here; they propagate to the
            // caller.
            readLog.Open(path);

            report += path + "\n";
            report += "ClosedWhenWritten = " + (readLog.ClosedWhenWritten ? "True" : "False");
            report += ", OnTheFly = " + (readLog.OnTheFly ? "True" : "False") + "\n";

            var tsrFileInfo = new TSRFileInfo();
            int recordIndex = 0;
            
            ResultLogRecordTypes type;
            int eid;
            int threadid;
            PropertyObject[] objects;

            List<TSRRecordInfo> recordInfosInOrder = new List<TSRRecordInfo>();

            // The loop ends when ReadNextRecord returns false or at the first exception. In the
            // second case the exception message is added to the report, and the records read so
            // far are still validated and reported.
            while (true)
            {
                try
                {
                    if (!readLog.ReadNextRecord(out type, out eid, out threadid, out objects))
                    {
                        break;
                    }

                    // Ignored records are skipped without using an index, so Index counts only the
                    // kept records.
                    if (type != ResultLogRecordTypes.ResultLogRecordType_Ignored)
                    {
                        // The post-increment gives the first kept record Index 0.
                        var tsrRecord = new TSRRecordInfo(type, eid, threadid, objects, recordIndex++);
                        tsrFileInfo.Add(tsrRecord);
                        // The tree groups records by execution and thread, so this separate list
                        // keeps the original interleaved order for the final listing.
                        recordInfosInOrder.Add(tsrRecord);
                    }
                }
                catch (Exception e)
                {
                    report += "Exception reading file:" + e.Message + "\n";
                    break;
                }
            }
            readLog.Close();

            // Runs only after every record is added, because pairing depends on each thread's full
            // sequence.
            tsrFileInfo.Validate();

            report += "Readable contents are :" + (tsrFileInfo.Invalid ? "Invalid" : "Valid") + "\n";
            report += tsrFileInfo.GetReport(invalidItemsOnly, "\t");

            report += "\n\nRecords in Order";
            // Each entry is the record line without a newline, followed by its thread's header
            // line, which supplies the newline. For example: "0: ResultLogRecordType_Begin Thread
            // 3, (Model Type:X), ..., Number of Records: 8".
            foreach (var recordInfo in recordInfosInOrder)
            {
                report += recordInfo.GetReport(0, false, "", false);
                // invalidItemsOnly is false here, so the thread header is printed for every record
                // whether or not it is invalid.
                report += " " + recordInfo.ThreadInfo.GetReport(false, "", false);
            }
            return report;
        }
    }

}
