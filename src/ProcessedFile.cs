/*
 * Represents a result file that has finished processing. Its report paths are read lazily from the
 * result log on first request, unless the file was built from an UnprocessedFile whose
 * SerializedResultsProcessor already supplied them. MoveToInbox and MoveToOutbox relocate the file
 * on disk, remove it from its current Parent profile and register the new path with the target
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;
using Thread = System.Threading.Thread;

namespace ResultProcessingToolData
{
    public class ProcessedFile : IComparable<ProcessedFile>, IMovableFile
    {

        private static object FilesCreatedLock = new object();
        static public int FilesCreated = 0;

        /// <summary>
        /// Gives each file an Index from a counter taken under a lock; CompareTo orders files by
        /// it.
        /// </summary>
        private ProcessedFile()
        {
            Parent = null;

            lock (FilesCreatedLock)
            {
                Index = UnprocessedFile.FilesCreated++;
            }
        }

        /// <summary>
        /// Of the two constructors, only this one sets Engine, which ReadPathsFromReportList needs
        /// to open the log.
        /// </summary>
        public ProcessedFile(string path, Engine engine)
            : this()
        {
            FilePath = path;
            Engine = engine;
            ErrorMessage = String.Empty;
        }

        public ProcessedFile(UnprocessedFile unprocessedFile)
            : this()
        {
            // Report locations and error text come from the processor when one exists; without
            // one, the list starts empty but stays uninitialized, so the first read of
            // ReportLocations opens the file.
            FilePath = unprocessedFile.ProcessedPath;
            if (unprocessedFile.SerializedResultsProcessor != null)
            {
                mReportLocations = unprocessedFile.SerializedResultsProcessor.ReportLocations;
                mReportLocationsInitialized = true;
                if (unprocessedFile.SerializedResultsProcessor.Exception != null)
                {
                    ErrorMessage = unprocessedFile.SerializedResultsProcessor.Exception.Message;
                }
                else
                {
                    ErrorMessage = String.Empty;
                }
            }
            else
            {
                mReportLocations = new List<string>();
                ErrorMessage = String.Empty;
            }
        }
        public int Index { get; private set; }
        internal Engine Engine { private get; set; }
        public string FilePath { get; set; }
        public string InfoPath { get { return FilePath + OfflineProcessingConstants.INFO_DOT_EXTENSION; } }
        public string ErrorMessage { get; set; }

        public bool ReportLocationsInitialized
        {
            get
            {
                return mReportLocationsInitialized;
            }
        }

        public IList<string> ReportLocations
        {
            get
            {
                // Every read goes through InitializeReportLocations, which does real work only
                // until a read succeeds.
                InitializeReportLocations();
                return mReportLocations;

            }
        }
        object ReportLocationsLock = new object();
        public bool mReportLocationsInitialized = false;
        IList<string> mReportLocations = null;
        /// <summary>
        /// Double-checked locking: the flag is tested outside and inside the lock so that one
        /// thread at a time reads the file, and the memory barrier keeps the list write ahead of
        /// the flag turning true.
        /// </summary>
        public void InitializeReportLocations()
        {
            if (!mReportLocationsInitialized)
            {
                lock (ReportLocationsLock)
                {
                    if (!mReportLocationsInitialized)
                    {
                        List<string> reportPaths = ReadPathsFromReportList(FilePath);
                        mReportLocations = reportPaths ?? new List<string>();
                        Thread.MemoryBarrier();
                        // A file that could not be read is read again when next asked for
                        mReportLocationsInitialized = reportPaths != null;
                    }
                }
            }
        }
        private List<string> ReadPathsFromReportList(string processedFilePath)
        {
            ResultLog resultLog = null;
            try
            {
                // Any failure while creating, opening or reading the log returns null, which
                // InitializeReportLocations treats as not yet read.
                resultLog = Engine.NewResultLog();

                resultLog.Open(processedFilePath);

                return OfflineProcessingUtilities.ToDotNetList(resultLog.GetReportPaths());
            }
            catch
            {
                return null;

            }
            finally
            {
                // The log is closed and its COM reference released whether or not the read
                // succeeded.
                if (resultLog != null)
                {
                    resultLog.Close();
                    if (Marshal.IsComObject(resultLog))
                        Marshal.ReleaseComObject(resultLog);
                    resultLog = null;

                }

            }
        }


        internal DeserializationProfile Parent { get; set; }
        public string ParentProfileName { get { return Parent.Name; } }
        public string ParentProfileInboxDirectory { get { return Parent.InboxDirectory; } }
        public string ParentProfileOutboxDirectory { get { return Parent.OutboxDirectory; } }

        public void MoveToInbox(
            DeserializationProfile profile)
        {
            // Only the file name is kept, so the file lands directly in the target inbox; a target
            // equal to the current path, compared ignoring case, does nothing.
            string fileName = LongPath.GetFileName(FilePath);
            string newPath = LongPath.Combine(profile.InboxDirectory, fileName);
            if (!FilePath.Equals(newPath, StringComparison.OrdinalIgnoreCase))
            {
                // The companion info file is deleted first, and a missing one is not an error; the
                // file is then moved and re-registered as unprocessed in the target profile.
                try
                {
                    LongFile.Delete(InfoPath);
                }
                catch (System.IO.FileNotFoundException)
                {
                    // May not always exist
                }

                LongFile.Move(FilePath, newPath);
                Parent.RemoveProcessedFile(this);
                profile.AddUnprocessedFile(newPath);
            }
        }
        public void MoveToOutbox(
            DeserializationProfile profile)
        {
            string fileName = LongPath.GetFileName(FilePath);
            string newPath = LongPath.Combine(profile.OutboxDirectory, fileName);
            // Unlike MoveToInbox, this leaves the info file in place and registers the file as
            // processed in the target profile.
            if (!FilePath.Equals(newPath, StringComparison.OrdinalIgnoreCase))
            {
                LongFile.Move(FilePath, newPath);

                Parent.RemoveProcessedFile(this);
                profile.AddProcessedFile(newPath);
            }

        }
        /// <summary>
        /// Lower Index sorts first.
        /// </summary>
        public int CompareTo(ProcessedFile other)
        {
            return this.Index - other.Index;
        }
    }
}
