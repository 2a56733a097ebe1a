/*
 * Hosts the real Form1 on the test thread and lets tests drive it. The constructor shows the form
 * and pumps Windows Forms events until the startup log reports that the Shown handler finished,
 * while a 100 ms timer clicks through message boxes and save dialogs. Each message box is recorded
 * in Dialogs, and the button pressed on a question comes from a queue filled by the constructor
 * and by Answer, so answers must be queued before the action that raises the dialog. Reflection
 * helpers read private fields and call private methods of Form1, and static helpers write and read
 * HKLM values. Reset has to run before a session is created so that each test starts with no data,
 * registry or export files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WinSystemHarden;

namespace Tests
{
    /// <summary>
    /// Creates Form1 as Program does and drives it from the test thread: pumps its events and
    /// answers its dialogs as a user would. The stand-ins of stubs/bin come first on PATH and the
    /// registry lives in a folder of its own, cleared with the data folder for each test.
    /// </summary>
    public sealed class AppSession : IDisposable
    {
        /// <summary>
        /// Form1's files live here: debug_startup.log, config.dat, session.lock and harden_log.dat
        /// all appear under this folder in the tests, and Reset deletes the whole folder.
        /// </summary>
        public const string DataDir = "/usr/share/WinSystemHarden";
        /// <summary>
        /// Saved files are redirected into this folder by the save-dialog answer, so tests can find
        /// exported logs by listing it.
        /// </summary>
        public static readonly string ExportDir = Path.Combine(Path.GetTempPath(), "harden-tests-export");
        private static readonly string RegistryDir = Path.Combine(Path.GetTempPath(), "harden-tests-registry");
        public readonly Form1 Form;
        public readonly List<string> Dialogs = new List<string>();
        private readonly Queue<string> answers = new Queue<string>();
        /// <summary>
        /// A dialog can still be open on the next 100 ms tick, so without this set it would be
        /// recorded and clicked twice.
        /// </summary>
        private readonly HashSet<Form> answered = new HashSet<Form>();
        /// <summary>
        /// A Windows Forms timer ticks on this thread only while messages are pumped, that is
        /// inside PumpUntil, DoEvents or a modal dialog's own loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer dialogTimer;

        static AppSession()
        {
            // Walks up from the test binaries to the first ancestor folder that holds stubs/bin,
            // and the loop has no other stop. TrimEnd drops a trailing slash so that
            // GetDirectoryName returns the parent and not the same folder.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            // Prepending puts the programs in stubs/bin ahead of system programs of the same name,
            // and ':' is the Unix PATH separator.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // A static constructor runs once, before the first session, so every test shares
            // RegistryDir, and Reset is what clears it between tests.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryDir);
        }

        /// <summary>Clears the data folder and the registry.</summary>
        public static void Reset()
        {
            // Missing folders are skipped, and each one that exists is deleted recursively.
            // ExportDir is then recreated empty because the save-dialog answer writes into it.
            foreach (string dir in new[] { DataDir, RegistryDir, ExportDir })
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(ExportDir);
        }

        /// <summary>Answers: the buttons to press, in order, on dialogs that ask a question.</summary>
        public AppSession(params string[] answers)
        {
            // Posts made to this context during the session go to this thread's message queue and
            // run when PumpUntil calls DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Answers are queued before the form exists, so dialogs raised during startup already
            // find them.
            Answer(answers);
            // The timer starts before Form1 is created so that dialogs shown during startup are
            // answered while the wait below pumps events.
            dialogTimer = new System.Windows.Forms.Timer { Interval = 100 };
            dialogTimer.Tick += AnswerDialogs;
            dialogTimer.Start();
            string debugLog = Path.Combine(DataDir, "debug_startup.log");
            // Deleting the old log makes the wait below see the marker written by this form, not
            // by an earlier session.
            if (File.Exists(debugLog)) File.Delete(debugLog);
            Form = new Form1();
            Form.Show();
            // The constructor returns only once the marker is in the log, and otherwise throws
            // TimeoutException after 90 seconds.
            PumpUntil(() => File.Exists(debugLog) && File.ReadAllText(debugLog).Contains("Form1_Shown - END"));
        }

        public void Answer(params string[] buttons)
        {
            foreach (string button in buttons) answers.Enqueue(button);
        }

        /// <summary>
        /// Polls the condition, pumping events every 20 ms between checks. The timeout message
        /// lists every dialog seen so far, which shows where a run got stuck.
        /// </summary>
        public void PumpUntil(Func<bool> condition, int seconds = 90)
        {
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > limit) throw new TimeoutException("Dialogs seen:\n" + string.Join("\n", Dialogs));
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Looks up the private instance field by name and casts its value, so T must match the
        /// field's type.
        /// </summary>
        public T Get<T>(string field)
        {
            return (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args);
        }

        /// <summary>
        /// Finds the item checkbox whose Tag equals the key. Single throws if no checkbox matches
        /// or more than one does.
        /// </summary>
        public CheckBox Item(string itemKey)
        {
            return Get<List<CheckBox>>("_hardenChecks").Single(c => (string)c.Tag == itemKey);
        }

        public void SelectPlan(string plan)
        {
            // The plan selector is the only ComboBox in the top bar, and setting SelectedItem
            // raises its selection events at once.
            Get<Panel>("pnlHardenTopBar").Controls.OfType<ComboBox>().Single().SelectedItem = plan;
        }

        /// <summary>Applies the given items as a Custom plan and waits for the run to end.</summary>
        public string ApplyCustom(params string[] itemKeys)
        {
            SelectPlan("Custom Hardening");
            foreach (string itemKey in itemKeys) Item(itemKey).Checked = true;
            // Counting dialogs before the click makes the wait and the result look only at this
            // run's summary, not an earlier run's.
            int before = Dialogs.Count;
            Get<Button>("btnRunHarden").PerformClick();
            // Waiting for the in-progress flag too means dialogs raised after the summary have
            // been answered before the test goes on.
            PumpUntil(() => Dialogs.Skip(before).Any(d => d.StartsWith("Hardening Complete")) && !Get<bool>("_isHardenOrRollbackInProgress"));
            return Dialogs.Skip(before).First(d => d.StartsWith("Hardening Complete"));
        }

        public List<string> LogMessages()
        {
            // The messages are copied while Form1's _logLock is held, so the caller gets a list
            // that later log writes do not change.
            lock (Get<object>("_logLock"))
            {
                return Get<List<LogEntry>>("_logEntries").Select(e => e.Message).ToList();
            }
        }

        /// <summary>
        /// Message boxes are recognised by a type name containing "MessageBox", and their text is
        /// read from that type's private msgbox_text field.
        /// </summary>
        private void AnswerDialogs(object sender, EventArgs e)
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
            {
                if (answered.Contains(dialog)) continue;
                string type = dialog.GetType().Name;
                if (type.Contains("MessageBox"))
                {
                    answered.Add(dialog);
                    string text = (string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog);
                    Dialogs.Add(dialog.Text + ": " + text);
                    List<Button> buttons = Controls(dialog).OfType<Button>().ToList();
                    // A single button is always pressed, and otherwise the next queued answer is
                    // used, or "No" once the queue is empty. For example, with "Yes", "No" queued,
                    // three questions get Yes, No and No.
                    string choice = buttons.Count == 1 ? buttons[0].Text : answers.Count > 0 ? answers.Dequeue() : "No";
                    // First throws if the answer is not a button label on this dialog, so a queue
                    // out of step with the dialogs fails the test.
                    buttons.First(b => b.Text == choice).PerformClick();
                }
                else if (type == "DialogForm")
                {
                    // A save dialog: the suggested file name is kept, in the export folder.
                    answered.Add(dialog);
                    // The file-name box is found by its suggested name, and First throws if no box
                    // starts with that prefix.
                    ComboBox fileName = Controls(dialog).OfType<ComboBox>().First(c => c.Text.StartsWith("System_Hardening_Log_"));
                    fileName.Text = Path.Combine(ExportDir, fileName.Text);
                    Controls(dialog).OfType<Button>().First(b => b.Text == "Save").PerformClick();
                }
            }
        }

        /// <summary>
        /// Yields every descendant depth-first, parent before children, because the dialog's
        /// buttons and boxes sit inside nested containers.
        /// </summary>
        private static IEnumerable<Control> Controls(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandChild in Controls(child)) yield return grandChild;
            }
        }

        public static void SetValue(string keyPath, string name, object value)
        {
            // CreateSubKey makes missing keys. The registry kind follows the .NET type: int is
            // stored as DWORD, string as a string value and string[] as a multi-string.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        public static object GetValue(string keyPath, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                // Returns null when either the key or the value is absent, which the tests use to
                // check that a value was deleted.
                return key?.GetValue(name);
            }
        }

        public void Dispose()
        {
            // The timer stops first so no tick answers dialogs during teardown. The final DoEvents
            // handles the close messages before the next session starts.
            dialogTimer.Stop();
            Form.Close();
            Form.Dispose();
            Application.DoEvents();
        }
    }
}
