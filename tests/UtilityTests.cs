/*
 * Tests for the offline results utilities (deleting, clipboard, Explorer and dialogs), for copying
 * and identifying raw results files, and for the logger, the concurrent collections and the
 * Windows checks. Before each call that shows a dialog, Dialogs.Answer names the button to press
 * and can take an action that reads the box's text into a local for later asserts. Station
 * supplies fresh folders, file writes and a wait loop. The logging test redirects the process-wide
 * console writers and adds a handler, so it undoes both in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using Xunit;
using static ResultProcessingToolData.Tests.ResultsFile;

namespace ResultProcessingToolData.Tests
{
    public class UtilityTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own utilities
        /// object over a new TestStand engine.
        /// </summary>
        readonly OfflineProcessingUtilities mUtilities = new OfflineProcessingUtilities(new EngineClass());

        [Fact]
        public void DeleteFilesAsksFirstDeletesReadOnlyFilesAndListsWhatFailed()
        {
            // confirmation and errors stay null unless the matching box appears, so the StartsWith
            // asserts fail if a dialog is skipped.
            string folder = Station.NewFolder(), confirmation = null, errors = null;
            string plain = Station.Write(Path.Combine(folder, "Plain.tsr"), "x"), readOnly = Station.Write(Path.Combine(folder, "ReadOnly.tsr"), "x");
            // A directory with a .tsr name is a path that exists but cannot be deleted as a file,
            // so it should reach the failure list.
            string directory = Directory.CreateDirectory(Path.Combine(folder, "Folder.tsr")).FullName;
            File.SetAttributes(readOnly, FileAttributes.ReadOnly);

            // Answering No deletes nothing and returns an empty list.
            Dialogs.Answer("No");
            Assert.Empty(mUtilities.DeleteFiles(new[] { plain }));
            Assert.True(File.Exists(plain));

            // Two boxes are expected in this order: Yes on the confirmation, then OK on the
            // summary of failures.
            Dialogs.Answer(("Yes", box => confirmation = Dialogs.Text(box)), ("OK", box => errors = Dialogs.Text(box)));
            IList<string> deleted = mUtilities.DeleteFiles(new[] { plain, readOnly, directory, Path.Combine(folder, "Missing.tsr") });

            // Only the paths actually deleted come back, in input order; the read-only file counts
            // as deleted.
            Assert.Equal(new[] { plain, readOnly }, deleted);
            Assert.False(File.Exists(plain) || File.Exists(readOnly));
            // The header ends in "\n\n", but the listed paths are separated by
            // Environment.NewLine.
            Assert.StartsWith("Delete the following files?\n\n" + plain + Environment.NewLine + readOnly, confirmation);
            // Failures are listed by file name only, then a colon and the reason.
            Assert.StartsWith("The following files could not be deleted:" + Environment.NewLine + "Folder.tsr: ", errors);
        }

        [Fact]
        public void ClipboardAndExplorerGetThePathsTheyAreGiven()
        {
            // The duplicate is dropped, first-seen order is kept and every path, the last too,
            // ends in "\n".
            mUtilities.CopyStringsToClipboard(new[] { "/a.tsr", "/b.tsr", "/a.tsr" });
            Assert.Equal("/a.tsr\n/b.tsr\n", Clipboard.GetText());
            mUtilities.CopyStringsToClipboard("/c.tsr");
            Assert.Equal("/c.tsr\n", Clipboard.GetText());

            // PATH is searched in order, so a script named explorer.exe in this folder runs
            // instead of any other explorer.exe on the machine.
            string folder = Station.NewFolder(), log = Path.Combine(folder, "explorer.log"), wrapper = Path.Combine(folder, "explorer.exe");
            string explorer = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "bin", "explorer.exe"));
            // The script runs the real binary found four folders above the test's base directory
            // and appends what it prints to the log; chmod makes it executable.
            File.WriteAllText(wrapper, $"#!/bin/sh\n\"{explorer}\" \"$@\" >> \"{log}\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + wrapper + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH"), message = null;
            // PATH is restored in finally so later tests find the usual programs.
            Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
            try
            {
                string first = Station.Write(Path.Combine(folder, "A", "1.tsr"), "x"), second = Station.Write(Path.Combine(folder, "B", "2.tsr"), "x");
                mUtilities.BrowseToFile(first);
                // The log is polled until it holds the expected line count rather than read
                // straight away.
                Station.PumpUntil(() => File.Exists(log) && File.ReadAllLines(log).Length == 1);
                mUtilities.BrowseToFiles(new[] { first, second });
                Station.PumpUntil(() => File.ReadAllLines(log).Length == 3);
                Assert.Equal("explorer.exe /select," + first, File.ReadAllLines(log)[0]);
                // With several files, each parent folder is opened with /root; the lines are
                // sorted because the two launches may finish in either order.
                Assert.Equal(new[] { "explorer.exe /root," + Path.GetDirectoryName(first), "explorer.exe /root," + Path.GetDirectoryName(second) },
                    File.ReadAllLines(log).Skip(1).OrderBy(line => line));

                Dialogs.Answer("OK", box => message = Dialogs.Text(box));
                // A path that does not exist shows a message box and launches nothing.
                mUtilities.BrowseToFile(Path.Combine(folder, "Missing.tsr"));
                Assert.Equal("The selected file does not exist.", message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void DialogsReturnWhatTheUserChoseAndMessagesAreTranslated()
        {
            string folder = Station.NewFolder(), message = null, title = null;
            string file = Station.Write(Path.Combine(folder, "Chosen.tsr"), "x");
            // Mono's file dialog: the filters' box, then the file name's.
            Action<Form> typeFileName = dialog => Dialogs.Controls<ComboBox>(dialog).ElementAt(1).Text = file;

            // The title is read from the warning box but asserted later, next to the error box's
            // text.
            Dialogs.Answer("No", box => title = box.Text);
            Assert.Equal(DialogResult.No, mUtilities.ShowWarningMessageBox("Go on?"));
            Dialogs.Answer("OK", box => message = Dialogs.Text(box));
            Assert.Equal(DialogResult.OK, mUtilities.ShowErrorMessageBox("It failed.", new Exception("disk full")));
            Assert.Equal("Offline Results Processing Utility", title);
            // The error text is the message, a blank line, then "Error: " and the exception's
            // message.
            Assert.Equal("It failed.\n\nError: disk full", message);

            Dialogs.Answer("Open", typeFileName);
            Assert.Equal(file, mUtilities.DisplayBrowseFileDialog(folder, "tsr", "ALL_FILES_FILTER"));
            Dialogs.Answer("Open", typeFileName);
            // The multiple-file dialog takes a file path as its starting location and returns an
            // array.
            Assert.Equal(new[] { file }, mUtilities.DisplayBrowseMultipleFilesDialog(file, "tsr", "ALL_FILES_FILTER"));
            Dialogs.Answer("Cancel");
            // Cancel makes the file dialog return null rather than an empty string.
            Assert.Null(mUtilities.DisplayBrowseFileDialog(folder, "tsr", "ALL_FILES_FILTER"));
            Dialogs.Answer("OK");
            // Pressing OK with no change returns the starting folder.
            Assert.Equal(folder, mUtilities.DisplayBrowseFolderDialog(folder));

            // Arguments fill the message's placeholders in order, first "a", then "b".
            Assert.Equal("Cannot move a because b already exists.", mUtilities.Translate(OfflineProcessingConstants.ERR_FILE_ALREADY_EXISTS, "a", "b"));
        }

        [Fact]
        public void ResultsFilesAreCopiedMovedWithTheirInfoAndIdentified()
        {
            string folder = Station.NewFolder(), inbox = Path.Combine(folder, "Inbox");
            string file = Station.Write(Path.Combine(folder, "Raw.tsr"), Sequential("SN-1"));
            File.WriteAllText(file + ".tsrinfo", "info");
            DeserializationProfile profile = new DeserializationProfile(new EngineClass(), "Copying", "guid", inbox, Path.Combine(folder, "Outbox"));

            // The info file is not a results file, so the ID comes back empty rather than as an
            // exception.
            Assert.Equal("ID#:TestFile", OfflineProcessingUtilities.GetRawResultsFileID(new EngineClass(), file));
            Assert.Equal(string.Empty, OfflineProcessingUtilities.GetRawResultsFileID(new EngineClass(), file + ".tsrinfo"));
            string copy = OfflineProcessingUtilities.CopyRawResultFileToInbox(profile, file);
            // The copy keeps the file name and lands directly in the profile's inbox.
            Assert.Equal(Path.Combine(inbox, "Raw.tsr"), copy);
            // A second copy leaves a file already in the inbox untouched.
            File.WriteAllText(copy, "changed");
            OfflineProcessingUtilities.CopyRawResultFileToInbox(profile, file);
            Assert.Equal("changed", File.ReadAllText(copy));

            string moved = Path.Combine(folder, "Moved.tsr");
            // Both the results file and its info file are moved, and both sources are gone
            // afterwards.
            OfflineProcessingUtilities.DoThreeStepCopy(file, file + ".tsrinfo", moved, moved + ".tsrinfo");
            Assert.Equal("info", File.ReadAllText(moved + ".tsrinfo"));
            Assert.True(File.Exists(moved) && !File.Exists(file) && !File.Exists(file + ".tsrinfo"));
            // Once the sources are gone, a repeat move throws FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => OfflineProcessingUtilities.DoThreeStepCopy(file, file + ".tsrinfo", moved + "2", moved + "2.tsrinfo"));
        }

        class RecordingHandler : ILogHandler
        {
            public readonly List<string> Lines = new List<string>();
            public void Log(LoggingLevel level, string message) => Lines.Add(level + " " + message);
        }

        [Fact]
        public void LoggerSendsTranslatedMessagesAtOrAboveItsLevelToHandlersAndTheConsole()
        {
            Logger logger = Logger.GetInstance();
            RecordingHandler handler = new RecordingHandler();
            StringWriter output = new StringWriter(), errors = new StringWriter();
            TextWriter originalOutput = Console.Out, originalErrors = Console.Error;
            Console.SetOut(output);
            Console.SetError(errors);
            logger.AddHandler(handler);
            try
            {
                // At Info, Debug is dropped and Info and everything above it pass.
                logger.MinimumLoggingLevel = LoggingLevel.Info;
                logger.Debug("LOG_DELETED_FILE", "debug");
                logger.Info("LOG_DELETED_FILE", "info");
                logger.Warn("LOG_DELETED_FILE", "warn");
                logger.Error("LOG_DELETED_FILE", "error");
                logger.Fatal("LOG_DELETED_FILE", "fatal");
                // After removal the handler gets nothing more, while the console still gets
                // "after".
                logger.RemoveHandler(handler);
                logger.Info("LOG_DELETED_FILE", "after");
            }
            finally
            {
                // Runs again even if the try already removed it, so an exception in the try still
                // detaches the handler.
                logger.RemoveHandler(handler);
                Console.SetOut(originalOutput);
                Console.SetError(originalErrors);
            }
            Assert.Equal(new[] { "Info Deleted info.", "Warn Deleted warn.", "Error Deleted error.", "Fatal Deleted fatal." }, handler.Lines);
            // Info goes to standard output and Warn and above to standard error; each line starts
            // with two space-free fields and a padded level, with Warn printed as "Warning".
            Assert.Matches(@"^\S+ \S+ +Info : Deleted info\.\n\S+ \S+ +Info : Deleted after\.\n$", output.ToString().Replace("\r", ""));
            Assert.Matches(@"^\S+ \S+ +Warning : Deleted warn\.\n\S+ \S+ +Error : Deleted error\.\n\S+ \S+ +Fatal : Deleted fatal\.\n$", errors.ToString().Replace("\r", ""));

            // 2 maps to Warn; values out of range on either side, like 6 or -1, and unknown names
            // map to DisableLogging.
            Assert.Equal(LoggingLevel.Warn, Logger.LoggingLevelFromInt(2));
            Assert.Equal(LoggingLevel.DisableLogging, Logger.LoggingLevelFromInt(6));
            Assert.Equal(LoggingLevel.DisableLogging, Logger.LoggingLevelFromInt(-1));
            Assert.Equal(LoggingLevel.Error, Logger.LoggingLevelFromString("Error"));
            Assert.Equal(LoggingLevel.DisableLogging, Logger.LoggingLevelFromString("Loud"));
        }

        [Fact]
        public void ConcurrentCollectionsKeepOrderThroughInsertsAndRemovals()
        {
            // Trace: [a,c], insert gives [a,b,c], add gives [a,b,c,d], removing index 0 gives
            // [b,c,d], index 3 is then out of range, removing c gives [b,d], and setting index 0
            // gives [B,d].
            ConcurrentList<string> list = new ConcurrentList<string>(new[] { "a", "c" });
            list.Insert(1, "b");
            list.Add("d");
            Assert.True(list.TryRemoveAt(0));
            Assert.False(list.TryRemoveAt(3));
            Assert.True(list.TryRemove("c"));
            Assert.False(list.TryRemove("z"));
            list[0] = "B";
            Assert.Equal(new[] { "B", "d" }, list);
            // An index out of range reads as null rather than throwing.
            Assert.Null(list[5]);

            // Keys ignore case, so "A" clashes with "a"; the values are a=1, b=2, c=3, d=4.
            ConcurrentOrderedDictionary<string, int> dictionary = new ConcurrentOrderedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in new[] { "a", "b", "c", "d" })
                Assert.True(dictionary.TryAdd(key, key[0] - 'a' + 1));
            Assert.False(dictionary.TryAdd("A", 9));
            int removed, index;
            Assert.True(dictionary.TryRemove("B", out removed));
            Assert.Equal(2, removed);
            dictionary["d"] = 40;
            dictionary["e"] = 5;
            // Removing b leaves [a,c,d]; setting d keeps its place, while the unknown key e is
            // appended.
            Assert.Equal(new[] { 1, 3, 40, 5 }, dictionary);
            Assert.True(dictionary.TryGetIndex("D", out index));
            Assert.Equal(2, index);
            // An int index reads by position: 1 is c, which holds 3, and 4 is past the end and
            // yields 0.
            Assert.Equal(3, dictionary[1]);
            Assert.Equal(0, dictionary[4]);
            // The removed key can be neither updated nor located.
            Assert.False(dictionary.TryUpdate("b", 2));
            Assert.False(dictionary.TryGetIndex("b", out index));
            dictionary.Clear();
            // After Clear the dictionary accepts the old keys again.
            Assert.True(dictionary.TryAdd("a", 1) && dictionary.Count == 1);
        }

        [Fact]
        public void WindowsChecksAnswerForThisMachine()
        {
            // The expected values come from this machine: only Windows NT counts as Vista or
            // higher, and only the user root counts as an administrator.
            Assert.Equal(Environment.OSVersion.Platform == PlatformID.Win32NT, WindowsVistaHelper.IsWindowsVistaOrHigher());
            Assert.Equal(Environment.UserName == "root", WindowsVistaHelper.HasAdministrativeRight());
        }
    }
}
