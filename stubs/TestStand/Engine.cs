// Stand-in for the TestStand engine (NationalInstruments.TestStand.Interop.API): a plain replacement
// written from the utility's calls so that it runs without TestStand. Not NI's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TSSyncLib;

namespace NationalInstruments.TestStand.Interop.API
{
    public enum TSError
    {
        TS_Err_NoError = 0,
        er_InvalidParameter = -17001,
        er_unknown_variable = -17002,
        er_type_mismatch = -17003,
        er_file_not_found = -17004,
        er_sequence_not_found = -17005,
        er_defective_object = -17006,
        er_non_unique_name = -17007,
        er_system_exception = -17008,
        er_playback_aborted = -17009,
        er_playback_recordset_not_empty = -17010,
        er_invalid_file = -17011,
        er_configuration_not_found = -17012,
        er_file_format_version = -17098,
        er_wait_timed_out = -17402,
        er_wait_aborted = -17500,
        er_wait_object_deleted = -17603
    }

    public enum TestStandPaths { TestStandModelsDir }

    public enum InternalOptions { offline_processing_priority }

    public enum TypeConflictHandlerTypes { ConflictHandler_Prompt }

    public enum ReleaseSeqFileOptions { ReleaseSeqFile_NoOptions = 0 }

    public enum FindFilePromptOptions { FindFile_PromptHonorUserPreference }

    public enum FindFileSearchListOptions { FindFile_AddDirToSrchList_Ask }

    public enum RTEOptions { RTEOption_ShowDialog, RTEOption_Continue }

    public enum CallbackTypes { CallbackType_OnResultListBegin }

    public enum UIMessageCodes
    {
        UIMsg_ProgressPercent = 1,
        UIMsg_ProgressText = 2,
        UIMsg_DisplayReport = 3,
        UIMsg_BreakOnRunTimeError = 4,
        UIMsg_UserMessageBase = 10000
    }

    public class User
    {
        public string LoginName { get; internal set; }
    }

    public class Report
    {
        public string Location { get; internal set; }
    }

    public class UIMessage
    {
        public UIMessageCodes Event { get; internal set; }
        public double NumericData { get; internal set; }
        public string StringData { get; internal set; }
        public object ActiveXData { get; internal set; }
        public Execution Execution { get; internal set; }
        public Thread Thread { get; internal set; }
    }

    // What the real engine holds once per process: every EngineClass shares it.
    internal static class EngineState
    {
        internal static string TestStandDir
        {
            get { return Environment.GetEnvironmentVariable("TESTSTAND_DIR") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestStand"); }
        }
        internal static readonly Stopwatch SinceStart = Stopwatch.StartNew();
        internal static readonly double StartIn1970 = (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        internal static readonly Dictionary<InternalOptions, object> Options = new Dictionary<InternalOptions, object>();
        internal static readonly Dictionary<string, string> TypeVersions = new Dictionary<string, string>();
        internal static readonly Dictionary<string, SequenceFile> SequenceFiles = new Dictionary<string, SequenceFile>(StringComparer.OrdinalIgnoreCase);
        internal static readonly List<Interop.UI.ApplicationMgr> UIMessageSubscribers = new List<Interop.UI.ApplicationMgr>();
        internal static readonly SyncManager SyncManager = new SyncManager();
        static Dictionary<string, string> sStrings;
        static int sLastId;

        internal static int NewId()
        {
            return System.Threading.Interlocked.Increment(ref sLastId);
        }

        // The string files: [CATEGORY] then SYMBOL = "text", from every .ini file beside the program.
        internal static Dictionary<string, string> Strings
        {
            get
            {
                lock (Options)
                {
                    if (sStrings == null)
                    {
                        sStrings = new Dictionary<string, string>();
                        string category = string.Empty;
                        string folder = AppDomain.CurrentDomain.BaseDirectory;
                        foreach (string file in Directory.GetFiles(folder, "*.ini"))
                            foreach (string line in File.ReadAllLines(file))
                            {
                                Match section = Regex.Match(line, @"^\s*\[(.+)\]\s*$");
                                Match entry = Regex.Match(line, "^\\s*(\\w+)\\s*=\\s*\"(.*)\"\\s*$");
                                if (section.Success)
                                    category = section.Groups[1].Value;
                                else if (entry.Success)
                                    sStrings[category + "." + entry.Groups[1].Value] = entry.Groups[2].Value.Replace("\\n", "\n");
                            }
                    }
                    return sStrings;
                }
            }
        }

        internal static COMException Error(TSError code, string detail = null)
        {
            string text;
            new EngineClass().GetErrorString(code, out text);
            return new COMException(detail == null ? text : text + " " + detail, (int)code);
        }
    }

    public class Engine
    {
        static readonly Dictionary<TSError, string> sErrorTexts = new Dictionary<TSError, string>
        {
            { TSError.er_InvalidParameter, "Invalid parameter." },
            { TSError.er_unknown_variable, "Unknown variable or property name." },
            { TSError.er_type_mismatch, "Type mismatch." },
            { TSError.er_file_not_found, "File not found." },
            { TSError.er_sequence_not_found, "Sequence not found." },
            { TSError.er_defective_object, "The results file holds a defective or incomplete record." },
            { TSError.er_non_unique_name, "A type with this name but a different version is already loaded." },
            { TSError.er_system_exception, "A system level exception occurred." },
            { TSError.er_playback_aborted, "Playback of the results file was aborted." },
            { TSError.er_playback_recordset_not_empty, "This results processor is already playing back a file." },
            { TSError.er_invalid_file, "The file is not a valid results file." },
            { TSError.er_configuration_not_found, "The configuration set does not exist." },
            { TSError.er_file_format_version, "The results file was written in a format version that is not supported." },
            { TSError.er_wait_timed_out, "The wait timed out." },
            { TSError.er_wait_aborted, "The wait was aborted." },
            { TSError.er_wait_object_deleted, "The object waited on was deleted." }
        };

        /// <summary>
        /// In this stub the interval is only stored and no garbage collection is triggered by it,
        /// whereas TestStand's engine runs .NET garbage collections at this interval.
        /// </summary>
        public int DotNetGarbageCollectionInterval { get; set; }

        public string StationID
        {
            get { return Environment.MachineName; }
        }

        public User CurrentUser
        {
            // This stub builds a new User from the Windows account name on each read, whereas
            // TestStand gives the user logged in to TestStand.
            get { return new User { LoginName = Environment.UserName }; }
        }

        public double SecondsSinceStart
        {
            get { return EngineState.SinceStart.Elapsed.TotalSeconds; }
        }

        public double SecondsAtStartIn1970UniversalCoordinatedTime
        {
            get { return EngineState.StartIn1970; }
        }

        public string GetTestStandPath(TestStandPaths path)
        {
            // The argument is ignored, so this stub always returns the TestStand directory itself,
            // whereas TestStand returns the directory the argument names.
            return EngineState.TestStandDir;
        }

        public object GetInternalOption(InternalOptions option)
        {
            lock (EngineState.Options)
            {
                object value;
                return EngineState.Options.TryGetValue(option, out value) ? value : 0;
            }
        }

        public void SetInternalOption(InternalOptions option, object value)
        {
            lock (EngineState.Options)
                EngineState.Options[option] = value;
        }

        public void GetErrorString(TSError errorCode, out string errorString)
        {
            if (!sErrorTexts.TryGetValue(errorCode, out errorString))
                errorString = "TestStand error " + (int)errorCode + ".";
        }

        public string GetResourceString(string category, string symbol, object defaultString, out object found)
        {
            string text;
            found = EngineState.Strings.TryGetValue(category + "." + symbol, out text);
            if ((bool)found)
                return text;
            return defaultString is string ? (string)defaultString : symbol;
        }

        public object GetSyncManager(string name)
        {
            return EngineState.SyncManager;
        }

        public ResultLog NewResultLog()
        {
            return new ResultLog();
        }

        public PropertyObject NewPropertyObject(PropertyValueTypes valueType, bool asArray, string typeName, int options)
        {
            // The options argument is ignored here, whereas TestStand applies the property options
            // it is given.
            return new PropertyObject(valueType, asArray, typeName);
        }

        public Sequence NewSequence()
        {
            return new Sequence();
        }

        public SequenceFile GetSequenceFileEx(string path, int getSeqFileFlags = 0, TypeConflictHandlerTypes typeConflictHandler = TypeConflictHandlerTypes.ConflictHandler_Prompt)
        {
            // The flags and the conflict handler are ignored and no file is parsed. A built-in
            // name loads with no file on disk, and the sequences come only from BuiltInSequences,
            // whereas TestStand reads them from the file.
            lock (EngineState.SequenceFiles)
            {
                SequenceFile file;
                if (!EngineState.SequenceFiles.TryGetValue(path, out file))
                {
                    if (!BuiltInSequences.IsBuiltIn(path) && !File.Exists(path))
                        throw EngineState.Error(TSError.er_file_not_found, path);
                    file = new SequenceFile(path);
                    EngineState.SequenceFiles.Add(path, file);
                }
                file.LoadCount++;
                return file;
            }
        }

        public bool ReleaseSequenceFileEx(SequenceFile sequenceFile, int options = 0)
        {
            lock (EngineState.SequenceFiles)
            {
                if (sequenceFile.LoadCount == 0)
                    return false;
                if (--sequenceFile.LoadCount == 0)
                    EngineState.SequenceFiles.Remove(sequenceFile.Path);
                return true;
            }
        }

        public PropertyObjectFile ReadPropertyObjectFile(string path, out bool isXMLSequenceFile)
        {
            // Nothing is read in this stub: the result holds only a file type taken from the .seq
            // extension, and isXMLSequenceFile is always false, whereas TestStand loads the file's
            // contents.
            if (!File.Exists(path))
                throw EngineState.Error(TSError.er_file_not_found, path);
            isXMLSequenceFile = false;
            bool isSequenceFile = Path.GetExtension(path).Equals(".seq", StringComparison.OrdinalIgnoreCase);
            return new PropertyObjectFile { FileType = isSequenceFile ? PropertyObjectFileTypes.FileType_SequenceFile : PropertyObjectFileTypes.FileType_GenericFile };
        }

        public bool FindFile(string fileToFind, out string absolutePath, out bool userCancelled, FindFilePromptOptions promptOption,
            FindFileSearchListOptions srchListOption, bool isCommand, object currentSequenceFile)
        {
            // This stub never prompts and searches no search directories, ignoring the prompt,
            // search list and current file arguments. A built-in name resolves under the Models
            // folder and any other name against the working directory.
            userCancelled = false;
            absolutePath = BuiltInSequences.IsBuiltIn(fileToFind) ? Path.Combine(EngineState.TestStandDir, "Models", fileToFind) : Path.GetFullPath(fileToFind);
            return BuiltInSequences.IsBuiltIn(fileToFind) || File.Exists(absolutePath);
        }

        public Execution NewExecution(object sequenceFileParam, string sequenceName, object processModelParam, bool breakAtFirstStep,
            int executionTypeMask, object sequenceArgsParam = null)
        {
            // breakAtFirstStep is ignored, so the execution starts at once and waits only when bit
            // 4 of the type mask is set.
            SequenceFile runFrom = (SequenceFile)(processModelParam ?? sequenceFileParam);
            if (runFrom == null || !runFrom.SequenceNameExists(sequenceName))
                throw EngineState.Error(TSError.er_sequence_not_found, sequenceName);
            return new Execution((SequenceFile)sequenceFileParam, runFrom, sequenceName, executionTypeMask, (PropertyObject)sequenceArgsParam);
        }

        // Posts a UI message: every ApplicationMgr sees it, in posting order, on the posting thread.
        public void PostUIMessageEx(Execution execution, Thread thread, UIMessageCodes eventCode, double numericData, string stringData,
            object activeXData, bool synchronous)
        {
            // The synchronous flag is ignored, so every message is handled before this call
            // returns, even where TestStand would queue it and return at once.
            UIMessage message = new UIMessage { Event = eventCode, NumericData = numericData, StringData = stringData, ActiveXData = activeXData, Execution = execution, Thread = thread };
            lock (EngineState.UIMessageSubscribers)
                foreach (Interop.UI.ApplicationMgr application in EngineState.UIMessageSubscribers.ToArray())
                    application.Raise(message);
        }

        // The engine's file dialog, shown with Windows Forms' own file and folder dialogs.
        // Bit 512 of the options asks for a folder; bit 512 of the Win32 flags allows several files.
        public bool DisplayFileDialog(string title, string openButtonLabel, string initialPath, out string[] selectedPaths, out string[] absolutePaths,
            int options, string defaultExtension, int win32Flags, string fileFilter, object fileDialogHelpId, ref object selectedFilterIndex, ref object dialogTitle)
        {
            // openButtonLabel, fileDialogHelpId, selectedFilterIndex and dialogTitle are ignored,
            // and absolutePaths is the same array as selectedPaths. TestStand reads and returns
            // the chosen filter index through selectedFilterIndex.
            string[] paths = new string[0];
            bool accepted;
            if ((options & 512) != 0)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = title, SelectedPath = initialPath })
                {
                    accepted = dialog.ShowDialog() == DialogResult.OK;
                    if (accepted)
                        paths = new[] { dialog.SelectedPath };
                }
            }
            else
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Title = title, DefaultExt = defaultExtension, Filter = fileFilter.TrimEnd('|'), Multiselect = (win32Flags & 512) != 0 })
                {
                    dialog.InitialDirectory = Directory.Exists(initialPath) ? initialPath : Path.GetDirectoryName(initialPath);
                    accepted = dialog.ShowDialog() == DialogResult.OK;
                    if (accepted)
                        paths = dialog.FileNames;
                }
            }
            selectedPaths = absolutePaths = paths;
            return accepted;
        }
    }

    public class EngineClass : Engine
    {
    }
}

namespace NationalInstruments.TestStand.TSUtils
{
    using NationalInstruments.TestStand.Interop.API;

    public static class MiscUtil
    {
        // Reads a string from the string files and fills %1, %2, ... with the arguments.
        public static string RStringFormat(Engine engine, string category, string symbol, params object[] args)
        {
            object found;
            string text = engine.GetResourceString(category, symbol, Type.Missing, out found);
            return Regex.Replace(text, @"%(\d+)", match =>
            {
                int index = int.Parse(match.Groups[1].Value) - 1;
                return index < args.Length ? Convert.ToString(args[index]) : match.Value;
            });
        }
    }
}
