/*
 * End-to-end tests of offline processing. Results files are dropped into a Station's inbox, then
 * either played back and moved to the outbox with their reports, or left in the inbox marked with
 * a processing state. Other tests drive SerializedResultsProcessor directly, or start the utility
 * executable as a separate process. File contents come from the ResultsFile helpers, and Cut
 * truncates them to make incomplete files. Type versions are tracked once per process, so the
 * conflicting type name here is used only by the type-conflict case.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NationalInstruments.TestStand.Interop.API;
using Xunit;
using static ResultProcessingToolData.Tests.ResultsFile;

namespace ResultProcessingToolData.Tests
{
    public class ProcessingTests
    {
        /// <summary>
        /// Matches the default set that ReadConfigurationSets inserts, so direct Deserialize calls
        /// find a set without any ConfigurationSets.txt.
        /// </summary>
        const string DefaultConfiguration = "<Default for Offline Processing>";

        /// <summary>
        /// Keeps everything before the last occurrence of the marker; for example, cutting at
        /// "&lt;/ResultLog&gt;" leaves a file not closed when written. The marker must be present,
        /// since Substring throws on a length of -1.
        /// </summary>
        static string Cut(string file, string before) => file.Substring(0, file.LastIndexOf(before, StringComparison.Ordinal));

        [Fact]
        public void ActiveProfileProcessesInboxFileIntoOutboxWithItsReports()
        {
            // Console is process-wide, so the capture is restored in finally and the log lines are
            // checked only afterwards.
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(console);
            try
            {
                using (Station station = new Station())
                {
                    string file = station.Drop("Sample.tsr", File.ReadAllText(SamplePath));
                    station.ProcessInbox();

                    // The processed file leaves the inbox, and its report paths match the .tsrinfo
                    // lines kept beside it in the outbox. The sample holds two UUTs, one passed
                    // and one failed.
                    Assert.False(File.Exists(file));
                    Assert.Null(station.Unprocessed("Sample.tsr"));
                    IList<string> reports = station.Processed("Sample.tsr").ReportLocations;
                    Assert.Equal(File.ReadAllLines(station.Outbox("Sample.tsr.tsrinfo")), reports);
                    Assert.Contains("Serial Number: SN-1001\nStatus: Passed", File.ReadAllText(reports[0]).Replace("\r", ""));
                    Assert.Contains("Serial Number: SN-1002\nStatus: Failed", File.ReadAllText(reports[1]).Replace("\r", ""));
                    // Returns the same reports that playback produced.
                    Assert.Equal(reports, station.Profiles.GetReportsAndClear());
                    // Waits for at least one change notification before the Station is disposed.
                    Station.PumpUntil(() => station.ChangeCount > 0);
                }
            }
            finally
            {
                Console.SetOut(original);
            }
            Assert.Contains("Profile 'Default Profile' started processing", console.ToString());
            Assert.Contains("Profile 'Default Profile' moved", console.ToString());
            Assert.Contains("A new report was generated:", console.ToString());
        }

        [Theory]
        [InlineData("cut", ProcessingState.ResultFileMissingData)]
        [InlineData("old version", ProcessingState.FileVersionError)]
        [InlineData("not XML", ProcessingState.LoadError)]
        [InlineData("failing playback", ProcessingState.Error)]
        [InlineData("type conflict", ProcessingState.TypeError)]
        public void ProblemFilesStayInTheInboxMarked(string problem, ProcessingState expected)
        {
            string conflicting(string version) => $"<Container Type=\"ConflictTestType\" TypeVersion=\"{version}\"/>";
            // Expected states: a missing closing tag gives missing data. Version 1 is below the
            // supported 2. A root that is not ResultLog gives a load error. A Number where the UUT
            // status String belongs fails in a step. Two containers of one type with TypeVersion 1
            // then 2 give a name conflict.
            string content =
                problem == "cut" ? Cut(Sequential("SN-1"), "</ResultLog>")
                : problem == "old version" ? Sequential("SN-1").Replace("Version=\"2\"", "Version=\"1\"")
                : problem == "not XML" ? "not a results file"
                : problem == "failing playback" ? Header() + Begin + UutStart("SN-1") + UutEnd("SN-1", "<Number>1</Number>") + End + "</ResultLog>"
                : Header() + Begin + UutStart("SN-1") + UutEnd("SN-1", results: conflicting("1")) + UutStart("SN-2") + UutEnd("SN-2", results: conflicting("2")) + End + "</ResultLog>";
            using (Station station = new Station())
            {
                string file = station.Drop("Problem.tsr", content);
                station.ProcessInbox();

                // A problem file stays in the inbox, and nothing is counted as processed.
                Assert.True(File.Exists(file));
                Assert.Equal(expected, station.Unprocessed("Problem.tsr").ProcessingState);
                Assert.Empty(station.Profile.ProcessedFiles);
                if (expected == ProcessingState.Error)
                {
                    string message = station.Unprocessed("Problem.tsr").SerializedResultsProcessor.Exception.Message;
                    Assert.Contains("'UUTStatus' is not a String", message);
                    Assert.Contains("Run-time error in step", message);

                    // Deactivating and then reactivating re-queues a file that is in the Error
                    // state.
                    station.Profile.Active = false;
                    station.Profile.Active = true;
                    Assert.Equal(ProcessingState.Queued, station.Unprocessed("Problem.tsr").ProcessingState);
                }
            }
        }

        [Fact]
        public void FileMissingDataIsPlayedBackWithDataMissingRecordsOnlyWhenAutomatic()
        {
            using (Station station = new Station())
            {
                // LastIndexOf cuts before the second UUT's PostUUT record, leaving the file
                // without its closing tag.
                string file = station.Drop("Cut.tsr", Cut(Sequential("SN-1", "SN-2"), "<Record Type=\"PostUUT\""));
                station.ProcessInbox();
                Assert.Equal(ProcessingState.ResultFileMissingData, station.Unprocessed("Cut.tsr").ProcessingState);
                // While automatic processing is off, a missing-data file gets no processor.
                Assert.Null(station.Unprocessed("Cut.tsr").SerializedResultsProcessor);

                // Once it is on, the file plays back: the complete UUT passes and the cut one
                // reports Data Missing.
                station.Profiles.AutomaticallyProcessFilesMissingData = true;
                station.ProcessInbox();

                IList<string> reports = station.Processed("Cut.tsr").ReportLocations;
                Assert.Equal(2, reports.Count);
                Assert.Contains("Status: Passed", File.ReadAllText(reports[0]));
                Assert.Contains("Serial Number: SN-2", File.ReadAllText(reports[1]));
                Assert.Contains("Status: Data Missing", File.ReadAllText(reports[1]));
            }
        }

        [Fact]
        public void ReadinessWaitsForAFileThatIsStillOpenOrEmpty()
        {
            using (Station station = new Station(active: false))
            {
                string open = station.Drop("Open.tsr", Sequential("SN-1"));
                station.Drop("Empty.tsr", string.Empty);
                // Opening for write with share mode 0 keeps the file busy, so it is not ready. The
                // empty file stays not ready even after the handle is closed.
                IntPtr handle = Win32Wrap.CreateFileW_Long(open, Win32.FileAccess.GenericWrite, 0, IntPtr.Zero,
                    Win32.CreationDisposition.OPEN_EXISTING, Win32.FileAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                station.Profile.InspectInbox();
                Assert.Equal(ProcessingState.ResultFileNotReady, station.Unprocessed("Open.tsr").ProcessingState);
                Assert.Equal(ProcessingState.ResultFileNotReady, station.Unprocessed("Empty.tsr").ProcessingState);

                Win32Wrap.CloseHandle(handle);
                station.Profile.InspectInbox();
                Assert.Equal(ProcessingState.Queued, station.Unprocessed("Open.tsr").ProcessingState);
                Assert.Equal(ProcessingState.ResultFileNotReady, station.Unprocessed("Empty.tsr").ProcessingState);
            }
        }

        [Fact]
        public void FilesStartOnlyWithinTheConcurrencyAndPriorityLimits()
        {
            using (Station station = new Station())
            {
                foreach (string name in new[] { "A.tsr", "B.tsr" })
                    station.Drop(name, Sequential("SN-1"));
                // With a limit of 1, only one of the two files starts, and it is A. After two
                // waits, both have left the inbox.
                station.Profiles.MaximumConcurrency = 1;
                station.Profile.InspectInbox();
                Assert.Single(station.Profile.UnprocessedFiles, file => file.ProcessingState == ProcessingState.Processing);
                Assert.Equal(ProcessingState.Processing, station.Unprocessed("A.tsr").ProcessingState);
                station.WaitForPlaybacks();
                station.WaitForPlaybacks();
                Assert.Empty(station.Profile.UnprocessedFiles);

                station.Profiles.MaximumConcurrency = 2;
                foreach (string name in new[] { "C.tsr", "D.tsr" })
                    station.Drop(name, Sequential("SN-1"));
                // Priority option 201 lets only one of C and D start despite a limit of 2. The
                // option is reset in finally so the later files start normally. Sorting relies on
                // Queued ordering before Processing.
                station.Engine.SetInternalOption(InternalOptions.offline_processing_priority, 201);
                try
                {
                    station.Profile.InspectInbox();
                    Assert.Equal(new[] { ProcessingState.Queued, ProcessingState.Processing },
                        station.Profile.UnprocessedFiles.Select(file => file.ProcessingState).OrderBy(state => state).ToArray());
                }
                finally
                {
                    station.Engine.SetInternalOption(InternalOptions.offline_processing_priority, 0);
                }
                station.WaitForPlaybacks();
                station.WaitForPlaybacks();
                Assert.Equal(4, station.Profile.ProcessedFiles.Count);

                // Files deleted from the inbox while they start free their places
                foreach (string name in new[] { "E.tsr", "F.tsr" })
                    station.Drop(name, Sequential("SN-1"));
                // E and F start and are then deleted. G still starts, so the deleted files no
                // longer count toward the limit of 2.
                station.Profile.InspectInbox();
                foreach (string name in new[] { "E.tsr", "F.tsr" })
                    File.Delete(station.Inbox(name));
                station.Drop("G.tsr", Sequential("SN-1"));
                station.Profile.InspectInbox();
                Assert.Equal(ProcessingState.Processing, station.Unprocessed("G.tsr").ProcessingState);
                station.WaitForPlaybacks();
            }
        }

        [Fact]
        public void ProcessFileCopiesIntoTheInboxAndQueuesOrForcesItWhileInactive()
        {
            using (Station station = new Station(active: false))
            {
                string elsewhere = Station.Write(Path.Combine(Station.NewFolder(), "Forced.tsr"), Sequential("SN-1"));
                string queued = Station.Write(Path.Combine(Station.NewFolder(), "Queued.tsr"), Sequential("SN-2"));
                // ProcessFile copies the file into the inbox and leaves the source in place.
                // Forcing starts the copy even while the profile is inactive; without forcing, the
                // file only queues.
                OfflineProcessingUtilities.ProcessFile(station.Profile, elsewhere, true);
                OfflineProcessingUtilities.ProcessFile(station.Profile, queued, false);
                File.SetLastWriteTime(station.Inbox("Forced.tsr"), DateTime.Now.AddMinutes(-1));
                Assert.Equal(ProcessingState.ForcingStart, station.Unprocessed("Forced.tsr").ProcessingState);

                station.ProcessInbox();

                Assert.True(File.Exists(elsewhere));
                Assert.Single(station.Processed("Forced.tsr").ReportLocations);
                Assert.Equal(ProcessingState.Queued, station.Unprocessed("Queued.tsr").ProcessingState);
            }
        }

        [Fact]
        public void DeserializePlaysBackOneFileReportingProgress()
        {
            Engine engine = new EngineClass();
            string path = Station.Write(Path.Combine(Station.NewFolder(), "Direct.tsr"), File.ReadAllText(SamplePath));
            List<DeserializationProgressType> progress = new List<DeserializationProgressType>();
            SerializedResultsProcessor processor = new SerializedResultsProcessor(engine);

            // The progress callback records each type. The first distinct types must be Begin,
            // PreUUT and PostUUT, in that order, and the last must be Complete.
            processor.Deserialize(path, DefaultConfiguration, null, (source, type, text) => progress.Add(type), null, RTEOptions.RTEOption_Continue);

            Assert.True(processor.WaitForCompletion(60));
            Assert.Null(processor.Exception);
            Assert.False(processor.DataMissingOrInvalid);
            Assert.Equal(2, processor.ReportLocations.Count);
            Assert.Equal(new[] { DeserializationProgressType.Begin, DeserializationProgressType.PreUUT, DeserializationProgressType.PostUUT },
                progress.Distinct().Take(3).ToArray());
            Assert.Equal(DeserializationProgressType.Complete, progress.Last());
        }

        [Fact]
        public void OnTheFlyFileBuildsItsResultTreeFromItsResultRecords()
        {
            // Builds one step result with TS.Id and StepName. The main sequence call's result also
            // gets an empty ResultList and the status Running.
            string result(int id, string name, bool main) =>
                $"<Reference><Container><Container Name=\"TS\"><Number Name=\"Id\">{id}</Number><String Name=\"StepName\">{name}</String>"
                + (main ? "<Container Name=\"SequenceCall\"><Array Name=\"ResultList\"/></Container>" : "")
                + $"</Container><String Name=\"Status\">{(main ? "Running" : "Passed")}</String></Container></Reference>";
            string onTheFly = Record("OnTheFly", Uut("SN-7"),
                "<Array><String>SequenceCall</String><String>MainSequence</String><String>SequenceCall</String></Array>",
                "<Array><Number>1</Number><Number>-1</Number><Number>1</Number></Array>",
                "<Array>" + result(3, "Check Limits", false) + result(1, "MainSequence Callback", true) + result(2, "Read Sensor", false) + "</Array>");
            string content = Header(onTheFly: true) + Begin + UutStart("SN-7") + onTheFly
                + Record("UUTDone", Model, Uut("SN-7"), "<String>Passed</String>") + Record("PostUUT", Model, Uut("SN-7"), "<String>Passed</String>") + End + "</ResultLog>";
            SerializedResultsProcessor processor = new SerializedResultsProcessor(new EngineClass());

            processor.Deserialize(Station.Write(Path.Combine(Station.NewFolder(), "Otf.tsr"), content), DefaultConfiguration, null, null, null, RTEOptions.RTEOption_Continue);

            Assert.True(processor.WaitForCompletion(60));
            Assert.Null(processor.Exception);
            Assert.EndsWith("  Read Sensor: Passed\n  Check Limits: Passed\n", File.ReadAllText(processor.ReportLocations.Single()).Replace("\r", ""));
        }

        [Fact]
        public void TerminationOrTheParentExecutionsTerminationAbortsPlayback()
        {
            Engine engine = new EngineClass();
            string aborted;
            // The expected message is the engine's own text for er_playback_aborted.
            engine.GetErrorString(TSError.er_playback_aborted, out aborted);
            string path = Station.Write(Path.Combine(Station.NewFolder(), "Stopped.tsr"), File.ReadAllText(SamplePath));
            SequenceFile modelSupport = engine.GetSequenceFileEx("ModelSupport.seq");
            Execution parent = engine.NewExecution(modelSupport, "DisplayResultProcessingConfigurationDialog", null, false, 0);
            // Both the parent and the first processor are terminated before playback. Each run
            // then aborts with no reports, yet its last progress type is still Complete.
            parent.Terminate();

            SerializedResultsProcessor terminated = new SerializedResultsProcessor(engine);
            terminated.Terminate();
            terminated.Deserialize(path, DefaultConfiguration, null, null, null, RTEOptions.RTEOption_Continue);
            SerializedResultsProcessor orphaned = new SerializedResultsProcessor(engine);
            orphaned.Deserialize(path, DefaultConfiguration, null, null, parent, RTEOptions.RTEOption_Continue);

            foreach (SerializedResultsProcessor processor in new[] { terminated, orphaned })
            {
                Assert.True(processor.WaitForCompletion(60));
                Assert.Equal(aborted, processor.Exception.Message);
                Assert.Empty(processor.ReportLocations);
                Assert.Equal(DeserializationProgressType.Complete, processor.LastProgressType);
            }
            engine.ReleaseSequenceFileEx(modelSupport);
        }

        [Fact]
        public void RecordCutInsideIsMissingData()
        {
            // The cut falls inside the last readable record. Reading that defective record marks
            // data missing, and the single report shows Data Missing.
            string path = Station.Write(Path.Combine(Station.NewFolder(), "Defective.tsr"), Cut(Sequential("SN-1"), "<String>Passed</String></Record><Record Type=\"PreUUT\""));
            SerializedResultsProcessor processor = new SerializedResultsProcessor(new EngineClass());

            processor.Deserialize(path, DefaultConfiguration, null, null, null, RTEOptions.RTEOption_Continue);

            Assert.True(processor.WaitForCompletion(60));
            Assert.True(processor.DataMissingOrInvalid);
            Assert.Contains("Status: Data Missing", File.ReadAllText(processor.ReportLocations.Single()));
        }

        [Fact]
        public void UtilityStartsByItselfAndProcessesItsDefaultInbox()
        {
            // The child process gets a fresh TestStand folder through TESTSTAND_DIR. Its default
            // inbox is Models/UnprocessedResults and its outbox is Models/ProcessedResults.
            string testStand = Station.NewFolder();
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OfflineResultsProcessingUtility.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + program + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["TESTSTAND_DIR"] = testStand;
            using (Process utility = Process.Start(start))
            {
                try
                {
                    Station.Write(Path.Combine(testStand, "Models", "UnprocessedResults", "Sample.tsr"), File.ReadAllText(SamplePath));
                    string outbox = Path.Combine(testStand, "Models", "ProcessedResults");
                    Station.PumpUntil(() => File.Exists(Path.Combine(outbox, "Sample.tsr")), 60);
                    // The sample yields two report paths. The utility must still be running, so it
                    // does not exit after a file.
                    Assert.Equal(2, File.ReadAllLines(Path.Combine(outbox, "Sample.tsr.tsrinfo")).Length);
                    Assert.False(utility.HasExited);
                }
                finally
                {
                    // Kills the utility in finally so it never outlives the test; its output is
                    // read only after that.
                    utility.Kill();
                }
                Assert.Contains("Profile 'Default Profile' started processing", utility.StandardOutput.ReadToEnd());
            }
        }
    }
}
