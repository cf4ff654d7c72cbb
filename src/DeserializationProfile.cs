using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ResultProcessingToolData
{
    /// <summary>
    /// Describes a profile that holds the state of all the deseriailzations (and processings) for each inbox and outbox directory
    /// </summary>
    public class DeserializationProfile : IDisposable
    {
        #region Private

        /// <summary>
        /// Win32 error code for a sharing violation, carried by the inner Win32Exception of an
        /// IOException.
        /// </summary>
        private const int ERROR_SHARING_VIOLATION = 32;
        /// <summary>
        /// COM error code the engine raises when a results file has an unsupported format version.
        /// </summary>
        private const int TS_E_FILE_FORMAT_VERSION = -17098;

        Engine mEngine;
        OfflineProcessingUtilities utils;
        private Logger logger = Logger.GetInstance();
        private string mName = "New Profile";
        private bool mActive;
        /// <summary>
        /// Keys are file paths compared case-insensitively, as Windows paths are. The inbox scan
        /// and Process(string) use full paths, so the same file maps to one key.
        /// </summary>
        private ConcurrentOrderedDictionary<string, UnprocessedFile> mUnprocessedFiles = new ConcurrentOrderedDictionary<string, UnprocessedFile>(StringComparer.OrdinalIgnoreCase);
        private ConcurrentOrderedDictionary<string, ProcessedFile> mProcessedFiles = new ConcurrentOrderedDictionary<string, ProcessedFile>(StringComparer.OrdinalIgnoreCase);
        private string mInboxDirectory = string.Empty;
        private string mOutboxDirectory = string.Empty;
        private CallbacksFile mCallbacksFile;
        private ProfileCollection mProfileCollection;
        internal System.Windows.Forms.Form ParentForm
        {
            // Requires ProfileCollection to be set.
            get { return ProfileCollection.ParentForm; }
        }
        #endregion Private

        #region Properties

        /// <summary>
        /// Gets the GUID of this profile
        /// </summary>
        /// <value>The GUID.</value>
        public string GUID { get; internal set; }
   
        /// <summary>
        /// The unique name used to identify this profile
        /// </summary>
        /// <value>The profile's unique name</value>
        public string Name
        {
            get { return mName; }
            set 
            {
                // With no ProfileCollection yet, as during construction, only the non-empty rule
                // applies.
                if (ProfileCollection == null || ProfileCollection.GetProfileByName(value) == null) 
                {
                    if (value.Length > 0)
                    {
                        logger.Info("LOG_PROFILE_NAME_CHANGED", mName, value);

                        mName = value;
                        FireOnChanged();    // Name is not critical, so we just fire the change event
                    }
                    else
                        throw new ArgumentException(utils.Translate("ERR_INVALID_PROFILE_NAME", value));
                }
                else
                    throw new ArgumentException(utils.Translate("ERR_PROFILE_NAME_NOT_UNIQUE", value));
            }
        }       

        /// <summary>
        /// Inbox directory which will be watched for new files to deserialize and process
        /// </summary>
        /// <value>The inbox directory.</value>
        public string InboxDirectory
        {
            get { return mInboxDirectory; }
            set
            {
                // A null value leaves the inbox unchanged and fires no event.
                if (value != null)
                {
                    // We need to make sure the directory is specified as a long path in order to handle names that have extensions 
                    // that represent 3-letter short paths like .bat
                    try
                    {
                        // Normalizing to a full path lets the outbox comparison and the dictionary
                        // keys match however the path was written.
                        value = LongPath.GetFullPath(value);
                    }
                    catch (Exception)
                    {   // If we can't convert to long path for directory we continue with current
                    }

                    // Compared after normalization. A path that could not be normalized is
                    // compared and stored as given.
                    if (value.Equals(OutboxDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException(OfflineProcessingUtilities.Translate(mEngine, "ERR_INBOX_AND_OUTBOX_MUST_BE_DIFFERENT", value), "value");

                    mInboxDirectory = value; 
                    // The old inbox's files are let go as a removed profile's are: their playbacks end and they stop counting
                    foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
                    {
                        if (unprocessedFile.SerializedResultsProcessor != null)
                            unprocessedFile.SerializedResultsProcessor.Terminate();
                        unprocessedFile.Dispose();
                    }
                    // Cleared after the loop, because the enumerator holds the collection and List
                    // throws if it changes during enumeration.
                    mUnprocessedFiles.Clear();
                    
                    FireOnChanged();
                }
            }
        }

        /// <summary>
        /// Outbox directory which will be updated with the results of the processing of the incoming files
        /// </summary>
        /// <value>The outbox directory.</value>
        public string OutboxDirectory
        {
            get { return mOutboxDirectory; }
            set
            {
                if (value != null)
                {
                    // We need to make sure the directory is specified as a long path in order to handle names that have extensions 
                    // that represent 3-letter short paths like .bat 
                    try
                    {
                        value = LongPath.GetFullPath(value);
                    }
                    catch (Exception)
                    {   // If we can't convert to long path for directory we continue with current
                    }   

                    if (value.Equals(InboxDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException(OfflineProcessingUtilities.Translate(mEngine, "ERR_OUTBOX_AND_INBOX_MUST_BE_DIFFERENT", value), "value");

                    mOutboxDirectory = value;
                    // Processed entries of the old outbox no longer apply. InspectOutbox refills
                    // the list from the new directory.
                    mProcessedFiles.Clear();

                    FireOnChanged();
                }
            }
        }            

        /// <summary>
        /// Gets or sets an indicator of whether the deserialization profile is active or not
        /// </summary>
        /// <value><c>true</c> if active; otherwise, <c>false</c>.</value>
        public bool Active
        {
            get { return mActive; }
            // Requires ProfileCollection to be set, since both the lock and the inbox check go
            // through it.
            set 
            {
                // We use the Profiles SyncRoot to insure that we do not try to activate the same Inbox directory
                // on a different thread as we might have two different profiles trying to activate the same inbox at the same time.
                lock (ProfileCollection.Profiles.SyncRoot)
                {
                    // No need to do anything if the state has not changed
                    if (mActive == value)
                        return;

                    // Check to see if a different active profile has this InboxDirectory
                    if (value && ProfileCollection.IsAnyProfileScanningInbox(InboxDirectory))
                        throw new ArgumentException(utils.Translate("ERR_INBOX_ALREADY_BEING_SCANNED", Name));

                    // The flag changes only after the inbox check, so a failed activation leaves
                    // the profile inactive.
                    mActive = value; 

                    if (mActive)
                        RequeueFilesWithErrors();   // When we start the profile we want to go ahead and re-attempt any file that has an error

                    FireOnChanged();
                }                
            }
        }

        /// <summary>
        /// Gets an indicator of whether the profile is currently processing any files
        /// This is used to display an animated pigeon
        /// </summary>
        /// <value><c>true</c> if files processing; otherwise, <c>false</c>.</value>
        public bool FilesProcessing
        {
            get 
            {
                if (Active)         // If we are active than any unprocessed files we have are considered to be being processed
                    return UnprocessedFiles.Count > 0;
                else                // We are not active, but we might have files that were marked with an error that we are retesting
                    return UnprocessedFiles.Any((file) => { return file.ProcessingState == ProcessingState.Processing || file.ProcessingState == ProcessingState.ForcingStart; });
            }
        } 
        
        /// <summary>
        /// Gets an indicator that this profile has files with an error that we are holding in our UnprocessedFiles collection
        /// </summary>
        /// <value><c>true</c> if [files with errors]; otherwise, <c>false</c>.</value>
        public bool FilesWithErrors
        {
            get 
            {
                return UnprocessedFiles.Any((file) => { return file.ProcessingState == ProcessingState.Error; } );
            }
        }

        /// <summary>
        /// Gets an indicator of whether the profile is active or processing some files
        /// </summary>
        /// <value><c>true</c> if active or processing; otherwise, <c>false</c>.</value>
        public bool ActiveOrProcessing
        {
            get { return Active || FilesProcessing; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether or not processing is being shutdown.
        /// </summary>
        /// <value><c>true</c> if shutting down; otherwise, <c>false</c>.</value>
        public bool ShuttingDown { get; set; }

        /// <summary>
        /// DeserializationQueueGridView control will refer to these for its DataSource
        /// This is sorted based on when the file was added to the stash, the next file to
        /// be processed this first element
        /// </summary>
        /// <value>The files.</value>
        public ConcurrentOrderedDictionary<string, UnprocessedFile> UnprocessedFiles
        {
            get { return mUnprocessedFiles; }
            set { mUnprocessedFiles = value; }
        }

        /// <summary>
        /// Gets or sets the list of processed files
        /// </summary>
        /// <value>The processed files.</value>
        public ConcurrentOrderedDictionary<string, ProcessedFile> ProcessedFiles
        {
            get { return mProcessedFiles; }
            set { mProcessedFiles = value; }
        }

        /// <summary>
        /// Gets or sets the callbacks file associated with this profile
        /// </summary>
        /// <value>
        /// The callbacks file.
        /// </value>
        public CallbacksFile CallbacksFile
        {
            get { return mCallbacksFile; }
            set
            {
                // The replaced file is disposed, which releases any sequence file it still has
                // loaded.
                if (mCallbacksFile != null)
                    mCallbacksFile.Dispose();
                
                mCallbacksFile = value;
            }
        }

        /// <summary>
        /// Resets flags that are set when shutting down the processing
        /// AND that hide files in the UI that are supposed to be seen after the initial shutdown
        /// </summary>
        internal void ReEnableProcessing()
        {
            // Cleared first so that progress from processors is handled again;
            // UpdateDeserializationProgress ignores it while shutting down.
            ShuttingDown = false;

            // We need to go through and move any finished files
            UpdateStatusAndMoveFinishedFiles();

            // Now we need to reset the Unprocessed file states that were flipped to Closing for canceling
            foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
            {
                if (unprocessedFile.ProcessingState == ProcessingState.Closing)
                {
                    unprocessedFile.ProcessingState = ProcessingState.Queued;
                    // Dropping the processor makes StartFile create a new one instead of waiting
                    // on the old one's CanStart.
                    unprocessedFile.SerializedResultsProcessor = null;
                }
            }
        }

        /// <summary>
        /// Shutdowns the processing by setting a flag and going thru all
        /// the the unproccessed files and requesting a termination of any active
        /// processing (cancel), for any unprocessed file that is not processing,
        /// they are marked with the closing state as well
        /// </summary>
        internal void ShutdownProcessing()
        {
            // Set before the loop so that progress arriving from terminated processors is ignored.
            ShuttingDown = true;

            // Go through all the unprocessed files and cancel the ones that are processing
            foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
            {
                // For any queued or errored or none of the above files we mark them as closing
                // but if it is processing we let then mark it as closed after it marks
                // itself as processed
                if (unprocessedFile.ProcessingState != ProcessingState.Processing)
                    unprocessedFile.ProcessingState = ProcessingState.Closing;

                // Its progress is no longer followed, so it stops counting as a file being initialized
                if (unprocessedFile.IsInitializing)
                {
                    // Cleared together with the decrement. UpdateDeserializationProgress checks
                    // IsInitializing, so it cannot decrement the count a second time.
                    unprocessedFile.IsInitializing = false;
                    ProfileCollection.DecrementNumberOfFilesInitializing();
                }

                // Don't forget to cancel any file that is processing
                if (unprocessedFile.SerializedResultsProcessor != null)
                    unprocessedFile.SerializedResultsProcessor.Terminate();
            }
        }  

        public ProfileCollection ProfileCollection
        {
            get { return mProfileCollection; }
            set
            {
                mProfileCollection = value;
            }
        }
        /// <summary>
        /// Gets or sets the result processing configuration set.
        /// </summary>
        /// <value>The result processing configuration set.</value>
        public ConfigurationSet ResultProcessingConfigurationSet
        {
            get;
            set;
        }

        #endregion Properties

        #region Constructors


        /// <summary>
        /// Initializes a new instance of the <see cref="DeserializationProfile"/> class
        /// </summary>
        /// <param name="engine">The engine.</param>
        /// <param name="name">The name.</param>
        /// <param name="guid">The GUID.</param>
        /// <param name="inboxDirectory">The inbox directory.</param>
        /// <param name="outboxDirectory">The outbox directory.</param>
        public DeserializationProfile(Engine engine, string name, string guid, string inboxDirectory, string outboxDirectory)
        {
            mEngine = engine;
            // Must exist before Name is set, because the Name setter uses it for its error
            // messages.
            utils = new OfflineProcessingUtilities(mEngine);
            Name = name;
            GUID = guid;
                
            // ProfileCollection is still null here, so the setters' FireOnChanged does nothing.
            // The inbox is set while the outbox is still empty, so its check compares against an
            // empty path.
            InboxDirectory = inboxDirectory;
            OutboxDirectory = outboxDirectory;

            mActive = false;
            ResultProcessingConfigurationSet = utils.GetConfigurationSetForName(ProfileCollection.DEFAULT_FOR_OFFLINE_PROCESSING_NAME);
            // An empty path means this profile has no callbacks file of its own; StartFile then
            // falls back to the collection's default.
            CallbacksFile = new CallbacksFile(engine, String.Empty);
        }

        #endregion

        #region Destructor
        
        //We should not apply dispose pattern unless we're
        //wrapping unmanaged resources directly. See paragraph 9.2 of
        //http://msdn2.microsoft.com/en-us/library/ewcs97s6(vs.80).aspx
        ~DeserializationProfile()
        {
            Dispose(false);
        }

        #endregion
        #region FileIO

        /// <summary>
        /// This method does an algorithm similar to Path.HasExtension()
        /// that does not throw exceptions about invalid paths
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public static bool IsResultsFile(string path)
        {
            return LongPath.GetExtension(path).Equals(OfflineProcessingConstants.RESULT_FILE_DOT_EXTENSION, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the result files found in the inbox, oldest creation time first, and returns true
        /// if any were added. Any exception ends the scan silently and keeps the files added so
        /// far.
        /// </summary>
        private bool FindNewResultFiles()
        {
            bool changed = false;

            try
            {
                // Put the files in order in terms of when they were generated
                // This will be a list of lists since some file types have the same
                // generation time and we over-write the key if we don't always
                // store a list of paths.
                SortedDictionary<DateTime, List<string>> unprocessedFilesByCreationTime = new SortedDictionary<DateTime, List<string>>();

                // Now get all of the files that we are going to have to add and order them
                // in terms of when they were created
                using (Win32Wrap.FindFirstFileW_Wrapper finder = new Win32Wrap.FindFirstFileW_Wrapper())
                {
                    Win32.WIN32_FIND_DATAW findData;
                    string searchPath = LongPath.Combine(mInboxDirectory, OfflineProcessingConstants.RESULT_FILE_PATTERN);
                    if (finder.FindFirstFileW_Long(searchPath, out findData))
                    {
                        do
                        {
                            // Make sure the file is one that belongs in our inbox
                            string destPath = LongPath.Combine(mInboxDirectory, findData.cFileName);

                            // The file system's wildcard match can be looser than an exact
                            // extension compare, so each match is checked again.
                            if (IsResultsFile(destPath))
                            {
                                // Get the time the file was generated
                                long fileCreatedHigh = (long)findData.ftCreationTime.dwHighDateTime << 32;
                                // The low half is widened through uint so it is zero-extended.
                                // Widened as a signed value, a low half of 0x80000000 or more
                                // would set all upper 32 bits, and the OR would wipe out the high
                                // half. Example: high 0x01D00000 and low 0x80000000 give
                                // 0x01D0000080000000.
                                long fileCreatedLow = (uint)findData.ftCreationTime.dwLowDateTime;

                                // FromFileTimeUtc keeps the time in UTC, so the ordering is not
                                // affected by local time changes.
                                DateTime fileCreated = DateTime.FromFileTimeUtc(fileCreatedHigh | fileCreatedLow);

                                // Save the path by time generated
                                if (unprocessedFilesByCreationTime.ContainsKey(fileCreated))
                                    unprocessedFilesByCreationTime[fileCreated].Add(destPath);
                                else
                                    unprocessedFilesByCreationTime.Add(fileCreated, new List<string>(new string[] { destPath }));
                            }
                        } while (finder.FindNextFileW(out findData));
                    }
                }

                // Now go and add the paths in order from oldest to newest
                foreach (DateTime dateTime in unprocessedFilesByCreationTime.Keys)
                {
                    // Since some files could have the same generated date, they are in a list
                    foreach (string destPath in unprocessedFilesByCreationTime[dateTime])
                    {
                        // If the file is already here then just skip it
                        if (mUnprocessedFiles.ContainsKey(destPath))
                            continue;

                        // We just add files as queued, if it is ready to process that is determined later
                        logger.Debug("LOG_NEW_UNPROCESSED_FILE_IN_DIRECTORY", Name, destPath);

                        UnprocessedFile unprocessedFile = new UnprocessedFile(destPath);
                        // TryAdd also guards against the same path being added by another thread
                        // after the ContainsKey check.
                        if (AddUnprocessedFile(unprocessedFile))
                        {
                            changed = true;
                        }
                    }
                }
            }
            catch
            {
            }

            return changed;
        }

        /// <summary>
        /// Puts the files that failed processing back in the queue
        /// </summary>
        private void RequeueFilesWithErrors()
        {
            foreach (UnprocessedFile unprocessedFile in UnprocessedFiles)
            {
                // Only Error files return to the queue. Other failure states, such as LoadError or
                // TypeError, stay as they are.
                if (unprocessedFile.ProcessingState == ProcessingState.Error)
                    unprocessedFile.ProcessingState = ProcessingState.Queued;
            }
        }

        public enum ReadyState
        {
            UNKNOWN = 0,
            FILE_READY = 1,
            FILE_MISSING_DATA = 2,
            FILE_NOT_READY = 3,
            FILE_INVALID_VERSION = 4,
            FILE_LOAD_ERROR = 5
        }

        /// <summary>
        /// Pairs a ReadyState with the exception behind it. StateException is set only for
        /// FILE_INVALID_VERSION and FILE_LOAD_ERROR, the two states whose handling reads its
        /// message.
        /// </summary>
        private class UnprocessedFileState
        {
            public ReadyState State { get; private set; }
            public Exception StateException { get; private set; }

            public UnprocessedFileState(ReadyState state, Exception stateException)
            {
                State = state;
                StateException = stateException;
            }
        }

        /// <summary>
        /// We now need to check to see if the file is ready. We attempt to open and handle any exceptions, and then
        /// close the file since it could be used again by the reader.
        /// </summary>
        /// <param name="path">Path to check</param>
        private UnprocessedFileState IsReadyToProcess(string path)
        {
            // FILE_NOT_READY and UNKNOWN have no case in CheckToStartFiles, so such a file keeps
            // ResultFileNotReady and is checked again on the next pass.
            ReadyState state = ReadyState.UNKNOWN;
            Exception stateException = null;

            ResultLog log = null;
            IntPtr fileHandle = Win32.INVALID_HANDLE_VALUE;
            try
            {
                // First we need to check and make sure that the file is not opened for write in another program
                // because it could be incomplete.
                // We do this by opening it for reading while only sharing read access,
                // so the open fails if someone else still has it open for writing
                fileHandle = Win32Wrap.CreateFileW_Long(
                    path,
                    Win32.FileAccess.GENERIC_READ,
                    Win32.FileShare.FILE_SHARE_READ,
                    IntPtr.Zero,
                    Win32.CreationDisposition.OPEN_EXISTING,
                    Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL,
                    IntPtr.Zero);

                // An empty file is taken as still being created, not as a broken one.
                if (Win32Wrap.GetFileSize(fileHandle) != 0)
                {
                    log = mEngine.NewResultLog();
                    log.Open(path);

                    // A log that its writer never closed is missing data. CheckToStartFiles
                    // decides whether such files are processed.
                    state = log.ClosedWhenWritten ? ReadyState.FILE_READY : ReadyState.FILE_MISSING_DATA;
                }
                else
                {
                    state = ReadyState.FILE_NOT_READY;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // The file vanished between the scan and this check; MakeSureFilesStillExist drops
                // it on a later pass.
                state = ReadyState.FILE_NOT_READY;
            }
            catch (System.IO.IOException ioException)
            {
                // ERROR_SHARING_VIOLATION means that the file is still being written to
                Win32Exception w32Exception = ioException.InnerException as Win32Exception;
                // Only a sharing violation means the file is still being written. The file then
                // stays not ready and is retried.
                if (w32Exception != null && ERROR_SHARING_VIOLATION == w32Exception.NativeErrorCode)
                    state = ReadyState.FILE_NOT_READY;
                else
                    throw ioException;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // A version mismatch is kept apart from other load failures so it gets its own
                // processing state.
                if(ex.ErrorCode == TS_E_FILE_FORMAT_VERSION)
                {
                    state = ReadyState.FILE_INVALID_VERSION;
                }
                else
                {
                    state = ReadyState.FILE_LOAD_ERROR;
                }
                stateException = ex;

            }
            catch (Exception ex)
            {
                state = ReadyState.FILE_LOAD_ERROR;
                stateException = ex;
            }
            finally
            {
                // ALWAYS close the file we opened
                Win32Wrap.CloseHandle(fileHandle);
                fileHandle = Win32.INVALID_HANDLE_VALUE;

                if (log != null)
                {
                    // Result Log doesn't get a real close because we use it later, but we do need to 
                    // release this COM reference
                    log.Close();
                    if (System.Runtime.InteropServices.Marshal.IsComObject(log))
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(log);
                    log = null;
                }
            }

            return new UnprocessedFileState(state, stateException);
        }

        /// <summary>
        /// Adds outbox result files that are not listed yet, keyed by their outbox path. Any
        /// exception ends the scan silently.
        /// </summary>
        private bool FindNewProcessedFiles()
        {
            bool changed = false;

            try
            {
                using (Win32Wrap.FindFirstFileW_Wrapper finder = new Win32Wrap.FindFirstFileW_Wrapper())
                {
                    Win32.WIN32_FIND_DATAW findData;
                    string searchPath = LongPath.Combine(mOutboxDirectory, OfflineProcessingConstants.RESULT_FILE_PATTERN);
                    if (finder.FindFirstFileW_Long(searchPath, out findData))
                    {
                        do
                        {
                            // Make sure the file is in our outbox (there are files in there that are not results file(s))
                            string destPath = LongPath.Combine(mOutboxDirectory, findData.cFileName);

                            if (IsResultsFile(destPath) && !mProcessedFiles.ContainsKey(destPath))
                            {
                                logger.Debug("LOG_NEW_PROCESSED_FILE_IN_DIRECTORY", Name, destPath);

                                if (AddProcessedFile(destPath))
                                    changed = true;
                            }
                        } while (finder.FindNextFileW(out findData));
                    }
                }
            }
            catch
            {
            }

            return changed;
        }

        /// <summary>
        /// Added in two different methods in case we need some way to distinguish between the use of the method
        /// where we pass in the path as a string and have it construct the ProcessedFile, and one that passes
        /// a manually constructed ProcessedFile
        /// </summary>
        public bool AddProcessedFile(string filePath)
        {
            ProcessedFile processedFile = new ProcessedFile(filePath,mEngine);
            return AddProcessedFile(processedFile);
        }

        private bool AddProcessedFile(ProcessedFile file)
        {
            // One way or the other, the parentProfile gets set properly
            file.Parent = this;

            // Parent is set before the add. A ProcessedFile whose path is already present still
            // gets this profile as parent but is not stored.
            return mProcessedFiles.TryAdd(file.FilePath, file);
        }

        public void RemoveProcessedFile(ProcessedFile file)
        {
            RemoveProcessedFile(file.FilePath);
        }

        public void RemoveProcessedFile(string path)
        {
            ProcessedFile outFile;
            // A path that is not present is ignored.
            mProcessedFiles.TryRemove(path, out outFile);
        }

        /// <summary>
        /// The user can delete files from the Outbox directory so we need to check for that and remove any corresponding ProcessedFile
        /// and the associated report(s) wherever they were/are located. Since at the core level reports really have no attachment to files
        /// and parent files data is simply bumped to folders above it at various levels of reports we need to iterate over all the reports
        /// in order to take out the information concerning this particular PF. If/When we give a real relationship between parent and child
        /// than we can custom tailor the removal process to be more elegant.
        /// </summary>
        private bool MakeSureFilesStillExistInOutbox()
        {
            bool changed = false;

            if (LongDirectory.Exists(OutboxDirectory))
            {
                // First, build the list of files that need to be removed from the Processed Files ConcurrentOrderedDictionary collection
                List<string> toBeRemovedFiles = new List<string>();
                // Removals are collected first, because the enumerator holds the collection and
                // List throws if it changes mid-enumeration.
                foreach (ProcessedFile file in mProcessedFiles)
                {
                    // Add the file to the "to be removed" list if the file no longer exists
                    if(!LongFile.Exists(file.FilePath))
                        toBeRemovedFiles.Add(file.FilePath);
                }
                 // Now iterate over the "to be removed" list and remove them from the Processed Files ConcurrentOrderedDictionary collection
                 foreach (string path in toBeRemovedFiles)
                 {
                     RemoveProcessedFile(path);
                 }
                 changed = toBeRemovedFiles.Count != 0;
            }
            else
            {
                // Special case if the folder does not exist
                if (mProcessedFiles.Count > 0)
                {
                    // A missing outbox means none of its files exist, so everything is dropped at
                    // once.
                    mProcessedFiles.Clear();
                    changed = true;
                }
            }

            return changed;
        }

        public void InspectOutbox()
        {
            // Make sure we actually have the files that we have in the stash
            // since it prunes the collection as necessary before we look
            // for new files we won't end up looking for files while having
            // them already existing in the outbox
            bool changed = false;
            // Pruning runs before the scan, so files deleted from disk are gone before new ones
            // are added.
            if (MakeSureFilesStillExistInOutbox())
                changed = true;

            // Now if we have a directory we need to check it
            if (LongDirectory.Exists(OutboxDirectory))
            {
                // Now get all the new result files
                if (FindNewProcessedFiles())
                    changed = true;
            }

            if (changed)
                FireOnChanged();
        }

        /// <summary>
        /// Compiled only in DEBUG builds. Its calls vanish from release builds, so it must have no
        /// side effects.
        /// </summary>
        [Conditional("DEBUG")]
        private void AssertFilesBelongToProfile()
        {
            foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
            {
                Debug.Assert(unprocessedFile.Parent == this, "unprocessedFile.Parent should be this profile instance, it is not");

                // Assert that the unprocessfile knows the profile name/inbox/outbox dirs and that they match the directories passed into this class
                if (unprocessedFile.ParentProfileName != Name || unprocessedFile.ParentProfileInboxDirectory != InboxDirectory ||
                    unprocessedFile.ParentProfileOutboxDirectory != OutboxDirectory)
                {
                    Debug.Fail("Unprocessed file does not have proper parent profile");
                }
            }

            foreach (ProcessedFile processedFile in mProcessedFiles)
            {
                Debug.Assert(processedFile.Parent == this, "processedFile.Parent should be this profile instance, it is not");

                // Assert that the processedFile knows the profile name/inbox/outbox dirs and that they match the directories passed into this class
                if (processedFile.ParentProfileName != Name || processedFile.ParentProfileInboxDirectory != InboxDirectory ||
                    processedFile.ParentProfileOutboxDirectory != OutboxDirectory)
                {
                    Debug.Fail("Processed file does not have proper parent profile");
                }
            }
        }        

        /// <summary>
        /// Inspects the inbox directory and new raw results files and updates the Unprocessed Files 
        /// and processes the new files as necessary
        /// </summary>
        public void InspectInbox()
        {
            bool changed = false;

            // Make sure we actually have the files that we have in the stash
            // since it prunes the collection as necessary before we look
            // for new files we won't end up looking for files while having
            // them already existing in the outbox
            if (MakeSureFilesStillExist())
                changed = true;

            // The scan and start steps are skipped while the inbox is missing. Pruning above has
            // already emptied the queue in that case.
            if (LongDirectory.Exists(InboxDirectory))
            {
                // Now get all the new result files
                // needs to be called before we check to start files
                // so that queued files are ready to be picked up on first tick after 
                // profile is set active
                if (FindNewResultFiles())
                    changed = true;

                // This brings the queued files forward to be in position to be processed
                // or processes them (possibly marks them as error) as well
                if (CheckToStartFiles())
                    changed = true;
            }               

            if (changed)
                FireOnChanged();
        }

        /// <summary>
        /// This method returns the list of report paths to display.
        /// The list order is the order for iteration through the resutls.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>The list of report paths or null.</returns>
        public IList<string> GetReportsForFile(string file)
        {
            ProcessedFile outFile;
            // Returns null when the file is not in the processed list.
            if (mProcessedFiles.TryGetValue(file, out outFile))
            {
                return outFile.ReportLocations;
            }

            return null;
        }
        #endregion FileIO

        /// <summary>
        /// MainView class handles refreshing the deserializeQueueGridView when this event is thrown
        /// </summary>
        private void FireOnChanged()
        {
            // Null while the profile is being constructed and after Dispose, so no event fires
            // then.
            if (ProfileCollection != null)
            {
                ProfileCollection.FireItemChanged(this);
            }
        }

        /// <summary>
        /// Called by a processor with its progress. It is ignored while shutting down.
        /// </summary>
        private void UpdateDeserializationProgress(SerializedResultsProcessor source,DeserializationProgressType deserializationProgressType, string displayText )
        {
            if( ShuttingDown)
                return;

            // Progress arrives on the playback thread, so hand it on to the GUI thread
            if (ParentForm.InvokeRequired)
            {
                // BeginInvoke queues the same call on the GUI thread and returns at once, so the
                // playback thread does not wait for the UI. Requires ParentForm to be set.
                ParentForm.BeginInvoke(new Action(() => UpdateDeserializationProgress(source, deserializationProgressType, displayText)));
                return;
            }

            // If the file is still in the Queue (it has not been removed by the user) then we set some things as well
            UnprocessedFile unprocessedFile;
            // IsInitializing guards the decrement so it happens once per file. A file removed from
            // the queue, or one that ShutdownProcessing already cleared, is skipped.
            if (mUnprocessedFiles.TryGetValue(source.ResultFilePath, out unprocessedFile) && unprocessedFile.IsInitializing)
            {
                // If we are done then we mark that we are no longer initializing, but only if we haven't already
                // been removed from the queue
                if (deserializationProgressType == DeserializationProgressType.PreUUT || deserializationProgressType == DeserializationProgressType.Complete)
                {
                    unprocessedFile.IsInitializing = false;
                    ProfileCollection.DecrementNumberOfFilesInitializing();
                }
            }

            // If we are finished then we update the corresponding status and move the files
            if (deserializationProgressType == DeserializationProgressType.Complete)
                UpdateStatusAndMoveFinishedFiles();  

            FireOnChanged();
        }

        /// <summary>
        /// If a file is removed from the inbox, we clean the list of unprocessed files by taking out the "not found" files.
        /// If the inbox no longer exists, all unprocessed files are removed.
        /// </summary>
        private bool MakeSureFilesStillExist()
        {
            if (LongDirectory.Exists(InboxDirectory))
            {
                // First, build the list of unprocessed files that need to be removed
                List<UnprocessedFile> toBeRemovedUnprocFiles = new List<UnprocessedFile>();
                foreach (UnprocessedFile unprocFile in mUnprocessedFiles)
                {
                    // Add the file to the "to be removed" list if the file no longer exists
                    if (!LongFile.Exists(unprocFile.FilePath))
                        toBeRemovedUnprocFiles.Add(unprocFile);
                }

                // Now iterate over the "to be removed" list and remove them from the Unprocessed Files ConcurrentOrderedDictionary collection
                foreach (UnprocessedFile unprocessedFile in toBeRemovedUnprocFiles)
                {
                    // Passing false removes the entry without creating a processed file.
                    RemoveUnprocessedFile(unprocessedFile, false);
                }
                // Returns true only if something was removed.
                return toBeRemovedUnprocFiles.Count != 0;
            }

            else
            {
                if (mUnprocessedFiles.Count > 0)
                {
                    // A snapshot is needed because RemoveUnprocessedFile changes the collection
                    // being enumerated.
                    List<UnprocessedFile> allFiles = new List<UnprocessedFile>();
                    foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
                    {
                        allFiles.Add(unprocessedFile);
                    }

                    foreach (UnprocessedFile unprocessedFile in allFiles)
                    {
                        RemoveUnprocessedFile(unprocessedFile, false);
                    }
                    return true;
                }
            }
            return false;
        }
        #region Moving Files


 
        /// <summary>
        /// This function will make a try at moving the file. If the folder does not exist, it creates it first.
        /// This function finds a unique name in the outbox and will copy 
        /// the file to the new folder in a safe way.
        /// </summary>
        /// <param name="unprocessedFile">The file to move.</param>
        public void ForceMoveUnprocessedFile(UnprocessedFile unprocessedFile)
        {
            // Unlike MoveUnprocessedFile, this uniquifies with an index, so an existing file in
            // the outbox never blocks the copy. A failure is stored on the file for display and
            // then rethrown.
            if (!LongDirectory.Exists(mOutboxDirectory))
                LongDirectory.CreateDirectory(mOutboxDirectory);

            string destUnprocessedFilePath, destInfoFilePath;
            bool destUnprocessedFilePathExists, destInfoFilePathExists ;
            GetUniqueFilePathsForResultsFiles(mOutboxDirectory, unprocessedFile, true, out destUnprocessedFilePath, out destInfoFilePath, out destUnprocessedFilePathExists, out destInfoFilePathExists);

            try
            {
                OfflineProcessingUtilities.DoThreeStepCopy(unprocessedFile.FilePath, unprocessedFile.InfoPath,
                    destUnprocessedFilePath, destInfoFilePath);
                unprocessedFile.ProcessedPath = destUnprocessedFilePath;

                logger.Info("LOG_FORCE_MOVE_TO_OUTBOX", Name, unprocessedFile.FilePath, mOutboxDirectory);
            }
            catch (Exception ex)
            {
                unprocessedFile.AdditionalProcessingStateInformation = ex.Message;
                logger.Error("LOG_ERROR_COPYING_FILE", Name, unprocessedFile.FilePath, ex.Message);
                throw;
            }
        }

        private string GetEscapedResultsFileID(UnprocessedFile unprocessedFile)
        {
            return EscapeResultsFileId(OfflineProcessingUtilities.GetRawResultsFileID(mEngine, unprocessedFile.FilePath));
        }

        /// <summary>
        /// Returns empty for an empty ID. A non-empty ID shorter than four characters makes Remove
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private static string EscapeResultsFileId(string guid)
        {
            if (guid.Length == 0)
                return String.Empty;

            guid = guid.Remove(0, 4);

            // Remove invalid NTFS characters
            string escapedInvalidChars = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string selectInvalidCharsRegex = string.Format("[{0}]", escapedInvalidChars);
            // After the first four characters are dropped, each character invalid in a file name
            // becomes an underscore. For example, "abcdX:Y/Z" becomes "X_Y_Z".
            guid = Regex.Replace(guid, selectInvalidCharsRegex, "_");

            return guid;
        }

        /// <summary>
        /// Picks outbox paths for a results file and its info file; both callers pass
        /// mOutboxDirectory as directory. The plain name is tried first. If that name is taken by a
        /// file with a different results ID, name_ID is used. When uniquifyWithIndex is set, _1, _2
        /// and so on are appended until both paths are free. Example for a file named run: run,
        /// then run_ID, then run_ID_1.
        /// </summary>
        private void GetUniqueFilePathsForResultsFiles(string directory, UnprocessedFile unprocessedFile, bool uniquifyWithIndex,
            out string destUnprocessedFilePath, out string destInfoFilePath, out bool destUnprocessedFilePathExists, out bool destInfoFilePathExists)
        {
            string fileName = LongPath.GetFileName(unprocessedFile.FilePath);
            string infoName = LongPath.GetFileName(unprocessedFile.InfoPath);
         
            destUnprocessedFilePath = LongPath.Combine(mOutboxDirectory, fileName);
            destInfoFilePath = LongPath.Combine(mOutboxDirectory, infoName);
            destUnprocessedFilePathExists = LongFile.Exists(destUnprocessedFilePath);
            destInfoFilePathExists = LongFile.Exists(destInfoFilePath);

            string fileNameWithoutExtension = LongPath.GetFileNameWithoutExtension(unprocessedFile.FilePath);

            if (destUnprocessedFilePathExists || destInfoFilePathExists)
            {
                string guid = GetEscapedResultsFileID(unprocessedFile);

                string destGuid = "";
                try
                {
                    // An unreadable destination leaves destGuid empty, and the name is then kept
                    // unchanged.
                    destGuid = OfflineProcessingUtilities.GetRawResultsFileID(mEngine, destUnprocessedFilePath);
                }
                catch
                {
                }
                if (!destGuid.Equals(""))
                {
                    destGuid = EscapeResultsFileId(destGuid);
                    // The same ID means the same results already sit in the outbox, so the name is
                    // not changed. Without uniquifyWithIndex the caller then sees the existing
                    // path.
                    if (!guid.Equals(destGuid))
                    {
                        fileNameWithoutExtension = fileNameWithoutExtension + "_" + guid;
                        destUnprocessedFilePath = LongPath.Combine(directory, fileNameWithoutExtension + OfflineProcessingConstants.RESULT_FILE_DOT_EXTENSION);
                        destInfoFilePath = UnprocessedFile.GetInfoPath(destUnprocessedFilePath);
                        destUnprocessedFilePathExists = LongFile.Exists(destUnprocessedFilePath);
                        destInfoFilePathExists = LongFile.Exists(destInfoFilePath);
                    }
                }
            }
            // Uniquify the output file name with an incrementally increasing integer.
            if (uniquifyWithIndex)
            {
                // The loop ends only when both paths are free, so the data file and the info file
                // always get matching names.
                int uniqueNumber = 0;
                while (destUnprocessedFilePathExists || destInfoFilePathExists)
                {
                    uniqueNumber++;
                    destUnprocessedFilePath = LongPath.Combine(mOutboxDirectory, fileNameWithoutExtension + "_" + uniqueNumber.ToString() + OfflineProcessingConstants.RESULT_FILE_DOT_EXTENSION);
                    destInfoFilePath = UnprocessedFile.GetInfoPath(destUnprocessedFilePath);
                    destUnprocessedFilePathExists = LongFile.Exists(destUnprocessedFilePath);
                    destInfoFilePathExists = LongFile.Exists(destInfoFilePath);
                }
            }
        }

        private void MoveUnprocessedFile(UnprocessedFile unprocessedFile)
        {
            string destUnprocessedFilePath, destInfoFilePath;
            MoveUnprocessedFile(unprocessedFile, out destUnprocessedFilePath, out destInfoFilePath);
        }

        /// <summary>
        /// Moves or copies the unprocessed file to the outbox directory. 
        /// DO NOT OVERWRITE ANY FILES IN DEST
        /// </summary>
        /// <returns>The paths of the moved Data and Info files if they were copied.</returns>
        public void MoveUnprocessedFile(UnprocessedFile unprocessedFile, out string destUnprocessedFilePath, out string destInfoFilePath)
        {
            if (!LongDirectory.Exists(mOutboxDirectory))
                LongDirectory.CreateDirectory(mOutboxDirectory);

            bool destUnprocessedFilePathExists, destInfoFilePathExists;
            GetUniqueFilePathsForResultsFiles(mOutboxDirectory, unprocessedFile, false, out destUnprocessedFilePath, out destInfoFilePath, out destUnprocessedFilePathExists, out destInfoFilePathExists);

            // Never overwrites: an existing destination aborts the move with an IOException before
            // anything is copied.
            if (destUnprocessedFilePathExists)
            {
                throw new IOException(utils.Translate(OfflineProcessingConstants.ERR_FILE_ALREADY_EXISTS, unprocessedFile.FilePath, destUnprocessedFilePath));
            }

            if (destInfoFilePathExists)
            {
                throw new IOException(utils.Translate(OfflineProcessingConstants.ERR_FILE_ALREADY_EXISTS, unprocessedFile.InfoPath, destInfoFilePath));
            }
            
            try
            {
                OfflineProcessingUtilities.DoThreeStepCopy(unprocessedFile.FilePath, unprocessedFile.InfoPath,
                    destUnprocessedFilePath, destInfoFilePath);
                unprocessedFile.ProcessedPath = destUnprocessedFilePath;

                logger.Info("LOG_MOVE_TO_OUTBOX", Name, unprocessedFile.FilePath, mOutboxDirectory);
            }
            catch (Exception ex)
            {
                logger.Error("LOG_ERROR_COPYING_FILE", Name, unprocessedFile.FilePath, ex.Message);
                throw;
            }
        }

        #endregion Moving Files

        #region Removing and Managing Unprocessed files
        /// <summary>
        /// Retry to move files stuck in intermediate processing states
        /// </summary>
        /// <returns>True if processing occurred.</returns>
        public bool RetryMovingStuckFiles()
        {
            // Retries files left in ForcingMove or RetryingMove. Each failure is stored on the
            // file and retried on the next call. Removal happens after the loop, since the
            // enumeration holds the collection.
            var moved = new List<UnprocessedFile>();
            foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
            {
                if (unprocessedFile.ProcessingState == ProcessingState.ForcingMove)
                {
                    try
                    {
                        ForceMoveUnprocessedFile(unprocessedFile);
                        moved.Add(unprocessedFile);
                    }
                    catch (Exception ex)
                    {
                        unprocessedFile.AdditionalProcessingStateInformation = ex.Message;
                    }
                }
                else if (unprocessedFile.ProcessingState == ProcessingState.RetryingMove)
                {
                    try
                    {
                        // A RetryingMove file that cannot be moved yet is skipped without error
                        // and keeps that state.
                        if (unprocessedFile.CanMoveFile)
                        {
                            MoveUnprocessedFile(unprocessedFile);
                            moved.Add(unprocessedFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        unprocessedFile.AdditionalProcessingStateInformation = ex.Message;
                    }
                }
            }

            // Remove the moved files
            foreach (UnprocessedFile file in moved)
            {
                // Passing true adds each moved file to the processed list.
                RemoveUnprocessedFile(file, true);
            }
            return moved.Count > 0;
        }

        /// <summary>
        /// This method removes an unprocessed file. If processed, it also has the option of adding it to the ProcessedFiles collection.
        /// It fires the changed event if addToProcessedFiles is true, we are removing things from the unprocessed
        /// files, and that would be expected, the event handler in MainWindow will refresh the grid in this case
        /// if we are removing from unprocessed without adding to processed (like we do in DeleteButtonHandler() in
        /// the main view), then we do not fire this event since the view will refresh itself 
        /// </summary>
        /// <param name="unprocessedFile">The unprocessed file.</param>
        /// <param name="addToProcessedFiles"> Indicates that the applicable processed file entry should be added.</param>
        public void RemoveUnprocessedFile(UnprocessedFile unprocessedFile, bool addToProcessedFiles)
        {
            // Precondition when addToProcessedFiles is true: the file is still in
            // mUnprocessedFiles and a successful move has set its ProcessedPath. Otherwise the
            // lookup below returns null and the call throws.
            string path = unprocessedFile.FilePath;

            // We are about to remove the file from the Inbox so we mark it in our list so that the UI can display it properly
            // Note that remove could fail if we actually are able to remove the the file already but that doesn't fundamentally
            // change how we display the file in the ListView
            unprocessedFile.ProcessingState = ProcessingState.RemovingFromInbox;

            // We only add it to the ProcessedFiles collection if we are working on a processed file
            // if the GUI released the file, we just remove it from the queue and the ProcessedFiles collection
            if (addToProcessedFiles)
            {
                // We use a path to the file in the outbox directory as the key for the ProcessedFiles collection, 
                // because if there are two profiles that share the same outbox directory, we can avoid adding
                // a duplicate processed file from the second profile
                string outboxPath = mUnprocessedFiles[path].ProcessedPath;
                if (!mProcessedFiles.ContainsKey(outboxPath))
                {
                    // Reports are announced only when a new processed entry is created, so a
                    // duplicate does not add them twice.
                    ProcessedFile pf = new ProcessedFile(mUnprocessedFiles[path]) { Engine = mEngine };
                    foreach (string reportPath in pf.ReportLocations)
                    {
                        logger.Info("LOG_NEW_REPORT_GENERATED", reportPath);
                        ProfileCollection.AddNewReport(reportPath);
                    }
                    AddProcessedFile(pf);
                }
            }

            UnprocessedFile outFile;
            // Now we can finally try to remove it from the queue as well
            if (mUnprocessedFiles.TryRemove(path, out outFile))
            {
                // When the queue empties, the callbacks files are released with a delay, so a file
                // that arrives soon after reuses the loaded file.
                if (mUnprocessedFiles.Count == 0)
                {
                    CallbacksFile.ReleaseCallbacksFileAsync();
                    ProfileCollection.ReleaseDefaultCallbacksFileIfNecessary();
                }
            }
            
            if (!addToProcessedFiles)
                logger.Debug("LOG_FILE_REMOVED_FROM_INBOX", Name, path);

            // Dispose the UnprocessFile we removed to complete the removal process.
            if (outFile != null)
            {
                // Disposed only when this call removed it; outFile is null otherwise.
                outFile.Dispose();
            }
        }        

        /// <summary>
        /// Cleanup any processing (which could be done by another thread) that we started previously
        /// Also we move those files that are finished out of the list of files to be processed
        /// </summary>
        private void UpdateStatusAndMoveFinishedFiles()
        {
            // Runs when a processor reports Complete and from ReEnableProcessing. Only Processing
            // files whose last progress is Complete are settled here.
            bool changed = false;
            List<UnprocessedFile> moved = new List<UnprocessedFile>();
            foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
            {
                if (unprocessedFile.ProcessingState == ProcessingState.Processing)
                {
                    if (unprocessedFile.SerializedResultsProcessor.LastProgressType == DeserializationProgressType.Complete)
                    {
                        changed = true;

                        // See if there was an error during all of the processing
                        if (unprocessedFile.SerializedResultsProcessor.Exception != null)
                        {
                            // A type conflict is shown as a type error, any other failure as an error
                            if (unprocessedFile.SerializedResultsProcessor.TypeConflict)
                                unprocessedFile.ProcessingState = ProcessingState.TypeError;
                            else
                                unprocessedFile.ProcessingState = ProcessingState.Error;

                            logger.Error("LOG_ERROR_PROCESSING", Name, unprocessedFile.FilePath, unprocessedFile.SerializedResultsProcessor.Exception.Message);
                        }
                        else
                        {
                            // Set before the move, so a failed or deferred move leaves the file
                            // for RetryMovingStuckFiles.
                            unprocessedFile.ProcessingState = ProcessingState.RetryingMove;
                            try
                            {
                                if (unprocessedFile.CanMoveFile)
                                {
                                    MoveUnprocessedFile(unprocessedFile);
                                    moved.Add(unprocessedFile);
                                }
                            }
                            catch (Exception ex)
                            {
                                unprocessedFile.AdditionalProcessingStateInformation = ex.Message;
                            }
                        }
                    }
                }
            }

            // Remove the moved files
            foreach (UnprocessedFile file in moved)
            {
                RemoveUnprocessedFile(file, true);
            }

            // A finished file frees a slot, so queued files get a chance to start.
            if (changed)
            {
                // Something completed so we should try to queue up another file
                CheckToStartFiles();
            }
        }

        #endregion Removing and Managing Unprocessed files

        #region Processing Files

        /// <summary>
        /// Start processing an unprocessed file
        /// </summary>
        /// <param name="unprocessedFile"></param>
        private void StartFile(UnprocessedFile unprocessedFile)
        {
            // It could be that this file is queued until files with the same ID prefix finish, or the max concurrent operations
            // limit is reached, in that case we need to check the SerializedResultsProcessor being null and CanStart() as the last call before
            // we set it to Processing
            if (unprocessedFile.SerializedResultsProcessor != null)
            {
                // If the previous processor cannot start yet, the file is left untouched and is
                // tried again on the next pass.
                if (!unprocessedFile.SerializedResultsProcessor.CanStart)
                    return;
            }

            unprocessedFile.IsInitializing = true;
            // Set before Deserialize so that progress callbacks, which check IsInitializing, see
            // the file as initializing.
            unprocessedFile.ProcessingState = ProcessingState.Processing;

            string callbackFilePath = null;
            // The profile's own callbacks file takes precedence over the collection's default.
            // With neither set, callbackFilePath stays null.
            if (CallbacksFile.IsSet)
            {
                callbackFilePath = CallbacksFile.Path;
                // Loading first keeps the sequence file in memory and cancels any pending delayed
                // unload while this file is processed.
                CallbacksFile.LoadCallbacksFile();
            }
            else if (ProfileCollection.DefaultCallbacksFile.IsSet)
            {
                callbackFilePath = ProfileCollection.DefaultCallbacksFile.Path;
                ProfileCollection.DefaultCallbacksFile.LoadCallbacksFile();
            }

            unprocessedFile.SerializedResultsProcessor = new SerializedResultsProcessor(mEngine);
            unprocessedFile.SerializedResultsProcessor.Deserialize(
                unprocessedFile.FilePath,
                ResultProcessingConfigurationSet.Name, 
                callbackFilePath,
                UpdateDeserializationProgress,
                null, //uutStarted
                RTEOptions.RTEOption_Continue); // never show the run-time error dialog for post processing

            FireOnChanged(); // Show the processing state at once for responsive animations - the complete state is updated later
            logger.Info("LOG_START_PROCESSING", Name, unprocessedFile.FilePath);
        }
        
        /// <summary>
        /// Takes a list of ProcessingStates values that are allowed to start, and starts them
        /// </summary>
        /// <param name="statesToStart">States that are allowed to change from changed to queued</param>
        /// <returns>Returns true if any changes were the results of calling this method</returns>
        private bool StartFiles(Func<bool> canStartNewOperation, params ProcessingState[] statesToStart)
        {
            // changed becomes true whenever a file in one of the states is tried, even if
            // StartFile returned without starting it or threw.
            bool changed = false;
            // The limit is checked before each file, so the loop stops as soon as no slot is free.
            // Files are visited in queue order, oldest first.
            foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
            {
                // Check if the pre-condition is true to start a new operation
                // Note that the caller passes it in because forced and queued files are held to different limits.
                if (!canStartNewOperation() )
                    break;

                if(statesToStart.Any((ProcessingState state) => { return unprocessedFile.ProcessingState == state; }))
                {
                    changed = true;
                    try
                    {
                        StartFile(unprocessedFile);                        
                    }
                    catch (Exception ex)
                    {
                        // A file that fails to start is reported, and the loop moves on to the
                        // next one.
                        string message = utils.Translate("ERR_COULD_NOT_START_FILE", unprocessedFile.FilePath);
                        utils.ShowErrorMessageBox(message, ex);
                    }
                }
            }
            return changed;
        }
        #endregion Processing Files

        #region Queuing methods
        /// <summary>
        /// This function checks the state of the shelves for new pigeons that it
        /// can fly. What it will do is run through the three shelves of pigeons.
        /// From shelf one it will sample the file to see if it is ready. If it is
        /// not ready it will sample another file and eventually process all the
        /// files that are not ready. 
        /// When working with the second shelf, it will check to see if a pigeon
        /// be queued into the third shelf first stopping when it cannot queue
        /// more items in the third shelf. Then it will process the third shelf.
        /// When operating on the third shelf, it sees what it can start. The
        /// pigeon is marked as processing, taken off the shelf and flown to
        /// the test sockets.
        /// This function does nothing if we are maxed out on pigeons in the
        /// air.
        /// </summary>
        private bool CheckToStartFiles()
        {
            // Runs in three passes: check files that are not yet ready, start forced files, then
            // start queued files, the last only while the profile is active.
            bool changed = false;
           
            // Readiness checks run in parallel so that a slow or locked file does not delay the
            // others. States may change in any order.
            Parallel.ForEach(mUnprocessedFiles, unprocessedFile =>
            {
                if (unprocessedFile.ProcessingState == ProcessingState.ResultFileNotReady)
                {
                    // Even though we process the files into queue status in order, we parallelize because we can only process
                    // a limited number of sucessfully - therfore a problem child should not block subsequent files from being ready
                    UnprocessedFileState fileState = IsReadyToProcess(unprocessedFile.FilePath);
                    switch (fileState.State)
                    {
                        case ReadyState.FILE_MISSING_DATA:
                            if(!ProfileCollection.AutomaticallyProcessFilesMissingData)
                                logger.Info("LOG_FILE_MISSING_DATA", unprocessedFile.FilePath);
			                else
				                logger.Warn("LOG_WARN_FILE_MISSING_DATA_QUEUED", unprocessedFile.FilePath);


                            unprocessedFile.ProcessingState = ProcessingState.ResultFileMissingData;
                            changed = true;
                            break;
                        case ReadyState.FILE_INVALID_VERSION:
                            // StateException is always set for this state, see IsReadyToProcess.
                            logger.Error("LOG_ERROR_FILE_INVALID_VERSION", unprocessedFile.FilePath, fileState.StateException.Message);
                            unprocessedFile.ProcessingState = ProcessingState.FileVersionError;
                            unprocessedFile.AdditionalProcessingStateInformation = fileState.StateException.Message;
                            break;
                        case ReadyState.FILE_LOAD_ERROR:
                            logger.Error("LOG_ERROR_FILE_LOAD_ERROR", unprocessedFile.FilePath, fileState.StateException.Message);
                            // FileVersionError and LoadError files are not checked again here,
                            // since only ResultFileNotReady files are.
                            unprocessedFile.ProcessingState = ProcessingState.LoadError;
                            unprocessedFile.AdditionalProcessingStateInformation = fileState.StateException.Message;
                            break;
                        case ReadyState.FILE_READY:
                            unprocessedFile.ProcessingState = ProcessingState.Queued;
                            changed = true;
                            break;
                    }
                }
            });

            // Start the files that the user asked to process at once. Such an explicit request is not held to the
            // limit of files initializing, and it starts even while the profile is not active
            StartFiles(() => ProfileCollection.CanStartNewForcedProcessingOperation, ProcessingState.ForcingStart);

            if (mActive)
            {
                // Files missing data start along with the queued files only when they are processed automatically,
                // otherwise they stay in the inbox
                if (!ProfileCollection.AutomaticallyProcessFilesMissingData)
                {
                    StartFiles(() => ProfileCollection.CanStartNewProcessingOperation, ProcessingState.Queued);
                }
                else
                {
                    StartFiles(() => ProfileCollection.CanStartNewProcessingOperation, ProcessingState.Queued, ProcessingState.ResultFileMissingData);
                }
            }

            return changed;
        }
        #endregion Queuing methods

        #region Dispose
        /// <summary>
        /// Waits on each processor in turn with the full timeout, so the total wait can reach the
        /// number of files times timeout. Files are disposed only if every wait succeeded;
        /// otherwise it returns false and leaves them as they are.
        /// </summary>
        public bool WaitForCompletion(int timeout)
        {

            bool waitedOnAll = true;
            foreach (UnprocessedFile file in mUnprocessedFiles)
            {
                if(file.SerializedResultsProcessor!=null)
                    waitedOnAll &= file.SerializedResultsProcessor.WaitForCompletion(timeout);
            }
            if (waitedOnAll)
            {
                // As soon as possible, clear this "manager" of all references so the GC has a chance to cleanup
                // and the programmatic API can detect Dispose!
                foreach (UnprocessedFile unprocessedFile in mUnprocessedFiles)
                {
                    // Disposing each file releases its serialized results processor, so that none of them stays
                    // deadlocked waiting for a message that will never come
                    unprocessedFile.Dispose();
                }
            }
            return waitedOnAll;
        }
        public void Dispose() 
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        private bool _disposed;

        // Protected implementation of Dispose pattern. 
        protected virtual void Dispose(bool disposing) 
        {
            // Calls after the first do nothing.
            if (!_disposed) 
            {
                if (disposing)
                {
                    // The callbacks file is disposed only on an explicit Dispose. On the finalizer
                    // path it is left to its own finalizer.
                    if (CallbacksFile != null)
                        CallbacksFile.Dispose();
                }

                // dispose all Unprocessed ResultsFiles
                foreach (UnprocessedFile unprocessedFile in UnprocessedFiles)
                {
                    unprocessedFile.Dispose();
                }

                // Dropping the collection makes later FireOnChanged calls do nothing.
                ProfileCollection = null;
                mCallbacksFile = null;

                _disposed = true;
            }
        }
        #endregion Dispose

        /// <summary>
        /// Unlike Process(string), the path is not normalized, so it must already be a full path to
        /// match entries found by the inbox scan.
        /// </summary>
        public bool AddUnprocessedFile(string filePath)
        {
            UnprocessedFile unprocessedFile = new UnprocessedFile(filePath);
            return AddUnprocessedFile(unprocessedFile);
        }

        private bool AddUnprocessedFile(UnprocessedFile file)
        {
            bool added = mUnprocessedFiles.TryAdd(file.FilePath, file);
            if(added)
            {
                // Parent is set only on a file that was added. A duplicate path leaves the passed
                // instance unattached.
                file.Parent = this;

                // If we are adding to an empty collection and we are just creating this list (of at least one) then
                // we create a callback file with a default path
                if(mUnprocessedFiles.Count > 0)
                {
                    // After a successful add the collection is non-empty, so this runs on each
                    // add. Loading cancels a pending delayed unload and does nothing when the file
                    // is already loaded.
                    CallbacksFile.LoadCallbacksFile();
                    ProfileCollection.LoadDefaultCallbacksFileIfNecessary();
                }
            }

            return added;
        }

        public void Process(UnprocessedFile unprocessedFile, bool forceStart)
        {
            // The result is ignored: a path that is already queued keeps its stored entry.
            AddUnprocessedFile(unprocessedFile);

            // A file that is already processing carries on; any other file is queued, or set to start at once when forced.
            if (unprocessedFile.ProcessingState != ProcessingState.Processing)
            {
                if (forceStart)
                {
                    unprocessedFile.ProcessingState = ProcessingState.ForcingStart;
                }
                else
                {
                    unprocessedFile.ProcessingState = ProcessingState.Queued;
                }
            }

        }

        public void Process(string rawResultsFilePath,bool forceStart)
        {
            // Normalized to a full path so the key matches entries found by the inbox scan.
            UnprocessedFile unprocessedFile = new UnprocessedFile(LongPath.GetFullPath(rawResultsFilePath));
            Process(unprocessedFile, forceStart);
        }

    }
}
