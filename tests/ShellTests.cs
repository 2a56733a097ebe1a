/*
 * Checks the main window's shell through AppSession: the nav buttons showing one page at a time,
 * the plan selector checking and locking item checkboxes, group counts and the three-state group
 * box, the About labels, the message shown when no help guide exists, and the log center. The log
 * tests cover counting repeated entries, keeping the log across sessions, TXT and CSV export, a
 * failing export and clearing the log. Each test resets the data and registry and opens a fresh
 * session.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WinSystemHarden;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class ShellTests
    {
        [Fact]
        public void WindowOpensWithFourPagesAndEachNavButtonShowsAndHighlightsItsPage()
        {
            AppSession.Reset();
            using (var app = new AppSession())
            {
                Assert.True(app.Form.Visible);
                Assert.True(app.Get<Panel>("pnlHarden").Visible);
                // Maps each nav button field to the panel it shows. After each click, all four
                // pairs are checked: only the clicked page is visible, and only its button has the
                // highlight colour while the others are transparent.
                var pages = new Dictionary<string, string>
                {
                    { "btnRollback", "pnlRollback" }, { "btnLog", "pnlLog" }, { "btnAbout", "pnlAbout" }, { "btnHarden", "pnlHarden" }
                };
                foreach (var page in pages)
                {
                    app.Get<Button>(page.Key).PerformClick();
                    foreach (var other in pages)
                    {
                        Assert.Equal(other.Key == page.Key, app.Get<Panel>(other.Value).Visible);
                        Assert.Equal(other.Key == page.Key ? Color.FromArgb(26, 188, 156) : Color.Transparent, app.Get<Button>(other.Key).BackColor);
                    }
                }
            }
        }

        [Fact]
        public void PlansCheckAndLockTheirItemsAndGroupCountsFollowChanges()
        {
            AppSession.Reset();
            using (var app = new AppSession())
            {
                List<CheckBox> Checks() => app.Get<List<CheckBox>>("_hardenChecks");
                // There are 33 items. The starting plan checks 24 of them, and like Deep Hardening
                // it disables every checkbox so the plan's choice cannot be changed. Custom
                // Hardening clears every check and enables every checkbox.
                Assert.Equal(33, Checks().Count);
                Assert.Equal(24, Checks().Count(c => c.Checked));
                Assert.All(Checks(), c => Assert.False(c.Enabled));
                app.SelectPlan("Deep Hardening");
                Assert.Equal(33, Checks().Count(c => c.Checked));
                Assert.All(Checks(), c => Assert.False(c.Enabled));
                app.SelectPlan("Custom Hardening");
                Assert.Equal(0, Checks().Count(c => c.Checked));
                Assert.All(Checks(), c => Assert.True(c.Enabled));

                // A single item moves its group's count and makes the group box indeterminate.
                app.Item("Disable Guest account").Checked = true;
                // Account Policy holds eight items, so checking one shows 1/8 in its label.
                Assert.Contains(Labels(app.Get<Panel>("pnlHarden")), t => t == "Account Policy (1/8)");
                CheckBox group = app.Get<List<CheckBox>>("_groupCheckBoxes").Single(c => (string)c.Tag == "Account Policy");
                Assert.Equal(CheckState.Indeterminate, group.CheckState);

                // A left press on the group box checks the whole group; the rebuilt menu
                // replaces the old cards, which are disposed.
                Control oldCard = app.Get<Panel>("pnlHarden").Controls[0];
                // OnMouseDown is protected, so it is invoked through reflection to simulate one
                // left press at (5, 5) without real mouse input.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(group, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
                Assert.Contains(Labels(app.Get<Panel>("pnlHarden")), t => t == "Account Policy (8/8)");
                // After the group press, all eight Account Policy items are checked and nothing
                // else is.
                Assert.Equal(8, Checks().Count(c => c.Checked));
                Assert.True(oldCard.IsDisposed);
            }
        }

        private static IEnumerable<string> Labels(Control parent)
        {
            // Yields the text of every Label at any depth, depth-first, with a parent's text
            // before its children's.
            foreach (Control child in parent.Controls)
            {
                if (child is Label) yield return child.Text;
                foreach (string text in Labels(child)) yield return text;
            }
        }

        [Fact]
        public void AboutPageShowsTheAppAndItsFreeLicence()
        {
            AppSession.Reset();
            using (var app = new AppSession())
            {
                app.Get<Button>("btnAbout").PerformClick();
                List<string> texts = Labels(app.Get<Panel>("pnlAbout")).ToList();
                Assert.Contains("WinSystemHarden", texts);
                Assert.Contains("Version V1.4", texts);
                Assert.Contains("License: Free edition", texts);
            }
        }

        [Fact]
        public void HelpButtonSaysWhenNoGuideIsPresent()
        {
            AppSession.Reset();
            using (var app = new AppSession())
            {
                // The help button's field has type PowerHelpButton, and its message box is
                // recorded as "title: text".
                app.Get<PowerHelpButton>("btnHelpTop").PerformClick();
                Assert.Contains("Help: User Guide not found. Please download from our website.", app.Dialogs);
            }
        }

        [Fact]
        public void LogCenterShowsKeepsExportsAndClearsEntries()
        {
            AppSession.Reset();
            string logFile = Path.Combine(AppSession.DataDir, "harden_log.dat");
            using (var app = new AppSession())
            {
                // AddHardenLog is called directly through reflection, with the message and its
                // level.
                app.Call("AddHardenLog", "entry for the log test", LogLevel.Info);
                app.Get<Button>("btnLog").PerformClick();
                // Only the end of the last line is checked, so the timestamp before the level is
                // ignored.
                Assert.EndsWith("[Info] entry for the log test", app.Get<TextBox>("txtHardenLog").Lines.Last());

                // A repeat within the aggregation window is counted, then written out with its count.
                app.Call("AddHardenLog", "entry for the log test", LogLevel.Info);
                app.Call("AddHardenLog", "entry for the log test", LogLevel.Info);
                Assert.Single(app.LogMessages(), m => m.StartsWith("entry for the log test"));
                app.PumpUntil(() => app.Get<TextBox>("txtHardenLog").Text.Contains("entry for the log test (repeated 2 times)"));
                Assert.True(File.Exists(logFile));
            }
            // A new session loads harden_log.dat, so the counted repeat written by the first
            // session is listed again.
            using (var app = new AppSession("Yes"))
            {
                Assert.Contains("entry for the log test (repeated 2 times)", app.LogMessages());
                // One call with false and one with true leave exactly one .txt and one .csv file
                // in the export folder, because the save-dialog answer writes there.
                app.Call("ExportLog", false);
                app.Call("ExportLog", true);
                string txt = Directory.GetFiles(AppSession.ExportDir, "*.txt").Single();
                string csv = Directory.GetFiles(AppSession.ExportDir, "*.csv").Single();
                Assert.Contains(File.ReadAllLines(txt), l => l.EndsWith("[Info] entry for the log test"));
                string[] csvLines = File.ReadAllLines(csv);
                Assert.Equal("Timestamp,Level,Category,Message", csvLines[0]);
                // Every CSV field is quoted, and the category column holds "Harden".
                Assert.Contains(csvLines, l => l.EndsWith("\"Info\",\"Harden\",\"entry for the log test\""));

                // A file that cannot be written is reported.
                Directory.Delete(AppSession.ExportDir, true);
                app.Call("ExportLog", false);
                Assert.Contains(app.Dialogs, d => d.StartsWith("Error: Export failed: "));

                app.Get<Button>("btnLog").PerformClick();
                // Clearing the log confirms with a dialog, then empties the list and the text box
                // and deletes harden_log.dat.
                app.Get<Button>("btnClearLog").PerformClick();
                Assert.Contains("Info: ✅ Harden logs cleared", app.Dialogs);
                Assert.Empty(app.LogMessages());
                Assert.Equal("", app.Get<TextBox>("txtHardenLog").Text);
                Assert.False(File.Exists(logFile));
            }
        }
    }
}
