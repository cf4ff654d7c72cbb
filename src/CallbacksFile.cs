/*
 * Wraps a TestStand sequence file that holds callbacks. The path is checked when the object is
 * built, the file is loaded through the engine on demand, and it is released either at once or
 * after a one-shot 5-second delay. The loaded sequence file and the pending-delay flag are shared
 * state, guarded by locking on the instance. The delay lets a load that comes soon after a release
 * request cancel the unload, so the file is not unloaded and reloaded. ReverseComparer inverts any
 * comparer by swapping its arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using NationalInstruments.TestStand.Utility;

namespace ResultProcessingToolData
{
    public class CallbacksFile : IDisposable
    {
        Logger logger;
        private Timer timerUnloadCallbacks;
        /// <summary>
        /// True only while a delayed release is armed. It is read and written under lock(this) by
        /// the load, release and timer-callback paths.
        /// </summary>
        bool TimerEnabled { get; set; }
        public string Path { get; private set; }
        /// <summary>
        /// Set by the constructor from ValidateCallbacksFilePath, then overwritten by each
        /// LoadCallbacksFile attempt.
        /// </summary>
        public bool IsValidCallbacksFilePath { get; private set; }
        private string mLoadErrorMessage;
        public string LoadErrorMessage
        {
            get { return mLoadErrorMessage; }
        }
        /// <summary>
        /// True for any non-empty path. It relies on Path being non-null, and Dispose(true) sets
        /// Path to null.
        /// </summary>
        public bool IsSet
        {
            get { return Path.Length > 0; }
        }
        private NationalInstruments.TestStand.Interop.API.Engine mEngine;
        private SequenceFile CallbacksSequenceFile { get; set; }

        /// <summary>
        /// Loaded state comes only from the sequence file reference, so the load path must assign
        /// that reference last.
        /// </summary>
        private bool Loaded
        {
            get { return CallbacksSequenceFile != null; }
        }

        /// <summary>
        /// A null or empty path counts as valid, meaning no callbacks file is set, and errorMessage
        /// stays null. Otherwise the file is read and must be a sequence file. A readable file of
        /// another type returns false with a null message, while a read exception returns false
        /// with the exception text.
        /// </summary>
        public static bool ValidateCallbacksFilePath(NationalInstruments.TestStand.Interop.API.Engine engine,string sequenceFilePath,out string errorMessage)
        {
            errorMessage = null;
            if (string.IsNullOrEmpty(sequenceFilePath))            
                return true;
            PropertyObjectFile propertyObjectFile = null;
            try
            {
                bool isXMLSequenceFile;
                propertyObjectFile = engine.ReadPropertyObjectFile(sequenceFilePath, out isXMLSequenceFile);
                return (propertyObjectFile.FileType == PropertyObjectFileTypes.FileType_SequenceFile);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
            finally
            {
                // Releases the COM wrapper on both success and failure instead of waiting for
                // finalization.
                if (propertyObjectFile != null && Marshal.IsComObject(propertyObjectFile))
                    Marshal.ReleaseComObject(propertyObjectFile);
            }
        }

        /// <summary>
        /// Does not load the file. The timer is created with infinite due time and period, so it
        /// stays idle until ReleaseCallbacksFileAsync arms it.
        /// </summary>
        public CallbacksFile(NationalInstruments.TestStand.Interop.API.Engine engine, string path)
        {
            this.Path = path;
            this.mEngine = engine;

            logger = Logger.GetInstance();
            this.IsValidCallbacksFilePath = ValidateCallbacksFilePath(this.mEngine, this.Path,out this.mLoadErrorMessage);
            timerUnloadCallbacks = new Timer(UnloadCallbacksFileCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        ~CallbacksFile()
        {
            Dispose(false);
        }

        /// <summary>
        /// With disposing true, the timer is disarmed and disposed first so it cannot fire
        /// mid-dispose. On both paths the loaded sequence file is handed back to the engine.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // free managed resources
                this.Path = null;
                DisableCallbacksTimer();
                timerUnloadCallbacks.Dispose();
            }
            ReleaseCallbacksFile();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cancels any pending delayed release before checking Loaded, so a file waiting to be
        /// unloaded is simply kept. A call while already loaded does nothing more. On failure the
        /// reference stays null and the exception text is kept in LoadErrorMessage.
        /// </summary>
        public void LoadCallbacksFile()
        {
            lock (this)
            {
                if (TimerEnabled)
                {
                    DisableCallbacksTimer();
                }

                if (!Loaded && !String.IsNullOrEmpty(Path))
                {
                    try
                    {
                        // Assure that this.CallbacksSequenceFile is the last thing to be set in this try/catch block.
                        // The callers will be checking if the CallbacksSequenceFile property is not null to determine
                        // if the callbacks file is loaded or not.
                        this.CallbacksSequenceFile = mEngine.GetSequenceFileEx(this.Path, 107);
                        this.IsValidCallbacksFilePath = true;
                        this.mLoadErrorMessage = "";
                    }
                    catch (Exception ex)
                    {
                        this.CallbacksSequenceFile = null;
                        this.IsValidCallbacksFilePath = false;
                        this.mLoadErrorMessage = ex.Message;
                    }
                }
            }
        }

        /// <summary>
        /// Arms a one-shot timer for 5000 ms. It does nothing if a release is already pending, so
        /// repeated calls do not push the deadline back, or if nothing is loaded.
        /// </summary>
        public void ReleaseCallbacksFileAsync()
        {
            lock (this)
            {
                if (!TimerEnabled && Loaded)
                {
                    timerUnloadCallbacks.Change(5000, Timeout.Infinite);
                    TimerEnabled = true;
                }
            }
        }

        /// <summary>
        /// Releases at once. If the engine throws, the reference is kept, so Loaded stays true and
        /// the error is logged with the path.
        /// </summary>
        internal void ReleaseCallbacksFile()
        {
            lock (this)
            {
                if(Loaded)
                {
                    try
                    {
                        mEngine.ReleaseSequenceFileEx(CallbacksSequenceFile, (int)ReleaseSeqFileOptions.ReleaseSeqFile_NoOptions);
                        CallbacksSequenceFile = null;
                    }
                    catch (Exception ex)
                    {
                        logger.Error("LOG_ERROR_CALLBACKS_FILE_NOT_UNLOADED", Path, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so this can be called from inside LoadCallbacksFile's lock.
        /// </summary>
        private void DisableCallbacksTimer()
        {
            lock (this)
            {
                TimerEnabled = false;
                timerUnloadCallbacks.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The flag is rechecked under the lock because a load may
        /// have disarmed the timer after this callback was already queued; in that case the file
        /// stays loaded.
        /// </summary>
        private void UnloadCallbacksFileCallback(object notUsed)
        {
            lock (this)
            {
                if (TimerEnabled)
                {
                    ReleaseCallbacksFile();
                    TimerEnabled = false;
                }
            }
        }
        
    }

    /// <summary>
    /// Swaps the arguments to invert the order, and a null inner comparer falls back to
    /// Comparer&lt;T&gt;.Default. Example: with the default int comparer, Compare(1, 2) returns a
    /// positive value, so 2 sorts before 1.
    /// </summary>
    public sealed class ReverseComparer<T> : IComparer<T>
    {
        readonly IComparer<T> inner;
        public ReverseComparer() : this(null) { }
        public ReverseComparer(IComparer<T> inner)
        {
            this.inner = inner ?? Comparer<T>.Default;
        }
        int IComparer<T>.Compare(T x, T y) { return inner.Compare(y, x); }
    }
}
