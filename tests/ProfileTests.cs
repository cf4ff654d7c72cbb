/*
 * Exercises the profile collection and its profiles through the Station fixture. Each test builds
 * a fresh engine, form and profile, and drops results files made by the ResultsFile helpers into
 * the inbox. It then drives inspection, processing or moves by hand and asserts on the unprocessed
 * and processed lists, the file system and the recorded reports. The tests cover report
 * bookkeeping in the outbox, naming and default folders, property validation, removal under a
 * timeout, manual moves between folders, name collisions in the outbox, and shutdown followed by
 * re-enabling.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.Interop.UI;
using Xunit;
using static ResultProcessingToolData.Tests.ResultsFile;

namespace ResultProcessingToolData.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// A processed file is written straight into the outbox with a .tsrinfo file beside it that
        /// holds one report path per line, so InspectOutbox lists it as a processed file whose
        /// reports are those lines.
        /// </summary>
        [Fact]
        public void OutboxListsProcessedFilesWithTheirReportsUntilTheyAreDeleted()
        {
            using (Station station = new Station())
            {
                string file = Station.Write(station.Outbox("Done.tsr"), Sequential("SN-1"));
                File.WriteAllLines(file + ".tsrinfo", new[] { "/reports/a.txt", "/reports/b.txt" });
                station.Profile.InspectOutbox();

                Assert.Equal(new[] { "/reports/a.txt", "/reports/b.txt" }, station.Profiles.GetReportsForFile(file));
                // The first report path here is a.txt, the first line of the only listed info
                // file.
                Assert.Equal("/reports/a.txt", station.Profiles.GetFirstReportPath());
                // A report added this way is kept apart from those read from the info file:
                // GetReportsAndClear returns only c.txt, and a second call returns nothing because
                // the first one emptied the list.
                station.Profiles.AddNewReport("/reports/c.txt");
                Assert.Equal(new[] { "/reports/c.txt" }, station.Profiles.GetReportsAndClear());
                Assert.Empty(station.Profiles.GetReportsAndClear());

                // Once the file is gone, a fresh inspection drops it from the list, and both
                // lookups then return null rather than an empty result.
                File.Delete(file);
                station.Profile.InspectOutbox();
                Assert.Null(station.Profiles.GetReportsForFile(file));
                Assert.Null(station.Profiles.GetFirstReportPath());
            }
        }

        [Fact]
        public void ProfilesGetUniqueNamesDefaultFoldersAndCanBeFoundAndRemoved()
        {
            using (Station station = new Station())
            {
                // With a null name and null folders, InsertNew takes the next free default name
                // after the one Station already used. It also sets default folders under the
                // Models folder of TESTSTAND_DIR, which Station points at a temporary folder.
                DeserializationProfile second = station.Profiles.InsertNew(null, null);
                // A hand-built profile with a name already in use is renamed to Default Profile_2
                // and gets a GUID other than the one passed in, and it starts inactive.
                // InsertAt(0) puts it first, so IndexOfProfileName finds it at 0.
                DeserializationProfile inserted = new DeserializationProfile(station.Engine, "Default Profile", "guid", Station.NewFolder(), Station.NewFolder());
                station.Profiles.InsertAt(0, inserted);

                Assert.Equal("Default Profile_1", second.Name);
                Assert.Equal(Path.Combine(Station.TestStandFolder, "Models", "UnprocessedResults"), second.InboxDirectory);
                Assert.Equal(Path.Combine(Station.TestStandFolder, "Models", "ProcessedResults"), second.OutboxDirectory);
                Assert.Equal("Default Profile_2", inserted.Name);
                Assert.NotEqual("guid", inserted.GUID);
                Assert.False(inserted.Active);
                Assert.Equal(0, station.Profiles.IndexOfProfileName("Default Profile_2"));
                // -1 marks a name that no profile has.
                Assert.Equal(-1, station.Profiles.IndexOfProfileName("Nobody"));
                Assert.Same(second, station.Profiles.GetProfileByName("Default Profile_1"));

                // Of the three profiles, removing one leaves two, and looking it up by name then
                // returns null.
                station.Profiles.RemoveProfile(second);
                Assert.Null(station.Profiles.GetProfileByName("Default Profile_1"));
                Assert.Equal(2, station.Profiles.Profiles.Count);
            }
        }

        [Fact]
        public void ProfileRulesRejectBadNamesFoldersAndASecondActiveProfileOnAnInbox()
        {
            using (Station station = new Station())
            {
                // Each rejected assignment throws ArgumentException: an empty name, a name another
                // profile holds, and an outbox equal to the inbox in either direction. The later
                // checks of Name and Active show that the old values are kept.
                DeserializationProfile other = station.Profiles.InsertNew("Other", null);
                Assert.Throws<ArgumentException>(() => other.Name = string.Empty);
                Assert.Throws<ArgumentException>(() => other.Name = station.Profile.Name);
                Assert.Throws<ArgumentException>(() => other.OutboxDirectory = other.InboxDirectory);
                Assert.Throws<ArgumentException>(() => other.InboxDirectory = other.OutboxDirectory);
                // Sharing the station profile's inbox is accepted while this profile is inactive,
                // but switching it on while the active station profile watches the same inbox
                // throws and leaves it off.
                other.InboxDirectory = station.Profile.InboxDirectory;
                Assert.Throws<ArgumentException>(() => other.Active = true);
                Assert.False(other.Active);
                Assert.Equal("Other", other.Name);
                // A null outbox passed to the constructor reads back as an empty string.
                Assert.Equal(string.Empty, new DeserializationProfile(station.Engine, "No Outbox", "guid", Station.NewFolder(), null).OutboxDirectory);
            }
        }

        [Fact]
        public void RemovingAProfileThatDoesNotFinishInTimeRestoresItAndThrows()
        {
            // When the display-report message arrives, the handler sets reporting and then blocks
            // on release, holding the playback at its report until the test lets it go.
            ManualResetEvent reporting = new ManualResetEvent(false), release = new ManualResetEvent(false);
            UIMessageEventHandler holdReports = (UIMessage message, ref bool cancel) =>
            {
                if (message.Event == UIMessageCodes.UIMsg_DisplayReport)
                {
                    reporting.Set();
                    release.WaitOne();
                }
            };
            ApplicationMgr application = new ApplicationMgr();
            application.UIMessageEvent += holdReports;
            try
            {
                using (Station station = new Station())
                {
                    station.Drop("Held.tsr", Sequential("SN-1"));
                    station.Profile.InspectInbox();
                    // The 30-second wait confirms that the playback has reached its report and is
                    // now held there.
                    Assert.True(reporting.WaitOne(30000));

                    // A zero timeout cannot outlast the held playback, so the removal throws
                    // TimeoutException. The profile is then found in the collection again with
                    // ShuttingDown cleared.
                    Assert.Throws<TimeoutException>(() => station.Profiles.RemoveProfile(station.Profile, 0));
                    Assert.Same(station.Profile, station.Profiles.GetProfileByName(station.Profile.Name));
                    Assert.False(station.Profile.ShuttingDown);

                    // Once the handler is released, a removal with the default timeout completes
                    // and leaves the collection empty.
                    release.Set();
                    station.Profiles.RemoveProfile(station.Profile);
                    Assert.Empty(station.Profiles.Profiles);
                }
            }
            finally
            {
                // Setting release again here means a failed assertion cannot leave the handler
                // blocked; a second Set on a manual-reset event does no harm.
                release.Set();
                application.UIMessageEvent -= holdReports;
            }
        }

        [Fact]
        public void FilesMovedByHandGoToTheOtherFolderAndItsList()
        {
            // The station profile stays inactive, yet inspection still lists the dropped files,
            // which the moves by hand below rely on.
            using (Station station = new Station(active: false))
            {
                DeserializationProfile other = station.Profiles.InsertNew("Other", null);
                other.InboxDirectory = Station.NewFolder();
                other.OutboxDirectory = Station.NewFolder();
                station.Drop("A.tsr", Sequential("SN-1"));
                station.Drop("B.tsr", Sequential("SN-2"));
                station.Profile.InspectInbox();

                // A moves into the other profile's inbox and its list, and B goes straight to this
                // profile's outbox without being processed. Afterwards this profile's unprocessed
                // list is empty.
                station.Unprocessed("A.tsr").MoveToInbox(other);
                station.Unprocessed("B.tsr").MoveToOutbox(station.Profile);
                Assert.True(other.UnprocessedFiles.ContainsKey(Path.Combine(other.InboxDirectory, "A.tsr")));
                Assert.Empty(station.Profile.UnprocessedFiles);
                Assert.True(File.Exists(station.Outbox("B.tsr")));

                // Moving a processed file to another profile's outbox takes it off this profile's
                // processed list. Moving it back to an inbox leaves no info file at its old path.
                station.Processed("B.tsr").MoveToOutbox(other);
                Assert.True(File.Exists(Path.Combine(other.OutboxDirectory, "B.tsr")));
                Assert.Empty(station.Profile.ProcessedFiles);
                ProcessedFile moved = other.ProcessedFiles.Single();
                File.WriteAllText(moved.InfoPath, "/reports/old.txt");
                moved.MoveToInbox(station.Profile);
                Assert.True(station.Unprocessed("B.tsr") != null && !File.Exists(moved.InfoPath));
                Assert.Empty(other.ProcessedFiles);

                // A move that fails takes back the info file it copied, and only that.
                UnprocessedFile reprocessed = station.Unprocessed("B.tsr");
                // A file already at the target path makes DoThreeStepCopy fail with an
                // IOException. The asserts then show that no info file is left at the target and
                // that the source info file keeps its content.
                string unrelated = Station.Write(Path.Combine(other.OutboxDirectory, "B.tsr"), "unrelated");
                File.WriteAllText(reprocessed.InfoPath, "info");
                Assert.ThrowsAny<IOException>(() => OfflineProcessingUtilities.DoThreeStepCopy(reprocessed.FilePath, reprocessed.InfoPath, unrelated, unrelated + ".tsrinfo"));
                Assert.False(File.Exists(unrelated + ".tsrinfo"));
                Assert.Equal("info", File.ReadAllText(reprocessed.InfoPath));
                // When the target's info file existed before the copy, the failed copy leaves that
                // file's content as it was.
                File.WriteAllText(unrelated + ".tsrinfo", "unrelated info");
                Assert.ThrowsAny<IOException>(() => OfflineProcessingUtilities.DoThreeStepCopy(reprocessed.FilePath, reprocessed.InfoPath, unrelated, unrelated + ".tsrinfo"));
                Assert.Equal("unrelated info", File.ReadAllText(unrelated + ".tsrinfo"));
            }
        }

        [Fact]
        public void OutboxNamesAreMadeUniqueByTheFilesIdOrACounter()
        {
            using (Station station = new Station(active: false))
            {
                // Each name is taken in the outbox before its inbox twin is processed.
                Station.Write(station.Outbox("Same.tsr"), Sequential("SN-0"));
                station.Drop("Same.tsr", Sequential("SN-1"));
                File.WriteAllText(station.Inbox("Same.tsr.tsrinfo"), "/reports/same.txt");
                Station.Write(station.Outbox("Other.tsr"), Sequential("SN-0"));
                // With UniqueId ID#:Second/Id, the outbox name becomes Other_Second_Id.tsr: the id
                // after ID#: is appended, with its slash turned into an underscore.
                station.Drop("Other.tsr", Sequential("SN-1").Replace("ID#:TestFile", "ID#:Second/Id"));
                station.Profile.InspectInbox();

                station.Unprocessed("Other.tsr").MoveToOutbox(station.Profile);
                Assert.True(File.Exists(station.Outbox("Other_Second_Id.tsr")));

                UnprocessedFile same = station.Unprocessed("Same.tsr");
                // The strict move throws IOException on the taken name. TryMoveToOutbox instead
                // marks the file ForcingMove, and RetryMovingStuckFiles then moves it as
                // Same_1.tsr, carrying over the report listed in the inbox info file.
                Assert.Throws<IOException>(() => same.MoveToOutbox(station.Profile));
                same.TryMoveToOutbox(station.Profile);
                Assert.Equal(ProcessingState.ForcingMove, same.ProcessingState);
                Assert.True(station.Profile.RetryMovingStuckFiles());
                Assert.True(File.Exists(station.Outbox("Same_1.tsr")));
                Assert.Equal(new[] { "/reports/same.txt" }, station.Processed("Same_1.tsr").ReportLocations);
                Assert.Empty(station.Profile.UnprocessedFiles);
            }
        }

        [Fact]
        public void ShutdownTerminatesPlaybacksAndReEnablingProcessesTheFilesAgain()
        {
            using (Station station = new Station())
            {
                string[] names = { "Long1.tsr", "Long2.tsr" };
                // Two files of a hundred UUTs each, with two concurrent slots, so both files are
                // taken up at once and shutdown arrives while they are still being handled.
                string longContent = Sequential(Enumerable.Range(1, 100).Select(number => "SN-" + number).ToArray());
                foreach (string name in names)
                    station.Drop(name, longContent);
                station.Profiles.MaximumConcurrency = 2;
                station.Profile.InspectInbox();
                SerializedResultsProcessor[] processors = names.Select(name => station.Unprocessed(name).SerializedResultsProcessor).ToArray();

                // Shutdown ends both playbacks with the engine's playback-aborted error and leaves
                // the files in Closing. ReEnableProcessing sets them back to Queued, and a further
                // pass then processes both to the outbox.
                station.Profiles.ShutdownProcessing();
                Assert.True(station.Profiles.WaitForCompletion(60));

                string aborted;
                station.Engine.GetErrorString(TSError.er_playback_aborted, out aborted);
                Assert.All(processors, processor => Assert.Equal(aborted, processor.Exception.Message));
                Assert.All(names, name => Assert.Equal(ProcessingState.Closing, station.Unprocessed(name).ProcessingState));
                station.Profiles.ReEnableProcessing();
                Assert.All(names, name => Assert.Equal(ProcessingState.Queued, station.Unprocessed(name).ProcessingState));
                station.ProcessInbox();
                Assert.All(names, name => Assert.NotNull(station.Processed(name)));

                // A new inbox ends the playbacks of the old one's files and frees their places
                foreach (string name in names)
                    station.Drop(name, longContent);
                station.Profile.InspectInbox();
                processors = names.Select(name => station.Unprocessed(name).SerializedResultsProcessor).ToArray();
                // Changing the inbox folder is what ends the old inbox's playbacks; Exception is
                // read with ?. because it is checked only after each playback completes.
                station.Profile.InboxDirectory = Station.NewFolder();
                Assert.All(processors, processor => Assert.True(processor.WaitForCompletion(60)));
                Assert.All(processors, processor => Assert.Equal(aborted, processor.Exception?.Message));
                // Next.tsr lands in the new inbox and gets processed within the two slots.
                station.Drop("Next.tsr", Sequential("SN-1"));
                station.ProcessInbox();
                Assert.NotNull(station.Processed("Next.tsr"));

                // After Dispose, Profiles is null, which also makes Station.Dispose skip its own
                // shutdown.
                station.Profiles.Dispose();
                Assert.Null(station.Profiles.Profiles);
            }
        }
    }
}
