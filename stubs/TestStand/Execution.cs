// Stand-in for TestStand's executions, threads and sequence files: executions and threads run on .NET
// threads, and the engine's own sequence files that the utility calls are built in by file name.
// Written from the utility's calls; not NI's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NationalInstruments.TestStand.Utility;
using TSSyncLib;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum PropertyObjectFileTypes { FileType_SequenceFile, FileType_GenericFile }

    public class PropertyObjectFile
    {
        public PropertyObjectFileTypes FileType { get; internal set; }
    }

    public class SequenceFile
    {
        internal int LoadCount;

        internal SequenceFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public bool SequenceNameExists(string sequenceName)
        {
            // Only the built-in table is consulted, so a sequence file from disk has no sequences
            // in this stub, whereas TestStand looks in the loaded file.
            return BuiltInSequences.Sequences(Path).ContainsKey(sequenceName);
        }
    }

    public class Sequence
    {
        public PropertyObject Locals { get; private set; }

        internal Sequence()
        {
            Locals = new PropertyObject(PropertyValueTypes.PropValType_Container);
            Locals.SetPropertyObject("ResultList", 1, new PropertyObject(PropertyValueTypes.PropValType_Container, true));
        }
    }

    public class Step
    {
        readonly PropertyObject mObject;

        internal Step(PropertyObject stepObject)
        {
            mObject = stepObject;
        }

        public PropertyObject AsPropertyObject()
        {
            return mObject;
        }
    }

    public class SequenceContext
    {
        readonly string mRunTimeError;
        readonly int mCode;

        internal SequenceContext(Step step, string runTimeError, int code)
        {
            Step = step;
            mRunTimeError = runTimeError;
            mCode = code;
        }

        public Step Step { get; private set; }

        public void GetRunTimeErrorMessageEx(out string message, out string errorCode, out string messageWithErrorCode)
        {
            message = mRunTimeError;
            errorCode = mCode.ToString();
            messageWithErrorCode = message + " [Error Code: " + errorCode + "]";
        }
    }

    internal static class Errors
    {
        // An object whose Result.Error says what went wrong.
        internal static PropertyObject NewObject()
        {
            PropertyObject errorHolder = new PropertyObject(PropertyValueTypes.PropValType_Container);
            Set(errorHolder, false, 0, string.Empty);
            return errorHolder;
        }

        internal static void Set(PropertyObject errorHolder, bool occurred, int code, string message)
        {
            errorHolder.SetValBoolean("Result.Error.Occurred", 1, occurred);
            errorHolder.SetValNumber("Result.Error.Code", 1, code);
            errorHolder.SetValString("Result.Error.Msg", 1, message);
        }
    }

    public class Execution
    {
        readonly SequenceFile mRunFrom;
        readonly string mSequenceName;
        readonly List<Thread> mThreads = new List<Thread>();
        PropertyObject mObject;
        ManualResetEvent mResumed;
        volatile bool mTerminated;

        internal Execution(SequenceFile clientFile, SequenceFile runFrom, string sequenceName, int typeMask, PropertyObject arguments)
        {
            Id = EngineState.NewId();
            ClientFile = clientFile;
            ModelSequenceFilePath = runFrom == clientFile ? string.Empty : runFrom.Path;
            TypeMask = typeMask;
            mRunFrom = runFrom;
            mSequenceName = sequenceName;
            Start(arguments);
        }

        public int Id { get; private set; }
        public int TypeMask { get; private set; }
        public SequenceFile ClientFile { get; private set; }
        public string ModelSequenceFilePath { get; private set; }
        /// <summary>
        /// This is only stored. In this stub a run-time error always ends the thread and posts a
        /// break message, whereas TestStand acts on this option, for example continuing under
        /// RTEOption_Continue.
        /// </summary>
        public RTEOptions RTEOptionForThisExecution { get; set; }

        public PropertyObject ErrorObject
        {
            get { return mObject.GetPropertyObject("Result.Error", 0); }
        }

        // Bit 4 of the type mask starts the execution suspended until Resume.
        void Start(PropertyObject arguments)
        {
            mObject = Errors.NewObject();
            mResumed = new ManualResetEvent((TypeMask & 4) == 0);
            lock (mThreads)
            {
                mThreads.Clear();
                AddThread(BuiltInSequences.Sequences(mRunFrom.Path)[mSequenceName], arguments);
            }
        }

        internal Thread AddThread(Action<Thread, PropertyObject> body, PropertyObject arguments)
        {
            Thread thread = new Thread(this, mResumed, body, arguments);
            lock (mThreads)
                mThreads.Add(thread);
            return thread;
        }

        internal void SetError(TSError code, string message)
        {
            Errors.Set(mObject, true, (int)code, message);
        }

        public PropertyObject AsPropertyObject()
        {
            return mObject;
        }

        public Thread GetThread(int index)
        {
            lock (mThreads)
                return mThreads[index];
        }

        public void Resume()
        {
            mResumed.Set();
        }

        public void Terminate()
        {
            // This only sets the flag that GetTerminationMonitorStatus reports, and running
            // threads are not stopped, whereas TestStand terminates the execution.
            mTerminated = true;
        }

        // The execution ends when all of its threads, including those started while waiting, have ended.
        public bool WaitForEndEx(int millisecondTimeout, bool processWindowsMsgs)
        {
            // processWindowsMsgs is ignored, so no Windows messages are processed while waiting
            // here, unlike TestStand.
            DateTime deadline = millisecondTimeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(millisecondTimeout);
            Thread running;
            while ((running = RunningThread()) != null)
            {
                int remaining = deadline == DateTime.MaxValue ? -1 : (int)Math.Max(0, (deadline - DateTime.Now).TotalMilliseconds);
                if (!running.WaitForEnd(remaining, processWindowsMsgs))
                    return false;
            }
            return true;
        }

        Thread RunningThread()
        {
            lock (mThreads)
                return mThreads.FirstOrDefault(thread => !thread.WaitForEnd(0, false));
        }

        public void RestartWithNewArguments(int options, PropertyObject newArguments)
        {
            WaitForEndEx(-1, false);
            Start(newArguments);
        }

        public PropertyObject InitTerminationMonitor()
        {
            return new PropertyObject(PropertyValueTypes.PropValType_Container);
        }

        public bool GetTerminationMonitorStatus(PropertyObject terminationMonitorData, object sequenceContext)
        {
            // Both arguments are ignored, and the result says only whether Terminate has been
            // called.
            return mTerminated;
        }

        public bool IsCallbackEnabled(CallbackTypes callback)
        {
            // The callback argument is ignored: the result is true only when running from the
            // results generator file, whereas TestStand checks the named callback.
            return BuiltInSequences.HandlesOnTheFlyResults(mRunFrom.Path);
        }
    }

    public class Thread
    {
        readonly ManualResetEvent mEnded = new ManualResetEvent(false);
        readonly PropertyObject mObject = Errors.NewObject();
        SequenceContext mContext;
        internal string StepName = string.Empty;

        internal Thread(Execution execution, ManualResetEvent resumed, Action<Thread, PropertyObject> body, PropertyObject arguments)
        {
            Execution = execution;
            new System.Threading.Thread(() =>
            {
                try
                {
                    resumed.WaitOne();
                    body(this, arguments);
                }
                catch (Exception ex)
                {
                    RunTimeError(ex);
                }
                finally
                {
                    mEnded.Set();
                }
            }) { IsBackground = true, Name = "TestStand thread of execution " + execution.Id }.Start();
        }

        public Execution Execution { get; private set; }
        /// <summary>
        /// This is only stored, so setting it suspends nothing, whereas TestStand suspends or
        /// resumes the thread.
        /// </summary>
        public bool ExternallySuspended { get; set; }

        // A step that fails sets the thread's error and breaks on a run-time error; the thread then ends.
        void RunTimeError(Exception ex)
        {
            int code = ex is COMException ? ((COMException)ex).ErrorCode : (int)TSError.er_system_exception;
            Errors.Set(mObject, true, code, ex.Message);
            PropertyObject step = Errors.NewObject();
            Errors.Set(step, true, code, ex.Message);
            mContext = new SequenceContext(new Step(step), "Run-time error in step '" + StepName + "' of thread of execution " + Execution.Id + ".", code);
            new EngineClass().PostUIMessageEx(Execution, this, UIMessageCodes.UIMsg_BreakOnRunTimeError, code, ex.Message, null, true);
        }

        public bool WaitForEnd(int millisecondTimeout, bool processWindowsMsgs)
        {
            // processWindowsMsgs is ignored here as well.
            return mEnded.WaitOne(millisecondTimeout);
        }

        public PropertyObject AsPropertyObject()
        {
            return mObject;
        }

        public SequenceContext GetSequenceContext(int callStackIndex, out int frameId)
        {
            // callStackIndex is ignored and frameId is always 0. The result is null until a
            // run-time error has set the context, whereas TestStand returns the context of the
            // requested frame.
            frameId = 0;
            return mContext;
        }
    }

    // The engine's own sequence files that the utility runs, by file name.
    internal static class BuiltInSequences
    {
        const string ResultsGenerator = "NI_OfflineResultsGenerator.seq";
        static readonly object sInfoFileLock = new object();
        /// <summary>
        /// The configuration dialog sequence has an empty body in this stub, so running it shows
        /// nothing, whereas TestStand opens its result processing configuration dialog.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, Action<Thread, PropertyObject>>> sFiles =
            new Dictionary<string, Dictionary<string, Action<Thread, PropertyObject>>>(StringComparer.OrdinalIgnoreCase)
            {
                { "ModelSupport.seq", new Dictionary<string, Action<Thread, PropertyObject>>
                    {
                        { "Load Configuration", LoadConfiguration },
                        { "DisplayResultProcessingConfigurationDialog", (thread, arguments) => { } }
                    } },
                { ResultsGenerator, new Dictionary<string, Action<Thread, PropertyObject>> { { "Process Serialized Results", ProcessSerializedResults } } }
            };

        internal static bool IsBuiltIn(string path)
        {
            return sFiles.ContainsKey(Path.GetFileName(path));
        }

        internal static Dictionary<string, Action<Thread, PropertyObject>> Sequences(string path)
        {
            Dictionary<string, Action<Thread, PropertyObject>> sequences;
            return sFiles.TryGetValue(Path.GetFileName(path), out sequences) ? sequences : new Dictionary<string, Action<Thread, PropertyObject>>();
        }

        internal static bool HandlesOnTheFlyResults(string path)
        {
            return Path.GetFileName(path).Equals(ResultsGenerator, StringComparison.OrdinalIgnoreCase);
        }

        // Fills ModelPluginConfiguration for the named configuration set, or sets the execution's error.
        static void LoadConfiguration(Thread thread, PropertyObject arguments)
        {
            string name = arguments.GetValString("ModelPluginConfigurationName", 0);
            PropertyObject configurationSet = ManagedModelSupport.NativeMethodsWrap.ReadConfigurationSets()
                .FirstOrDefault(set => set.GetValString("Name", 0) == name);
            if (configurationSet == null)
            {
                thread.Execution.SetError(TSError.er_configuration_not_found, "The configuration set '" + name + "' does not exist.");
                return;
            }
            PropertyObject configuration = arguments.GetPropertyObject("ModelPluginConfiguration", 0);
            configuration.SetValString("Name", 1, name);
            configuration.SetValString("GUID", 1, configurationSet.GetValString("GUID", 0));
            configuration.SetValString("ResultsFilePath", 1, ((ResultLog)arguments.GetValInterface("OfflineProcessingResultLog", 0)).Path);
        }

        // Each thread takes an operation name, its arguments and its completion notification from its work queue.
        static void ProcessSerializedResults(Thread thread, PropertyObject arguments)
        {
            Queue workQueue = (Queue)arguments.GetValInterface("WorkQueue", 0);
            while (true)
            {
                thread.StepName = workQueue.Dequeue().GetValString("", 0);
                PropertyObject operationArguments = workQueue.Dequeue();
                Notification completion = (Notification)workQueue.Dequeue().GetValInterface("", 0);
                WaitBeforeProcessing(operationArguments);
                object result = null;
                ResultLogRecordTypes recordType = ResultLogRecordTypes.ResultLogRecordType_None;
                if (thread.StepName == "NewThread")
                    result = thread.Execution.AddThread(ProcessSerializedResults, operationArguments);
                else if (thread.StepName != "Exit" && !Enum.TryParse(thread.StepName, out recordType))
                    throw EngineState.Error(TSError.er_InvalidParameter, "Unknown operation '" + thread.StepName + "'.");
                if (recordType == ResultLogRecordTypes.ResultLogRecordType_PostUUT)
                    WriteReport(thread, operationArguments);
                completion.Set(result);
                if (thread.StepName == "Exit")
                    return;
            }
        }

        // Waits until each operation it names has completed, its thread has ended, or playback is terminated.
        static void WaitBeforeProcessing(PropertyObject operationArguments)
        {
            if (!operationArguments.Exists("WaitBeforeProcessing", 0))
                return;
            PropertyObject operations = (PropertyObject)operationArguments.GetValInterface("WaitBeforeProcessing", 0);
            for (int index = 0; index < operations.GetNumElements(); index++)
            {
                PropertyObject operation = operations.GetPropertyObjectByOffset(index, 0);
                Notification notification = (Notification)operation.GetValInterface("Notification", 0);
                Thread thread = (Thread)operation.GetValInterface("Thread", 0);
                PropertyObject terminateFlag = (PropertyObject)operation.GetValInterface("TerminateFlag", 0);
                WaitResult waitResult;
                do
                    notification.Wait(null, 0.02, null, false, out waitResult);
                while (waitResult != WaitResult.WAIT_SUCCESS && !thread.WaitForEnd(0, false) && !terminateFlag.GetValBoolean("", 0));
            }
        }

        // The engine's result processing at PostUUT: a plain text report of the UUT in $TESTSTAND_DIR/Reports,
        // its path appended to the results file's .tsrinfo and posted as UIMsg_DisplayReport.
        static void WriteReport(Thread thread, PropertyObject arguments)
        {
            PropertyObject configuration = arguments.GetPropertyObject("ModelPluginConfiguration", 0);
            string resultsFile = configuration.GetValString("ResultsFilePath", 0);
            PropertyObject uut = arguments.GetPropertyObject("UUT", 0);
            string serialNumber = uut.Exists("SerialNumber", 0) ? uut.GetValString("SerialNumber", 0) : string.Empty;
            StringBuilder report = new StringBuilder();
            report.AppendLine("UUT Report");
            report.AppendLine("Serial Number: " + serialNumber);
            report.AppendLine("Status: " + arguments.GetValString("UUTStatus", 0));
            report.AppendLine("Results File: " + resultsFile);
            report.AppendLine("Sequence File: " + thread.Execution.ClientFile.Path);
            report.AppendLine("Configuration: " + configuration.GetValString("Name", 0));
            PropertyObject result = arguments.GetPropertyObject("MainSequenceResult", 0);
            if (result.Exists("TS.SequenceCall.ResultList", 0))
            {
                PropertyObject steps = result.GetPropertyObject("TS.SequenceCall.ResultList", 0);
                for (int index = 0; index < steps.GetNumElements(); index++)
                {
                    PropertyObject step = steps.GetPropertyObjectByOffset(index, 0);
                    report.AppendLine("  " + step.GetValString("TS.StepName", 0) + ": " + step.GetValString("Status", 0));
                }
            }
            string directory = Path.Combine(EngineState.TestStandDir, "Reports");
            Directory.CreateDirectory(directory);
            string name = Path.GetFileNameWithoutExtension(resultsFile) + " [" + serialNumber + "]";
            string reportPath = TSHelper.LongCreateUniqueFile(directory, string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)), "txt");
            File.WriteAllText(reportPath, report.ToString());
            lock (sInfoFileLock)
                File.AppendAllText(resultsFile + ".tsrinfo", reportPath + Environment.NewLine);
            new EngineClass().PostUIMessageEx(thread.Execution, thread, UIMessageCodes.UIMsg_DisplayReport, 0, reportPath, new Report { Location = reportPath }, true);
        }
    }
}
