/*
 * Replays a serialized result log file on a background .NET thread and feeds each record to
 * TestStand executions, which run the offline result-processing sequences to rebuild results and
 * reports. ReadFile reads the records in order. DetermineThreadAndExecutionForTSRRecord maps each
 * record's file execution and thread ids to live executions and threads, creating, deferring or
 * restarting them as needed. ProcessRecord turns the record's objects into an argument container
 * and queues it on that thread's work queue; WaitBeforeProcessing objects order the work of
 * controllers and test sockets. Records synthesized for missing data are placed ahead of file
 * records. Termination uses one shared Boolean PropertyObject, UI message handlers collect report
 * paths and progress, and disposal is reference counted between the owner and the playback thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Globalization;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Utility;
using TSSyncLib;

namespace ResultProcessingToolData
{
    /// <summary>
    /// This API takes a path to a serialized result file (created with the result log API)
    /// and starts executing it to build results.
    /// </summary>
    public partial class SerializedResultsProcessor: System.IDisposable
    {
        private bool alreadyDisposed = false;
        /// <summary>
        /// Starts at one for the owner. Deserialize adds one for the playback thread, and
        /// CountedDispose disposes only when the count returns to zero, so whichever of the two
        /// finishes last releases the TestStand references.
        /// </summary>
        private int disposeCount = 1;
        /// <summary>
        /// Reader for the serialized file, opened by InnerPlayback. It is also handed to the Load
        /// Configuration sequence as OfflineProcessingResultLog.
        /// </summary>
        private ResultLog mResultLog = null;
        private Engine mEngine = null;
        private SyncManager mSyncManager = null;
        private const double cTimeout = 160.0;
        /// <summary>
        /// Keyed by the execution id stored in the file, not by the live TestStand Execution.Id. A
        /// key is added only when a Begin record introduces a new file execution id.
        /// </summary>
        private Dictionary<int, ExecutionRecord> mExecutions = new Dictionary<int, ExecutionRecord>();
        /// <summary>
        /// Used as a set of live Execution.Id values (key and value are equal). The UI message and
        /// run-time error handlers read it from other threads, so every access takes lock(this).
        /// </summary>
        private Dictionary<int, int> mRealExecutionIds = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by the thread id stored in the file. Each entry links a file thread to the live
        /// TestStand Thread, its work queue and its pending-operation bookkeeping.
        /// </summary>
        private Dictionary<int, ThreadRecord> mThreads = new Dictionary<int, ThreadRecord>();
        /// <summary>
        /// Holds file thread ids whose records were deferred to the next restart opportunity. While
        /// an id is here, every later record for it is deferred as well, so the order of its
        /// records is kept. ReadFile clears it when it flushes the deferred records.
        /// </summary>
        private HashSet<int> mThreadsWaitingToRestart = new HashSet<int> ();
        private System.Threading.Thread mPlaybackThread = null;
        private string mPath = null;
        private string mModelPluginConfigurationName = string.Empty;
        private string mProcessModelClientPath = null;
        private SequenceFile mProcessModelClient = null;
        /// <summary>
        /// Optional callback invoked by ReportProgress. It can run on the playback thread or on the
        /// thread that raises UI message events.
        /// </summary>
        private DeserializationProgress mProgressDelegate = null;
        /// <summary>
        /// Holds only the first exception. See the Exception property setter, which also triggers
        /// termination.
        /// </summary>
        private Exception mException = null;
        /// <summary>
        /// User UI message code posted after ReadFile finishes. Several instances can share the
        /// code, so the message's numeric data carries mInstanceId to tell them apart.
        /// </summary>
        private int mResultProcessingCompleteEventCode;
        private int mInstanceId;
        /// <summary>
        /// Set by app_UIMessageEvent when this instance's completion message arrives. InnerPlayback
        /// polls it, so playback finishes only after earlier UI messages have been handled.
        /// </summary>
        private bool mReceivedAllUIMessages = false;
        /// <summary>
        /// One ApplicationMgr shared by all instances, created lazily under a lock on the type.
        /// Each playback adds its own event handlers and removes them when it finishes.
        /// </summary>
        private static ApplicationMgr application = null;
        private bool mDataMissingOrInvalid = false;
        private Execution mParentExecution;
        /// <summary>
        /// Monitor state from InitTerminationMonitor. LaunchingExecutionHasTerminated polls it to
        /// detect termination of the execution that launched playback.
        /// </summary>
        private PropertyObject mParentExecutionTerminationMonitor;
        /// <summary>
        /// Kept as a TestStand Boolean PropertyObject rather than a bool so the WaitForOperations
        /// objects handed to sequences see the same termination flag as this class.
        /// </summary>
        private PropertyObject mTerminate;
        private RTEOptions mRTEOption;
        /// <summary>
        /// Removes duplicate report paths while UI messages arrive. The list below gets a copy of
        /// the set under lock(this) at the end of InnerPlayback, so ReportLocations stays empty
        /// until then.
        /// </summary>
        private HashSet<string> mReportLocationsSet = new HashSet<string>();
        private List<string> mReportLocations = new List<string>();
        /// <summary>
        /// Running record number handed out by GetNextTSRRecordNumber. It is a double so that
        /// synthesized records can take fractional numbers.
        /// </summary>
        private double mTSRRecordCount;
        private object mTerminationLock = new object();
        /// <summary>
        /// Tick count of the epoch that DateAndTime2TsStartTime subtracts when it converts a start
        /// date and time to seconds.
        /// </summary>
        private static readonly long EPOCH_1970_TICKS = new DateTime(1970, 1, 1, 0, 0, 0).Ticks;
        /// <summary>
        /// Controls when batch threads may restart. UpdateRestartHandling sets it from the record
        /// types it sees, and ReadFile sets it to Immediate while flushing deferred records.
        /// </summary>
        private RestartHandling RestartHandling;
        /// <summary>
        /// TSR records held back while a batch restart is pending. ReadFile replays them through
        /// DetermineThreadAndExecutionForTSRRecord and ProcessRecord once it is ready to restart
        /// the threads.
        /// </summary>
        private List<TSRRecord> mRecordsDeferredToNextRestartOpportunity = new List<TSRRecord>();
        /// <summary>
        /// Live id of the Load Configuration execution. Its UI messages count as this instance's,
        /// and ReadFile reuses it as mInstanceId.
        /// </summary>
        private int mConfigurationExecutionId;
        /// <summary>
        /// Model data of the root thread of the most recently created execution, taken from
        /// objects[1] of its Begin record. The ModelTypeString, IsBatch and IsParallel properties
        /// read it.
        /// </summary>
        public PropertyObject ModelData = null;
        private double mLastProgressPercent;
        /// <summary>
        /// Running total of on-the-fly results read so far. ReportProgress shows it in the
        /// OTFResults progress text.
        /// </summary>
        private int mTotalNumberOfOnTheFlyResults;
        private DeserializationProgressType mLastProgressType;

        /// <summary>
        /// Blocks until the .NET playback thread ends. The calling TestStand thread is flagged as
        /// externally suspended for the whole Join, and the finally block clears the flag even if
        /// Join throws.
        /// </summary>
        public static void WaitForPlaybackThread(Thread testStandExecutionThread, System.Threading.Thread dotNetPlaybackThread)
        {
            testStandExecutionThread.ExternallySuspended = true;
            try
            {
                dotNetPlaybackThread.Join();
            }
            finally
            {
                testStandExecutionThread.ExternallySuspended = false;
            }
        }

        /// <summary>
        /// Returns the ModelType string of ModelData. It is empty until the first Begin record sets
        /// ModelData, so IsBatch and IsParallel are false before then.
        /// </summary>
        public string ModelTypeString
        {
            get
            {
                if (ModelData == null)
                    return string.Empty;
                else
                    return ModelData.GetValString("ModelType", 0);
            }
        }

        public bool IsBatch
        {
            get
            {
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

        /// <summary>
        /// Returns the current count and then advances it. Starting at 5.0, a real record gets 5
        /// and leaves 6. A fake record then gets 6 and leaves 6.0000001, and the next real record
        /// gets 6.0000001.
        /// </summary>
        public double GetNextTSRRecordNumber(bool fakeRecord)
        {
            double result = mTSRRecordCount;
            if (fakeRecord)  //  Fake records get a fractional record number so they can be inserted "before" a missing record.
                mTSRRecordCount += 1e-7;
            else
                mTSRRecordCount += 1;
            return result;
        }

        public string ResultFilePath
        {
            get
            {
                return mPath;
            }
        }

        /// <summary>
        /// Reads the shared flag without taking the lock. Terminate is the only writer shown, and
        /// it only ever sets the flag to true.
        /// </summary>
        private bool IsTerminating
        {
            get
            {
                return mTerminate.GetValBoolean(string.Empty, 0);
            }
        }

        /// <summary>
        /// Sets the shared flag. WaitForExecution, WaitForOperation, CheckForTermination and the
        /// WaitForOperations objects given to sequences observe it.
        /// </summary>
        public void Terminate()
        {
            lock (mTerminationLock)
            {
                mTerminate.SetValBoolean(string.Empty, 0, true);
            }
        }

        /// <summary>
        /// Playback stops by throwing er_playback_aborted from here. The exception unwinds
        /// ReadFile, whose finally block still requests thread exits and waits for the executions.
        /// </summary>
        private void CheckForTermination()
        {
            if (IsTerminating || LaunchingExecutionHasTerminated())
                TSThrow.Throw(TSError.er_playback_aborted);
        }

        /// <summary>
        /// Replaces the bracket pair at the zero-based bracketIndex, brackets included, with
        /// newContent, so newContent must bring its own brackets. With fewer brackets than that,
        /// newContent is appended. Example: "[A][B][C]" with index 2 finds start 7 and length 1,
        /// keeps "[A][B]", appends newContent, and appends no tail because 7+1+1 is not below the
        /// length 9.
        /// </summary>
        private static string UpdatedBracketedContents(string oldText, string newContent, int bracketIndex)
        {
            int startIndexOfInsertReplace, lengthOfInsertReplace;
            if (!FindBracketedContents(oldText, bracketIndex, out startIndexOfInsertReplace, out lengthOfInsertReplace))
                //  There are fewer than bracketIndex brackets.
                return oldText + newContent;

            // startIndex points just past '[', so startIndex-1 cuts the text right before the
            // opening bracket.
            string text = oldText.Substring(0, startIndexOfInsertReplace-1) + newContent;
            // startIndex+length is the index of ']', so the tail starts one character after it.
            // When ']' is the last character, nothing follows.
            if (startIndexOfInsertReplace + lengthOfInsertReplace + 1 < oldText.Length)
                text += oldText.Substring(startIndexOfInsertReplace + lengthOfInsertReplace + 1);

            return text;
        }

        /// <summary>
        /// Finds the bracketIndex-th '[' (zero-based) and returns the start and length of the text
        /// up to the next ']'. Throws er_InvalidParameter when no ']' follows, because IndexOf
        /// returns -1, or when the pair is empty as in "[]", because then the ']' index equals
        /// startIndex.
        /// </summary>
        private static bool FindBracketedContents(string value,int bracketIndex, out int startIndex, out int length)
        {
            startIndex = -1;
            length = -1;
            int stringLength = value.Length;
            for (int i = 0; i < stringLength; i++)
            {
                if (value[i] == '[')   // Found open bracket
                {
                    if (bracketIndex == 0) //  Found the desired open bracket by item index.
                    {
                        startIndex = i + 1;
                        int nextBracketIndex = value.IndexOf(']', i);
                        if (nextBracketIndex <= startIndex)
                            TSThrow.Throw(TSError.er_InvalidParameter);
                        length = nextBracketIndex - startIndex;
                        return true;
                    }
                    // Counts down the opening brackets that come before the wanted one. Brackets
                    // nested inside another pair are counted too.
                    --bracketIndex;
                }
            }
            return false;  // There are not enough open brackets in the input string.
        }

        /// <summary>
        /// Rewrites a name built by CreateSerializationFileName. Component index 2 is the serial
        /// number slot, and index 7 is the slot after the date, used for the segment text. When
        /// every earlier component was bracketed, there is no eighth pair, so the segment text is
        /// appended.
        /// </summary>
        public static string GetUpdatedSerializationFileName(Engine engine, string currentPath, string startSerialNumber, string endSerialNumber, int fileSegment)
        {
            string directory = LongPath.GetDirectoryName(currentPath);
            string fileName = LongPath.GetFileNameWithoutExtension(currentPath);
            string extension = LongPath.GetExtension(currentPath);

            object missingValue = Type.Missing;

            string path = UpdatedBracketedContents(fileName, GetSerialNumberText(engine, startSerialNumber, endSerialNumber), 2);
            string segmentFileExtension = string.Empty;
            // Segment text is added only from the second segment on. For fileSegment 3, the
            // SEGMENT resource has "%1" replaced with "3". For 1 or less the text is empty, which
            // leaves an absent eighth component unchanged.
            if (fileSegment > 1)
            {
                segmentFileExtension = engine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "SEGMENT", Type.Missing, out missingValue);
                segmentFileExtension = segmentFileExtension.Replace("%1", fileSegment.ToString());
            }
            path = UpdatedBracketedContents(path, segmentFileExtension, 7);
            // A new unique file is created only when the name actually changed. Otherwise the
            // original path is returned and no file is created.
            if (path != fileName)
                return TSHelper.LongCreateUniqueFile(directory, path, extension);
            else
                return currentPath;
        }

        /// <summary>
        /// Built on first use and reused afterwards. It holds the platform's invalid file-name and
        /// path characters plus the square brackets.
        /// </summary>
        private static List<char> sInvalidCharacters = null;

        /// <summary>
        /// Replaces each listed character with '_'. For example, "SN[12]" becomes "SN_12_", so user
        /// text can never add or close a bracketed component of the file name.
        /// </summary>
        private static string ReplaceInvalidCharacters(string input)
        {
            if (sInvalidCharacters == null)
            {
                List<char> chars = new List<char>();
                chars.AddRange(LongPath.GetInvalidFileNameChars());
                chars.AddRange(LongPath.GetInvalidPathChars());
                chars.Add('[');  // result file name uses these to seperate components.  So they are not allowed.
                chars.Add(']');  // result file name uses these to seperate components.  So they are not allowed.
                sInvalidCharacters = chars;
            }

            foreach (char ch in sInvalidCharacters)
                input = input.Replace(ch, '_');

            return input;
        }

        /// <summary>
        /// Builds "[start]", or "[start - end]" when end is non-empty and differs from start. For
        /// example, "A1" and "A9" give "[A1 - A9]". An empty start returns the NO_SERIAL_NUMBER
        /// resource text and ignores end.
        /// </summary>
        private static string GetSerialNumberText(Engine engine, string startSerialNumber, string endSerialNumber)
        {
            string serialNumberText;
            object missingValue = Type.Missing;
            if (startSerialNumber.Length != 0)
            {
                serialNumberText = "[" + ReplaceInvalidCharacters(startSerialNumber);
                if (endSerialNumber != string.Empty && endSerialNumber != startSerialNumber)
                    serialNumberText += " - " + ReplaceInvalidCharacters(endSerialNumber);
                serialNumberText += "]";
            }
            else
            {
                serialNumberText = engine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "NO_SERIAL_NUMBER", Type.Missing, out missingValue);
            }
            return serialNumberText;
        }

        //  Best effort to unique result file name
        public static string CreateSerializationFileName(Engine engine, Execution execution, string startSerialNumber, string endSerialNumber, string startTime, string startDate, string directory)
        {
            string fileName = string.Empty;

            object missingValue = Type.Missing;

            fileName += "[" + ReplaceInvalidCharacters(engine.StationID) + "]";
             // A client file whose path is empty has never been saved, so its name cannot be used.
             if (execution.ClientFile != null)
             {
                if (execution.ClientFile.Path.Length == 0)
                {
                    fileName += engine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "UNSAVED_SEQUENCE_FILE", Type.Missing, out missingValue);
                }
                else
                {
                    fileName += "[" + ReplaceInvalidCharacters(LongPath.GetFileNameWithoutExtension(execution.ClientFile.Path)) + "]";
                }
             }
             else
             {
              fileName += engine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "NO_CLIENT_FILE", Type.Missing, out missingValue);
             }

            fileName += GetSerialNumberText(engine, startSerialNumber, endSerialNumber);

            if (engine.CurrentUser != null)
                fileName += "[" + ReplaceInvalidCharacters(engine.CurrentUser.LoginName) + "]";
            else
                fileName += engine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "NO_USER", Type.Missing, out missingValue);

            if (execution.ModelSequenceFilePath != string.Empty)
                fileName += "[" + ReplaceInvalidCharacters(LongPath.GetFileNameWithoutExtension(execution.ModelSequenceFilePath)) + "]";
            else
                fileName += engine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "NO_MODEL", Type.Missing, out missingValue);

            fileName += "[" + ReplaceInvalidCharacters(startTime) + "]";
            fileName += "[" + ReplaceInvalidCharacters(startDate) + "]";

            // LongCreateUniqueFile receives the directory, base name and result-file extension,
            // and the path it returns is used as the result.
            return TSHelper.LongCreateUniqueFile(directory, fileName, OfflineProcessingConstants.RESULT_FILE_EXTENSION);
        }

        /// <summary>
        /// Returns a copy taken under lock(this). The list is filled only at the end of
        /// InnerPlayback, so it is empty while playback is running.
        /// </summary>
        public List<string> ReportLocations
        {
            get
            {
                lock (this)
                    return mReportLocations.GetRange(0, mReportLocations.Count);
            }
        }

        public bool DataMissingOrInvalid
        {
            get
            {
                return mDataMissingOrInvalid;
            }
        }

        /// <summary>
        /// Set when ReadNextRecord fails with er_non_unique_name. That error is then rethrown and
        /// becomes the stored Exception.
        /// </summary>
        public bool TypeConflict { get; private set; } = false;

        /// <summary>
        /// The setter keeps only the first exception it is given. When that message contains the
        /// engine's system-exception text, the THREAD_CREATION_ERR_ELABORATION resource is appended
        /// once. Terminate is then called so that all loops stop.
        /// </summary>
        public System.Exception Exception
        {
            get
            {
                return mException;
            }

            set
            {
                if (mException == null)
                {
                    mException = value;
                    string text;
                    mEngine.GetErrorString(TSError.er_system_exception, out text);
                    if (mException.Message.Contains(text))
                    {
                        object missingValue;
                        string additionalText = mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "THREAD_CREATION_ERR_ELABORATION", Type.Missing, out missingValue);
                        if (!mException.Message.Contains(additionalText))
                        mException = new Exception(mException.Message + "\n\n" + additionalText);
                    }
                    Terminate();
                }
            }
        }

        /// <summary>
        /// Per-thread holder built by LinkupOTFResults. TopLevelResults is either the thread's own
        /// root list or, for an asynchronously called thread, the child list of the calling step.
        /// </summary>
        private class OTFThread
        {
            public int Id;
            public OTFResultList TopLevelResults;
        }

        /// <summary>
        /// A list of on-the-fly results that also sorts itself by result Id. After
        /// PopulateTestStandResultList runs, TestStandResultList holds the list in TestStand form.
        /// </summary>
        private class OTFResultList : List<OTFResult>, IComparer<OTFResult>
        {
            public PropertyObject TestStandResultList;

            /// <summary>
            /// Sorts by Id, sizes the TestStand array to match, and stores each result by offset.
            /// ConvertToResultTree checks TestStandResultList to avoid populating a list twice,
            /// because one list object can be reached through both a parent result and a thread.
            /// </summary>
            public void PopulateTestStandResultList(PropertyObject emptyResultList)
            {
                Sort(this);
                emptyResultList.SetNumElements(this.Count, 0);
                int index = 0;
                foreach (OTFResult otfResult in this)
                    emptyResultList.SetPropertyObjectByOffset(index++, 0, otfResult.Result);
                TestStandResultList = emptyResultList;
            }

            /// <summary>
            /// Orders results by ascending Id. Equal Ids compare as equal.
            /// </summary>
            public int Compare(OTFResult x, OTFResult y)
            {
                if (x.Id < y.Id)
                    return -1;
                else if (x.Id > y.Id)
                    return 1;
                else
                    return 0;
            }
        }

        /// <summary>
        /// One node of the on-the-fly result tree. ParentId greater than zero names the enclosing
        /// step result, and a negative ParentId marks a top-level result of thread |ParentId|.
        /// ChildResultLists holds one list per callback name.
        /// </summary>
        private class OTFResult
        {
            public int Id;
            public string CallbackName;
            public PropertyObject Result;
            public Dictionary<string, OTFResultList> ChildResultLists;
            public int ThreadId;
            public int ParentId;
        }

        /// <summary>
        /// Output of LinkupOTFResults: thread nodes keyed by thread id and result nodes keyed by
        /// TS.Id.
        /// </summary>
        private class LinkedResults
        {
            public Dictionary<int, OTFThread> ThreadMap = new Dictionary<int, OTFThread>();
            public Dictionary<int, OTFResult> ResultMap = new Dictionary<int, OTFResult>();
        }

        /// <summary>
        /// Progress callback signature. displayText is the text composed by ReportProgress.
        /// </summary>
        public delegate void DeserializationProgress(
            SerializedResultsProcessor source, DeserializationProgressType deserializationProgressType, string displayText);

        /// <summary>
        /// Sets the engine-wide .NET garbage collection interval. It then creates the result log
        /// reader, the termination flag and the initial INITIALIZING progress text. Nothing is read
        /// or started until Deserialize is called.
        /// </summary>
        public SerializedResultsProcessor(Engine engine)
        {
            mEngine = engine;
            mEngine.DotNetGarbageCollectionInterval = 3000; // msec = 3 sec
            mResultLog = engine.NewResultLog();
            // The same sync manager later creates every work queue and completion notification.
            mSyncManager = (SyncManager)mEngine.GetSyncManager("");
            mTerminate = engine.NewPropertyObject(PropertyValueTypes.PropValType_Boolean, false, string.Empty, 0);
            object missingValue = Type.Missing;
            mLastProgressDisplayText = mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "INITIALIZING", Type.Missing, out missingValue);
        }

        /// <summary>
        /// Runs the Load Configuration sequence of ModelSupport.seq to load the model plug-in
        /// configuration, and returns the ModelPluginConfiguration it fills in. An error in that
        /// execution becomes an exception carrying its message. The finally block releases the
        /// sequence file whether or not this succeeds.
        /// </summary>
        private PropertyObject LoadModelPluginConfiguration()
        {
            SequenceFile modelSupportModule = null;
            PropertyObject modelPluginConfiguration = null;
            try
            {
                modelSupportModule = mEngine.GetSequenceFileEx(
                    "ModelSupport.seq",
                    107,
                    TypeConflictHandlerTypes.ConflictHandler_Prompt);
                if (!modelSupportModule.SequenceNameExists("Load Configuration"))
                    throw new InvalidOperationException(
                        OfflineProcessingUtilities.Translate(
                        mEngine,
              "ERR_CANNOT_PROCESS_FILE_INVALID_MODEL",
                        modelSupportModule.Path,
                        "Load Configuration"));
                PropertyObject loadConfigurationArguments = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                // The configuration name passed to Deserialize chooses which model plug-in
                // configuration the sequence loads.
                loadConfigurationArguments.SetValString("ModelPluginConfigurationName", 1, mModelPluginConfigurationName);
                loadConfigurationArguments.NewSubProperty(
                    "ModelPluginConfiguration", PropertyValueTypes.PropValType_NamedType, false, "NI_ModelPluginConfiguration", 0);
                loadConfigurationArguments.SetValInterface("OfflineProcessingResultLog", 1, mResultLog);
                loadConfigurationArguments.SetValBoolean("LoadModelPluginAddons", 1, true);
                loadConfigurationArguments.SetValString("CategoryName", 1, "ResultProcessor");
                Execution loadModelPluginConfigurationExecution = mEngine.NewExecution(
                    mProcessModelClient,
                    "Load Configuration",
                    modelSupportModule,
                    false,
                    23,
                    loadConfigurationArguments);
                // The id is recorded before Resume so that IsExecutionLaunchedByThisInstance
                // already accepts UI messages from this execution.
                mConfigurationExecutionId = loadModelPluginConfigurationExecution.Id;
                loadModelPluginConfigurationExecution.Resume();
                // Waits without a timeout and without checking IsTerminating, so termination takes
                // effect only after this execution ends.
                loadModelPluginConfigurationExecution.WaitForEndEx(-1, true);
                if (loadModelPluginConfigurationExecution.ErrorObject.GetValBoolean("Occurred", 0))
                    throw new Exception(loadModelPluginConfigurationExecution.ErrorObject.GetValString("Msg", 0));

                // Takes the filled-in configuration from the argument container, then removes that
                // sub-property from the container.
                modelPluginConfiguration = loadConfigurationArguments.GetPropertyObject("ModelPluginConfiguration", 0);
                loadConfigurationArguments.DeleteSubProperty("ModelPluginConfiguration", 4194304);
            }
            finally
            {
                if (modelSupportModule != null)
                    mEngine.ReleaseSequenceFileEx(modelSupportModule);
            }
            return modelPluginConfiguration;
        }

        /// <summary>
        /// Sends one operation as three enqueued items on the thread's work queue: the operation
        /// name, its argument container, and a reference to a new Notification. The returned
        /// notification is what WaitForOperation waits on. Every enqueue uses
        /// FullQueueOption.NeverBlock and checks its wait result through TSThrow.Throw.
        /// </summary>
        private Notification QueueOperation(Thread thread, Queue workQueue, string operationName, PropertyObject operationArguments)
        {
            // Make an args to the ResultProcessor thread.  First put the name so it knows which sequence to call.
            PropertyObject processResultsArgs = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_String, false, "", 0);
            processResultsArgs.SetValString("", 0, operationName);

            EnqueueResult workQueueEnqueueResult;
            WaitResult waitResult;

            // Now send it to the result processing thread work queue (but don't wait if the queue is full, because that would hang the app).
            workQueue.Enqueue(false, FullQueueOption.NeverBlock, processResultsArgs, false, -1.0, null, false, out waitResult, out workQueueEnqueueResult);
            TSThrow.Throw(waitResult);

            // Now send the operation arguments to the result processing thread work queue.
            workQueue.Enqueue(false, FullQueueOption.NeverBlock, operationArguments, true, -1.0, null, false, out waitResult, out workQueueEnqueueResult);
            TSThrow.Throw(waitResult);

            bool swappedAway;
            // A fresh notification for each operation, so completions of different operations
            // cannot be confused.
            Notification operationCompletionNotification = mSyncManager.CreateNotification("", out swappedAway);
            PropertyObject operationCompletionNotificationContainer = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Reference, false, "", 0);
            operationCompletionNotificationContainer.SetValInterface("", 0, operationCompletionNotification);
            workQueue.Enqueue(false, FullQueueOption.NeverBlock, operationCompletionNotificationContainer, false, -1.0, null, false, out waitResult, out workQueueEnqueueResult);
            TSThrow.Throw(waitResult);
            return operationCompletionNotification;
        }

        /// <summary>
        /// Queues an "Exit" operation with an empty argument container. Any failure is swallowed
        /// and null is returned, so callers must accept a null notification.
        /// </summary>
        private Notification RequestThreadExit(Thread thread, Queue threadWorkQueue)
        {
            try
            {
                return QueueOperation(thread, threadWorkQueue, "Exit", mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0));
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Polls in 200 ms slices so that Terminate can interrupt the wait. Only this instance's
        /// flag is checked here, not the launching execution.
        /// </summary>
        private void WaitForExecution(Execution execution)
        {
            do
            {
                if (IsTerminating)
                    TSThrow.Throw(TSError.er_playback_aborted);
            }
            while (!execution.WaitForEndEx(200, true));
        }

        /// <summary>
        /// Acts only when an Exit request for the root thread is outstanding. It waits for that
        /// Exit to complete and for the execution to end, then restarts the execution with fresh
        /// arguments on its original work queue. Returns true when it restarted, so the caller can
        /// treat the new thread as the root.
        /// </summary>
        private bool RestartExecutionIfNecessary(ExecutionRecord executionRecord, PropertyObject modelPluginConfiguration, int numberOfSockets, int socketIndex)
        {
            if (executionRecord.ExitRequest != null)
            {
                WaitForOperation(executionRecord.RootThreadRecord.Thread, executionRecord.ExitRequest);
                executionRecord.ExitRequest = null;
                WaitForExecution(executionRecord.Execution);
                // Configure new execution
                PropertyObject newArguments = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                newArguments.SetPropertyObject("ModelPluginConfiguration", 1537, modelPluginConfiguration);
                newArguments.SetValInterface("WorkQueue", 1, executionRecord.OriginalWorkQueue);
                newArguments.SetValNumber("NumberOfSockets", 1, numberOfSockets);
                newArguments.SetValNumber("SocketIndex", 1, socketIndex);
                executionRecord.Execution.RestartWithNewArguments(2, newArguments);
                // After the restart, thread 0 is a new Thread object, so the root record is
                // pointed at it and its exit flag and queue are reset. Without this, later
                // operations would go to the ended thread.
                executionRecord.RootThreadRecord.Thread = executionRecord.Execution.GetThread(0);
                executionRecord.RootThreadRecord.ExitRequestSent = false;
                executionRecord.RootThreadRecord.WorkQueue = executionRecord.OriginalWorkQueue;
                if ((executionRecord.Execution.TypeMask & 4) != 0)
                    executionRecord.Execution.Resume();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends at most one Exit per thread record, guarded by ExitRequestSent. For the root
        /// thread the notification is stored in ExecutionRecord.ExitRequest, which
        /// RestartExecutionIfNecessary waits on later. The other non-socket threads of that
        /// execution get Exit too. Test sockets are skipped and left to their own End records.
        /// </summary>
        private void RequestThreadExit(ThreadRecord threadRecord)
        {
            if (!threadRecord.ExitRequestSent)
            {
                threadRecord.ExitRequestSent = true;
                if (threadRecord.ExecutionRecord.RootThreadRecord == threadRecord) // main (root) thread
                {
                    if (threadRecord.ExecutionRecord.ExitRequest == null)
                    {
                        threadRecord.ExecutionRecord.ExitRequest = RequestThreadExit(threadRecord.Thread, threadRecord.WorkQueue);
                        foreach (ThreadRecord threadRec in mThreads.Values)
                        {
                            if (threadRec != threadRecord && threadRec.ExecutionRecord == threadRecord.ExecutionRecord && !threadRec.IsTestSocket)
                                RequestThreadExit(threadRec.Thread, threadRec.WorkQueue);
                        }
                    }
                }
                else
                    RequestThreadExit(threadRecord.Thread, threadRecord.WorkQueue);
            }
        }

        /// <summary>
        /// True only when playback was launched from an execution whose termination monitor reports
        /// termination. Without a parent execution it is always false.
        /// </summary>
        bool LaunchingExecutionHasTerminated()
        {
            if (mParentExecution != null && mParentExecution.GetTerminationMonitorStatus(mParentExecutionTerminationMonitor, null))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null pending operation counts as already complete and returns null.
        /// </summary>
        object WaitForOperation(PendingOperation pendingOperation)
        {
            if (pendingOperation != null)
                return WaitForOperation(pendingOperation.Thread, pendingOperation.Notification);
            return null;
        }

        /// <summary>
        /// Waits for each operation in list order, then empties the list so that the same
        /// completions are not waited for again.
        /// </summary>
        internal void WaitForOperations(List<PendingOperation> pendingOperations)
        {
            foreach (PendingOperation pendingOperation in pendingOperations)
                WaitForOperation(pendingOperation);
            pendingOperations.Clear();
        }

        /// <summary>
        /// Waits in 20 ms slices. After each timeout it checks whether the worker thread ended
        /// without signalling. In that case it gives the notification one zero-timeout wait, then
        /// throws the thread's error message or WAIT_ERROR. Returns the interface the worker stored
        /// with the notification, for example the Thread created by NewThread.
        /// </summary>
        object WaitForOperation(Thread thread, Notification operationCompletionNotification)
        {
            PropertyObject operationCompletionNotificationResult = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Reference, false, "", 0);
            WaitResult waitResult;
            do
            {
                operationCompletionNotification.Wait(operationCompletionNotificationResult, 0.02, null, false, out waitResult);
                if (waitResult == WaitResult.WAIT_TIMEOUT)
                {
                    if (thread.WaitForEnd(0, true))
                    {
                        // The thread ended without notifying us of completion.
                        // It can just be because the notification has already been consumed, so give it one last chance.
                        operationCompletionNotification.Wait(operationCompletionNotificationResult, 0, null, false, out waitResult);
                        if (waitResult != WaitResult.WAIT_SUCCESS)
                        {
                            // We are out of chances.
                            // See if something rude happened on the thread, such as a C++ exception.
                            PropertyObject threadObject = thread.AsPropertyObject();  // Does not need to be cloned because we don't modify it.
                            if (threadObject.Exists("Result.Error.Occurred", 0))
                            {
                                string msg = threadObject.GetValString("Result.Error.Msg", 0);
                                if (msg.Length > 0)
                                    throw new Exception(msg);
                            }
                            TSThrow.Throw(WaitResult.WAIT_ERROR);
                        }
                    }
                    // Checked after every timed-out slice, so a terminated playback stops here
                    // instead of waiting for a thread that may never answer.
                    CheckForTermination();
                }
                else
                    TSThrow.Throw(waitResult);
            }
            while (waitResult != WaitResult.WAIT_SUCCESS);
            return operationCompletionNotificationResult.GetValInterface("", 0);
        }

        /// <summary>
        /// Queues the operation and, when waitForResult is true, blocks for its result. Otherwise
        /// it returns null at once, and the operation still runs in queue order on that thread.
        /// </summary>
        private object PerformOperation(Thread thread, Queue workQueue, string operationName, PropertyObject operationArguments, bool waitForResult)
        {
            Notification operationCompletionNotification = QueueOperation(thread, workQueue, operationName, operationArguments);
            if (waitForResult)
                return WaitForOperation(thread, operationCompletionNotification);
            return null;
        }

        /// <summary>
        /// Accepts one playback per instance. A second call stores and throws
        /// er_playback_recordset_not_empty. The playback thread's dispose count is added under
        /// lock(this) before Start, and the thread's final CountedDispose balances it.
        /// </summary>
        public System.Threading.Thread Deserialize(string path, string modelPluginConfigurationName, string processModelClientPath, DeserializationProgress progressDelegate, Execution parentExecution, RTEOptions rteOption)
        {
            if (mPlaybackThread != null)
            {
                Exception exception = TSThrow.GetException(TSError.er_playback_recordset_not_empty);
                Exception = exception;
                throw exception;
            }
            mRTEOption = rteOption;
            mProgressDelegate = progressDelegate;
            mPath = path;
            mModelPluginConfigurationName = modelPluginConfigurationName;
            mProcessModelClientPath = processModelClientPath;
            mParentExecution = parentExecution;
            // The termination monitor is set up before the thread starts, so CheckForTermination
            // can use it from the first record.
            if (parentExecution != null)
                mParentExecutionTerminationMonitor = parentExecution.InitTerminationMonitor();
            lock (this)
            {
                mPlaybackThread = new System.Threading.Thread(Playback);
                mPlaybackThread.Name = "Playback " + path;
                try
                {
                    disposeCount++;
                    mPlaybackThread.Start();
                }
                catch
                {
                    disposeCount--;
                }
            }
            return mPlaybackThread;
        }

        /// <summary>
        /// True from the moment Deserialize creates the thread. CanStart is therefore false only
        /// while a playback is running.
        /// </summary>
        public bool Started
        {
            get
            {
                return mPlaybackThread != null;
            }
        }

        public bool Finished { get; private set; } = false;

        public bool CanStart
        {
            get
            {
                return !Started || Finished;
            }
        }

        /// <summary>
        /// Joins in 100 ms slices and pumps Windows Forms messages between slices, so a UI-thread
        /// caller keeps responding. Integer division rounds the elapsed time down: with a 2 second
        /// timeout it gives up after 20 slices. A negative timeout waits until the thread ends.
        /// </summary>
        public bool WaitForCompletion(int timeoutInSeconds)
        {
                int tenthsOfSecondsWaited = 0;
                if (mPlaybackThread != null)
                {
                    while ((mPlaybackThread != null) && !mPlaybackThread.Join(100))
                    {
                        tenthsOfSecondsWaited += 1;
                        if (timeoutInSeconds >= 0 && (tenthsOfSecondsWaited / 10) >= timeoutInSeconds)
                            return false;
                        Application.DoEvents();
                    }
                }
            return true;
        }

        string mLastProgressText = string.Empty;
        string mProgressDisplayText = string.Empty;
        string mLastProgressDisplayText = string.Empty;

        public string LastProgressDisplayText
        {
            get
            {
                return mLastProgressDisplayText;
            }
            set
            {
                mLastProgressDisplayText = value;
            }
        }

        public DeserializationProgressType LastProgressType
        {
            get
            {
                return mLastProgressType;
            }
            set
            {
                mLastProgressType = value;
            }
        }

        /// <summary>
        /// ProgressText and ProgressPercent only update the stored values. The UUT, batch, OTF and
        /// Complete types build their own text from resources. For every other type, the text is
        /// the last progress text plus the percentage rounded to a whole number: "Writing" with
        /// 42.6 becomes "Writing 43%", and a percentage of zero is left out.
        /// </summary>
        void ReportProgress(DeserializationProgressType deserializationProgressType, object eventData)
        {
            string displayText = string.Empty;
            string lastProgressText = string.Empty;
            object missingValue = Type.Missing;
            switch (deserializationProgressType)
            {
                case DeserializationProgressType.ProgressText:
                    mLastProgressText = (string) eventData;
                    break;

                case DeserializationProgressType.ProgressPercent:
                    mLastProgressPercent = (double) eventData;
                    break;

                case DeserializationProgressType.PreUUT:
                    displayText = mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "BEGIN_UUT", Type.Missing, out missingValue) +
                        (string)eventData;
                    break;

                case DeserializationProgressType.PostUUT:
                    displayText = mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "END_UUT", Type.Missing, out missingValue) +
                        (string) eventData;
                    break;

                case DeserializationProgressType.PreBatch:
                    displayText = mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "BEGIN_BATCH", Type.Missing, out missingValue) +
                        (string)eventData;
                    break;

                case DeserializationProgressType.PostBatch:
                    displayText = mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "END_BATCH", Type.Missing, out missingValue) +
                        (string)eventData;
                    break;

                case DeserializationProgressType.OTFResults:
                    displayText = mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "READ_OTF_RESULTS", Type.Missing, out missingValue) +
                        mTotalNumberOfOnTheFlyResults.ToString(CultureInfo.CurrentCulture);
                    break;

                case DeserializationProgressType.Complete:
                    displayText = mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "COMPLETE", Type.Missing, out missingValue);
                    break;

                default:
                    break;
            };
            if (displayText.Length == 0)
            {
                lastProgressText = mLastProgressText;
                if (mLastProgressPercent != 0)
                    lastProgressText += " " + mLastProgressPercent.ToString("0", CultureInfo.CurrentCulture) + "%";
            }
            else
                lastProgressText = displayText;
            // The text and type are stored before the delegate is called, so
            // LastProgressDisplayText already matches what the callback receives.
            LastProgressDisplayText = lastProgressText;
            LastProgressType = deserializationProgressType;
            if (mProgressDelegate != null)
                mProgressDelegate(this, deserializationProgressType, lastProgressText);
        }

        /// <summary>
        /// Copies the strings, in order, into a new TestStand string array of the same length.
        /// </summary>
        private PropertyObject StringListToPropertyObjectStringArray(IList<string> stringList)
        {
            PropertyObject nameArrayContainer = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_String, true, string.Empty, 0);
            nameArrayContainer.SetNumElements(stringList.Count, 0);
            int offset = 0;
            foreach (string callbackName in stringList)
            {
                nameArrayContainer.SetValStringByOffset(offset, 0, callbackName);
                offset++;
            }
            return nameArrayContainer;
        }

        /// <summary>
        /// Entry point of the playback thread. Any exception is stored in Exception rather than
        /// escaping the thread, and the finally block releases the thread's share of the dispose
        /// count.
        /// </summary>
        private void Playback()
        {
            try
            {
                InnerPlayback();
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            finally
            {
                CountedDispose();
            }
        }

        /// <summary>
        /// Opens the file, handles ApplicationMgr events for the whole playback and runs ReadFile.
        /// It then posts its own completion message and waits until that message comes back through
        /// the event handler. The outer finally sets Finished and reports Complete even when
        /// playback failed.
        /// </summary>
        private void InnerPlayback()
        {
            try
            {
                mResultLog.Open(mPath);
                lock (typeof(SerializedResultsProcessor))
                {
                    if (application == null)
                        application = new ApplicationMgr();
                }
                application.UIMessageEvent += app_UIMessageEvent;
                application.BreakOnRunTimeError += application_BreakOnRunTimeError;
                try
                {
                    ReadFile();
                    // Every report message of this playback is posted before this one.
                    mResultProcessingCompleteEventCode = (int)UIMessageCodes.UIMsg_UserMessageBase + 1;
                    // The instance id travels as the numeric data, so app_UIMessageEvent can tell
                    // this playback's completion message apart from another instance's.
                    mEngine.PostUIMessageEx(null, null, (UIMessageCodes)mResultProcessingCompleteEventCode, mInstanceId, string.Empty, null, false);
                    while (!mReceivedAllUIMessages)
                    {
                        CheckForTermination();
                        // Polls every 10 ms with termination checks, so a terminated playback does
                        // not wait forever for the message.
                        System.Threading.Thread.Sleep(10);
                    }
                }
                finally
                {
                    // Copies the paths collected by the handler under the same lock the handler
                    // uses, before the handlers are removed.
                    lock (this)
                        mReportLocations.AddRange(mReportLocationsSet);
                    application.UIMessageEvent -= app_UIMessageEvent;
                    application.BreakOnRunTimeError -= application_BreakOnRunTimeError;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            finally
            {
                Finished = true;
                ReportProgress(DeserializationProgressType.Complete, null);
            }
        }

        /// <summary>
        /// Acts only on executions this instance launched. It appends the run-time error text to
        /// the step's error message and stores the combined message as the playback Exception,
        /// which terminates playback if it is the first one. It then applies the caller's run-time
        /// error option and resumes the execution unless a dialog is to be shown.
        /// </summary>
        void application_BreakOnRunTimeError(Execution exec, Thread initiatingThread, ref bool showDialog, ref bool BreakExecution)
        {
            if (IsExecutionLaunchedByThisInstance(exec.Id))
            {
                int threadIndex;
                SequenceContext sequenceContext = initiatingThread.GetSequenceContext(0, out threadIndex);
                string rtMessage;
                string rtECode;
                string rtMsgWithEcode;
                sequenceContext.GetRunTimeErrorMessageEx(out rtMessage, out rtECode, out rtMsgWithEcode);
                string msg = sequenceContext.Step.AsPropertyObject().GetValString("Result.Error.Msg", 0) + "\n\n" + rtMsgWithEcode;
                sequenceContext.Step.AsPropertyObject().SetValString("Result.Error.Msg", 0, msg);
                Exception = new Exception(msg);
                exec.RTEOptionForThisExecution = mRTEOption ;
                showDialog = (mRTEOption == RTEOptions.RTEOption_ShowDialog);
                if (!showDialog)
                    exec.Resume();
            }
        }

        /// <summary>
        /// UI messages without an execution never belong to this playback.
        /// </summary>
        private bool MessageBelongsToCurrentExecution(UIMessage uiMsg)
        {
            if (uiMsg.Execution == null)
                return false;
            return IsExecutionLaunchedByThisInstance(uiMsg.Execution.Id);
        }

        /// <summary>
        /// Called from the UI message and run-time error handlers while the playback thread may be
        /// adding ids, hence the lock.
        /// </summary>
        private bool IsExecutionLaunchedByThisInstance(int executionId)
        {
            lock (this)
                return mRealExecutionIds.ContainsKey(executionId)   // All the child Executions that actually do the processing.
                       || executionId == mConfigurationExecutionId;  // Execution model configuration. THis is always the first execution.

        }

        /// <summary>
        /// Runs for every UI message of the shared application manager, including messages of other
        /// instances. The completion code is matched first by instance id. Otherwise only messages
        /// from this instance's executions are used, to collect report paths and forward progress.
        /// </summary>
        void app_UIMessageEvent(UIMessage uiMsg, ref bool cancel)
        {
            if (uiMsg.Event == (UIMessageCodes)mResultProcessingCompleteEventCode)
            {
                if ((int)uiMsg.NumericData == mInstanceId)
                    mReceivedAllUIMessages = true;
            }
            else if (MessageBelongsToCurrentExecution(uiMsg))
            {
                if (uiMsg.Event == UIMessageCodes.UIMsg_DisplayReport)
                {
                    string path = (uiMsg.ActiveXData as NationalInstruments.TestStand.Interop.API.Report).Location;
                    lock (this)  // The playback thread copies the set under this lock.
                    {
                        if (!mReportLocationsSet.Contains(path))
                        {
                            mReportLocationsSet.Add(path);
                        }
                    }
                }
                if (uiMsg.Event == UIMessageCodes.UIMsg_ProgressPercent)
                {
                    ReportProgress(DeserializationProgressType.ProgressPercent, uiMsg.NumericData);
                }
                else if (uiMsg.Event == UIMessageCodes.UIMsg_ProgressText)
                {
                    ReportProgress(DeserializationProgressType.ProgressText, uiMsg.StringData);
                }
            }
        }

        /// <summary>
        /// Combines the UUT serial number and the batch serial number. "U7" with batch "B1" gives
        /// "U7 (" followed by the BATCH resource text, "B1" and ")". An empty UUT serial number
        /// returns "B1" alone, and a missing property counts as empty.
        /// </summary>
        private string GetUUTSerialNumber(PropertyObject uut)
        {
            string result = string.Empty;
            string inBatchSerialNumber = string.Empty;
            object missingValue = Type.Missing;
            if (uut.Exists("SerialNumber", 0))
                result = uut.GetValString("SerialNumber", 0);

            if (uut.Exists("BatchSerialNumber", 0))
                inBatchSerialNumber = uut.GetValString("BatchSerialNumber", 0);

            if (inBatchSerialNumber.Length > 0)
            {
                if (result.Length == 0)
                    result = inBatchSerialNumber;
                else
                    result += " (" + mEngine.GetResourceString("OFFLINE_RESULTS_PROCESSOR", "BATCH", Type.Missing, out missingValue) + inBatchSerialNumber + ")";
            }
            return result;
        }

        /// <summary>
        /// Sets the flag that DataMissingOrInvalid exposes and reports the DataMissingOrInvalid
        /// progress type. ReportProgress builds no special text for that type.
        /// </summary>
        void ReportDataMissingOrInvalid()
        {
            mDataMissingOrInvalid = true;
            ReportProgress(DeserializationProgressType.DataMissingOrInvalid, null);
        }

        /// <summary>
        /// Builds a placeholder result for the MainSequence callback: status "Data Missing", an
        /// empty child result list, and zero times and indices. Its start time is converted from
        /// the thread's StartDate and StartTime, so a Pre record must have set those first.
        /// </summary>
        private PropertyObject CreateFakeResult(ThreadRecord threadRecord)
        {
            double startTime = DateAndTime2TsStartTime(threadRecord.StartDate, threadRecord.StartTime, mEngine);
            PropertyObject fakeResult = CreateEmptyResult();
            fakeResult.SetPropertyObject("TS.SequenceCall.ResultList", 1, CreateEmptyResultList());
            fakeResult.SetValString("TS.SequenceCall.SequenceFile", 1, string.Empty);
            fakeResult.SetValString("TS.SequenceCall.Sequence", 1, string.Empty);
            fakeResult.SetValString("TS.SequenceCall.Status", 1, "Data Missing");
            fakeResult.SetValNumber("TS.SequenceCall.ThreadId", 1, 0);
            fakeResult.SetValString("TS.Status", 1, "Data Missing");
            fakeResult.SetValNumber("TS.StartTime", 1, startTime);
            fakeResult.SetValNumber("TS.TotalTime", 1, 0);
            fakeResult.SetValNumber("TS.ModuleTime", 1, 0);
            fakeResult.SetValNumber("TS.Index", 1, 0);
            fakeResult.SetValString("TS.StepName", 1, "MainSequence Callback");
            fakeResult.SetValString("TS.StepGroup", 1, "Main");
            fakeResult.SetValString("TS.StepId", 1, "ID#:pySHpsocVE+wKwKkgO+f2B");
            fakeResult.SetValNumber("TS.Id", 1, 1);
            fakeResult.SetValString("TS.StepType", 1, "SequenceCall");
            fakeResult.SetValNumber("TS.BlockLevel", 1, 0);
            fakeResult.NewSubProperty("Error", PropertyValueTypes.PropValType_NamedType, false, "Error", 0);
            fakeResult.SetValString("Status", 1, "Data Missing");
            fakeResult.SetValString("ReportText", 1, string.Empty);
            fakeResult.NewSubProperty("Common", PropertyValueTypes.PropValType_NamedType, false, "CommonResults", 0);
            return fakeResult;
        }

        /// <summary>
        /// Linear search that returns the first record with the given socket index, or null when
        /// none has it.
        /// </summary>
        private static ThreadRecord ThreadWithSocketIndex(int socketIndex, List<ThreadRecord> threadRecords)
        {
            foreach (ThreadRecord threadRecord in threadRecords)
                if (threadRecord.SocketIndex == socketIndex)
                    return threadRecord;
            return null;
        }

        //  Create an ExecutionRecord and its corresponding ThreadRecord if they don't already exist.  Create the ThreadRecord's
        //  associated Thread object if an existing ThreadRecord does not exist.  Create ExecutionRecord.Execution if
        //  it does not exist.  Return false if TSR record should not be processed right now because we are waiting for a thread
        //  to restart.
        //  Batch restart requires multiple passes.  If we wait for all threads that have gone away to exit before restarting a thread
        //  you can get a Thread restarted with its old context... We need to wait for ALL threads to shuddown.
        private bool DetermineThreadAndExecutionForTSRRecord(Queue rootWorkQueue, SequenceFile niResultSerializerFile, PropertyObject modelPluginConfiguration, TSRRecord tsrRecord)
        {
            bool swappedToAdapter;
            int threadId = tsrRecord.ThreadId;
            int executionId = tsrRecord.ExecutionId;
            int numberOfSockets = 1;
            int socketIndex = 0;
            ResultLogRecordTypes recordType = tsrRecord.ResultLogRecordType;
            PropertyObject[] objects = tsrRecord.Objects;
            // Only Begin records carry the socket count (objects[3]) and socket index
            // (objects[4]). Other record types keep the defaults of 1 socket at index 0.
            if (recordType == ResultLogRecordTypes.ResultLogRecordType_Begin)
            {
                numberOfSockets = (int)objects[3].GetValNumber("", 0);
                socketIndex = (int)objects[4].GetValNumber("", 0);
            }

            ExecutionRecord executionRecord;

            // A new file execution id must come with a Begin record, and its thread id must not
            // already be known. Otherwise the record stream is treated as defective. The new
            // execution runs "Process Serialized Results" on its own work queue, and its first
            // thread becomes the root thread record.
            if (!mExecutions.ContainsKey(executionId))  // Need to start new execution
            {
                if (mThreads.ContainsKey(threadId))  // Should not be already handling a thread with the same id if there is anew execution.
                    TSThrow.Throw(TSError.er_defective_object);
                if (recordType != ResultLogRecordTypes.ResultLogRecordType_Begin)  // TS_Begin must be the first record associated with a new execution.
                    TSThrow.Throw(TSError.er_defective_object);
                ExecutionRecord newExecutionRecord = new ExecutionRecord();
                PropertyObject newArguments = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                newArguments.SetPropertyObject("ModelPluginConfiguration", 513, modelPluginConfiguration);
                Queue workQueue = mSyncManager.CreateQueue("", -1, out swappedToAdapter);
                newArguments.SetValInterface("WorkQueue", 1, workQueue);
                newArguments.SetValNumber("NumberOfSockets", 1, numberOfSockets);
                newArguments.SetValNumber("SocketIndex", 1, socketIndex);
                // Use the serialized model client if it exists, exit the execution when it ends.
                newExecutionRecord.Execution = mEngine.NewExecution(
                    mProcessModelClient != null ? mProcessModelClient : niResultSerializerFile,
                      "Process Serialized Results",
                      niResultSerializerFile,
                      false,
                      1047,
                      newArguments);
                newExecutionRecord.ExecutionId = executionId;
                newExecutionRecord.OriginalWorkQueue = workQueue;
                mExecutions.Add(executionId, newExecutionRecord);
                // The UI message handlers read this set on another thread.
                lock (this)  // Some operations are in other threads.
                    mRealExecutionIds.Add(newExecutionRecord.Execution.Id, newExecutionRecord.Execution.Id);

                // This will cause the new thread to run the load configuration and then wait to serialize the models.
                newExecutionRecord.Execution.Resume();

                //  Note when we create the Execution it creates its first thread right away.
                ThreadRecord newThreadRecord = new ThreadRecord();
                newThreadRecord.Thread = newExecutionRecord.Execution.GetThread(0);
                newThreadRecord.ThreadId = threadId;
                newThreadRecord.SocketIndex = socketIndex;
                newThreadRecord.NumberOfSockets = numberOfSockets;
                newThreadRecord.ModelThreadType = tsrRecord.Objects[0];
                newThreadRecord.ModelData = tsrRecord.Objects[1];
                newThreadRecord.WorkQueue = workQueue;
                newThreadRecord.ExecutionRecord = newExecutionRecord;
                mThreads.Add(threadId, newThreadRecord);
                newExecutionRecord.RootThreadRecord = newThreadRecord;
                ModelData = newThreadRecord.ModelData;
            }
            // From here on the execution exists, whether it was just created or came from an
            // earlier record.
            executionRecord = mExecutions[executionId];
            tsrRecord.ExecutionRecord = executionRecord;
            // An unknown thread id under a known execution means a new thread or socket is needed.
            // Only Begin and on-the-fly result records may introduce a thread; any other type
            // throws er_defective_object.
            if (!mThreads.ContainsKey(threadId))  // Need to create a new thread...
            {
                if (mThreadsWaitingToRestart.Contains(threadId))  //  This will be processed in the next batch...
                {
                    mRecordsDeferredToNextRestartOpportunity.Add(tsrRecord);
                    return false;
                }
                switch (recordType)
                {
                    case ResultLogRecordTypes.ResultLogRecordType_Begin:
                        break;

                    case ResultLogRecordTypes.ResultLogRecordType_OnTheFlyResult:
                        break;

                    default:
                        TSThrow.Throw(TSError.er_defective_object);
                        break;
                }
                ThreadRecord oldRecord = null;
                if (recordType == ResultLogRecordTypes.ResultLogRecordType_Begin)
                {
                    // A Begin for a socket index that the root's parent already has a child thread
                    // for replaces that old thread. RootThreadRecord.ParentThreadRecord must
                    // therefore be set when this runs.
                    oldRecord = ThreadWithSocketIndex(socketIndex, executionRecord.RootThreadRecord.ParentThreadRecord.ChildThreads);
                }
                if (oldRecord != null)
                {
                    // The old socket thread is marked out of data, its outstanding missing records
                    // are synthesized and processed, and it is detached from its parent before the
                    // new thread takes the slot.
                    oldRecord.OutOfData = true;
                    ProcessAllMissingRecords(rootWorkQueue, modelPluginConfiguration, oldRecord);
                    executionRecord.RootThreadRecord.ParentThreadRecord.ChildThreads.Remove(oldRecord);
                }
                if (executionRecord.ExitRequest != null &&  // If there's an exit request outstanding
                      IsBatch && // And Batch.
                      !tsrRecord.IsDeferredRestart && // And this record has not been deferred to the next time restart is permitted.
                      RestartHandling != RestartHandling.Immediate) // And we must do something other than restart immediately.
                {
                    //Do not handle right now, save this for later...
                    tsrRecord.IsDeferredRestart = true;
                    mRecordsDeferredToNextRestartOpportunity.Add(tsrRecord);
                    mThreadsWaitingToRestart.Add(threadId);
                    return false;
                }
                //  Now the real work of restarting or creating new socket if it has not been done yet.

                ThreadRecord newThreadRecord = new ThreadRecord();

                PropertyObject controllerIdentificationInfo = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                controllerIdentificationInfo.SetPropertyObject("ModelPluginConfiguration", 513, modelPluginConfiguration);
                newThreadRecord.WorkQueue = mSyncManager.CreateQueue("", -1, out swappedToAdapter);
                controllerIdentificationInfo.SetValInterface("WorkQueue", 1, newThreadRecord.WorkQueue);
                controllerIdentificationInfo.SetValNumber("NumberOfSockets", 1, numberOfSockets);
                controllerIdentificationInfo.SetValNumber("SocketIndex", 1, socketIndex);

                // The execution is restarted, if needed, before NewThread is queued, so that the
                // request goes to the live root thread and its fresh work queue.
                bool executionRestarted = RestartExecutionIfNecessary(executionRecord, modelPluginConfiguration, numberOfSockets, socketIndex);
                // Since next thread is created on old thread, Id number is not crucial.
                newThreadRecord.Thread = (Thread)PerformOperation(
                    executionRecord.RootThreadRecord.Thread, // Uses main thread to create child threads
                    executionRecord.RootThreadRecord.WorkQueue,
                    "NewThread",
                    controllerIdentificationInfo,
                    true);
                newThreadRecord.ThreadId = threadId;
                newThreadRecord.SocketIndex = socketIndex;
                newThreadRecord.NumberOfSockets = numberOfSockets;
                newThreadRecord.ExecutionRecord = executionRecord;
                if (recordType == ResultLogRecordTypes.ResultLogRecordType_Begin)
                {
                    newThreadRecord.ModelThreadType = tsrRecord.Objects[0];
                    newThreadRecord.ModelData = tsrRecord.Objects[1];
                }
                mThreads.Add(threadId, newThreadRecord);
                // After a restart, the thread just created becomes the root. The previous root
                // record, which now points at the restarted thread 0, is no longer the root when
                // RequestThreadExit runs, so it gets a plain Exit.
                if (executionRestarted)
                {
                    ThreadRecord original = executionRecord.RootThreadRecord;
                    executionRecord.RootThreadRecord = newThreadRecord;
                    RequestThreadExit(original);
                }
            }
            // Every record that returns true has both ExecutionRecord and ThreadRecord set, which
            // ProcessRecord relies on.
            tsrRecord.ThreadRecord = mThreads[threadId];
            return true;
        }

        /// <summary>
        /// PostBatch switches to Defer, and UUTIterationEnd or BatchLoopEnd switch to Assert. Every
        /// other record type leaves the current mode unchanged.
        /// </summary>
        private void UpdateRestartHandling(TSRRecord tsrRecord)
        {
            if (tsrRecord.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PostBatch)
                RestartHandling = RestartHandling.Defer;
            else if (tsrRecord.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_UUTIterationEnd
                || tsrRecord.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_BatchLoopEnd)
                RestartHandling = RestartHandling.Assert;
        }

        /// <summary>
        /// Turns one record into a queued operation named after its record type on the record's
        /// thread. Along the way it keeps per-thread state and the pending-operation lists that
        /// later operations wait on. Missing-record flags and restart handling are updated before
        /// the switch, so they reflect this record.
        /// </summary>
        private void ProcessRecord(PropertyObject modelPluginConfiguration, TSRRecord tsrRecord)
        {
            ExecutionRecord executionRecord = tsrRecord.ExecutionRecord;
            ThreadRecord threadRecord = tsrRecord.ThreadRecord;
            ResultLogRecordTypes recordType = tsrRecord.ResultLogRecordType;
            PropertyObject[] objects = tsrRecord.Objects;
            threadRecord.UpdateRecordMissingFlags(tsrRecord);
            UpdateRestartHandling(tsrRecord);
            switch (recordType)
            {
                case ResultLogRecordTypes.ResultLogRecordType_Begin:  // TS_Begin arguments for OnTestSocketBegin:
                    PropertyObject beginArguments = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                    beginArguments.SetPropertyObject("ModelPluginConfiguration", 513, modelPluginConfiguration);  // Ends with Begin Record
                    beginArguments.SetPropertyObject("ModelThreadType", 513, threadRecord.ModelThreadType);  // Ends with Begin Record
                    beginArguments.SetPropertyObject("ModelData", 513, objects[1]);			 // Ends with Begin Record
                    beginArguments.SetPropertyObject("ProcessModelClientPath", 513, objects[2]);	 // Ends with Begin Record
                    // objects[5] is the file thread id of the parent, and zero means no parent. A
                    // non-zero parent must already be in mThreads, or the dictionary lookup
                    // throws.
                    int parentThreadId = (int)objects[5].GetValNumber("", 0);
                    Thread parentThread = null;
                    if (parentThreadId != 0)
                    {
                        ThreadRecord parentThreadRecord = mThreads[parentThreadId];
                        parentThread = parentThreadRecord.Thread;
                        if (!parentThreadRecord.ChildThreads.Contains(threadRecord))
                            parentThreadRecord.ChildThreads.Add(threadRecord);
                        threadRecord.ParentThreadRecord = parentThreadRecord;
                    }
                    beginArguments.SetValInterface("ParentThread", 1, parentThread);
                    // A test socket's Begin waits for its controller's Begin, so the controller is
                    // set up before socket processing starts.
                    if (threadRecord.IsTestSocket && threadRecord.ParentThreadRecord != null &&
                        threadRecord.ParentThreadRecord.PendingControllerBeginOperation != null)
                    {
                        beginArguments.SetValInterface("WaitBeforeProcessing", 1, 
                          new WaitForOperations(mEngine, mTerminate, threadRecord.ParentThreadRecord.PendingControllerBeginOperation).ToPropertyObject());
                    }
                    // The completion is recorded twice: sockets register it with their parent, for
                    // Batch and Loop ordering, and controllers keep it for their sockets' Begin
                    // waits.
                    Notification beginCompletionNotification = QueueOperation(threadRecord.Thread, threadRecord.WorkQueue, recordType.ToString(), beginArguments);
                    if (threadRecord.IsTestSocket && threadRecord.ParentThreadRecord != null)
                    {
                        threadRecord.ParentThreadRecord.PendingChildSocketBeginOperations.Add(new PendingOperation(threadRecord, beginCompletionNotification, tsrRecord.RecordNumber, recordType));
                    }
                    if (threadRecord.IsController)
                    {
                        threadRecord.PendingControllerBeginOperation = new PendingOperation(threadRecord, beginCompletionNotification, tsrRecord.RecordNumber, recordType);
                    }
                    ReportProgress(DeserializationProgressType.Begin, null);
                    break;

                case ResultLogRecordTypes.ResultLogRecordType_End:
                    threadRecord.UpdateUUTAndBatchLoopIndicesForFileSplit(objects[0], null);
                    PropertyObject endArguments = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                    endArguments.SetPropertyObject("ModelPluginConfiguration", 513, modelPluginConfiguration);
                    endArguments.SetPropertyObject("ModelThreadType", 513, threadRecord.ModelThreadType);
                    endArguments.SetPropertyObject("ModelData", 513, objects[0]);
                    // A controller's End waits for every socket End registered so far, so socket
                    // results finish before the controller shuts down.
                    if (threadRecord.IsController)
                    {
                        endArguments.SetValInterface("WaitBeforeProcessing", 1,
                            new WaitForOperations(mEngine, mTerminate, threadRecord.PendingChildSocketEndOperations).ToPropertyObject());
                    }
                    Notification endCompletionNotification = QueueOperation(threadRecord.Thread, threadRecord.WorkQueue, recordType.ToString(), endArguments);
                    if (threadRecord.IsTestSocket && threadRecord.ParentThreadRecord != null)
                    {
                        threadRecord.ParentThreadRecord.PendingChildSocketEndOperations.Add(new PendingOperation(threadRecord, endCompletionNotification, tsrRecord.RecordNumber, recordType));
                    }
                    ReportProgress(DeserializationProgressType.End, null);
                    // Exit is queued after End on the same work queue, so it runs only after End
                    // has been processed.
                    RequestThreadExit(threadRecord);
                    break;

                case ResultLogRecordTypes.ResultLogRecordType_PreBatch:
                case ResultLogRecordTypes.ResultLogRecordType_PreUUT:
                case ResultLogRecordTypes.ResultLogRecordType_UUTIteration:
                case ResultLogRecordTypes.ResultLogRecordType_BatchLoop:
                    // Clears results left over from the previous UUT, so PostUUT cannot reuse
                    // them. objects[1] through objects[5] hold the model data, client path, start
                    // date, start time and UUT.
                    threadRecord.Results = null;
                    threadRecord.ModelData = objects[1];
                    threadRecord.ProcessModelClientPath = objects[2];
                    threadRecord.StartDate = objects[3];
                    threadRecord.StartTime = objects[4];
                    threadRecord.UUT = objects[5];
                    threadRecord.CaptureInitialUUTAndBatchLoopIndices(threadRecord.ModelData, threadRecord.UUT);
                    threadRecord.UpdateUUTAndBatchLoopIndicesForFileSplit(threadRecord.ModelData, threadRecord.UUT);
                    PropertyObject uutArguments = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                    uutArguments.SetPropertyObject("ModelPluginConfiguration", 513, modelPluginConfiguration);  // Ends with UUT Record
                    uutArguments.SetPropertyObject("ModelThreadType", 513, threadRecord.ModelThreadType);  // Ends with UUT Record
                    uutArguments.SetPropertyObject("ModelData", 513, threadRecord.ModelData);			 // Ends with UUT Record
                    uutArguments.SetPropertyObject("ProcessModelClientPath", 513, threadRecord.ProcessModelClientPath);	 // Ends with UUT Record
                    uutArguments.SetPropertyObject("StartDate", 513, threadRecord.StartDate);	 // Ends with UUT Record
                    uutArguments.SetPropertyObject("StartTime", 513, threadRecord.StartTime);	 // Ends with UUT Record
                    uutArguments.SetPropertyObject("UUT", 513, threadRecord.UUT);
                    // Only PreBatch and PreUUT records carry the ContinueTesting object in
                    // objects[6].
                    if (recordType == ResultLogRecordTypes.ResultLogRecordType_PreBatch || recordType == ResultLogRecordTypes.ResultLogRecordType_PreUUT)
                        uutArguments.SetPropertyObject("ContinueTesting", 513, objects[6]);

                    // Batch ordering: PreBatch and BatchLoop wait for the child socket Begins, and
                    // a socket's PreUUT waits for the controller's PreBatch. ParentThreadRecord
                    // must be set for a Batch PreUUT.
                    if (threadRecord.ModelTypeString == "Batch")
                    {
                        if (recordType == ResultLogRecordTypes.ResultLogRecordType_PreBatch || recordType == ResultLogRecordTypes.ResultLogRecordType_BatchLoop)
                        {
                            uutArguments.SetValInterface("WaitBeforeProcessing", 1,
                                new WaitForOperations(mEngine, mTerminate, threadRecord.PendingChildSocketBeginOperations).ToPropertyObject());
                        }
                        else if (recordType == ResultLogRecordTypes.ResultLogRecordType_PreUUT)
                        {
                            if (threadRecord.ParentThreadRecord.PendingPreBatchOperation != null)
                                uutArguments.SetValInterface("WaitBeforeProcessing", 1,
                                    new WaitForOperations(mEngine, mTerminate, threadRecord.ParentThreadRecord.PendingPreBatchOperation).ToPropertyObject());
                        }
                    }

                    Notification beginUUTCompletionNotification = QueueOperation(threadRecord.Thread, threadRecord.WorkQueue, recordType.ToString(), uutArguments);
                    // PreBatch starts a new batch on the controller, so the previous batch's
                    // per-socket UUT-start and PostUUT lists are emptied, and this operation
                    // becomes the one that socket PreUUTs wait on.
                    if (recordType == ResultLogRecordTypes.ResultLogRecordType_PreBatch)
                    {
                        threadRecord.PendingBatchStartOperation = null;
                        threadRecord.PendingChildSocketUUTStartOperations.Clear();
                        threadRecord.PendingChildSocketPostUUTOperations.Clear();
                        threadRecord.PendingPreBatchOperation = new PendingOperation(threadRecord, beginUUTCompletionNotification, tsrRecord.RecordNumber, recordType);
                    }
                    else if ((recordType == ResultLogRecordTypes.ResultLogRecordType_UUTIteration) && threadRecord.ParentThreadRecord != null && threadRecord.IsBatch)
                    {
                        threadRecord.ParentThreadRecord.PendingChildSocketUUTStartOperations.Add(new PendingOperation(threadRecord, beginUUTCompletionNotification, tsrRecord.RecordNumber, recordType));
                    }
                    else if (recordType == ResultLogRecordTypes.ResultLogRecordType_BatchLoop)
                    {
                        // BatchLoop becomes the operation that socket UUTIterationEnds wait on.
                        // The child Begin list has been consumed as this operation's wait, so it
                        // is cleared.
                        threadRecord.PendingBatchStartOperation = new PendingOperation(threadRecord, beginUUTCompletionNotification, tsrRecord.RecordNumber, recordType);
                        threadRecord.PendingChildSocketBeginOperations.Clear();
                    }
                    switch (recordType)
                    {
                        case ResultLogRecordTypes.ResultLogRecordType_PreBatch:
                            ReportProgress(DeserializationProgressType.PreBatch, GetUUTSerialNumber(objects[5]));
                            break;
                        case ResultLogRecordTypes.ResultLogRecordType_PreUUT:
                            ReportProgress(DeserializationProgressType.PreUUT, 
                                GetUUTSerialNumber(objects[5]));
                            break;
                    }
                    break;

                case ResultLogRecordTypes.ResultLogRecordType_PostBatch:
                case ResultLogRecordTypes.ResultLogRecordType_PostUUT:
                case ResultLogRecordTypes.ResultLogRecordType_UUTIterationEnd:
                case ResultLogRecordTypes.ResultLogRecordType_BatchLoopEnd:
                    // For these records, objects[0] is the model data, objects[1] the UUT and
                    // objects[2] the UUT status. UUTIterationEnd without on-the-fly data also
                    // carries the results in objects[3].
                    threadRecord.ModelData = objects[0];
                    threadRecord.UpdateUUTAndBatchLoopIndicesForFileSplit(threadRecord.ModelData, objects[1]);
                    PropertyObject endUUTArguments = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                    endUUTArguments.SetPropertyObject("ModelPluginConfiguration", 513, modelPluginConfiguration);  // Ends with UUT Record
                    endUUTArguments.SetPropertyObject("ModelThreadType", 513, threadRecord.ModelThreadType);  // Ends with UUT Record
                    endUUTArguments.SetPropertyObject("ModelData", 513, threadRecord.ModelData);			 // Ends with UUT Record
                    endUUTArguments.SetPropertyObject("ProcessModelClientPath", 513, threadRecord.ProcessModelClientPath);	 // Ends with UUT Record
                    endUUTArguments.SetPropertyObject("StartDate", 513, threadRecord.StartDate);	 // Ends with UUT Record
                    endUUTArguments.SetPropertyObject("StartTime", 513, threadRecord.StartTime);	 // Ends with UUT Record
                    endUUTArguments.SetPropertyObject("UUT", 513, objects[1]);
                    endUUTArguments.SetPropertyObject("UUTStatus", 513, objects[2]);
                    PropertyObject uutResults = null;

                    // The UUT's results come either from the record or from the buffered
                    // on-the-fly results. When neither yields a tree, a "Data Missing" placeholder
                    // is used. The results are stored on the thread so PostUUT can reuse them.
                    if (recordType == ResultLogRecordTypes.ResultLogRecordType_UUTIterationEnd)
                    {
                        if (!mResultLog.OnTheFly)
                        {
                            uutResults = objects[3];
                        }
                        else
                        {
                            uutResults = BuildResultsTreeFromOTFResults(threadRecord.ExecutionRecord);
                        }
                        if (uutResults == null)
                            uutResults = CreateFakeResult(threadRecord);
                        threadRecord.Results = uutResults;
                    }
                    else if (recordType == ResultLogRecordTypes.ResultLogRecordType_PostUUT)
                    {
                        uutResults = threadRecord.Results;
                    }
                    else
                    {
                        //  For a BatchEnd the result tree for the overall batch is based on the combination of results from all the batch loops.
                        PropertyObject[] batchLoopResults = new PropertyObject[threadRecord.NumberOfSockets];
                        // A child's results are placed at its socket index. For example, with 4
                        // sockets and children on sockets 0, 1 and 3, socket 2 gets a placeholder.
                        // Every TestSockets entry then receives its MainSequenceResults, and the
                        // batch itself passes an empty reference as MainSequenceResult.
                        foreach (ThreadRecord child in threadRecord.ChildThreads)
                        {
                            batchLoopResults[child.SocketIndex] = child.Results;
                        }
                        for (int i = 0; i < threadRecord.NumberOfSockets; i++)
                        {
                            PropertyObject batchLoop = threadRecord.ModelData.GetPropertyObject("TestSockets", 0).GetPropertyObjectByOffset(i, 0);
                            if (batchLoopResults[i] == null)
                                batchLoopResults[i] = CreateFakeResult(threadRecord);
                            batchLoop.SetValInterface("MainSequenceResults", 0, batchLoopResults[i]);
                        }
                        uutResults = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Reference, false, String.Empty, 0);
                    }
                    endUUTArguments.SetPropertyObject("MainSequenceResult", 513, uutResults);

                    if (threadRecord.ModelTypeString == "Batch")
                    {
                        // BatchLoopEnd waits for the socket UUT-start operations recorded since
                        // the last PreBatch.
                        if (recordType == ResultLogRecordTypes.ResultLogRecordType_BatchLoopEnd)
                        {
                            endUUTArguments.SetValInterface("WaitBeforeProcessing", 1,
                                new WaitForOperations(mEngine, mTerminate, threadRecord.PendingChildSocketUUTStartOperations).ToPropertyObject());
                        }
                        else if (recordType == ResultLogRecordTypes.ResultLogRecordType_UUTIterationEnd)
                        {
                            //  Must wait for the UUT result to be fully processed before processing the BatchLoop result because
                            //  the evaluation context for the overall batch is defined by the BatchLoop result calculation.
                            WaitForOperations waitForOperations = new WaitForOperations(mEngine, mTerminate, threadRecord.ParentThreadRecord.PendingChildSocketUUTStartOperations);
                            if (threadRecord.ParentThreadRecord.PendingBatchStartOperation != null)
                                waitForOperations.Add(threadRecord.ParentThreadRecord.PendingBatchStartOperation);
                            endUUTArguments.SetValInterface("WaitBeforeProcessing", 1, waitForOperations.ToPropertyObject());
                        }
                        else if (recordType == ResultLogRecordTypes.ResultLogRecordType_PostBatch)
                        {
                            //  Must wait for all the children to calculate result because if a calculation fails, we need to abort the main sequence which
                            //  is relatively thread safe (wrt to children calcs happening).
                            endUUTArguments.SetValInterface("WaitBeforeProcessing", 1,
                                new WaitForOperations(mEngine, mTerminate, threadRecord.PendingChildSocketPostUUTOperations).ToPropertyObject());
                        }
                    }
                    Notification endUUTCompletionNotification = QueueOperation(threadRecord.Thread, threadRecord.WorkQueue, recordType.ToString(), endUUTArguments);

                    // Only PostBatch keeps its completion, which ReadFile waits on before
                    // restarting threads. A Batch socket's PostUUT is registered with its parent,
                    // so the parent's PostBatch can wait for it.
                    if (recordType != ResultLogRecordTypes.ResultLogRecordType_PostUUT)
                    {
                        if (recordType == ResultLogRecordTypes.ResultLogRecordType_PostBatch)
                        {
                            threadRecord.PendingPostBatchOperation = new PendingOperation(threadRecord, endUUTCompletionNotification, tsrRecord.RecordNumber, recordType);
                            ReportProgress(DeserializationProgressType.PostBatch, GetUUTSerialNumber(objects[1]));
                        }
                    }
                    else
                    {
                        ReportProgress(DeserializationProgressType.PostUUT, GetUUTSerialNumber(objects[1]));
                        if (threadRecord.IsTestSocket && threadRecord.ParentThreadRecord != null && threadRecord.ModelTypeString == "Batch")
                        {
                            threadRecord.ParentThreadRecord.PendingChildSocketPostUUTOperations.Add(new PendingOperation(threadRecord, endUUTCompletionNotification, tsrRecord.RecordNumber, recordType));
                        }
                    }
                    break;

                case ResultLogRecordTypes.ResultLogRecordType_OnTheFlyResult:
                    // objects[0] is the UUT, and objects[1] to objects[3] are parallel arrays of
                    // callback names, parent ids and results. Each result is appended to the
                    // execution's buffers together with the thread id of the record, for
                    // BuildResultsTreeFromOTFResults to link later.
                    PropertyObject uut = objects[0];
                    PropertyObject callbackNames = objects[1];
                    PropertyObject parentIdNumbers = objects[2];
                    PropertyObject results = objects[3];
                    int resultsCount = results.GetNumElements();
                    //  This is used to show progress while streaming with OTF data...
                    mTotalNumberOfOnTheFlyResults += resultsCount;
                    threadRecord.UpdateUUTAndBatchLoopIndicesForFileSplit(null, uut);
                    OTFResults otfResultRecord = executionRecord.OTFResults;
                    for (int index = 0; index < resultsCount; index++)
                    {
                        otfResultRecord.CallbackNames.Add(callbackNames.GetValStringByOffset(index, 0));
                        otfResultRecord.ParentIds.Add((int)parentIdNumbers.GetValNumberByOffset(index, 0));
                        otfResultRecord.Results.Add((PropertyObject)results.GetPropertyObjectByOffset(index, 0).GetValInterface("", 0));
                        otfResultRecord.ThreadIds.Add(threadRecord.ThreadId);
                    }
                    // Results are forwarded to the sequence only when the OnResultListBegin
                    // callback is enabled. No completion is kept, because nothing waits on this
                    // operation.
                    if (executionRecord.Execution.IsCallbackEnabled(CallbackTypes.CallbackType_OnResultListBegin))  // ResultList Begin is needed to build page one...
                    {
                        PropertyObject otfArguments = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                        otfArguments.SetPropertyObject("ModelPluginConfiguration", 513, modelPluginConfiguration);
                        otfArguments.SetPropertyObject("Results", 513, results);
                        otfArguments.SetPropertyObject("CallbackNames", 513, callbackNames);
                        otfArguments.SetPropertyObject("ParentIds", 513, parentIdNumbers);
                        otfArguments.SetPropertyObject("ModelThreadType", 513, threadRecord.ExecutionRecord.RootThreadRecord.ModelThreadType);
                        otfArguments.SetPropertyObject("ModelData", 513, threadRecord.ExecutionRecord.RootThreadRecord.ModelData);
                        otfArguments.SetPropertyObject("StartDate", 513, threadRecord.ExecutionRecord.RootThreadRecord.StartDate);
                        otfArguments.SetPropertyObject("StartTime", 513, threadRecord.ExecutionRecord.RootThreadRecord.StartTime);
                        otfArguments.SetPropertyObject("UUT", 513, uut);
                        QueueOperation(threadRecord.Thread, threadRecord.WorkQueue, recordType.ToString(), otfArguments);
                    }
                    ReportProgress(DeserializationProgressType.OTFResults, null);
                    break;

                default:
                    TSThrow.Throw(TSError.er_defective_object);
                    break;
            }
        }

        /// <summary>
        /// Converts a stored date and time to seconds relative to the engine's start time. Hours
        /// are taken modulo 24, so an hour value of 24 becomes 0 on the same day. If the engine
        /// started 1000 seconds after the epoch and the local time converts to 1012.5 seconds, the
        /// result is 12.5.
        /// </summary>
        private static double DateAndTime2TsStartTime(PropertyObject date, PropertyObject time, Engine engine)
        {
            int year = (int)date.GetValNumber("Year", 0);
            int month = (int)date.GetValNumber("Month", 0);
            int monthDay = (int)date.GetValNumber("MonthDay", 0);
            int hours = (int)time.GetValNumber("Hours", 0) % 24;
            int minutes = (int)time.GetValNumber("Minutes", 0);
            int seconds = (int)time.GetValNumber("Seconds", 0);
            double milliseconds = time.GetValNumber("Milliseconds", 0);
            DateTime localTime = new DateTime(year, month, monthDay, hours, minutes, seconds, DateTimeKind.Local).AddMilliseconds(milliseconds);
            return
              ((double)localTime.ToUniversalTime().Ticks - (double)EPOCH_1970_TICKS) / 1e7
              - engine.SecondsAtStartIn1970UniversalCoordinatedTime;
        }

        /// <summary>
        /// Template list built once and cloned for every new list.
        /// </summary>
        private PropertyObject mResultListTemplate = null;

        /// <summary>
        /// Each call returns a new clone of the template, so callers can resize and fill it without
        /// affecting other lists.
        /// </summary>
        private PropertyObject CreateEmptyResultList()
        {
            if (mResultListTemplate == null)
            {
                Sequence seq = mEngine.NewSequence();
                // Since the code to create a default result list calls data marshaling hooks in TestStand during a result processing thread, just use the main thread to create
                // the template value so that we don't have to repeatedly cross threads...
                mResultListTemplate = seq.Locals.GetPropertyObject("ResultList", 0).Clone("", 0);
            }
            return mResultListTemplate.Clone("", 0);
        }

        /// <summary>
        /// Returns the single element of a new one-element result list. CreateFakeResult fills that
        /// element.
        /// </summary>
        private PropertyObject CreateEmptyResult()
        {
            PropertyObject resultList = CreateEmptyResultList();
            resultList.SetNumElements(1, 0);
            return resultList.GetPropertyObjectByOffset(0, 0);
        }

        /// <summary>
        /// Links the execution's buffered on-the-fly results into a tree rooted at the execution's
        /// root thread. The buffers are then replaced with empty ones, so the next UUT starts from
        /// nothing. Returns null when nothing usable was buffered.
        /// </summary>
        private PropertyObject BuildResultsTreeFromOTFResults(ExecutionRecord executionRecord)
        {
            OTFResults otfResultRecord = executionRecord.OTFResults;
            LinkedResults linkedResults = LinkupOTFResults(otfResultRecord.CallbackNames, otfResultRecord.ParentIds, otfResultRecord.Results, otfResultRecord.ThreadIds);
            PropertyObject uutResults = ConvertToResultTree(executionRecord.RootThreadRecord.ThreadId, linkedResults);
            executionRecord.OTFResults = new OTFResults();
            return uutResults;
        }

        /// <summary>
        /// Writes each result's child lists into its TS.&lt;callback&gt;.ResultList property. It
        /// gives every thread a populated top-level list and places the lists of asynchronously
        /// called threads under their NI_Wait steps. Finally it returns the first top-level result
        /// of the root thread. Returns null when nothing was linked or the root thread has no
        /// results.
        /// </summary>
        private PropertyObject ConvertToResultTree(int rootThreadId, LinkedResults linkedResults)
        {
            if (linkedResults.ResultMap.Count == 0 && linkedResults.ThreadMap.Count == 0)
                return null;
            List<OTFResult> asyncCallResults = new List<OTFResult>();
            foreach (OTFResult otfResult in linkedResults.ResultMap.Values)
            {
                if (otfResult.ChildResultLists != null)
                {
                    foreach (KeyValuePair<string, OTFResultList> kvp in otfResult.ChildResultLists)
                    {
                        // A child list is attached only when the result already has a ResultList
                        // property at that path. Lists for callbacks without such a property are
                        // left out.
                        if (otfResult.Result.Exists("TS." + kvp.Key + ".ResultList", 0))
                        {
                            kvp.Value.PopulateTestStandResultList(CreateEmptyResultList());
                            otfResult.Result.SetPropertyObject("TS." + kvp.Key + ".ResultList", 1024, kvp.Value.TestStandResultList);
                            otfResult.Result.SetSubPropertyIndex("TS." + kvp.Key, 0, "ResultList", 0);
                        }
                    }
                }
                // An NI_Wait step in async mode with a SequenceCall result list marks the point
                // where an asynchronous call is collected. Its AsyncId is used below as the called
                // thread's id.
                if (otfResult.Result.Exists("AsyncId", 0)
                 && otfResult.Result.Exists("TS.StepType", 0)
                 && otfResult.Result.GetValString("TS.StepType", 0) == "NI_Wait"
                 && otfResult.Result.GetValBoolean("AsyncMode", 0)
                 && otfResult.Result.Exists("TS.SequenceCall.ResultList", 0))
                {
                    asyncCallResults.Add(otfResult);
                }
            }
            foreach (OTFThread otfThread in linkedResults.ThreadMap.Values)
            {
                if (otfThread.TopLevelResults == null)
                    otfThread.TopLevelResults = new OTFResultList();
                if (otfThread.TopLevelResults.TestStandResultList == null)
                    otfThread.TopLevelResults.PopulateTestStandResultList(CreateEmptyResultList());
            }
            foreach (OTFResult waitStepResult in asyncCallResults)
            {
                int asyncId = (int)waitStepResult.Result.GetValNumber("AsyncId", 0);
                // The AsyncId must be a thread id in ThreadMap, or the dictionary lookup throws.
                OTFThread originalAsyncCallThread = linkedResults.ThreadMap[asyncId];
                waitStepResult.Result.SetPropertyObject("TS.SequenceCall.ResultList", 1537, originalAsyncCallThread.TopLevelResults.TestStandResultList);
                waitStepResult.Result.SetFlags("TS.SequenceCall.ResultList", 1024, waitStepResult.Result.GetFlags("TS.SequenceCall.ResultList", 1024) | 33554432);
            }
            OTFThread rootThread = null;
            linkedResults.ThreadMap.TryGetValue(rootThreadId, out rootThread);
            if (rootThread != null)
            {
                PropertyObject topTestSocketResultList = rootThread.TopLevelResults.TestStandResultList;
                if (topTestSocketResultList != null)
                {
                    int numChildren = topTestSocketResultList.GetNumElements();
                    if (numChildren > 0)
                    {
                        if (numChildren != 1)
                        {
                            //Data integrity problem - There should be only one result at TestSockets.MainSequenceResults
                            ReportDataMissingOrInvalid();
                        }
                        // More than one top-level result on the root thread is reported as invalid
                        // data, but the first one is still used. A result still "Running" means
                        // the stream ended mid-UUT, so its status becomes "Data Missing".
                        PropertyObject topTestSocketResult = topTestSocketResultList.GetPropertyObjectByOffset(0, 0);
                        if (topTestSocketResult.Exists("Status", 0) && topTestSocketResult.GetValString("Status", 0) == "Running")
                            topTestSocketResult.SetValString("Status", 0, "Data Missing");
                        return topTestSocketResult;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The first pass groups results by TS.Id, skipping results that carry both TS.Provisional
        /// and TS.ThreadComplete. A later copy of an Id replaces the stored Result but keeps the
        /// first copy's parent, thread and callback name. The second pass attaches each result to
        /// its parent's per-callback child list or to its thread's top-level list.
        /// </summary>
        private LinkedResults LinkupOTFResults(List<string> callbackNames, List<int> parentIds, List<PropertyObject> results, List<int> threadIds)
        {
            LinkedResults linkedResults = new LinkedResults();
            int resultsCount = results.Count;
            for (int index = 0; index < resultsCount; index++)
            {
                int parentId = parentIds[index];
                int threadId = threadIds[index];
                string callbackName = callbackNames[index];
                PropertyObject result = results[index];
                if (!result.Exists("TS.Provisional", 0) || !result.Exists("TS.ThreadComplete", 0))
                {
                    int resultId = (int)result.GetValNumber("TS.Id", 0);
                    OTFThread otfThread;
                    if (!linkedResults.ThreadMap.ContainsKey(threadId))
                    {
                        otfThread = new OTFThread();
                        otfThread.Id = threadId;
                        linkedResults.ThreadMap.Add(threadId, otfThread);
                    }
                    else
                    {
                        otfThread = linkedResults.ThreadMap[threadId];
                    }
                    OTFResult otfResult;
                    if (!linkedResults.ResultMap.TryGetValue(resultId, out otfResult))
                    {
                        otfResult = new OTFResult();
                        otfResult.Id = resultId;
                        otfResult.ThreadId = threadId;
                        otfResult.ParentId = parentId;
                        otfResult.Result = result;
                        otfResult.CallbackName = callbackName;
                        linkedResults.ResultMap.Add(resultId, otfResult);
                    }
                    else
                    {
                        otfResult.Result = result;
                    }
                }
            }
            foreach (OTFResult otfResult in linkedResults.ResultMap.Values)
            {
                int parentId = otfResult.ParentId;
                int childThreadId = otfResult.ThreadId;
                string callbackName = otfResult.CallbackName;
                PropertyObject result = otfResult.Result;
                int resultId = otfResult.Id;
                OTFThread otfThread = linkedResults.ThreadMap[childThreadId];
                OTFResult parentResult = null;
                // A positive parent id whose result was never received is rewritten to minus the
                // result's own thread id, so the result becomes a top-level result of its thread
                // instead of being lost. A parent id of zero attaches the result nowhere.
                if (parentId > 0 && !linkedResults.ResultMap.TryGetValue(parentId, out parentResult))  // Avoid temporary incomplete result...
                    parentId = -childThreadId;
                if (parentId < 0)// Thread root step result...
                {
                    int threadId = Math.Abs(parentId);
                    OTFThread parentThread = linkedResults.ThreadMap[threadId];
                    if (parentThread.TopLevelResults == null)
                        parentThread.TopLevelResults = new OTFResultList();
                    parentThread.TopLevelResults.Add(otfResult);
                }
                else if (parentId > 0)// Seq CAL result...
                {
                    if (parentResult.ChildResultLists == null)
                        parentResult.ChildResultLists = new Dictionary<string, OTFResultList>();
                    OTFResultList iterationResultsList;
                    if (!parentResult.ChildResultLists.TryGetValue(callbackName, out iterationResultsList))
                    {
                        iterationResultsList = new OTFResultList();
                        parentResult.ChildResultLists.Add(callbackName, iterationResultsList);
                    }
                    iterationResultsList.Add(otfResult);
                    // When the parent step runs on another thread, the child list also becomes the
                    // called thread's top-level list. Example: result 5 in thread 7 with parent 2
                    // in thread 3 goes into result 2's list, and thread 7's TopLevelResults is
                    // that same list.
                    if (parentResult.ThreadId != childThreadId)  // Async Seq CAL actual start of called thread..(which has always begun by now..)
                    {
                        otfThread.TopLevelResults = iterationResultsList;
                    }
                }
            }
            return linkedResults;
        }

        /// <summary>
        /// Maps each opening record type to its closing type and each closing type back to its
        /// opening type. The exception is Begin: it maps to End, but End falls to the default and
        /// returns End. Other types return themselves.
        /// </summary>
        private ResultLogRecordTypes MatchingResultLogRecordType(ResultLogRecordTypes resultLogRecordType)
        {
            switch (resultLogRecordType)
            {
                case ResultLogRecordTypes.ResultLogRecordType_BatchLoop:
                    return ResultLogRecordTypes.ResultLogRecordType_BatchLoopEnd;
                
                case ResultLogRecordTypes.ResultLogRecordType_Begin:
                    return ResultLogRecordTypes.ResultLogRecordType_End;
                
                case ResultLogRecordTypes.ResultLogRecordType_PreBatch:
                    return ResultLogRecordTypes.ResultLogRecordType_PostBatch;
               
                case ResultLogRecordTypes.ResultLogRecordType_PreUUT:
                    return ResultLogRecordTypes.ResultLogRecordType_PostUUT;
                
                case ResultLogRecordTypes.ResultLogRecordType_UUTIteration:
                    return ResultLogRecordTypes.ResultLogRecordType_UUTIterationEnd;
                
                case ResultLogRecordTypes.ResultLogRecordType_PostUUT:
                    return ResultLogRecordTypes.ResultLogRecordType_PreUUT;
                
                case ResultLogRecordTypes.ResultLogRecordType_PostBatch:
                    return ResultLogRecordTypes.ResultLogRecordType_PreBatch;
                
                case ResultLogRecordTypes.ResultLogRecordType_UUTIterationEnd:
                    return ResultLogRecordTypes.ResultLogRecordType_UUTIteration;
                
                case ResultLogRecordTypes.ResultLogRecordType_BatchLoopEnd:
                    return ResultLogRecordTypes.ResultLogRecordType_BatchLoop;
                
                default:
                    return resultLogRecordType;
            
            }
        }

        /// <summary>
        /// Opens the existing file for reading and writing with a share mode of zero. Under Win32
        /// rules that fails while any other handle to the file is open, so success means no other
        /// process has the file open. Any exception counts as not ready, and the handle is closed
        /// in every case.
        /// </summary>
        private bool IsReadyToProcess(string path)
        {
            bool fileOpenSucceeded = false;
            IntPtr handle = Win32.INVALID_HANDLE_VALUE;
            try
            {
                Win32.FileAccess dwDesiredAccess = Win32.FileAccess.GenericWrite | Win32.FileAccess.GenericRead;
                Win32.FileShare dwShareMode = 0;
                Win32.CreationDisposition dwCreationDisposition = Win32.CreationDisposition.OpenExisting;
                Win32.FileAttributes dwFlagsAndAttributes = Win32.FileAttributes.Normal;
                handle = Win32Wrap.CreateFileW_Long(path, dwDesiredAccess, dwShareMode, IntPtr.Zero, dwCreationDisposition, dwFlagsAndAttributes, IntPtr.Zero);
                fileOpenSucceeded = (handle != Win32.INVALID_HANDLE_VALUE);
            }
            catch
            {
            }
            finally
            {
                Win32Wrap.CloseHandle(handle);
                handle = Win32.INVALID_HANDLE_VALUE;
            }
            return fileOpenSucceeded;
        }

        /// <summary>
        /// Repeatedly asks the thread for its next synthesized record and processes it, until the
        /// thread has none left.
        /// </summary>
        private void ProcessAllMissingRecords(Queue rootWorkQueue, PropertyObject modelPluginConfiguration, ThreadRecord threadRecord)
        {
            // Handle any missing records for this thread...
            TSRRecord missingRecord = null;
            do
            {
                missingRecord = threadRecord.GetMissingRecord(mEngine, this);
                if (missingRecord != null)
                    ProcessRecord(modelPluginConfiguration, missingRecord);
            }
            while (missingRecord != null);
        }

        /// <summary>
        /// Decides whether a synthesized record must go before fileRecord. The file record's own
        /// order is computed only for batch threads or End records; otherwise it keeps
        /// Int32.MaxValue and any pending missing record goes first. The thread with the lowest
        /// order wins, and on a tie the first one found wins. Returns null when the file record's
        /// order is not greater than that lowest order. At end of file (null), any pending missing
        /// record is returned.
        /// </summary>
        private TSRRecord GetNextMissingRecord(TSRRecord fileRecord)
        {
            int fileRecordMissingOrder = Int32.MaxValue;
            if (fileRecord != null)
            {
                if (fileRecord.ThreadRecord.IsBatch || fileRecord.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_End)
                {
                    fileRecordMissingOrder = ThreadRecord.GetMissingRecordOrder(fileRecord.ResultLogRecordType, fileRecord.ThreadRecord.IsController);
                }
            }
            ThreadRecord appropriateThreadRecord = null;
            int lowestOrder = Int32.MaxValue;
            foreach (ThreadRecord threadRecord in mThreads.Values)
            {
                if (threadRecord.FirstMissingRecordType() != ResultLogRecordTypes.ResultLogRecordType_Undefined)
                {
                    int order = threadRecord.GetMissingRecordOrder(fileRecord);
                    if (order < lowestOrder)
                    {
                        lowestOrder = order;
                        appropriateThreadRecord = threadRecord;
                    }
                }
            }
            if (fileRecord != null && fileRecordMissingOrder <= lowestOrder)
            {
                return null;
            }
            else if (appropriateThreadRecord != null)
            {
                return appropriateThreadRecord.GetMissingRecord(mEngine, this);
            }
            return null;
        }

        /// <summary>
        /// Main playback loop. Each pass takes a parked file record or reads the next usable one,
        /// lets GetNextMissingRecord place a synthesized record ahead of it, and processes one
        /// record. The finally block always asks every thread to exit and waits for all executions
        /// and threads, so the processing sequences can finish their work.
        /// </summary>
        void ReadFile()
        {
            SequenceFile resultSerializerModule = null;
            Queue rootWorkQueue = null;
            try
            {
                // A file that was not closed when written may end early, so playback continues but
                // reports the data as missing or invalid.
                if (!mResultLog.ClosedWhenWritten)
                {
                    // Since this file is still being written, just attempt to process what is there...
                    ReportDataMissingOrInvalid();
                }
                CheckForTermination();
                // Use client process model and then qualified relative paths in relation to it...
                if (mProcessModelClientPath != null && mProcessModelClientPath.Length > 0)
                {
                    mProcessModelClient = mEngine.GetSequenceFileEx(
                        mProcessModelClientPath,
                        107,
                        TypeConflictHandlerTypes.ConflictHandler_Prompt);
                }
                resultSerializerModule = mEngine.GetSequenceFileEx(
                    "NI_OfflineResultsGenerator.seq",
                    107,
                    TypeConflictHandlerTypes.ConflictHandler_Prompt);
                PropertyObject modelPluginConfiguration = LoadModelPluginConfiguration();
                bool swappedToAdapter;
                rootWorkQueue = mSyncManager.CreateQueue("", -1, out swappedToAdapter);
                PropertyObject controllerIdentificationInfo = mEngine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);
                controllerIdentificationInfo.SetPropertyObject("ModelPluginConfiguration", 513, modelPluginConfiguration);
                controllerIdentificationInfo.SetValInterface("WorkQueue", 1, rootWorkQueue);
                controllerIdentificationInfo.SetValNumber("NumberOfSockets", 1, 1);
                controllerIdentificationInfo.SetValNumber("SocketIndex", 1, 1);
                CheckForTermination();
                // Load Configuration runs first, so its execution id serves as this playback's
                // instance id in the completion UI message.
                mInstanceId = mConfigurationExecutionId;
                bool eof = false;
                // Order of reading new records and missing records should be generator-then-main sequence.  Do not change order unless you know what you are doing.
                TSRRecord pendingFileRecord = null;
                TSRRecord lastProcessedRecord = null;
                while (true)
                {
                    ResultLogRecordTypes resultLogRecordType = ResultLogRecordTypes.ResultLogRecordType_Undefined;
                    int threadId = 0;
                    int executionId = 0;
                    PropertyObject[] objects = null;
                    CheckForTermination();
                    TSRRecord newFileRecord = null;
                    if (pendingFileRecord != null)
                    {
                        newFileRecord = pendingFileRecord;
                        pendingFileRecord = null;
                    }
                    else
                    {
                        while (!eof && newFileRecord == null)
                        {
                            do
                            {
                                try
                                {
                                    // ReadNextRecord returning false means end of file. Records of
                                    // the Unknown type are skipped by the loop around it.
                                    eof = !mResultLog.ReadNextRecord(out resultLogRecordType, out executionId, out threadId, out objects);
                                }
                                catch (COMException ex)
                                {
                                    // A defective record ends reading as if the file ended, and
                                    // the loss is reported. A duplicate type name sets
                                    // TypeConflict and is rethrown, as is any other COM error.
                                    if (ex.ErrorCode == (int)TSError.er_defective_object)
                                    {
                                        ReportDataMissingOrInvalid();
                                        eof = true;
                                    }
                                    else if (ex.ErrorCode == (int)TSError.er_non_unique_name)
                                    {
                                        TypeConflict = true;
                                        throw;
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                            while (!eof && resultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_Unknown);
                            if (!eof)
                            {
                                newFileRecord = new TSRRecord(resultLogRecordType, objects, this, threadId, executionId, false);
                                // A false return means the record was deferred to a later restart
                                // opportunity and must not be processed now.
                                if (DetermineThreadAndExecutionForTSRRecord(rootWorkQueue, resultSerializerModule, modelPluginConfiguration, newFileRecord))
                                {
                                    if (mRecordsDeferredToNextRestartOpportunity.Count > 0)
                                    {
                                        // Handle deferred actions immediately if we are certainly ready for it:
                                        // The next record begins a new batch, or is the end record of the controller.
                                        // This is necessary to avoid deadlock.
                                        if (    
									               (lastProcessedRecord != null && lastProcessedRecord.ResultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PreBatch) 
									            || (resultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_End && newFileRecord.ThreadRecord.IsController)
                                        )
                                        {
                                            //All threads are known to be stopped now, so it is safe to restart them.
                                            WaitForOperation(lastProcessedRecord.ThreadRecord.PendingPostBatchOperation);
                                            RestartHandling = RestartHandling.Immediate;
                                            mThreadsWaitingToRestart.Clear();
                                            List<TSRRecord> recordsReadyToRestart = mRecordsDeferredToNextRestartOpportunity;
                                            mRecordsDeferredToNextRestartOpportunity = new List<TSRRecord>();
                                            foreach (TSRRecord record in recordsReadyToRestart)
                                            {
                                                DetermineThreadAndExecutionForTSRRecord(rootWorkQueue, resultSerializerModule, modelPluginConfiguration, record);
                                                ProcessRecord(modelPluginConfiguration, record);
                                            }
                                        }
                                    }

                                    if (resultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_End)
                                    {
                                        // If the thread still has missing records other than End,
                                        // the file End record is dropped. The thread's pending
                                        // missing records are then processed through
                                        // GetNextMissingRecord.
                                        newFileRecord.ThreadRecord.OutOfData = true; // This is the last record in the thread's stream, so queue it for restart/reuse
                                        if (newFileRecord.ThreadRecord.MissingRecordOtherThanEnd())
                                            newFileRecord = null;
                                    }
                                    else if (resultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PostBatch)
                                    {
                                        // PostBatch marks every child socket as out of data for
                                        // the current batch, and the next PreBatch clears that
                                        // mark again.
                                        foreach (ThreadRecord child in newFileRecord.ThreadRecord.ChildThreads)
                                            child.OutOfBatchData = true;
                                    }
                                    else if (resultLogRecordType == ResultLogRecordTypes.ResultLogRecordType_PreBatch)
                                    {
                                        foreach (ThreadRecord child in newFileRecord.ThreadRecord.ChildThreads)
                                            child.OutOfBatchData = false;
                                    }
                                }
                                else
                                {
                                    newFileRecord = null; //Do not process record immediately
                                }
                            }
                            if (eof)
                            {
                                //We're done so don't restart any new threads
                                foreach (ThreadRecord threadRecord in mThreads.Values)
                                {
                                    // At end of file every thread is marked out of data, so
                                    // GetNextMissingRecord can drain their remaining missing
                                    // records before the loop ends.
                                    threadRecord.OutOfData = true;
                                }
                            }
                        }
                    }

                    TSRRecord nextMissingRecord = GetNextMissingRecord(newFileRecord);
                    if (nextMissingRecord != null)  // If there is a missing record, it always comes before a file record...
                    {
                        ReportDataMissingOrInvalid();
                        // The file record is parked and processed on a later pass, so synthesized
                        // records always go before it.
                        pendingFileRecord = newFileRecord;
                        newFileRecord = nextMissingRecord;
                    }
                    if (newFileRecord == null)
                        break;  // No more records left to process...
                    ProcessRecord(modelPluginConfiguration, newFileRecord);
                    lastProcessedRecord = newFileRecord;
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
            finally
            {
                // If some thread was aborted before completing its execution, 
                // TestStand execution (the Process Serialized Result sequence)
                // will proceed even if we wait.... Our results will be partial
                // but there is no way to identify completion time.
                //
                // Since threads are now probably all done, set their exit requests (if we didn't on the main thread shut down because of the abnormal exit)
                string errorMessages = null;
                // Threads that never got an End record still get an Exit, or the waits below would
                // not return.
                foreach (ThreadRecord extraThreadRecord in mThreads.Values)
                {
                    RequestThreadExit(extraThreadRecord);
                }
                if (resultSerializerModule != null)
                    mEngine.ReleaseSequenceFileEx(resultSerializerModule);
                if (mProcessModelClient != null)
                    mEngine.ReleaseSequenceFileEx(mProcessModelClient);
                // And wait on the result serializer module, which will wait for all the other test socket result processing to complete...
                foreach (ExecutionRecord executionRecord in mExecutions.Values)
                {
                    Execution execution = executionRecord.Execution;
                    // Waits without a timeout. Only the first error message found, from executions
                    // first and then threads, is kept.
                    execution.WaitForEndEx(-1, true);
                    if (errorMessages == null)
                        errorMessages = GetErrorString(execution);
                }
                foreach (ThreadRecord threadRecord in mThreads.Values)
                {
                    Thread thread = threadRecord.Thread;
                    thread.WaitForEnd(-1, true);
                    if (errorMessages == null)
                        errorMessages = GetErrorString(thread);
                }
                // Goes through the Exception setter, so it is ignored if an earlier exception was
                // already stored.
                if (errorMessages != null)  // TestStand execution code does not detect thread errors generated by our execution... But we'll catch it while we wait for thread exit...
                    Exception = new Exception(errorMessages);
            }
        }

        /// <summary>
        /// Returns the execution's Result.Error.Msg when Result.Error.Occurred exists and is true,
        /// otherwise null.
        /// </summary>
        private static string GetErrorString(Execution execution)
        {
            PropertyObject executionObject = execution.AsPropertyObject();  // Does not need to be cloned because we don't modify it.
            if (executionObject.Exists("Result.Error.Occurred", 0) && executionObject.GetValBoolean("Result.Error.Occurred", 0))
                return executionObject.GetValString("Result.Error.Msg", 0);
            return null;
        }

        /// <summary>
        /// Same test as for executions, applied to a single thread's Result.Error.
        /// </summary>
        private static string GetErrorString(Thread thread)
        {
            PropertyObject threadObject = thread.AsPropertyObject(); // Does not need to be cloned because we don't modify it.
            if (threadObject.Exists("Result.Error.Occurred", 0) && threadObject.GetValBoolean("Result.Error.Occurred", 0))
                return threadObject.GetValString("Result.Error.Msg", 0);
            return null;
        }

        /// <summary>
        /// Releases one holder's share under lock(this) and disposes when the last share is
        /// released. Deserialize uses the same lock to add the playback thread's share.
        /// </summary>
        public void CountedDispose()
        {
            lock (this)
            {
                disposeCount--;
                if (disposeCount == 0)
                {
                    Dispose();
                }
            }
        }

        // Implement IDisposable. 
        // Do not make this method virtual. 
        // A derived class should not be able to override this method. 
        public void Dispose()
        {
            // Disposes immediately, whatever disposeCount holds. CountedDispose is the path that
            // waits for both the owner and the playback thread.
            Dispose(true);
            // This object will be cleaned up by the Dispose method. 
            // Therefore, you should call GC.SupressFinalize to 
            // take this object off the finalization queue 
            // and prevent finalization code for this object 
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only once, guarded by alreadyDisposed. It releases the result log COM object
        /// explicitly and drops the other TestStand and .NET references. After this, methods that
        /// use the dropped fields cannot run.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            // Check to see if Dispose has already been called.
            if (!alreadyDisposed)
            {
                // Release references to any TestStand object. Each of these .NET references to a TestStand interface
                // will dispose of the corresponding COM object when no other references exist...  There are memory
                // implications to this no matter what, so garbage collection or explicit disposal is wise...
                mEngine = null;
                // The result log is the only reference released through Marshal.ReleaseComObject.
                // The others are just set to null for the garbage collector.
                if (Marshal.IsComObject(mResultLog))
                    Marshal.ReleaseComObject(mResultLog);
                mResultLog = null;
                mSyncManager = null;
                mProcessModelClient = null;
                mParentExecution = null;
                mParentExecutionTerminationMonitor = null;

                // Release references to any .NET class.
                mPlaybackThread = null;
                mExecutions = null;
                mRealExecutionIds = null;
                mThreads = null;
                mThreadsWaitingToRestart = null;
                mProgressDelegate = null;
                mRecordsDeferredToNextRestartOpportunity = null;
                
                // Note that this is disposed.
                alreadyDisposed = true;
            }
        }
    }
}
