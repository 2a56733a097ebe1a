/*
 * Exercises hardening and rollback end to end through AppSession. Each test resets the data and
 * registry folders, seeds registry values, starts a session with queued answers, applies items as
 * a Custom plan, and then checks registry values, dialog texts, Form1's history records and the
 * rollback tree. Further tests cover restart prompts blocking work, clearing a pending restart by
 * comparing config.dat with the boot time, recovering a session.lock left by an interrupted run,
 * stopping a hung command, and how verification results appear in the summary. The xUnit "App"
 * collection runs these tests one after another with ShellTests, since they share DataDir, the
 * registry folder and PATH.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using WinSystemHarden;
using Xunit;

namespace Tests
{
    [Collection("App")]
    public class HardeningTests
    {
        private const string TerminalServer = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        private const string SystemPolicies = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string ScriptHost = @"SOFTWARE\Microsoft\Windows Script Host\Settings";
        private const string RemoteRegistry = @"SYSTEM\CurrentControlSet\Services\remoteregistry";
        private const string Workstation = @"SYSTEM\CurrentControlSet\Services\lanmanworkstation";
        /// <summary>
        /// Values under this key are read back as host state after each run. The trailing backslash
        /// lets a subkey name be appended directly.
        /// </summary>
        private const string StandIn = @"SOFTWARE\HostStandIn\";
        private const string AuditGuid = "{0cce9236-69ae-11d9-bed3-505054503030}";
        private const string Rdp = "Disable Remote Desktop (RDP 3389)";
        private const string AutoLock = "Enable 5-minute auto lock screen (prevent unattended access)";
        private const string Wsh = "Disable Windows Script Host (WSH)";

        /// <summary>
        /// The rollback page must hold exactly one TreeView, or Single throws.
        /// </summary>
        private static TreeView History(AppSession app)
        {
            return app.Get<Panel>("pnlRollback").Controls.OfType<TreeView>().Single();
        }

        private static Button RollbackButton(AppSession app, string text)
        {
            // The button is matched on a substring of its text, and exactly one button on the page
            // must match.
            return app.Get<Panel>("pnlRollback").Controls.OfType<Button>().Single(b => b.Text.Contains(text));
        }

        /// <summary>Selects an item of the time point (the tree moves to the time point) and rolls it back.</summary>
        private static void RollBack(AppSession app, TreeNode timePoint)
        {
            // The nav click shows the rollback page first. The time point is then found again by
            // its text, so a node taken from an earlier look at the tree still identifies it.
            app.Get<Button>("btnRollback").PerformClick();
            TreeView tree = History(app);
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == timePoint.Text).Nodes[0];
            int before = app.Dialogs.Count;
            RollbackButton(app, "Rollback Selected").PerformClick();
            // As in ApplyCustom, waiting for the flag as well as the result dialog lets any
            // dialogs after the result be answered first.
            app.PumpUntil(() => app.Dialogs.Skip(before).Any(d => d.StartsWith("Rollback Result")) && !app.Get<bool>("_isHardenOrRollbackInProgress"));
        }

        [Fact]
        public void ApplyAndRollBackChangeTheHostAndPutItBack()
        {
            AppSession.Reset();
            // Nonzero starting values are seeded so that rollback has to write them back rather
            // than just delete what hardening set.
            AppSession.SetValue(RemoteRegistry, "Start", 2);
            AppSession.SetValue(StandIn + "ServiceState", "remoteregistry", 1);
            AppSession.SetValue(StandIn + "Accounts", "Guest", 1);
            AppSession.SetValue(StandIn + "Boot", "nx", "AlwaysOff");
            // MRxSmb10 is in the list so the SMBv1 item has a dependency to remove. The array is
            // kept to compare the exact list after rollback.
            string[] depends = { "Bowser", "MRxSmb10", "MRxSmb20", "NSI" };
            AppSession.SetValue(Workstation, "Start", 2);
            AppSession.SetValue(Workstation, "DependOnService", depends);
            // The queued answers are used in order by the questions this run asks. The restart
            // checks below depend on a Yes reaching the restart prompt.
            using (var app = new AppSession("Yes", "Yes"))
            {
                string summary = app.ApplyCustom(Rdp, "Disable Remote Registry (prevent remote tampering)", "Disable Guest account",
                    "Enable security audit policy", "Enable Data Execution Prevention (DEP)",
                    "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)", "Enable password complexity security policy");
                // The exact text shows that all seven items succeeded: the summary has no Failed
                // or Skipped section.
                Assert.Equal("Hardening Complete: 7 hardening item(s) processed.\n\n✅ Success: 7", summary);
                Assert.Equal(1, AppSession.GetValue(TerminalServer, "fDenyTSConnections"));
                Assert.Equal(4, AppSession.GetValue(RemoteRegistry, "Start"));
                Assert.Equal(0, AppSession.GetValue(StandIn + "ServiceState", "remoteregistry"));
                Assert.Equal(0, AppSession.GetValue(StandIn + "Accounts", "Guest"));
                Assert.Equal(3, AppSession.GetValue(StandIn + "AuditPolicy", AuditGuid));
                Assert.Equal("OptIn", AppSession.GetValue(StandIn + "Boot", "nx"));
                // The Workstation service no longer depends on the disabled SMBv1 driver, and the
                // policy is set where secedit keeps it.
                Assert.Equal(new[] { "Bowser", "MRxSmb20", "NSI" }, AppSession.GetValue(Workstation, "DependOnService"));
                Assert.Equal(1, AppSession.GetValue(StandIn + "SecurityPolicy", "PasswordComplexity"));

                // Yes to the restart prompt starts the shutdown stand-in and clears the pending restart.
                Assert.Contains("🔄 System restart initiated...", app.LogMessages());
                Assert.False(app.Form.Config.PendingRebootRequired);

                // The top-bar counters are polled because they are not yet final when the run's
                // flag drops.
                app.PumpUntil(() => app.Get<Label>("lblTopThisSession").Text == "This Session: 7 items");
                Assert.Equal("Total Hardened: 7 items", app.Get<Label>("lblTopTotalApplied").Text);
                Assert.Equal("Status: Ready", app.Get<Label>("lblTopStatus").Text);
                app.Get<Button>("btnRollback").PerformClick();
                // One run has been applied, so the history holds exactly one time point.
                TreeNode timePoint = History(app).Nodes.Cast<TreeNode>().Single();
                Assert.EndsWith("- 7 hardening item(s)", timePoint.Text);

                // Clear Selection turns the rollback off again.
                History(app).SelectedNode = timePoint;
                // Selecting a node enables Rollback Selected, and Clear Selection must turn it off
                // again.
                Assert.True(RollbackButton(app, "Rollback Selected").Enabled);
                RollbackButton(app, "Clear Selection").PerformClick();
                Assert.False(RollbackButton(app, "Rollback Selected").Enabled);

                // The earlier answers have all been used up, so fresh answers are queued for the
                // questions rollback asks.
                app.Answer("Yes", "Yes");
                RollBack(app, timePoint);
                Assert.Contains(app.Dialogs, d => d.StartsWith("Rollback Result: Rollback completed!") && d.EndsWith("✅ Success: 7"));
                // fDenyTSConnections did not exist before hardening, so rollback deletes it
                // instead of writing 0.
                Assert.Null(AppSession.GetValue(TerminalServer, "fDenyTSConnections"));
                Assert.Equal(2, AppSession.GetValue(RemoteRegistry, "Start"));
                Assert.Equal(1, AppSession.GetValue(StandIn + "ServiceState", "remoteregistry"));
                Assert.Equal(1, AppSession.GetValue(StandIn + "Accounts", "Guest"));
                // The audit value went from absent to 3, yet rollback leaves 0 here rather than
                // removing it.
                Assert.Equal(0, AppSession.GetValue(StandIn + "AuditPolicy", AuditGuid));
                Assert.Equal("AlwaysOff", AppSession.GetValue(StandIn + "Boot", "nx"));
                Assert.Equal(depends, AppSession.GetValue(Workstation, "DependOnService"));
                Assert.Equal(0, AppSession.GetValue(StandIn + "SecurityPolicy", "PasswordComplexity"));
                // Once every record is rolled back, the tree shows only its placeholder and the
                // total count drops back to 0.
                Assert.All(app.Get<List<HardenRecord>>("_hardenHistory"), r => Assert.True(r.IsRolledBack));
                Assert.Equal("No hardening history available", History(app).Nodes.Cast<TreeNode>().Single().Text);
                Assert.Equal("Total Hardened: 0 items", app.Get<Label>("lblTopTotalApplied").Text);
            }
        }

        [Fact]
        public void RollingBackTheFirstOfTwoRunsRestoresOnlyWhatWasThere()
        {
            AppSession.Reset();
            // The seed value is text that is not a number, so getting exactly "10 min" back shows
            // that rollback restored the value as it was.
            AppSession.SetValue(SystemPolicies, "ScreenSaveTimeOut", "10 min");
            using (var app = new AppSession("Yes", "Yes", "Yes"))
            {
                app.ApplyCustom(Rdp, AutoLock);
                Assert.Equal("300", AppSession.GetValue(SystemPolicies, "ScreenSaveTimeOut"));
                // The first run's items are still checked, so they are cleared here to make the
                // second run apply WSH alone.
                app.Item(Rdp).Checked = false;
                app.Item(AutoLock).Checked = false;
                app.ApplyCustom(Wsh);

                // Each run's time point holds its own records only.
                app.Get<Button>("btnRollback").PerformClick();
                List<TreeNode> timePoints = History(app).Nodes.Cast<TreeNode>().ToList();
                // The newest time point comes first: index 0 is the WSH run and index 1 is the
                // earlier RDP and auto-lock run.
                Assert.Equal(new[] { Wsh }, timePoints[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { Rdp, AutoLock }, timePoints[1].Nodes.Cast<TreeNode>().Select(n => n.Text));

                RollBack(app, timePoints[1]);
                // Only the older run is rolled back. Its values that did not exist are removed,
                // and the screen-saver value returns to its seed.
                Assert.Null(AppSession.GetValue(TerminalServer, "fDenyTSConnections"));
                Assert.Null(AppSession.GetValue(SystemPolicies, "InactivityTimeoutSecs"));
                Assert.Equal("10 min", AppSession.GetValue(SystemPolicies, "ScreenSaveTimeOut"));
                Assert.Null(AppSession.GetValue(ScriptHost, "Enabled"));
            }
        }

        [Fact]
        public void RestartLaterBlocksApplyAndRollback()
        {
            AppSession.Reset();
            // With No given to the restart question, the restart stays pending, as the assertion
            // below confirms.
            using (var app = new AppSession("Yes", "No"))
            {
                app.ApplyCustom("Enable ASLR memory randomization");
                Assert.True(app.Form.Config.PendingRebootRequired);
                string restartRequired = "Restart Required: ⚠️ There are pending items that require a restart.";

                int before = app.Dialogs.Count;
                // The blocked click must produce exactly one new dialog, the restart warning;
                // Single fails if a run started instead.
                app.Get<Button>("btnRunHarden").PerformClick();
                Assert.StartsWith(restartRequired, app.Dialogs.Skip(before).Single());

                app.Get<Button>("btnRollback").PerformClick();
                // This time the time point node itself is selected, not one of its items.
                History(app).SelectedNode = History(app).Nodes[0];
                RollbackButton(app, "Rollback Selected").PerformClick();
                // Skipping before + 1 passes over the warning from the blocked apply. Exactly one
                // more warning, and a record still not rolled back, show that rollback was refused
                // too.
                Assert.StartsWith(restartRequired, app.Dialogs.Skip(before + 1).Single());
                Assert.False(app.Get<List<HardenRecord>>("_hardenHistory").Single().IsRolledBack);
            }
        }

        private static void SaveConfig(AppConfig config)
        {
            // Writes an XML-serialized AppConfig to config.dat in the data folder. FileMode.Create
            // overwrites any earlier file.
            using (var fs = new FileStream(Path.Combine(AppSession.DataDir, "config.dat"), FileMode.Create))
            {
                new XmlSerializer(typeof(AppConfig)).Serialize(fs, config);
            }
        }

        [Fact]
        public void PendingRestartIsClearedOnlyWhenTheMachineBootedSince()
        {
            AppSession.Reset();
            // Reset deleted the data folder, so it is recreated before config.dat is written.
            Directory.CreateDirectory(AppSession.DataDir);
            // Boot time is now minus the first field of /proc/uptime, the seconds since boot. For
            // example, "3600.25" puts the boot just over an hour ago. InvariantCulture parses the
            // '.' decimal point whatever the test machine's culture.
            DateTime boot = DateTime.Now - TimeSpan.FromSeconds(double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture));
            // The restart was requested an hour before the last boot, so the machine has restarted
            // since and the flag must clear.
            SaveConfig(new AppConfig { PendingRebootRequired = true, PendingRebootTime = boot.AddHours(-1) });
            using (var app = new AppSession())
            {
                Assert.False(app.Form.Config.PendingRebootRequired);
                Assert.Contains("✅ Pending reboot state cleared (system restart detected)", app.LogMessages());
            }
            // A request made now comes after the boot, so the restart is still owed and startup
            // shows a warning.
            SaveConfig(new AppConfig { PendingRebootRequired = true, PendingRebootTime = DateTime.Now });
            using (var app = new AppSession())
            {
                // Form1's private flag is checked here, not the Config copy.
                Assert.True(app.Get<bool>("_pendingRebootRequired"));
                Assert.Contains(app.Dialogs, d => d.StartsWith("Restart Required: A restart is still required"));
            }
        }

        private static void SaveSessionLock(bool rollbackSession)
        {
            // Writes one RDP record whose only command deletes fDenyTSConnections, serialized as a
            // list into session.lock. IsRollbackSession decides whether the run looks like an
            // interrupted hardening or an interrupted rollback.
            Directory.CreateDirectory(AppSession.DataDir);
            var records = new List<HardenRecord>
            {
                new HardenRecord { ItemKey = "DisableRDP", ItemName = Rdp, Time = DateTime.Now, IsRollbackSession = rollbackSession, Commands = { "reg delete \"HKLM\\" + TerminalServer + "\" /v fDenyTSConnections /f" } }
            };
            using (var fs = new FileStream(Path.Combine(AppSession.DataDir, "session.lock"), FileMode.Create))
            {
                new XmlSerializer(typeof(List<HardenRecord>)).Serialize(fs, records);
            }
        }

        [Fact]
        public void InterruptedSessionsJoinTheHistoryAndOfferTheRollbackPage()
        {
            // Both kinds of interrupted session are checked, and the data and registry are reset
            // between them.
            foreach (bool rollbackSession in new[] { false, true })
            {
                AppSession.Reset();
                SaveSessionLock(rollbackSession);
                // The single Yes goes to the first question shown at startup.
                using (var app = new AppSession("Yes"))
                {
                    string title = rollbackSession ? "Interrupted Rollback Detected" : "Interrupted Hardening Detected";
                    Assert.Contains(app.Dialogs, d => d.StartsWith(title));
                    Assert.Equal(Rdp, app.Get<List<HardenRecord>>("_hardenHistory").Single().ItemName);
                    Assert.True(app.Get<Panel>("pnlRollback").Visible);
                    Assert.Equal(new[] { Rdp }, History(app).Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                    // Once the record has joined the history and the rollback page is shown,
                    // session.lock must be gone.
                    Assert.False(File.Exists(Path.Combine(AppSession.DataDir, "session.lock")));
                }
            }
        }

        [Fact]
        public void ACommandThatHangsIsStoppedAtItsTimeout()
        {
            AppSession.Reset();
            using (var app = new AppSession())
            {
                var started = DateTime.Now;
                // RunCmd is called through reflection, and its second argument is the timeout in
                // seconds, as the log line below shows. Finishing well under the 30 s sleep proves
                // the command was stopped, not waited for.
                app.Call("RunCmd", "sleep 30", 1, true);
                Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(10));
                Assert.Contains("⚠️ Command timed out after 1s: sleep 30", app.LogMessages());
            }
        }

        [Fact]
        public void VerificationReportsMissingServicesDisabledAccountsAbsentTelnetAndNetBios()
        {
            AppSession.Reset();
            // Guest is seeded as already disabled, so that item should be skipped and leave
            // nothing to roll back.
            AppSession.SetValue(StandIn + "Accounts", "Guest", 0);
            using (var app = new AppSession("Yes", "No"))
            {
                string summary = app.ApplyCustom("Disable System Diagnostic Tracking Service", "Disable Guest account",
                    "Disable Telnet Service (high-risk remote tool)", "Disable NetBIOS over TCP/IP");
                // Of the four items, two failed and Telnet was skipped, so the one success is the
                // Guest item. It counts as a success in the summary even though it adds no history
                // record.
                Assert.Equal("Hardening Complete: 4 hardening item(s) processed.\n\n✅ Success: 1\n" +
                    "❌ Failed: 2\n" +
                    "    • Disable NetBIOS over TCP/IP - Not disabled on all interfaces (0/0)\n" +
                    "    • Disable System Diagnostic Tracking Service - Service not actually disabled (value below target)\n" +
                    "⏭️ Skipped: 1\n" +
                    "    • Telnet Server (TlntSvr) not installed (already compliant)", summary);
                Assert.Contains("Guest account already disabled (skipped, no rollback needed)", app.LogMessages());
                Assert.DoesNotContain(app.Get<List<HardenRecord>>("_hardenHistory"), r => r.ItemName == "Disable Guest account");
            }
        }
    }
}
