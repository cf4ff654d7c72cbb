using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.TSUtils;
using NationalInstruments.TestStand.Utility;
using NationalInstruments.TestStand.Utility.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ResultProcessingToolData
{
    /// <summary>
    /// Defines a class with utilities to manage offline results processing.
    /// </summary>
    public class OfflineProcessingUtilities
    {
        #region Member Variables

        /// <summary>
        /// Every Translate call looks symbols up in this category, so each symbol passed must
        /// belong to it.
        /// </summary>
        private const string DEFAULT_TRANSLATE_CATEGORY = "RESULTS_SERIALIZER";

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the <see cref="NationalInstruments.TestStand.Interop.API.Engine"/> object used by this instance.
        /// </summary>
        private NationalInstruments.TestStand.Interop.API.Engine Engine { get; set; }

        private Logger Logger { get; set; }

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="OfflineProcessingUtilities"/> class 
        /// using the specified <see cref="NationalInstruments.TestStand.Interop.API.Engine"/> object.
        /// </summary>
        /// <param name="engine">An initialized TestStand
        /// <see cref="NationalInstruments.TestStand.Interop.API.Engine"/> object.</param>
        public OfflineProcessingUtilities(NationalInstruments.TestStand.Interop.API.Engine engine)
        {
            // Checked here because every instance method that translates, shows a dialog or
            // queries configurations depends on Engine.
            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }
            Engine = engine;
            this.Logger = Logger.GetInstance();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Copies a single set of characters into the clipboard.
        /// </summary>
        /// <param name="path">The characters to be copied.</param>
        public void CopyStringsToClipboard(string path)
        {
            CopyStringsToClipboard(new[] { path });
        }

        /// <summary>
        /// Copies multiple sets of characters into the clipboard.
        /// </summary>
        /// <param name="paths">The characters to be copied.</param>
        public void CopyStringsToClipboard(IEnumerable<string> paths)
        {
            // The set drops repeated paths using case-sensitive ordinal comparison, so paths that
            // differ only in case are both copied. Its enumeration order is not guaranteed to
            // follow the input.
            var uniquePaths = new HashSet<string>();
            foreach (var path in paths)
            {
                uniquePaths.Add(path);
            }

            var sb = new StringBuilder();
            foreach (var path in uniquePaths)
            {
                sb.AppendLine(path);
            }

            // Every path ends with a line break, including the last. Clipboard access requires the
            // calling thread to be single-threaded apartment.
            Clipboard.SetData(DataFormats.Text, sb.ToString());
        }

        /// <summary>
        /// Opens Windows Explorer and selects the specified file.
        /// </summary>
        /// <param name="path">The path of the file to be selected in Windows Explorer.</param>
        public void BrowseToFile(string path)
        {
            // Walks up to the nearest ancestor of at most 260 characters. A file path that is too
            // long therefore selects its containing folder, and the existence check applies to
            // that ancestor.
            while (path.Length > 260)
            {
                path = LongPath.GetDirectoryName(path);
            }

            if (LongFile.Exists(path) || LongDirectory.Exists(path))
            {
                // The path is quoted so that one containing spaces reaches Explorer as a single
                // argument.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            else
            {
                ShowErrorMessageBox(Translate("ERR_SELECTED_FILE_DOES_NOT_EXIST"));
            }
        }

        /// <summary>
        /// Opens Windows Explorer to the folder(s) that would contain the file(s) specified.
        /// If a single file is specified, the file will be selected.
        /// </summary>
        /// <param name="paths">The paths specifying the files to browse to.</param>
        public void BrowseToFiles(IList<string> paths)
        {
            // An empty list falls into the else branch and opens nothing.
            if (paths.Count == 1)
            {
                BrowseToFile(paths[0]);
            }
            else
            {
                // One Explorer window opens per distinct parent directory, however many of the
                // files share it.
                var directories = new HashSet<string>();
                foreach (var path in paths)
                {
                    directories.Add(LongPath.GetDirectoryName(path));
                }

                foreach (var directory in directories)
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/root,\"" + directory + "\"");
                }
            }
        }

        /// <summary>
        /// Deletes the specified files after asking for confirmation.
        /// </summary>
        /// <param name="paths">The paths to be deleted.</param>
        /// <param name="displayErrors">Boolean indicating whether or not to display errors, if any delete errors occur.</param>
        /// <returns>A List of strings containing the full paths to the files that were deleted.</returns>
        public IList<string> DeleteFiles(IEnumerable<string> paths, bool displayErrors = true)
        {
            string msg = "";
            // paths is enumerated again for the prompt and for the deletion loop, so it must yield
            // the same items each time.
            int count = paths.Count();
            // Empty input returns at once, without asking the user.
            if (count == 0)
            {
                return new List<string>();
            }

            // Up to ten paths are listed in the prompt. Above that, only the count is shown.
            if (count <= 10)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var path in paths)
                {
                    sb.AppendLine(path);
                }
                msg = Translate("DELETE_SELECTED_FILES_CONFIRM", sb);
            }
            else
            {
                msg = Translate("DELETE_SELECTED_FILES_CONFIRM_TOO_MANY_FILES", count);
            }

            var ret = ShowWarningMessageBox(msg, MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button1);
            // Stays empty if the user answers No.
            var deletedPaths = new List<string>();
            if (ret == DialogResult.Yes)
            {
                var errorMessages = new List<string>();
                foreach (var p in paths)
                {
                    // A file that no longer exists is skipped silently. It is neither reported nor
                    // added to the returned list.
                    try
                    {
                        var attr = LongFile.GetAttributes(p);
                        // Only the read-only flag is cleared so that the delete can proceed. All
                        // other attributes are kept.
                        var newAttr = attr & ~FileAttributes.ReadOnly;
                        LongFile.SetAttributes(p, newAttr);
                        try
                        {
                            LongFile.Delete(p);
                            deletedPaths.Add(p);
                            Logger.Info("LOG_DELETED_FILE", p);
                        }
                        catch
                        {
                            // The read-only flag is put back when the delete fails, and the
                            // exception is rethrown so the failure is logged and reported below.
                            LongFile.SetAttributes(p, attr);
                            throw;
                        }
                    }
                    catch (System.IO.FileNotFoundException) { }
                    catch (Exception ex)
                    {
                        Logger.Error("LOG_ERROR_DELETING", p, ex.Message);
                        // Only the file name goes into the user message. The log entry above keeps
                        // the full path.
                        string name = LongPath.GetFileName(p);
                        string errorMessage = Translate(Engine, "ERR_COULD_NOT_DELETE_FILE_DETAIL", name, ex.Message);
                        errorMessages.Add(errorMessage);
                    }
                }

                // Failures are gathered into one dialog after the loop instead of one per file.
                // When displayErrors is false they are only logged.
                if (errorMessages.Count > 0 & displayErrors)
                {
                    ShowErrorMessageBoxIfErrors("ERR_COULD_NOT_DELETE_FILES", errorMessages);
                }
            }
            // Holds only the paths actually deleted by this call.
            return deletedPaths;
        }

        /// <summary>
        /// Safely moves a pair of files, e.g. raw result file paried with its info file
        /// to a new location. Reverts the copying of files in the case of any errors.
        /// </summary>
        /// <param name="unprocessedFilePath">Full path to the unprocessed result file.</param>
        /// <param name="infoFilePath">Full path to the info file.</param>
        /// <param name="destUnprocessedFilePath">Destination path of the unprocessed result file.</param>
        /// <param name="destInfoFilePath">Destination path of the info file.</param>
        public static void DoThreeStepCopy(string unprocessedFilePath, string infoFilePath,
            string destUnprocessedFilePath, string destInfoFilePath)
        {
            // When the info file is absent, this method only moves the result file. The info file
            // is copied rather than moved so that, until the final delete, a complete pair still
            // exists at the source.
            bool processedOrInfoFileExists = LongFile.Exists(infoFilePath);
            bool infoFileCopied = false;
            bool unprocessedFileMoved = false;
            try
            {
                if (processedOrInfoFileExists)
                {
                    // Step one. If this fails nothing has changed yet, and infoFileCopied stays
                    // false, so the catch block only rethrows.
                    LongFile.Copy(infoFilePath, destInfoFilePath);
                    infoFileCopied = true;
                }
                // Step two. If the move fails, the catch block deletes the info copy and leaves
                // the source pair as it was.
                LongFile.Move(unprocessedFilePath, destUnprocessedFilePath);
                unprocessedFileMoved = true;
                if (processedOrInfoFileExists)
                {
                    // Step three removes the source info file only after both files are at the
                    // destination. A failure here moves the result file back and deletes the copy.
                    LongFile.Delete(infoFilePath);
                }
            }
            catch (Exception)
            {
                // Rollback only runs when an info file was copied. Without one, a failed move has
                // nothing to undo.
                if (infoFileCopied)
                {
                    // Rollback errors are swallowed so that the caller receives the original
                    // exception. A failed rollback can leave files at both locations.
                    try
                    {
                        if (unprocessedFileMoved)
                        {
                            LongFile.Move(destUnprocessedFilePath, unprocessedFilePath);
                        }
                        LongFile.Delete(destInfoFilePath);
                    }
                    catch { }
                }
                throw;
            }
        }

        /// <summary>
        /// Reads the RawResultsFileID (UniqueId) of the specified results file.
        /// </summary>
        /// <param name="engine">The <see cref="NationalInstruments.TestStand.Interop.API.Engine"/> object to use.</param>
        /// <param name="filePath">The path to the raw results file.</param>
        /// <returns>The RawResultsFileID of the provided file.</returns>
        public static string GetRawResultsFileID(NationalInstruments.TestStand.Interop.API.Engine engine, string filePath)
        {
            // Any failure to create, open or read the log yields an empty string rather than an
            // exception, so callers must treat an empty result as unknown.
            ResultLog resLog = null;
            try
            {
                resLog = engine.NewResultLog();
                resLog.Open(filePath);
                return resLog.UniqueId;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // Close runs on both success and failure, but only if NewResultLog returned a log.
                if (resLog != null)
                {
                    resLog.Close();
                }
            }
        }

        /// <summary>
        /// Copies the specified raw result file to the inbox directory of the specified profile if
        /// it is not already there. 
        /// </summary>
        /// <param name="profile">DeserializationProfile object which contains the inbox path.</param>
        /// <param name="fullPath">The path of the file to copy to the inbox directory.</param>
        /// <returns>String representing the path to the file in the inbox folder.</returns>
        public static string CopyRawResultFileToInbox(DeserializationProfile profile, string fullPath)
        {
            // The inbox is created on first use.
            if (!LongDirectory.Exists(profile.InboxDirectory))
            {
                LongDirectory.CreateDirectory(profile.InboxDirectory);
            }
            string fileName = LongPath.GetFileName(fullPath);
            string inboxFilePath = LongPath.Combine(profile.InboxDirectory, fileName);
            // An existing inbox file with the same name is kept and its path returned, even if its
            // contents differ from fullPath. A file already inside the inbox is therefore not
            // copied onto itself.
            if (!LongFile.Exists(inboxFilePath))
            {
                LongFile.Copy(fullPath, inboxFilePath);
            }
            return inboxFilePath;
        }

        /// <summary>
        /// Copies to the profile's inbox (if the file is not already there) and processes
        /// the specified file with the DeserializationProfile.
        /// </summary>
        /// <param name="profile">DeserializationProfile object to process file.</param>
        /// <param name="fullPath">Path to the raw result file</param>
        /// <param name="forceStart">Boolean reflecting whether to force start processing.</param>
        public static void ProcessFile(DeserializationProfile profile, string fullPath, bool forceStart)
        {
            string inboxFilePath = CopyRawResultFileToInbox(profile, fullPath);
            // Processing runs on the inbox copy, so the file at fullPath stays where it is.
            profile.Process(inboxFilePath, forceStart);
        } 

        /// <summary>
        /// Translates TestStand-Language-aware strings using the specified <see cref="NationalInstruments.TestStand.Interop.API.Engine"/> object. 
        /// </summary>
        /// <param name="engine"><see cref="NationalInstruments.TestStand.Interop.API.Engine">Engine</see> object which specifies the context 
        /// and language in which the symbol is translated.</param>
        /// <param name="symbol">String containing a translation symbol which references the language context for this object.</param>
        /// <param name="args">Object arguments which appear as make-up in the translated string.</param>
        /// <returns>Translated string.</returns>
        public static string Translate(NationalInstruments.TestStand.Interop.API.Engine engine, string symbol, params object[] args)
        {
            // Arguments are formatted into the translated string in order.
            return MiscUtil.RStringFormat(engine, DEFAULT_TRANSLATE_CATEGORY, symbol, args);
        }

        /// <summary>
        /// Translates TestStand-Language-aware strings using the <see cref="NationalInstruments.TestStand.Interop.API.Engine"/> object used by this instance.
        /// </summary>
        /// <param name="symbol">String containing a translation symbol which references the language context for this object.</param>
        /// <param name="args">Object arguments which appear as make-up in the translated string.</param>
        /// <returns>Translated string.</returns>
        public string Translate(string symbol, params object[] args)
        {
            return Translate(Engine, symbol, args);
        }
        
        /// <summary>
        /// Displays a warning message.
        /// </summary>
        /// <param name="warningMessage">String representing the warning message you wish to display.</param>
        /// <param name="buttons">Combination of <see cref="MessageBoxButtons"/>
        /// values specifying which buttons to display on the message box. Default values requests to display
        /// 'Yes' and 'No' buttons.
        /// </param>
        /// <param name="defaultButton">A <see cref="MessageBoxDefaultButton">value</see> specifying the default button on the message box.</param>
        /// <returns>A value that indicates which message box button (e.g. Yes, No, OK, etc.) was clicked to dismiss the dialog.</returns>
        public DialogResult ShowWarningMessageBox(string warningMessage, MessageBoxButtons buttons = MessageBoxButtons.YesNo, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
        {
            return MessageBox.Show(warningMessage,
                                   this.Translate(OfflineProcessingConstants.OFFLINE_PROCESSING_UTILITY),
                                   buttons,
                                   MessageBoxIcon.Exclamation,
                                   defaultButton);
        }

        /// <summary>
        /// Displays an error message box containing the specified error message.
        /// </summary>
        /// <param name="errorMessage">String representing the error message you wish to display.</param>
        /// <param name="ex">Exception whose message is appended to the error message.</param>
        /// <returns>Always a <see cref="DialogResult.OK"/> result.</returns>
        public DialogResult ShowErrorMessageBox(string errorMessage, Exception ex = null)
        {
            // The translated exception text follows the message after a blank line.
            if (ex != null)
            {
                string exceptionMessage = this.Translate("ERR_MESSAGE", ex.Message);
                errorMessage = errorMessage + "\n\n" + exceptionMessage;
            }

            return MessageBox.Show(errorMessage,
                                   this.Translate(OfflineProcessingConstants.OFFLINE_PROCESSING_UTILITY),
                                   MessageBoxButtons.OK,
                                   MessageBoxIcon.Error);
        }

        /// <summary>
        /// Displays an error message box containing the specified error messages if there are any
        /// error messages at all in the 'errorMessages' List.
        /// </summary>
        /// <param name="titleKey">Key string representing the header line of the error message.</param>
        /// <param name="errorMessages">List of strings representing the error messages appended
        /// together and shown in the body of the message box.</param>
        public void ShowErrorMessageBoxIfErrors(string titleKey, List<string> errorMessages)
        {
            // An empty list shows no dialog.
            if (errorMessages.Count == 0)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            // Only the title key is translated here. The error lines are shown as given, so they
            // must already be translated.
            sb.AppendLine(this.Translate(titleKey));
            foreach (var errorMessage in errorMessages)
            {
                sb.AppendLine(errorMessage);
            }
            ShowErrorMessageBox(sb.ToString());
        }

        /// <summary>
        /// Initializes and displays the Windows File Dialog to browse to
        /// navigate file system and select multiple files using a specified path as the initial path,
        /// a default extension, and a select what file types are being filtered on.
        /// </summary>
        /// <param name="initialPath">Specifies the starting directory or path of the previously selected file.
        /// If this is left blank, then the folder and files of the current process will be displayed.</param>
        /// <param name="defaultExtension">Specifies default extension to use when displaying file dialog.</param>
        /// <param name="fileFilterKey">Specifies what file types are being filtered on in the file dialog.</param>
        /// <returns> 
        /// The full paths of the selected files, or null if the dialog was cancelled.
        /// </returns>
        public string[] DisplayBrowseMultipleFilesDialog(string initialPath, string defaultExtension, string fileFilterKey)
        {
            return this.DisplayBrowseFileDialogInternal(initialPath, defaultExtension, fileFilterKey, true);
        }

        /// <summary>
        /// Initializes and displays the Windows File Dialog to browse to
        /// navigate file system and select a single file using a specified path as the initial path,
        /// a default extension, and a select what file types are being filtered on.
        /// </summary>
        /// <param name="initialPath">Specifies the starting directory or path of the previously selected file.
        /// If this is left blank, then the folder and files of the current process will be displayed.</param>
        /// <param name="defaultExtension">Specifies default extension to use when displaying file dialog.</param>
        /// <param name="fileFilterKey">Specifies what file types are being filtered on in the file dialog.</param>
        /// <returns> 
        /// The full path of the selected file, or null if the dialog was cancelled.
        /// </returns>
        public string DisplayBrowseFileDialog(string initialPath, string defaultExtension, string fileFilterKey)
        {
            // In single-select mode the first entry is the chosen file.
            var paths = this.DisplayBrowseFileDialogInternal(initialPath, defaultExtension, fileFilterKey, false);
            if (paths != null)
            {
                return paths[0];
            }
            return null;
        }

        /// <summary>
        /// Initializes and displays the Windows File Dialog to browse to
        /// navigate file system and select multiple files using a specified path as the initial path,
        /// a default extension, and a select what file types are being filtered on.
        /// </summary>
        /// <param name="initialPath">Specifies the starting directory or path of the previously selected file.
        /// If this is left blank, then the folder and files of the current process will be displayed.</param>
        /// <param name="defaultExtension">Specifies default extension to use when displaying file dialog.</param>
        /// <param name="fileFilterKey">Specifies what file types are being filtered on in the file dialog.</param>
        /// <param name="multiSelect">Specifies whether multiple selection enabled or or not</param> 
        /// <returns> 
        /// The full paths of the selected files, or null if the dialog was cancelled.
        /// </returns>
        private string[] DisplayBrowseFileDialogInternal(string initialPath, string defaultExtension, string fileFilterKey, bool multiSelect)
        {
            object missing = Type.Missing;
            // These are two separate objects because each one is passed by reference.
            object missing2 = Type.Missing;
            int flags = 1155;

            int options = 4096;
            if (multiSelect)
            {
                // Only multi-select adds 512 to the options. DisplayBrowseFileDialog relies on its
                // absence to get a single path.
                options = options | 512;
            }

            var fileFilterString = Translate(fileFilterKey);
            var allFilesFilter = Translate("ALL_FILES_FILTER");
            // defaultExtension must be given without a leading dot, because the format adds "*."
            // itself. Example: extension tsr gives "<filter> (*.tsr)|*.tsr|<all files>
            // (*.*)|*.*||".
            string fileFilter = String.Format("{0} (*.{1})|*.{1}|{2} (*.*)|*.*||", fileFilterString, defaultExtension, allFilesFilter);

            string[] dirList;
            string[] fileList;
            // A false return means the dialog was cancelled. dirList is not read.
            bool bRetVal = Engine.DisplayFileDialog(this.Translate(OfflineProcessingConstants.BROWSE_DLG_TITLE), "", initialPath, out dirList, out fileList, flags, defaultExtension, options, fileFilter, Type.Missing, ref missing, ref missing2);

            if (!bRetVal)
            {
                return null;    // User cancelled file open
            }

            return fileList;
        }

        /// <summary>
        /// Initializes and displays the Windows File Dialog to browse to
        /// navigate file system and select a folder using a specified path as the initial path.
        /// </summary>
        /// <param name="initialPath">Specifies the starting directory or path of the previously selected file.
        /// If this is left blank, then the folder and files of the current process will be displayed.</param>
        /// <returns> 
        /// The full path of the selected folder, or null if the dialog was cancelled.
        /// </returns>
        public string DisplayBrowseFolderDialog(string initialPath)
        {
            object missing = Type.Missing;
            object missing2 = Type.Missing;
            // This uses its own flag value and passes no extension or filter. The chosen folder is
            // read from fileList, not dirList.
            int flags = 1667;

            int options = 4096;

            string[] dirList;
            string[] fileList;
            bool bRetVal = Engine.DisplayFileDialog(this.Translate(OfflineProcessingConstants.BROWSE_DLG_TITLE), "", initialPath, out dirList,
                                                    out fileList, flags, "", options, "", Type.Missing, ref missing, ref missing2);

            if (!bRetVal)
            {
                return null;    
            }

            return fileList[0];
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Reads each element as a string by offset. The argument must be an array property object,
        /// and an empty array yields an empty list.
        /// </summary>
        public static List<string> ToDotNetList(PropertyObject propertyObjectArray)
        {
            List<string> stringList = new List<string>();
            int numElements = propertyObjectArray.GetNumElements();
            for (int index = 0; index < numElements; ++index)
            {
                stringList.Add(propertyObjectArray.GetValStringByOffset(index, 0));
            }
            return stringList;
        }

        #endregion

        #region Configurations

        private delegate bool ConfigurationMatcher(ConfigurationSet configuration);

        /// <summary>
        /// Each element of the info object must carry Name, GUID and
        /// HasOfflineResultsConfiguration. The list keeps the engine's order.
        /// </summary>
        private IList<ConfigurationSet> ReadConfigurationSetsFromPropertyObject(PropertyObject configurationSetsPropObject)
        {
            IList<ConfigurationSet> configurationSets = new List<ConfigurationSet>();
            PropertyObject configurationSetsInfoPropObject = null;
            try
            {
                configurationSetsInfoPropObject = ManagedModelSupport.NativeMethodsWrap.GetConfigurationSetsInfo(Engine, configurationSetsPropObject);

                int numConfigurations = configurationSetsInfoPropObject.GetNumElements();
                for (int i = 0; i < numConfigurations; i++)
                {
                    PropertyObject configuration = configurationSetsInfoPropObject.GetPropertyObjectByOffset(i, 0);
                    string name = configuration.GetValString("Name", 0);
                    string guid = configuration.GetValString("GUID", 0);
                    bool hasOfflineProcessingData = configuration.GetValBoolean("HasOfflineResultsConfiguration", 0);
                    configurationSets.Add(new ConfigurationSet(name, guid, hasOfflineProcessingData));
                }
            }
            finally
            {
                configurationSetsInfoPropObject = null;
            }
            return configurationSets;
        }
        /// <summary>
        /// Gets all of the configuration sets (such as 32-bit and 64-bit) and information associated with them. 
        /// </summary>
        /// <returns>List containing all <see cref="ConfigurationSet">ConfigurationSet objects</see> containing information
        /// about these configurations.</returns>
        public IList<ConfigurationSet> GetConfigurationSets()
        {
            PropertyObject configurationSetsPropObject = null;
            try
            {
                // Queried from the engine on every call. Nothing is cached.
                configurationSetsPropObject = ManagedModelSupport.NativeMethodsWrap.GetConfigurationSets(Engine);
                return ReadConfigurationSetsFromPropertyObject(configurationSetsPropObject);
            }
            finally
            {
                configurationSetsPropObject = null;
            }
        }

        /// <summary>
        /// Uses interop calls to TestStand's Display Configurations dialog.
        /// </summary>
        /// <param name="selectedIndex">Preselects the configuration at this index.</param>
        /// <returns>The index of the configuration that the user was on when the dialog was canceled. -1 if the user hit ok.</returns>
        public int DisplayEditConfigurationsDialog(int selectedIndex)
        {
            return ManagedModelSupport.NativeMethodsWrap.DisplayEditConfigurationsDialog(Engine, selectedIndex);
        }

        /// <summary>
        /// Gets the index of the configuration set with the given name.
        /// </summary>
        /// <param name="configurationSetName">The name of the configuration set for which to obtain the index.</param>
        /// <returns>The index of the configuration set containing the given name.</returns>
        public int GetConfigurationSetIndex(string configurationSetName)
        {
            PropertyObject configurationSetsPropertyObject = null;
            try
            {
                configurationSetsPropertyObject = ManagedModelSupport.NativeMethodsWrap.GetConfigurationSets(Engine);
                // A negative result means no set has that name, which ConfigurationSetExists
                // relies on.
                return ManagedModelSupport.NativeMethodsWrap.GetConfigurationSetIndex(Engine, configurationSetsPropertyObject, configurationSetName);
            }
            finally
            {
                configurationSetsPropertyObject = null;
            }
        }

        private bool ConfigurationSetExists(string configurationSetName)
        {
            int index = GetConfigurationSetIndex(configurationSetName);
            return index >= 0;
        }

        /// <summary>
        /// Displays a custom dialog for processing results configurations.
        /// </summary>
        /// <param name="configurationSetName">The name of the configuration set to display.</param>
        public void DisplayEditConfigurationDialog(string configurationSetName)
        {
            // Checked before the sequence file is searched for or loaded, so an unknown name fails
            // before any prompt or file load.
            if (!ConfigurationSetExists(configurationSetName))
            {
                throw new ArgumentException(this.Translate("ERR_CONFIGURATION_DOES_NOT_EXIST", configurationSetName));
            }

            string modelSupportFileLocation;
            bool tsreadOnly;
            // Depending on user preference, this may prompt the user to locate ModelSupport.seq
            // and to add its directory to the search list.
            bool fileFound = Engine.FindFile(
                "ModelSupport.seq",
                out modelSupportFileLocation,
                out tsreadOnly,
                FindFilePromptOptions.FindFile_PromptHonorUserPreference,
                FindFileSearchListOptions.FindFile_AddDirToSrchList_Ask,
                false,
                Type.Missing);
            if (fileFound)
            {
                SequenceFile modelSupportFile = null;
                try
                {
                    // The loaded file is released in the finally block, even when the sequence
                    // check below throws.
                    modelSupportFile = Engine.GetSequenceFileEx(modelSupportFileLocation,
                       107,
                       TypeConflictHandlerTypes.ConflictHandler_Prompt);

                    if (!modelSupportFile.SequenceNameExists("DisplayResultProcessingConfigurationDialog"))
                    {
                        string errorMessage = this.Translate("ERR_CANNOT_DISPLAY_EDIT_CONFIGURATION_DIALOG", modelSupportFile.Path, "DisplayResultProcessingConfigurationDialog");
                        throw new InvalidOperationException(errorMessage);
                    }
                    // Model data passed to the new execution. ActiveConfigurationName carries the
                    // configuration set to open.
                    PropertyObject modelData = Engine.NewPropertyObject(PropertyValueTypes.PropValType_Container, false, "", 0);

                    // Set this so we can get the GUID of the selected configuration set.
                    modelData.SetValString("ModelType", (int)PropertyOptions.PropOption_InsertIfMissing, "");
                    // Inserted with a null value so that the property exists in the model data.
                    modelData.SetValInterface("ModelFile", (int)PropertyOptions.PropOption_InsertIfMissing, null);

                    modelData.SetValString("ActiveConfigurationName", (int)PropertyOptions.PropOption_InsertIfMissing, configurationSetName);

                    Engine.NewExecution(modelSupportFile, "DisplayResultProcessingConfigurationDialog", null, false, 0, modelData);
                }
                finally
                {
                    if (modelSupportFile != null)
                    {
                        Engine.ReleaseSequenceFileEx(modelSupportFile, (int)ReleaseSeqFileOptions.ReleaseSeqFile_NoOptions);
                    }
                }
            }
            else
            {
                // A missing ModelSupport.seq is only logged. The caller receives no exception.
                this.Logger.Fatal("LOG_MODEL_SUPPORT_NOT_FOUND");
            }
        }

        private ConfigurationSet GetConfigurationSet(ConfigurationMatcher matches)
        {
            var configurations = GetConfigurationSets();
            // Returns the first match in engine order, or null when none matches. Every call
            // re-reads all sets from the engine.
            return configurations.Where(configuration => { return matches(configuration); }).FirstOrDefault();
        }

        /// <summary>
        /// Loads the configuration set associated with a GUID.
        /// </summary>
        /// <param name="guid">GUID to search for matching configuration.</param>
        /// <returns>The matching configuration set, or null if none matches.</returns>
        public ConfigurationSet GetConfigurationSetForGUID(string guid)
        {
            this.Logger.Debug("LOG_SEARCHING_FOR_GUID", guid);
            return this.GetConfigurationSet((configuration) =>
            {
                // This is an exact, case-sensitive comparison, so GUIDs that differ only in case
                // or braces do not match.
                return configuration.GUID == guid;
            });
        }

        /// <summary>
        /// Loads the configuration set with the same name.
        /// </summary>
        /// <param name="name">Name to search for matching configuration.</param>
        /// <returns>The matching configuration set, or null if none matches.</returns>
        public ConfigurationSet GetConfigurationSetForName(string name)
        {
            this.Logger.Debug("LOG_SEARCHING_FOR_NAME", name);
            return this.GetConfigurationSet((configuration) =>
            {
                // This is an exact, case-sensitive name comparison.
                return configuration.Name == name;
            });
        }
        #endregion Configurations
    }
}
