/*
 * Tracks one result file waiting to be processed: its path, its companion info path, its
 * processing state and the SerializedResultsProcessor working on it. Changes of ProcessingState
 * keep the shared counters in ProfileCollection up to date, and disposal moves the file to Closing
 * and releases the processor. Files move between profiles through MoveToInbox and MoveToOutbox,
 * and CompareTo orders them by the creation Index.
 */
using System;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Utility;

namespace ResultProcessingToolData
{
    public class UnprocessedFile : IComparable<UnprocessedFile>, IDisposable, IMovableFile
    {

        private ProcessingState mProcessingState;

        private static object FilesCreatedLock = new object();

        static public int FilesCreated = 0;
        public UnprocessedFile(string path)
        {
            // Each new file takes the next Index under the lock, so files compare in creation
            // order.
            lock (FilesCreatedLock)
            {
                Index = FilesCreated++;
            }

            Parent = null;
            FilePath = path;
            ProcessedPath = null;
            ProcessingState = ProcessingState.ResultFileNotReady;
            AdditionalProcessingStateInformation = String.Empty;
        }
        static public string GetInfoPath(string fileName)
        {
            return fileName + OfflineProcessingConstants.INFO_DOT_EXTENSION;
        }

        public int Index { get; private set; }
        internal DeserializationProfile Parent { get; set; }
        public string ParentProfileName { get { return Parent.Name; } }
        public string ParentProfileInboxDirectory { get { return Parent.InboxDirectory; } }
        public string ParentProfileOutboxDirectory { get { return Parent.OutboxDirectory; } }

        public string FilePath { get; set; }

        public string InfoPath
        {
            get
            {
                return GetInfoPath(FilePath);
            }
        }

        public string ProcessedPath { get; set; }
        public SerializedResultsProcessor SerializedResultsProcessor { get; set; }
        public bool IsInitializing { get; set; }


        public ProcessingState ProcessingState
        {
            get
            {
                return mProcessingState;
            }
            set
            {
                // Assigning the current value again does nothing, so the counters are never
                // changed twice for the same transition.
                if (mProcessingState != value)
                {
                    // Entering Processing raises both the initializing and the active counts;
                    // leaving it lowers only the active count.
                    if (value == ProcessingState.Processing)
                    {
                        // First time to enter processing state is the initialization phase
                        ProfileCollection.IncrementNumberOfFilesInitializing();
                        ProfileCollection.IncrementNumberOfActiveProcessingOperations();
                    }
                    else if (mProcessingState == ProcessingState.Processing)
                    {
                        ProfileCollection.DecrementNumberOfActiveProcessingOperations();
                    }
                    mProcessingState = value;
                }
            }
        }

        public string AdditionalProcessingStateInformation { get; set; }
        public bool HasError
        {
            get
            {
                return (ProcessingState == ProcessingState.Error
                    || ProcessingState == ProcessingState.TypeError);
            }
        }
        public bool CanMoveFile
        {
            get
            {
                // For example, a file created at time t can be moved from t plus one second on;
                // before that, the answer is false.
                LongFileInfo fileInfo = new LongFileInfo(FilePath);


                // Add one second to the creation time to allow the Result processor to stop processing the
                // result file.
                TimeSpan oneSecond = new TimeSpan(0, 0, 1);
                return DateTime.Now >= fileInfo.CreationTime.Add(oneSecond);
            }
        }
        public void MoveToInbox(
            DeserializationProfile profile)
        {
            string fileName = LongPath.GetFileName(FilePath);
            string newPath = LongPath.Combine(profile.InboxDirectory, fileName);
            // Nothing happens when the target path equals the current one, ignoring case;
            // otherwise the file is moved, dropped from its current profile and added to the
            // target as unprocessed.
            if (!FilePath.Equals(newPath, StringComparison.OrdinalIgnoreCase))
            {
                LongFile.Move(FilePath, newPath);
                Parent.RemoveUnprocessedFile(this, false);
                profile.AddUnprocessedFile(newPath);
            }
        }

        public void MoveToOutbox(
            DeserializationProfile profile)
        {
            // Does nothing while the file is Processing; otherwise the state becomes ForcingMove
            // before the target profile moves the file and returns its new full path, which is
            // registered as processed.
            if (ProcessingState != ProcessingState.Processing)
            {
                ProcessingState = ProcessingState.ForcingMove;

                string fullPath, displayName;
                profile.MoveUnprocessedFile(this, out fullPath, out displayName);
                this.ProcessedPath = String.Empty;

                Parent.RemoveUnprocessedFile(this, false);
                profile.AddProcessedFile(fullPath);
            }
        }

        public void TryMoveToOutbox(
                DeserializationProfile profile)
        {
            // Any failure during the move leaves the file in ForcingMove instead of propagating.
            try
            {
                MoveToOutbox(profile);
            }
            catch
            {
                ProcessingState = ProcessingState.ForcingMove;
            }

        }
        /// <summary>
        /// Orders by creation Index.
        /// </summary>
        public int CompareTo(UnprocessedFile other)
        {
            return this.Index - other.Index;
        }



        #region IDisposable Support
        private bool alreadyDisposed = false; // To detect redundant calls

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);

        }

        protected virtual void Dispose(bool isDisposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (alreadyDisposed)
            {
                return;
            }

            if (isDisposing)
            {
                // Setting Closing from Processing lowers the active count through the
                // ProcessingState setter.
                ProcessingState = ProcessingState.Closing;

                // A file let go while it starts no longer counts as starting
                if (IsInitializing)
                {
                    IsInitializing = false;
                    ProfileCollection.DecrementNumberOfFilesInitializing();
                }
            }

            // The processor is released with CountedDispose and the reference cleared, also when
            // isDisposing is false.
            if (SerializedResultsProcessor != null)
            {
                SerializedResultsProcessor.CountedDispose();
                SerializedResultsProcessor = null;
            }

            alreadyDisposed = true;
        }

        #endregion

    }
}
