/*
 * Holds the list of deserialization profiles and drives them with three Windows Forms timers: one
 * scans inboxes and outboxes, one retries stuck file moves, and one raises batched change
 * notifications. Static counters shared by every instance track files being initialized and active
 * processing operations, and admission checks decide from these whether new work may start. A
 * default callbacks file is loaded while any profile has unprocessed files and released after a
 * delay once none do. Shutdown, wait and re-enable are meant to be called in that order. Reports
 * produced by processing are queued under a lock and drained in snapshots.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Utility;


namespace ResultProcessingToolData
{
    public class ProfileCollection : IDisposable
    {
        internal const string DEFAULT_FOR_OFFLINE_PROCESSING_NAME = "<Default for Offline Processing>";
        /// <summary>
        /// Cap on concurrent file initializations, checked in CanStartNewProcessingOperation.
        /// </summary>
        const long MAXIMUM_NUMBER_OF_FILES_INITIALIZING = 2;

        private bool _disposed;

        private Logger logger = Logger.GetInstance();

        internal System.Windows.Forms.Form ParentForm { get; set; }
        public int MaximumConcurrency { get; set; }
        /// <summary>
        /// The setter flags a change, so listeners are told on the next change-timer tick rather
        /// than immediately.
        /// </summary>
        public ConcurrentList<DeserializationProfile> Profiles
        {
            get
            {
                return mProfiles;
            }
            set
            {
                mProfiles = value;
                MarkAsChanged();
            }
        }
        /// <summary>
        /// These are Windows Forms timers, so their Tick handlers run on the UI thread one at a
        /// time.
        /// </summary>
        private Timer mInboxTimer;
        private Timer mFileMoveRetryTimer;
        private Timer mOnChangeEventTimer;

        /// <summary>
        /// These static counters are shared by every ProfileCollection and changed only through
        /// Interlocked in the increment and decrement helpers.
        /// </summary>
        private static long mNumberOfFilesInitializing;
        private static long NumberOfFilesInitializing { get { return mNumberOfFilesInitializing; } }
        internal static void DecrementNumberOfFilesInitializing() { System.Threading.Interlocked.Decrement(ref mNumberOfFilesInitializing); }
        internal static void IncrementNumberOfFilesInitializing() { System.Threading.Interlocked.Increment(ref mNumberOfFilesInitializing); }
        private static long mNumberOfActiveProcessingOperations;
        private static long NumberOfActiveProcessingOperations { get { return mNumberOfActiveProcessingOperations; } }
        internal static void DecrementNumberOfActiveProcessingOperations() { System.Threading.Interlocked.Decrement(ref mNumberOfActiveProcessingOperations); }
        internal static void IncrementNumberOfActiveProcessingOperations() { System.Threading.Interlocked.Increment(ref mNumberOfActiveProcessingOperations); }

        /// <summary>
        /// If the engine option offline_processing_priority is above 200, work starts only when
        /// nothing is initializing or processing. Otherwise two files initializing blocks new work,
        /// and active operations must stay below MaximumConcurrency. Example: with
        /// MaximumConcurrency 4, one file initializing and 3 active gives true, while 2
        /// initializing gives false.
        /// </summary>
        public bool CanStartNewProcessingOperation
        {
            get
            {
                if ((int)mEngine.GetInternalOption(InternalOptions.offline_processing_priority) > 200)
                {
                    if (mNumberOfFilesInitializing > 0 || NumberOfActiveProcessingOperations > 0)
                        return false;
                }
                if (mNumberOfFilesInitializing >= MAXIMUM_NUMBER_OF_FILES_INITIALIZING)//too many files being initialized
                    return false;
                return NumberOfActiveProcessingOperations < MaximumConcurrency;//only start new processing operation if under max concurrency
            }
        }

        /// <summary>
        /// Forced operations skip the initialization and priority checks and get two slots beyond
        /// MaximumConcurrency. With 4, they are allowed while fewer than 6 are active.
        /// </summary>
        public bool CanStartNewForcedProcessingOperation
        {
            get
            {
                return NumberOfActiveProcessingOperations < MaximumConcurrency + 2;
            }
        }
        public bool AutomaticallyProcessFilesMissingData { get; set; }
        /// <summary>
        /// The setter disposes the previous callbacks file before storing the new one, so no holder
        /// may keep using the old instance.
        /// </summary>
        public CallbacksFile DefaultCallbacksFile
        {
            get
            {
                return mDefaultCallbacksFile;
            }
            set
            {
                if (mDefaultCallbacksFile != null)
                {
                    mDefaultCallbacksFile.Dispose();
                }
                mDefaultCallbacksFile = value;
            }
        }

        private OnConfigurationChanged mOnConfigurationChanged;
        private OnConfigurationsChanged mOnConfigurationsChanged;
        private ConcurrentList<DeserializationProfile> mProfiles = new ConcurrentList<DeserializationProfile>();
        /// <summary>
        /// Guarded by locking on the list itself. Filled by AddNewReport and drained by
        /// GetReportsAndClear.
        /// </summary>
        private List<string> mNewReports = new List<string>();
        private NationalInstruments.TestStand.Interop.API.Engine mEngine;
        private OfflineProcessingUtilities utils;
        /// <summary>
        /// Guarded by locking on mOnChangeEventTimer.
        /// </summary>
        private bool mCollectionChanged=false;
        private CallbacksFile mDefaultCallbacksFile;

        /// <summary>
        /// Starts all three timers enabled. The inbox scan starts at 1 s and then adapts,
        /// stuck-move retries run every 5 s, and change notifications every 0.5 s.
        /// </summary>
        public ProfileCollection(Form parentForm, NationalInstruments.TestStand.Interop.API.Engine engine, OnConfigurationChanged onConfigurationChanged,OnConfigurationsChanged onConfigurationsChanged)
        {
            this.ParentForm = parentForm;
            this.mOnConfigurationChanged = onConfigurationChanged;
            this.mOnConfigurationsChanged = onConfigurationsChanged;
            this.mEngine = engine;
            this.utils = new OfflineProcessingUtilities(this.mEngine);

            mInboxTimer = new Timer();
            mInboxTimer.Interval = 1000;
            mInboxTimer.Tick += new EventHandler(inboxTimer_Tick);
            mInboxTimer.Enabled = true;

            mFileMoveRetryTimer = new Timer();
            mFileMoveRetryTimer.Interval = 5000;
            mFileMoveRetryTimer.Tick += new EventHandler(fileMoveRetryTimer_Tick);
            mFileMoveRetryTimer.Enabled = true;

            mOnChangeEventTimer = new Timer();
            mOnChangeEventTimer.Interval = 500;
            mOnChangeEventTimer.Tick += new EventHandler(OnChangeEventTimer_Tick);
            mOnChangeEventTimer.Enabled = true;
        }

        /// <summary>
        /// Stops the timers and asks each profile to stop, but does not wait. Call
        /// WaitForCompletion afterwards.
        /// </summary>
        public void ShutdownProcessing()
        {
            mInboxTimer.Enabled = false;
            mFileMoveRetryTimer.Enabled = false;
            mOnChangeEventTimer.Enabled = false;
            foreach (DeserializationProfile profile in Profiles)
                profile.ShutdownProcessing();
        }

        /// <summary>
        /// Waits on the profiles in turn with the same timeout each, so the total wait can reach
        /// the timeout times the profile count. The &amp;= does not short-circuit, so every profile
        /// is waited on even after one returns false.
        /// </summary>
        public bool WaitForCompletion(int timeout = -1)
        {
            bool result = true;
            foreach (DeserializationProfile profile in Profiles)
                result &= profile.WaitForCompletion(timeout);
            return result;
        }

        /// <summary>
        /// Undoes ShutdownProcessing by restarting the timers and every profile.
        /// </summary>
        public void ReEnableProcessing()
        {
            mInboxTimer.Enabled = true;
            mFileMoveRetryTimer.Enabled = true;
            mOnChangeEventTimer.Enabled = true;
            foreach (DeserializationProfile profile in Profiles)
                profile.ReEnableProcessing();
        }

        /// <summary>
        /// Applies when every profile has no unprocessed files, including when there are no
        /// profiles. It only schedules the delayed release, so a load within the delay keeps the
        /// file. DefaultCallbacksFile must be set.
        /// </summary>
        public void ReleaseDefaultCallbacksFileIfNecessary()
        {
            if(Profiles.All(profile => profile.UnprocessedFiles.Count == 0))
            {
                DefaultCallbacksFile.ReleaseCallbacksFileAsync();
            }
        }

        /// <summary>
        /// Loads the default callbacks file when at least one profile has unprocessed files.
        /// </summary>
        public void LoadDefaultCallbacksFileIfNecessary()
        {
            if(Profiles.Any(profile => profile.UnprocessedFiles.Count > 0))
            {
                DefaultCallbacksFile.LoadCallbacksFile();
            }
        }
        
        /// <summary>
        /// Releases the default and every profile's callbacks file at once, without the delay.
        /// </summary>
        public void ReleaseCallbacksFiles()
        {
            if(DefaultCallbacksFile!=null)
                DefaultCallbacksFile.ReleaseCallbacksFile();
            foreach(DeserializationProfile profile in Profiles)
            {
                if(profile.CallbacksFile!=null)
                    profile.CallbacksFile.ReleaseCallbacksFile();
            }
        }

        /// <summary>
        /// Returns the first report location found, profile by profile. The post-increment lets 101
        /// report-less files be checked before giving up: the file seen with counter 100 ends the
        /// search with null.
        /// </summary>
        public string GetFirstReportPath()
        {
            int filesChecked = 0;
            foreach(DeserializationProfile profile in mProfiles)
            {
                foreach (ProcessedFile processedFile in profile.ProcessedFiles)
                {
                    if (processedFile.ReportLocations.Count > 0)
                        return processedFile.ReportLocations[0];
                    if (filesChecked++ >= 100)
                        return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-null answer in profile order, or null if no profile knows the
        /// file.
        /// </summary>
        public IList<string> GetReportsForFile(string file)
        {
            foreach (DeserializationProfile profile in mProfiles)
            {
                IList<string> reports = profile.GetReportsForFile(file);
                if (reports != null)
                    return reports;
            }
            return null;
        }

        #region background inspection

        /// <summary>
        /// Runs synchronously on the caller's thread, handling the inbox then the outbox of each
        /// profile.
        /// </summary>
        public void InspectInboxAndOutbox()
        {
            foreach (DeserializationProfile profile in Profiles)
            {
                profile.InspectInbox();
                profile.InspectOutbox();
            }
        }

        // Periodically called to scan
        private void inboxTimer_Tick(object sender, EventArgs e)
        {
            // Prevent the timer from ticking while we are inspecting
            this.mInboxTimer.Enabled = false;

            // For sweeping in new files, the right speed for how often to sweep
            // depends on the file system, the speed of the network, how many
            // files we have, and how many files are coming in.
            // If there are many files, don't sweep too often. If there are few
            // files, sweep more often.
            double secondsSinceLastScan = mEngine.SecondsSinceStart;
            // Scan duration is measured with the engine's own clock around the full inspection.
            InspectInboxAndOutbox();
            secondsSinceLastScan = mEngine.SecondsSinceStart - secondsSinceLastScan;

            // Target interval is five times the scan time in milliseconds, clamped to 1 to 60
            // seconds.
            int newTimerInterval = (int)(secondsSinceLastScan * 1000) * 5;
            if (newTimerInterval < 1000)
                newTimerInterval = 1000;
            else if (newTimerInterval > 60000)
                newTimerInterval = 60000;

            // Moves a quarter of the way toward the target to smooth jumps. Example: current 1000
            // ms and a 2 s scan give a target of 10000 and a delta of 2250, so the new interval is
            // 3250 ms.
            int timerIntervalDelta = (newTimerInterval - mInboxTimer.Interval) / 4;
            mInboxTimer.Interval += timerIntervalDelta;

            // Re enable the timer
            mInboxTimer.Enabled = true;
        }

        #endregion

        #region OnConfiguration changed

        /// <summary>
        /// Only sets a flag. The change timer raises the event later, so many changes within 500 ms
        /// coalesce into one callback.
        /// </summary>
        internal void MarkAsChanged()
        {
            lock (mOnChangeEventTimer) { mCollectionChanged = true; }
        }
        
        /// <summary>
        /// The callback runs while the lock is held, and the flag is cleared only afterwards.
        /// </summary>
        private void FireCollectionChangedIfNeeded()
        {
            lock(mOnChangeEventTimer)
            {
                if (mCollectionChanged)
                {
                    if (mOnConfigurationsChanged != null)
                        mOnConfigurationsChanged(this);
                    mCollectionChanged = false;
                }
            }
        }

        /// <summary>
        /// The argument is ignored, so any item change is reported as a collection change.
        /// </summary>
        public void FireItemChanged(DeserializationProfile deserializationConfiguration)
        {
            MarkAsChanged();
        }

        /// <summary>
        /// The timer is disabled while handling so the handler is not re-entered.
        /// </summary>
        private void OnChangeEventTimer_Tick(object sender,EventArgs e)
        {
            mOnChangeEventTimer.Enabled = false;
            FireCollectionChangedIfNeeded();
            mOnChangeEventTimer.Enabled = true;
        }
        #endregion

        /// <summary>
        /// Only active profiles are retried, and a notification is flagged when
        /// RetryMovingStuckFiles returns true.
        /// </summary>
        private void fileMoveRetryTimer_Tick(object sender, EventArgs e)
        {
            mFileMoveRetryTimer.Enabled = false;
            foreach(DeserializationProfile profile in Profiles)
            {
                if (profile.Active)
                {
                    if (profile.RetryMovingStuckFiles())
                        FireItemChanged(profile);
                }
            }
            mFileMoveRetryTimer.Enabled = true;
        }
        
        /// <summary>
        /// Sets the back-reference and appends. It does not rename, change the GUID or set Active,
        /// unlike InsertAt.
        /// </summary>
        private void Add(DeserializationProfile deserializationConfiguration)
        {
            deserializationConfiguration.ProfileCollection = this;
            Profiles.Add(deserializationConfiguration);
        }

        /// <summary>
        /// Appends _1, _2 and so on until the name is free, comparing case-sensitively. Example:
        /// with "Profile" and "Profile_1" taken, "Profile" becomes "Profile_2".
        /// </summary>
        private string GetUniqueProfileName(String baseName)
        {
            HashSet<string> existingProfileNames = new HashSet<string>();
            foreach (DeserializationProfile profile in Profiles)
                existingProfileNames.Add(profile.Name);
            int i = 0;
            string testName = baseName;
            while (existingProfileNames.Contains(testName))
                testName = String.Format("{0}_{1}", baseName, ++i);
            return testName;
        }
        #region Public methods used by the UI

        /// <summary>
        /// Renames for uniqueness, always replaces the GUID and forces the profile inactive before
        /// inserting at index.
        /// </summary>
        public void InsertAt(int index, DeserializationProfile profile)
        {
            logger.Debug("LOG_INSERT_PROFILE_AT_INDEX", profile.Name, index);
            profile.ProfileCollection = this;
            profile.Name = GetUniqueProfileName(profile.Name);
            profile.GUID = Guid.NewGuid().ToString();
            // assure that all new profiles will show up as being disabled by default
            profile.Active = false;
            Profiles.Insert(index, profile);
        }

        /// <summary>
        /// Returns the index of the first exact name match, or -1.
        /// </summary>
        public int IndexOfProfileName(string profileName)
        {
            for (int i = 0; i < Profiles.Count; i++)
            {
                if (Profiles[i].Name == profileName)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Inbox and outbox default to UnprocessedResults and ProcessedResults under the models
        /// directory's Models folder. A null name becomes the translated default name, and any name
        /// is made unique. A supplied GUID is kept, and only a null one is generated.
        /// </summary>
        public DeserializationProfile InsertNew(String name,string guid)
        {
            logger.Debug("LOG_INSERT_NEW_PROFILE");

            string testStandPath = mEngine.GetTestStandPath(TestStandPaths.TestStandModelsDir);
            string inboxDirectory = LongPath.Combine(testStandPath, "Models", "UnprocessedResults");
            string outboxDirectory = LongPath.Combine(testStandPath, "Models", "ProcessedResults");
            if(name==null)
                name = GetUniqueProfileName(utils.Translate("DEFAULT_PROFILE_NAME"));
            else
                name = GetUniqueProfileName(name);
            if(guid==null)
                guid = Guid.NewGuid().ToString();
            DeserializationProfile profile = new DeserializationProfile(mEngine, name, guid, inboxDirectory, outboxDirectory);
            profile.ProfileCollection = this;
            Add(profile);
            return profile;
        }

        /// <summary>
        /// On success the profile is removed and disposed. On timeout it is re-enabled, stays in
        /// the collection, and a TimeoutException is thrown.
        /// </summary>
        public void RemoveProfile(DeserializationProfile profile, int timeout = -1)
        {
            logger.Debug("LOG_DELETE_PROFILE", profile.Name);
            profile.ShutdownProcessing();
            if (profile.WaitForCompletion(timeout))
            {
                Profiles.TryRemove(profile);
                profile.Dispose();
                logger.Info("LOG_DELETED_PROFILE",profile.Name);
            }
            else
            {
                profile.ReEnableProcessing();
                logger.Error("LOG_ERROR_PROFILE_COULD_NOT_BE_DELETED", profile.Name);
                throw new TimeoutException(utils.Translate("ERR_PROFILE_COULD_NOT_BE_DELETED", profile.Name));
            }
        }

        /// <summary>
        /// Returns the first exact name match, or null.
        /// </summary>
        public DeserializationProfile GetProfileByName(string name)
        {
            return Profiles.FirstOrDefault(profile => profile.Name == name);
        }
        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~ProfileCollection()
        {
            Dispose(false);
        }

        /// <summary>
        /// Guarded by _disposed, so repeated calls do nothing. Timers are disabled before disposal
        /// so no tick runs during teardown.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // free managed resources
                    if (mInboxTimer != null)
                    {
                        mInboxTimer.Enabled = false;
                        mInboxTimer.Dispose();
                    }
                    if (mFileMoveRetryTimer != null)
                    {
                        mFileMoveRetryTimer.Enabled = false;
                        mFileMoveRetryTimer.Dispose();
                    }
                    if (mOnChangeEventTimer != null)
                    {
                        mOnChangeEventTimer.Enabled = false;
                        mOnChangeEventTimer.Dispose();
                    }
                    if (Profiles != null)
                        foreach (DeserializationProfile profile in Profiles)
                            profile.Dispose();
                    if (DefaultCallbacksFile != null)
                        DefaultCallbacksFile.Dispose();
                }

                // This goes through the Profiles setter, whose MarkAsChanged locks on
                // mOnChangeEventTimer, so it must come before that field is cleared.
                Profiles = null;
                mInboxTimer = null;
                mFileMoveRetryTimer = null;
                mOnChangeEventTimer = null;
                mDefaultCallbacksFile = null;
                mOnConfigurationChanged = null;
                mOnConfigurationsChanged = null;
                mEngine = null;
                _disposed = true;
            }
        }

        /// <summary>
        /// Matches on exact directory string equality and counts only active profiles.
        /// </summary>
        internal bool IsAnyProfileScanningInbox(string inboxDirectory)
        {
            foreach (DeserializationProfile profile in Profiles)
            {
                if (profile.Active && profile.InboxDirectory == inboxDirectory)
                    return true;
            }
            return false;
        }

        public void AddNewReport(string reportPath)
        {
            lock (mNewReports)
                mNewReports.Add(reportPath);
        }

        /// <summary>
        /// Copy and clear happen under one lock, so a report added at the same time lands in either
        /// this snapshot or the next, never lost.
        /// </summary>
        public List<string> GetReportsAndClear()
        {
            lock (mNewReports)
            {
                List<string> reports = new List<string>(mNewReports);
                mNewReports.Clear();
                return reports;
            }
        }
    }
}
