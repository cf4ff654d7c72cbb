/*
 * Tests of the utility's engine-facing services: when a callbacks file is checked, loaded and
 * unloaded, how configuration sets are read and looked up, the results file inspector's report,
 * and how results file names are built. Most tests build their own engine or Station and use fresh
 * folders from Station.NewFolder. The configuration set test is different: it writes
 * ConfigurationSets.txt into the shared TestStand folder and deletes it in finally, so later tests
 * read only the default set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using Xunit;
using static ResultProcessingToolData.Tests.ResultsFile;

namespace ResultProcessingToolData.Tests
{
    public class EngineServiceTests
    {
        /// <summary>
        /// Reads the non-public Loaded property by reflection. Renaming that property breaks these
        /// tests only when they run, not when they compile.
        /// </summary>
        static bool Loaded(CallbacksFile file) =>
            (bool)typeof(CallbacksFile).GetProperty("Loaded", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(file);

        /// <summary>
        /// Single() makes the helper fail unless the processed file produced exactly one report.
        /// </summary>
        static string OnlyReport(Station station, string name) => File.ReadAllText(station.Processed(name).ReportLocations.Single());

        [Fact]
        public void CallbacksFileIsLoadedWhileFilesWaitAndIsThePlaybacksClient()
        {
            // The profile starts inactive, so dropped files wait in the inbox until the test sets
            // Active.
            using (Station station = new Station(active: false))
            {
                string folder = Station.NewFolder(), message;
                string callbacks = Path.Combine(folder, "Callbacks.seq"), defaultCallbacks = Path.Combine(folder, "Default.seq"), text = Path.Combine(folder, "Notes.txt");
                foreach (string path in new[] { callbacks, defaultCallbacks, text })
                    File.WriteAllText(path, string.Empty);
                // An empty path passes, as does an existing .seq file. An existing .txt file
                // fails, and so does a .seq file that does not exist; in that case the message
                // names the missing file.
                Assert.True(CallbacksFile.ValidateCallbacksFilePath(station.Engine, string.Empty, out message));
                Assert.True(CallbacksFile.ValidateCallbacksFilePath(station.Engine, callbacks, out message));
                Assert.False(CallbacksFile.ValidateCallbacksFilePath(station.Engine, text, out message));
                Assert.False(CallbacksFile.ValidateCallbacksFilePath(station.Engine, Path.Combine(folder, "Missing.seq"), out message));
                Assert.Contains("Missing.seq", message);

                station.Profile.CallbacksFile = new CallbacksFile(station.Engine, callbacks);
                // The callbacks file is not held yet; InspectInbox loads it once a file waits in
                // the inbox.
                Assert.False(Loaded(station.Profile.CallbacksFile));
                station.Drop("A.tsr", Sequential("SN-1"));
                station.Profile.InspectInbox();
                Assert.True(Loaded(station.Profile.CallbacksFile));
                station.Profile.Active = true;
                station.ProcessInbox();
                // Timing starts once the inbox has been processed; the callbacks file must be
                // released 4 to 15 seconds after that.
                Stopwatch sinceLastFileLeft = Stopwatch.StartNew();
                Assert.Contains("Sequence File: " + callbacks, OnlyReport(station, "A.tsr"));
                Assert.True(Loaded(station.Profile.CallbacksFile));
                Station.PumpUntil(() => !Loaded(station.Profile.CallbacksFile), 15);
                Assert.InRange(sinceLastFileLeft.Elapsed.TotalSeconds, 4, 15);

                // The profile now has an empty callbacks path, so the report shows that the
                // profiles' default callbacks file is used instead.
                station.Profile.CallbacksFile = new CallbacksFile(station.Engine, string.Empty);
                station.Profiles.DefaultCallbacksFile = new CallbacksFile(station.Engine, defaultCallbacks);
                station.Drop("B.tsr", Sequential("SN-2"));
                station.ProcessInbox();
                Assert.Contains("Sequence File: " + defaultCallbacks, OnlyReport(station, "B.tsr"));
            }
        }

        [Fact]
        public void ConfigurationSetsAreListedFoundEditedAndNeededForPlayback()
        {
            string file = Path.Combine(Station.TestStandFolder, "ConfigurationSets.txt");
            File.WriteAllLines(file, new[] { "<Default for Offline Processing>|{A}|true", "Line 2|{B}|false" });
            using (Station station = new Station())
            {
                try
                {
                    OfflineProcessingUtilities utilities = new OfflineProcessingUtilities(station.Engine);
                    IList<ConfigurationSet> sets = utilities.GetConfigurationSets();
                    Assert.Equal(new[] { "<Default for Offline Processing>", "Line 2" }, sets.Select(set => set.Name));
                    Assert.Equal(new[] { true, false }, sets.Select(set => set.HasOfflineResultsConfiguration));
                    Assert.Equal(1, utilities.GetConfigurationSetIndex("Line 2"));
                    Assert.Equal(-1, utilities.GetConfigurationSetIndex("Line 3"));
                    Assert.Equal("{B}", utilities.GetConfigurationSetForName("Line 2").GUID);
                    Assert.Equal("Line 2", utilities.GetConfigurationSetForGUID("{B}").Name);
                    Assert.Null(utilities.GetConfigurationSetForName("Line 3"));

                    // A known name opens the dialog; an unknown name throws ArgumentException.
                    utilities.DisplayEditConfigurationDialog("Line 2");
                    Assert.Throws<ArgumentException>(() => utilities.DisplayEditConfigurationDialog("Line 3"));
                    // The queued answer selects index 1 and then cancels, so the stub returns that
                    // selected index. OK always returns -1.
                    Dialogs.Answer("Cancel", dialog => Dialogs.Controls<ListBox>(dialog).Single().SelectedIndex = 1);
                    Assert.Equal(1, utilities.DisplayEditConfigurationsDialog(0));
                    Dialogs.Answer("OK");
                    Assert.Equal(-1, utilities.DisplayEditConfigurationsDialog(0));

                    // The profile's set does not appear in the file, so playback fails and the
                    // file is kept in the Error state with this message.
                    station.Profile.ResultProcessingConfigurationSet = new ConfigurationSet("Line 3", "{C}", true);
                    station.Drop("A.tsr", Sequential("SN-1"));
                    station.ProcessInbox();
                    Assert.Equal(ProcessingState.Error, station.Unprocessed("A.tsr").ProcessingState);
                    Assert.Equal("The configuration set 'Line 3' does not exist.", station.Unprocessed("A.tsr").SerializedResultsProcessor.Exception.Message);
                }
                finally
                {
                    // Runs even when an assert fails, so later tests see only the default set.
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void InspectorReportsExecutionsThreadsRecordsAndNestingErrors()
        {
            Engine engine = new EngineClass();
            string folder = Station.NewFolder();
            string good = Station.Write(Path.Combine(folder, "Good.tsr"), Sequential("SN-1"));
            // Two UUTStart calls without an end between them, followed by a record cut off
            // mid-tag. The file is therefore not closed when written, and reading it throws.
            string nested = Station.Write(Path.Combine(folder, "Nested.tsr"), Header() + Begin + UutStart("SN-1") + UutStart("SN-2") + "<Record Type=\"UUTDone\"");

            string goodReport = TSRFileInspector.GetReport(engine, good, false);
            // Report lines end in "\n". The good file reads as one execution with one thread
            // holding 7 records.
            Assert.Contains("ClosedWhenWritten = True, OnTheFly = False\nReadable contents are :Valid\n", goodReport);
            Assert.Contains("Number of Executions: 1\n\t\tExecution 1, Number of Threads: 1\n", goodReport);
            Assert.Contains("Thread 1, (Model Type:Sequential), (Test Socket 0 of 1), Number of Records: 7\n", goodReport);

            string nestedReport = TSRFileInspector.GetReport(engine, nested, true);
            Assert.Contains("ClosedWhenWritten = False", nestedReport);
            Assert.Contains("Exception reading file:", nestedReport);
            Assert.Contains("Readable contents are :Invalid", nestedReport);
            // The inspector flags the second PreUUT as nested and unmatched, because it arrives
            // before the first UUT has finished.
            Assert.Contains("\t3: ResultLogRecordType_PreUUT, ContinueTesting = True, Unexpected nested PreUUT record., Unmatched\n", nestedReport);
        }

        [Fact]
        public void ResultsFileNamesCarryTheirPartsInBracketsAndStayUnique()
        {
            Engine engine = new EngineClass();
            SequenceFile client = engine.GetSequenceFileEx("ModelSupport.seq");
            Execution execution = engine.NewExecution(client, "DisplayResultProcessingConfigurationDialog", null, false, 0);
            string folder = Station.NewFolder();
            // The name is built from these parts in brackets: station ID, client file name without
            // extension, serial numbers, login name, "No Model", time and date.
            string prefix = "[" + engine.StationID + "][ModelSupport]";
            string suffix = "[" + engine.CurrentUser.LoginName + "][No Model][9-00-00][2026-12-10]";

            // "/" in a serial number becomes "_" ("SN/1" gives "SN_1"). Two serial numbers are
            // joined with " - ", and empty ones give "No Serial Number".
            string range = SerializedResultsProcessor.CreateSerializationFileName(engine, execution, "SN/1", "SN 9", "9-00-00", "2026-12-10", folder);
            string none = SerializedResultsProcessor.CreateSerializationFileName(engine, execution, "", "", "9-00-00", "2026-12-10", folder);
            // The first call creates its file (see File.Exists below), so an identical second
            // request gets "_1" added before ".tsr".
            string again = SerializedResultsProcessor.CreateSerializationFileName(engine, execution, "", "", "9-00-00", "2026-12-10", folder);

            Assert.Equal(Path.Combine(folder, prefix + "[SN_1 - SN 9]" + suffix + ".tsr"), range);
            Assert.Equal(Path.Combine(folder, prefix + "[No Serial Number]" + suffix + ".tsr"), none);
            Assert.Equal(Path.Combine(folder, prefix + "[No Serial Number]" + suffix + "_1.tsr"), again);
            Assert.True(File.Exists(range));
            // Segment 2 replaces the serial part and adds "[Segment 2]". With segment 1 and the
            // same serials, the original name comes back.
            Assert.Equal(Path.Combine(folder, prefix + "[SN 2]" + suffix + "[Segment 2].tsr"),
                SerializedResultsProcessor.GetUpdatedSerializationFileName(engine, range, "SN 2", "", 2));
            Assert.Equal(range, SerializedResultsProcessor.GetUpdatedSerializationFileName(engine, range, "SN/1", "SN 9", 1));
            // Releases the file obtained from GetSequenceFileEx.
            engine.ReleaseSequenceFileEx(client);
        }
    }
}
