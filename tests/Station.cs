/*
 * Provides the fixture for the profile tests. Station builds an engine, a form with a live handle,
 * and a profile collection with one profile whose inbox and outbox sit in a fresh temporary
 * folder, and it offers path, lookup, waiting and pumping helpers. ResultsFile assembles XML
 * results files out of records, and Dialogs answers modal dialogs from a timer. Every temporary
 * folder is created under orpu-tests in the system temp folder, and the static constructor points
 * TESTSTAND_DIR at one of them before any Station is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NationalInstruments.TestStand.Interop.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ResultProcessingToolData.Tests
{
    // The utility's classes joined as Program.Main joins them: an engine, a parent form with its handle,
    // the profile collection and one profile, here with an inbox and outbox of its own.
    sealed class Station : IDisposable
    {
        /// <summary>
        /// Created once per process and exported as TESTSTAND_DIR; the profile tests expect the
        /// default inbox and outbox under its Models folder.
        /// </summary>
        public static readonly string TestStandFolder = NewFolder();
        public readonly Engine Engine;
        public readonly Form Form = new Form();
        public readonly ProfileCollection Profiles;
        public readonly DeserializationProfile Profile;
        /// <summary>
        /// Incremented by the change callback that is handed to the collection.
        /// </summary>
        public int ChangeCount;

        static Station()
        {
            Environment.SetEnvironmentVariable("TESTSTAND_DIR", TestStandFolder);
        }

        public Station(bool active = true)
        {
            Engine = new EngineClass();
            // CreateControl forces the handle into being, as the assert checks, before the form is
            // handed to the collection.
            Form.CreateControl();
            Assert.NotEqual(IntPtr.Zero, Form.Handle);
            Profiles = new ProfileCollection(Form, Engine, null, collection => ChangeCount++);
            // Concurrency follows the processor count; tests that need a fixed number set it
            // themselves.
            Profiles.MaximumConcurrency = Environment.ProcessorCount;
            Profiles.DefaultCallbacksFile = new CallbacksFile(Engine, string.Empty);
            // The first profile takes the default name and folders. Its folders are then moved
            // into a fresh folder so that tests share no files. Only the inbox is created here,
            // and Active is set last, once both folders are in place.
            Profile = Profiles.InsertNew(null, null);
            string folder = NewFolder();
            Profile.InboxDirectory = Path.Combine(folder, "Inbox");
            Profile.OutboxDirectory = Path.Combine(folder, "Outbox");
            Directory.CreateDirectory(Profile.InboxDirectory);
            Profile.Active = active;
        }

        public string Inbox(string name) => Path.Combine(Profile.InboxDirectory, name);

        public string Outbox(string name) => Path.Combine(Profile.OutboxDirectory, name);

        public static string NewFolder()
        {
            // A GUID in N format gives 32 hex digits without hyphens, so each call makes a new
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "orpu-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Writes a results file, dated a minute back so that it can be moved as soon as it is processed.
        public static string Write(string path, string content)
        {
            // Missing parent folders are created, so an outbox path can be written before the
            // outbox exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-1));
            return path;
        }

        public string Drop(string name, string content) => Write(Inbox(name), content);

        public UnprocessedFile Unprocessed(string name)
        {
            UnprocessedFile file;
            // Keys are full inbox paths, and TryGetValue leaves file null when the path is not
            // listed, so callers get null instead of an exception.
            Profile.UnprocessedFiles.TryGetValue(Inbox(name), out file);
            return file;
        }

        public ProcessedFile Processed(string name)
        {
            ProcessedFile file;
            // Same lookup as Unprocessed, keyed by the full outbox path.
            Profile.ProcessedFiles.TryGetValue(Outbox(name), out file);
            return file;
        }

        // Inspects the inbox once, then lets every playback finish and handles its messages.
        public void ProcessInbox()
        {
            Profile.InspectInbox();
            WaitForPlaybacks();
        }

        public void WaitForPlaybacks()
        {
            // The list is copied before the loop, and each playback gets 60 seconds. DoEvents then
            // handles the messages posted to the form.
            foreach (UnprocessedFile file in Profile.UnprocessedFiles.ToList())
                if (file.SerializedResultsProcessor != null)
                    Assert.True(file.SerializedResultsProcessor.WaitForCompletion(60));
            Application.DoEvents();
        }

        // Handles the form's messages and timers until the condition holds.
        public static void PumpUntil(Func<bool> condition, int seconds = 30)
        {
            // The condition is tested before each pump, so one that already holds returns at once.
            // The deadline is checked only after a false result, and the 10 ms sleep keeps the
            // loop from spinning.
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            // Profiles is null once a test has disposed the collection itself; in that case only
            // the form is disposed.
            if (Profiles.Profiles != null)
            {
                Profiles.ShutdownProcessing();
                Profiles.WaitForCompletion(60);
                Profiles.Dispose();
            }
            Form.Dispose();
        }
    }

    // Results files in the stand-in's format: a sequential model thread, one UUT after the other.
    static class ResultsFile
    {
        public const string ThreadType = "<Container><Boolean Name=\"IsController\">false</Boolean><Boolean Name=\"IsTestSocket\">true</Boolean></Container>";
        public const string Model = "<Container><String Name=\"ModelType\">Sequential</String></Container>";
        const string Start = "<String/><Container><Number Name=\"Year\">2026</Number><Number Name=\"Month\">12</Number><Number Name=\"MonthDay\">10</Number></Container>"
            + "<Container><Number Name=\"Hours\">9</Number><Number Name=\"Minutes\">0</Number><Number Name=\"Seconds\">0</Number><Number Name=\"Milliseconds\">0</Number></Container>";

        /// <summary>
        /// Four levels up from the test binaries' folder, then into stubs/samples.
        /// </summary>
        public static readonly string SamplePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "samples", "Sample.tsr");

        /// <summary>
        /// The defaults are version 2, not on the fly, and ID#:TestFile; tests change the id with a
        /// string replace on the Sequential output.
        /// </summary>
        public static string Header(int version = 2, bool onTheFly = false, string uniqueId = "ID#:TestFile") =>
            $"<ResultLog Version=\"{version}\" UniqueId=\"{uniqueId}\" OnTheFly=\"{(onTheFly ? "true" : "false")}\">";

        /// <summary>
        /// Every record uses execution 1 and thread 1, so all the records in a file form one
        /// thread.
        /// </summary>
        public static string Record(string type, params string[] objects) =>
            $"<Record Type=\"{type}\" ExecutionId=\"1\" ThreadId=\"1\">{string.Concat(objects)}</Record>";

        public static string Uut(string serialNumber) => $"<Container><String Name=\"SerialNumber\">{serialNumber}</String></Container>";

        public static string Begin => Record("Begin", ThreadType, Model, "<String/><Number>1</Number><Number>0</Number><Number>0</Number><Number>0</Number>");

        /// <summary>
        /// End closes the run with a PreUUT whose Boolean is false and whose serial number is
        /// empty, followed by an End record.
        /// </summary>
        public static string End => Record("PreUUT", ThreadType, Model, Start, Uut(""), "<Boolean>false</Boolean>") + Record("End", Model);

        public static string Steps(params string[] names) =>
            "<Container><Container Name=\"TS\"><Container Name=\"SequenceCall\"><Array Name=\"ResultList\">"
            + string.Concat(names.Select(name => $"<Container><Container Name=\"TS\"><String Name=\"StepName\">{name}</String></Container><String Name=\"Status\">Passed</String></Container>"))
            + "</Array></Container></Container></Container>";

        public static string UutStart(string serialNumber) =>
            Record("PreUUT", ThreadType, Model, Start, Uut(serialNumber), "<Boolean>true</Boolean>") + Record("UUTStart", ThreadType, Model, Start, Uut(serialNumber));

        /// <summary>
        /// A null results argument gives a single passed step named Step 1.
        /// </summary>
        public static string UutEnd(string serialNumber, string status = "<String>Passed</String>", string results = null) =>
            Record("UUTDone", Model, Uut(serialNumber), status, results ?? Steps("Step 1")) + Record("PostUUT", Model, Uut(serialNumber), status);

        /// <summary>
        /// Sequential("SN-1", "SN-2") yields the header, Begin, start and end records for SN-1 and
        /// then SN-2, End, and the closing tag; with no serials, only Begin and End remain.
        /// </summary>
        public static string Sequential(params string[] serialNumbers) =>
            Header() + Begin + string.Concat(serialNumbers.Select(serial => UutStart(serial) + UutEnd(serial))) + End + "</ResultLog>";
    }
}

namespace ResultProcessingToolData.Tests
{
    using System.Collections.Generic;

    // Answers the next modal dialogs on this thread, in turn: does what the user would, then clicks a button.
    static class Dialogs
    {
        public static void Answer(string button, Action<Form> fill = null) => Answer((button, fill));

        /// <summary>
        /// Every 50 ms the tick looks for the last open modal form that has a button matching the
        /// next answer, and it does nothing until such a form appears. The answers are taken in the
        /// order given.
        /// </summary>
        public static void Answer(params (string Button, Action<Form> Fill)[] answers)
        {
            Queue<(string Button, Action<Form> Fill)> pending = new Queue<(string Button, Action<Form> Fill)>(answers);
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (sender, args) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && Buttons(form, pending.Peek().Button).Any());
                if (dialog == null)
                    return;
                (string button, Action<Form> fill) = pending.Dequeue();
                // The timer stops as soon as the queue is empty, which keeps a later tick from
                // calling Peek on an empty queue, a call that would throw.
                if (pending.Count == 0)
                    timer.Stop();
                fill?.Invoke(dialog);
                Buttons(dialog, button).First().PerformClick();
            };
            timer.Start();
        }

        /// <summary>
        /// Ampersands are removed before comparing, so a button shown as &amp;OK matches OK.
        /// </summary>
        static IEnumerable<Button> Buttons(Form dialog, string text) => Controls<Button>(dialog).Where(button => button.Text.Replace("&", "") == text);

        // The text a message box shows (Mono's message box draws it from this field).
        public static string Text(Form messageBox) =>
            (string)messageBox.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(messageBox);

        /// <summary>
        /// Walks the control tree depth-first, putting each control before its descendants and
        /// keeping those of type T; the parent itself is never included.
        /// </summary>
        public static IEnumerable<T> Controls<T>(Control parent) where T : Control =>
            parent.Controls.Cast<Control>().SelectMany(child => Controls<T>(child).Prepend(child as T)).Where(control => control != null);
    }
}
