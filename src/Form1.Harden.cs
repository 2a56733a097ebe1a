/*
 * Runs the hardening workflow behind the Harden button and the helpers it relies on. A click
 * collects the checked entries of _hardenItems, asks for confirmation, and sets
 * _isHardenOrRollbackInProgress. It then shows a ProgressForm and awaits ApplySelectedHardenItems
 * on a thread-pool thread. Afterwards it decides from a fixed list of item names whether to offer
 * a restart, and persists the pending-restart state through Config. The helpers launch cmd.exe,
 * sc, shutdown and PowerShell child processes with timeouts, and back up and restore ACLs through
 * Export-Clixml and Import-Clixml files. RunCmdWithHistory either runs reverse commands (while
 * _isRollingBack) or runs forward commands and records their reverse commands in _pendingRecords.
 * History is stored as XML trimmed to MAX_LOG_ENTRIES, and the Log tab exports or clears only
 * "Harden" entries of _logEntries under _logLock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WinSystemHarden
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Checks run in a fixed order: pending restart, then at least one checked item, then user
        /// confirmation, then CanExecuteHardenOrRollback. As a result, nothing is executed and no
        /// state changes until all four pass. Being async void, any exception escaping the outer
        /// try would surface on the UI thread, which is why the whole run sits inside
        /// try/catch/finally.
        /// </summary>
        private async void btnRunHarden_Click(object sender, EventArgs e)
        {
            // === Pending reboot and execution sequence checks ===
            if (_pendingRebootRequired)
            {
                // A pending restart stops the click before items are even collected, so the user
                // is never asked to confirm something that cannot run.
                MessageBox.Show("⚠️ There are pending items that require a restart.\n\nPlease restart your computer first before performing any hardening or rollback operations.",
                    "Restart Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Collect selected items
            var itemsToExecute = new List<HardenItemInfo>();
            // Counts exactly what is added to itemsToExecute, so it always equals
            // itemsToExecute.Count.
            int totalChecked = 0;

            // _hardenItems maps a group key to item keys paired with a checked flag; both loops
            // keep dictionary enumeration order, which is the order the items are later applied
            // in.
            foreach (var group in _hardenItems)
            {
                foreach (var item in group.Value)
                {
                    // Only items whose flag is true are collected; unchecked ones are skipped
                    // entirely and never reach ApplySelectedHardenItems.
                    if (item.Value)
                    {
                        itemsToExecute.Add(new HardenItemInfo
                        {
                            GroupKey = group.Key,
                            ItemKey = item.Key,
                            NeedReboot = IsItemNeedReboot(item.Key)
                        });
                        totalChecked++;
                    }
                }
            }

            // With nothing checked the method returns before any state flag is touched, so the
            // button state stays as it was.
            if (totalChecked == 0)
            {
                MessageBox.Show("No hardening items selected. Please select hardening items before applying!",
                    "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only an explicit Yes continues; No leaves everything untouched.
            if (MessageBox.Show(
                $"Total {totalChecked} hardening items selected. Confirm to apply?",
                "Confirm Hardening",
                MessageBoxButtons.YesNo) != DialogResult.Yes)
            {
                return;
            }

            // === Check if we can execute (not blocked by pending reboot or another operation) ===
            if (!CanExecuteHardenOrRollback())
            {
                return;
            }

            // Everything from here on runs under the outer finally, which always clears the
            // in-progress flag and re-enables the button, even when hardening throws.
            try
            {
                // === Set in-progress state to block concurrent operations ===
                _isHardenOrRollbackInProgress = true;
                // While the flag is true this disables btnRunHarden, so a second click cannot
                // start an overlapping run.
                UpdateHardenButtonsState();

                // === Show progress form ===
                ProgressForm progressForm = null;

                SafeUpdateUI(() =>
                {
                    pnlHarden.Focus();
                }, true);

                string summaryMsg = "";
                // summaryMsg starts empty and is filled by ApplySelectedHardenItems through its
                // ref parameter; the form is created before the inner try so its finally can
                // dispose it.
                progressForm = new ProgressForm("Applying Hardening", $"Total {totalChecked} items...", null);

                try
                {
                    pnlHarden.Focus();
                    progressForm.Show(this);
                    // Awaiting the delay on the UI thread hands control back to the message loop
                    // briefly, letting the freshly shown progress form paint before the long work
                    // begins.
                    await Task.Delay(SAFE_UPDATE_THROTTLE_MS);

                    // === Execute hardening ===
                    int completedItems = 0;
                    // Copied into locals so the lambda captures values; completedItems and
                    // summaryMsg are passed by ref, so ApplySelectedHardenItems updates them here.
                    int totalItems = totalChecked;

                    // The lambda captures the locals themselves, so the writes made through ref
                    // inside ApplySelectedHardenItems are visible here after the await, when
                    // summaryMsg is shown. The UI thread stays free to pump messages meanwhile.
                    await Task.Run(() =>
                    {
                        ApplySelectedHardenItems(itemsToExecute, totalItems, progressForm, ref completedItems, totalItems, ref summaryMsg);
                    });

                    // Complete is skipped if ApplySelectedHardenItems throws, but the inner finally still
                    // disposes the form before the outer catch reports the error.
                    progressForm.Complete();
                }
                finally
                {
                    // The form is disposed whether the run completed or threw, so no progress
                    // window is left open behind the result or error dialog.
                    if (progressForm != null)
                    {
                        progressForm.Dispose();
                    }
                }

                // === Handle post-reboot logic ===
                bool needReboot = CheckIfNeedRebootForRecords(itemsToExecute.Select(item => new HardenRecord { ItemName = item.ItemKey }).ToList());

                // The check wraps each item key in a HardenRecord whose ItemName is that key, and
                // matches it against a fixed list of names. For example, selecting "Enable ASLR
                // memory randomization" makes needReboot true, while selecting only items outside
                // that list shows just the summary.
                if (needReboot)
                {
                    MessageBox.Show(summaryMsg, "Hardening Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    var restartResult = MessageBox.Show(
                        "Some hardening items require a restart to take effect.\n\n" +
                        "Do you want to restart now?\n\n" +
                        "- Click 'Yes' to restart immediately\n" +
                        "- Click 'No' to restart later",
                        "Restart Required",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2
                    );

                    // Yes clears the pending flag and its time before the machine goes down, so
                    // the next start is not blocked. Config and history are saved before
                    // PerformRestart, because the shutdown command ends the process a few seconds
                    // later.
                    if (restartResult == DialogResult.Yes)
                    {
                        _pendingRebootRequired = false;
                        Config.PendingRebootRequired = false;
                        Config.PendingRebootTime = DateTime.MinValue;
                        SaveConfig();
                        UpdateHardenButtonsState();

                        SaveConfig();
                        SaveHistory();

                        PerformRestart();
                    }
                    else
                    {
                        // No arms the pending-restart state in memory and in Config together; from
                        // now on this handler and CanExecuteHardenOrRollback both refuse to run
                        // until the flag is cleared.
                        _pendingRebootRequired = true;
                        Config.PendingRebootRequired = true;
                        Config.PendingRebootTime = DateTime.Now;
                        SaveConfig();
                        UpdateHardenButtonsState();
                        AddHardenLog(
                            "User chose to restart later. Hardening/rollback operations are blocked until restart.",
                            LogLevel.Warning
                        );
                    }
                }
                else
                {
                    MessageBox.Show(summaryMsg, "Hardening Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged at Info level while the dialog presents it as an error;
                // only the message text is kept, not the stack trace.
                AddHardenLog("Hardening exception: " + ex.Message, LogLevel.Info);
                MessageBox.Show("Hardening execution error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // === Always clear in-progress state (even on exception) ===
                _isHardenOrRollbackInProgress = false;
                // Runs after both success and failure, so the button is re-enabled in every path
                // that got past the in-progress flag.
                UpdateHardenButtonsState();
                // The top bar is refreshed once the operation ends, so its status reads Ready
                // again instead of Hardening.
                SafeUpdateUI(() => UpdateTopStatus(), true);
            }
        }

        /// <summary>
        /// Check whether a path has ACL restriction (WorldSid/Everyone is allowed no write right, or is denied writing)
        /// </summary>
        private static bool IsWorldWriteLocked(string path)
        {
            // Reads only the access (DACL) section of the directory's security descriptor; a
            // missing path or denied read throws to the caller, since nothing here catches it.
            var dirInfo = new DirectoryInfo(path);
            var security = dirInfo.GetAccessControl(AccessControlSections.Access);
            // WorldSid is the well-known Everyone identity; comparing SIDs instead of names keeps
            // the check independent of the display language.
            var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            bool hasDenyWorld = false;
            bool hasAllowWorld = false;

            // Passing true, true includes both explicit and inherited rules, so a write right
            // inherited from a parent directory counts the same as one set directly on the path.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                var identity = rule.IdentityReference as SecurityIdentifier;
                // An allow rule matches when it grants any of WriteRights, so read-only access
                // does not; a deny rule counts only when it denies all the write rights.
                if (identity != null && identity.Equals(worldSid) && (rule.FileSystemRights & WriteRights) != 0)
                {
                    // A deny rule sets hasDenyWorld only when it covers every bit of
                    // FileSystemRights.Write. A deny of only some write bits that still overlaps
                    // WriteRights is neither a full deny nor an allow.
                    if (rule.AccessControlType == AccessControlType.Deny)
                        hasDenyWorld |= (rule.FileSystemRights & FileSystemRights.Write) == FileSystemRights.Write;
                    else
                        hasAllowWorld = true;
                }
            }

            // The result is false only when Everyone has a matching allow rule and no full write
            // deny. Example: an allow rule with write rights alone gives false, while adding a
            // deny of Write gives true. Having no Everyone write rule at all also gives true.
            if (!hasAllowWorld)
                return true;
            if (hasDenyWorld)
                return true;
            return false;
        }

        /// <summary>
        /// Returns false after telling the user why, so callers only need to return. The pending
        /// restart is tested before the in-progress flag, so that message wins when both apply.
        /// </summary>
        private bool CanExecuteHardenOrRollback()
        {
            // Check if there are pending reboot items
            if (_pendingRebootRequired)
            {
                MessageBox.Show(
                    "There are pending items that require a restart.\n\n" +
                    "Please restart your computer first before performing any hardening or rollback operations.",
                    "Restart Required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return false;
            }

            // Check if another operation is in progress
            if (_isHardenOrRollbackInProgress)
            {
                MessageBox.Show(
                    "Another hardening or rollback operation is in progress.\n\n" +
                    "Please wait for the current operation to complete.",
                    "Operation In Progress",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return false;
            }

            return true;
        }

        private bool CheckIfNeedRebootForRecords(List<HardenRecord> records)
        {
            // Matching is by exact, case-sensitive item name. A record whose ItemName differs by
            // one character from these strings is treated as not needing a restart.
            var rebootRequiredKeys = new[]
            {
                "Enable UAC (prevent privilege escalation)",
                "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)",
                "Disable System Diagnostic Tracking Service",
                "Limit NTP time correction (prevent time drift abuse)",
                "Disable USB/CD-ROM AutoRun",
                "Disable default system shares C$/ADMIN$",
                "Enable Data Execution Prevention (DEP)",
                "Enable ASLR memory randomization",
                "Enable SEHOP structured exception handling protection"
            };

            foreach (var record in records)
            {
                // Returns at the first match; an empty list or a list with no listed names yields
                // false.
                if (rebootRequiredKeys.Contains(record.ItemName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the same names as the hardening check, so undoing any of these items prompts for a
        /// restart just as applying it does.
        /// </summary>
        private bool CheckIfNeedRebootForRecords_Rollback(List<HardenRecord> records)
        {
            // After rollback, check if we need to restart (same logic as harden)
            var rebootRequiredKeys = new[]
            {
                "Enable UAC (prevent privilege escalation)",
                "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)",
                "Disable System Diagnostic Tracking Service",
                "Limit NTP time correction (prevent time drift abuse)",
                "Disable USB/CD-ROM AutoRun",
                "Disable default system shares C$/ADMIN$",
                "Enable Data Execution Prevention (DEP)",
                "Enable ASLR memory randomization",
                "Enable SEHOP structured exception handling protection"
            };

            foreach (var record in records)
            {
                if (rebootRequiredKeys.Contains(record.ItemName))
                {
                    return true;
                }
            }

            return false;
        }

        private void UpdateHardenButtonsState()
        {
            // Only the Harden button is governed here; enabled exactly when no hardening or
            // rollback is in progress.
            bool canOperate = !_isHardenOrRollbackInProgress;

            // The null and IsDisposed guards let this run from the async handler's finally even if
            // the button was never created or the form has already been torn down.
            if (btnRunHarden != null && !btnRunHarden.IsDisposed)
                btnRunHarden.Enabled = canOperate;
        }

        private void PerformRestart()
        {
            try
            {
                // shutdown /r restarts after the /t delay of 5 seconds and shows the /c text to
                // the user. Process.Start returns as soon as the command is launched, so the
                // restart has not happened when the log line is written.
                var psi = new ProcessStartInfo("shutdown", "/r /t 5 /c \"WinSystemHarden hardening completed, system will restart in 5 seconds...\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi);
                AddHardenLog("🔄 System restart initiated...", LogLevel.Info);
            }
            catch (Exception ex)
            {
                AddHardenLog("❌ Failed to restart: " + ex.Message, LogLevel.Error);
                MessageBox.Show("Failed to restart: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the local time of the last boot as reported by WMI, or DateTime.MinValue when
        /// the query fails or returns no instance, so callers must treat MinValue as unknown.
        /// </summary>
        private DateTime GetSystemBootTime()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT LastBootUpTime FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // LastBootUpTime arrives in the CIM/DMTF datetime format, which
                        // ManagementDateTimeConverter turns into a local DateTime; a null property
                        // throws here and ends up in the catch, giving MinValue.
                        string bootStr = obj["LastBootUpTime"].ToString();
                        return ManagementDateTimeConverter.ToDateTime(bootStr);
                    }
                }
            }
            catch (Exception ex)
            {
                // WMI may be unavailable (e.g., disabled or restricted) - return MinValue
                AddHardenLog("Failed to get system boot time: " + ex.Message, LogLevel.Warning);
            }
            return DateTime.MinValue;
        }

        /// <summary>
        /// Backup ACL for a given path to a file (PowerShell Get-Acl / Export-Clixml)
        /// </summary>
        private string BackupAcl(string targetPath, string backupFileName)
        {
            // Every failure path returns an empty string instead of throwing, so callers test the
            // result for empty to know whether a backup exists.
            try
            {
                if (!Directory.Exists(_aclBackupDir))
                    Directory.CreateDirectory(_aclBackupDir);

                // Both files and directories are accepted, because Get-Acl works on either.
                if (!File.Exists(targetPath) && !Directory.Exists(targetPath))
                {
                    AddHardenLog("BackupAcl: target not found: " + targetPath, LogLevel.Warning);
                    return "";
                }

                var fullBackupPath = Path.Combine(_aclBackupDir, backupFileName);
                // Removing an earlier backup first makes the later File.Exists check reflect this
                // run rather than an older file; a failed delete is ignored and -Force on
                // Export-Clixml still overwrites.
                if (File.Exists(fullBackupPath))
                {
                    try { File.Delete(fullBackupPath); } catch { }
                }

                // Escape single quotes for embedding as path literals in PowerShell
                string escapedTarget = targetPath.Replace("'", "''");
                string escapedBackup = fullBackupPath.Replace("'", "''");

                // PowerShell: export ACL to XML file
                string ps = $"$acl = Get-Acl -LiteralPath '{escapedTarget}'; " +
                            $"$acl | Export-Clixml -LiteralPath '{escapedBackup}' -Force";

                // A backup counts as made only when PowerShell exits with 0 and the XML file is
                // present; the full path returned is what RestoreAcl later expects as
                // backupFilePath.
                int exitCode = RunPowerShell(ps);
                if (exitCode == 0 && File.Exists(fullBackupPath))
                {
                    WriteDebugLog($"BackupAcl OK: {targetPath} -> {fullBackupPath}", "BackupAcl");
                    return fullBackupPath;
                }
                else
                {
                    AddHardenLog($"BackupAcl failed for {targetPath} (exit={exitCode})", LogLevel.Warning);
                    return "";
                }
            }
            catch (Exception ex)
            {
                AddHardenLog("BackupAcl exception: " + ex.Message, LogLevel.Warning);
                return "";
            }
        }

        /// <summary>
        /// Restore ACL from a backup file (PowerShell Set-ACL / Import-Clixml)
        /// </summary>
        private bool RestoreAcl(string backupFilePath, string targetPath)
        {
            try
            {
                // Null or empty backup paths are rejected together with missing files, so an empty
                // result from BackupAcl flows straight into a logged false here.
                if (string.IsNullOrEmpty(backupFilePath) || !File.Exists(backupFilePath))
                {
                    AddHardenLog("RestoreAcl: backup file not found: " + backupFilePath, LogLevel.Warning);
                    return false;
                }
                if (string.IsNullOrEmpty(targetPath))
                {
                    AddHardenLog("RestoreAcl: target path is empty for " + backupFilePath, LogLevel.Warning);
                    return false;
                }
                // The target must still exist; a deleted file or directory cannot have its ACL
                // restored and is reported, not recreated.
                if (!File.Exists(targetPath) && !Directory.Exists(targetPath))
                {
                    AddHardenLog("RestoreAcl: target not found: " + targetPath, LogLevel.Warning);
                    return false;
                }

                string escapedBackup = backupFilePath.Replace("'", "''");
                string escapedTarget = targetPath.Replace("'", "''");

                // Import-Clixml returns a deserialized copy that Set-Acl does not take as
                // -AclObject, so the target's live ACL is given the backup's access rules through
                // the copy's SDDL and then written back. Any failed step stops the script, so the
                // exit code is not 0 unless the ACL was written.
                string ps = "$ErrorActionPreference = 'Stop'; " +
                            $"$backup = Import-Clixml -LiteralPath '{escapedBackup}'; " +
                            $"$acl = Get-Acl -LiteralPath '{escapedTarget}'; " +
                            "$acl.SetSecurityDescriptorSddlForm($backup.Sddl, 'Access'); " +
                            $"Set-Acl -LiteralPath '{escapedTarget}' -AclObject $acl";

                // Only the exit code decides success; a non-zero code with error text also lands
                // in the debug log through RunPowerShell.
                int exitCode = RunPowerShell(ps);
                if (exitCode == 0)
                {
                    WriteDebugLog($"RestoreAcl OK: {backupFilePath} -> {targetPath}", "RestoreAcl");
                    return true;
                }
                else
                {
                    AddHardenLog($"RestoreAcl failed (exit={exitCode}): {backupFilePath} -> {targetPath}", LogLevel.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                AddHardenLog("RestoreAcl exception: " + ex.Message, LogLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Run a cmd.exe command and return the exit code.
        /// Returns -1 on process start failure, timeout, or exception.
        /// </summary>
        private int RunCmdWithExitCode(string cmd, int timeoutSeconds = 60)
        {
            // Unlike RunCmd, this reports no log lines; -1 covers start failure, timeout and any
            // exception, so callers cannot tell those cases apart.
            try
            {
                // The command text is appended after /c unchanged, so any quoting inside it is the
                // caller's job; cmd.exe exits once that command finishes.
                var psi = new ProcessStartInfo("cmd.exe", "/c " + cmd)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using (var proc = Process.Start(psi))
                {
                    // Output is read in the background and thrown away only to drain the pipes,
                    // so neither can fill up and the timeout starts at once.
                    proc.StandardOutput.ReadToEndAsync();
                    proc.StandardError.ReadToEndAsync();

                    // The timeout is in milliseconds, so the default of 60 seconds waits up to
                    // 60000 ms.
                    if (!proc.WaitForExit(timeoutSeconds * 1000))
                    {
                        // Kill can throw if the process exited in the meantime, so its errors are
                        // swallowed and the short wait only gives the kill time to settle.
                        try { proc.Kill(); proc.WaitForExit(1000); } catch { }
                        return -1; // timeout
                    }
                    // The exit code is the one returned by cmd.exe, which passes on the exit
                    // status of the command it ran.
                    return proc.ExitCode;
                }
            }
            catch
            {
                return -1; // process start failure
            }
        }

        /// <summary>
        /// Run a PowerShell command and return the exit code.
        /// PowerShell is the preferred mechanism for ACL/security operations.
        /// </summary>
        private int RunPowerShell(string psCommand, int timeoutSeconds = 60)
        {
            // Returns -1 for a timeout or any exception, otherwise PowerShell's own exit code.
            try
            {
                // Encode to Base64 to avoid quoting/escaping issues
                string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(psCommand));
                // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces. -NonInteractive makes a prompt fail instead of waiting for input that
                // can never come from a hidden window.
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using (var proc = Process.Start(psi))
                {
                    string stderr = "";
                    // Both pipes are read in the background so the timed wait starts at once.
                    proc.StandardOutput.ReadToEndAsync();
                    var stderrRead = proc.StandardError.ReadToEndAsync();

                    // On timeout the process is killed and -1 returned without reading stderr, so
                    // a hung script leaves no error text in the debug log.
                    if (!proc.WaitForExit(timeoutSeconds * 1000))
                    {
                        try { proc.Kill(); proc.WaitForExit(1000); } catch { }
                        return -1;
                    }
                    try
                    {
                        // Result blocks until the background read reaches end of stream, which
                        // follows the process exit; a failed read leaves stderr empty.
                        stderr = stderrRead.Result;
                    }
                    catch { }
                    // Error text is logged only for a non-zero exit; a zero exit with warnings on
                    // stderr is treated as plain success.
                    if (proc.ExitCode != 0 && !string.IsNullOrEmpty(stderr))
                    {
                        // Log error in debug log
                        WriteDebugLog($"RunPowerShell error (exit={proc.ExitCode}): {stderr.Trim()}", "RunPowerShell");
                    }
                    return proc.ExitCode;
                }
            }
            catch (Exception ex)
            {
                WriteDebugLog("RunPowerShell exception: " + ex.Message, "RunPowerShell");
                return -1;
            }
        }

        /// <summary>
        /// With logToHarden false the method runs silently: timeouts, errors and output are all
        /// discarded, and the caller receives no result either way.
        /// </summary>
        private void RunCmd(string cmd, int timeoutSeconds = 60, bool logToHarden = true)
        {
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c " + cmd)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using (var proc = Process.Start(psi))
                {
                    string stdout = "";
                    string stderr = "";

                    // Both pipes are read in the background, so a child that fills one of them
                    // cannot stall, and the timed wait starts at once.
                    var stdoutRead = proc.StandardOutput.ReadToEndAsync();
                    var stderrRead = proc.StandardError.ReadToEndAsync();

                    // A timeout logs, kills the process and returns early, so no exit code or
                    // output is examined for that command.
                    if (!proc.WaitForExit(timeoutSeconds * 1000))
                    {
                        string timeoutMsg = $"⚠️ Command timed out after {timeoutSeconds}s: {cmd}";
                        if (logToHarden)
                            AddHardenLog(timeoutMsg, LogLevel.Warning);

                        try
                        {
                            proc.Kill();
                            proc.WaitForExit(1000);
                        }
                        catch { }
                        return;
                    }

                    // Reading Result after exit returns the full captured text; if either read
                    // fails both strings may stay empty and only the exit-code path below still
                    // applies.
                    try
                    {
                        stdout = stdoutRead.Result;
                        stderr = stderrRead.Result;
                    }
                    catch { }

                    if (cmd.Contains("taskkill") && stderr.Contains("not found") && !logToHarden)
                        return;

                    // A non-zero exit with an empty stderr is not logged at all; only failures
                    // that printed something to stderr show up.
                    if (proc.ExitCode != 0 && !string.IsNullOrEmpty(stderr))
                    {
                        string errorMsg = $"⚠️ Command error (code {proc.ExitCode}): {cmd} | {stderr.Trim()}";
                        if (logToHarden)
                            AddHardenLog(errorMsg, LogLevel.Warning);
                    }

                    // Only short output (under 200 characters) is considered, and it is passed at
                    // Debug level, which AddHardenLog discards.
                    if (!string.IsNullOrEmpty(stdout) && stdout.Length < 200)
                    {
                        string outputMsg = "ℹ️ Command output: " + stdout.Trim();
                        if (logToHarden)
                            AddHardenLog(outputMsg, LogLevel.Debug);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures such as cmd.exe not starting; the command text is included so
                // the log shows which step failed.
                string msg = "❌ Command execution failed: " + cmd + " | " + ex.Message;
                if (logToHarden)
                    AddHardenLog(msg, LogLevel.Error);
            }
        }

        /// <summary>
        /// In rollback mode only reverseCmd runs, with no extra wait, no record and no session
        /// save. In hardening mode cmd runs, waits for the change to settle, and files reverseCmd
        /// under itemName.
        /// </summary>
        private void RunCmdWithHistory(string cmd, string itemKey, string itemName, string actionType, string originalValue = "", string reverseCmd = "")
        {
            // === Rollback execution ===
            if (_isRollingBack)
            {
                // An empty reverseCmd makes rollback a no-op for this call, which is how steps
                // without an undo are skipped.
                if (!string.IsNullOrEmpty(reverseCmd))
                {
                    // Long operations for reverse commands
                    if (reverseCmd.Contains("dism") || reverseCmd.Contains("icacls") || reverseCmd.Contains("bcdedit"))
                        RunCmd(reverseCmd, 120, true);
                    else
                        RunCmd(reverseCmd, 60, true);
                }
                // Returning here keeps rollback from adding new records to _pendingRecords.
                return;
            }

            // === Normal hardening execution ===
            // Long operations get longer timeout: DISM, bcdedit, icacls
            if (cmd.Contains("dism") || cmd.Contains("icacls") || cmd.Contains("bcdedit"))
                RunCmd(cmd, 120, true);
            else
                RunCmd(cmd, 60, true);

            // === Extra wait for services/registry/security changes (Windows needs refresh time) ===
            string cmdLower = cmd.ToLower();
            bool isServiceOp = cmdLower.Contains("dism") || cmdLower.Contains("sc config") ||
                               cmdLower.Contains("net stop") || cmdLower.Contains("net start") ||
                               cmdLower.Contains("icacls") || cmdLower.Contains("netsh advfirewall") ||
                               cmdLower.Contains("reg add") || cmdLower.Contains("auditpol") ||
                               cmdLower.Contains("powershell");  // PowerShell ACL operations need extended time

            if (isServiceOp)
            {
                // The checks run in order and the last match wins. A command with both "dism" and
                // "net stop" waits 1200 ms, a plain "reg add" waits 800 ms, and a bare "dism"
                // waits 3000 ms.
                int extraWaitMs = 800;
                if (cmdLower.Contains("dism"))
                    extraWaitMs = 3000;
                if (cmdLower.Contains("icacls"))
                    extraWaitMs = 1500;
                if (cmdLower.Contains("sc config"))
                    extraWaitMs = 1200;
                if (cmdLower.Contains("net stop"))
                    extraWaitMs = 1200;
                if (cmdLower.Contains("net start"))
                    extraWaitMs = 1200;

                // Sleep blocks whichever thread called this method for the whole settle time.
                System.Threading.Thread.Sleep(extraWaitMs);
                AddHardenLog($"⏳ Additional wait for: {itemName} ({extraWaitMs}ms)", LogLevel.Debug);
            }

            // Records are keyed by itemName. The first command of an item creates the record with
            // its original value and batch time; later commands of the same item only append their
            // reverse commands, and their originalValue is ignored.
            if (!_pendingRecords.ContainsKey(itemName))
            {
                // _currentBatchTime, when set, gives every record of one run the same Time;
                // otherwise each record gets the moment it was created.
                var record = new HardenRecord
                {
                    ItemKey = itemKey,
                    ItemName = itemName,
                    ActionType = actionType,
                    OriginalValue = originalValue,
                    Time = _currentBatchTime ?? DateTime.Now
                };

                // Reverse commands are appended in execution order; nothing in this method
                // reverses that order for rollback.
                if (!string.IsNullOrEmpty(reverseCmd))
                    record.Commands.Add(reverseCmd);

                _pendingRecords[itemName] = record;
            }
            else
            {
                if (!string.IsNullOrEmpty(reverseCmd))
                    _pendingRecords[itemName].Commands.Add(reverseCmd);
            }

            // === Refresh armed command list (for crash/unexpected restart recovery) ===
            SavePendingSessionToDisk();
        }

        /// <summary>
        /// exists is set only from sc output. The returned value is one of the sc config start=
        /// words, and "demand" is also the fallback for an unknown service, an unmatched line or
        /// any exception, so callers must check exists.
        /// </summary>
        private string GetServiceStartTypeSnapshot(string serviceName, out bool exists)
        {
            exists = false;
            try
            {
                var psi = new ProcessStartInfo("sc", "qc " + serviceName)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };

                using (var proc = Process.Start(psi))
                {
                    // Standard output is read to its end before waiting, and the wait has no
                    // timeout; stderr is redirected but never read.
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();

                    // Both the English label and localized labels are accepted, so the existence
                    // test works on English and Chinese systems alike.
                    exists = output.Contains("SERVICE_NAME") || output.Contains("服务名称") || output.Contains("服务名");

                    var lines = output.Split('\n');
                    foreach (var line in lines)
                    {
                        string trimmed = line.Trim();
                        // Only the first START_TYPE line matters; its token maps to the sc config
                        // keyword, and a delayed automatic start, which still contains AUTO_START,
                        // is reported as "auto".
                        if (trimmed.StartsWith("START_TYPE", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("启动类型"))
                        {
                            if (trimmed.Contains("DISABLED"))
                                return "disabled";
                            else if (trimmed.Contains("AUTO_START"))
                                return "auto";
                            else if (trimmed.Contains("DEMAND_START"))
                                return "demand";
                            else if (trimmed.Contains("BOOT_START"))
                                return "boot";
                            else if (trimmed.Contains("SYSTEM_START"))
                                return "system";
                            return "demand";
                        }
                    }
                }
            }
            catch { }
            return "demand";
        }

        /// <summary>
        /// Only the newest MAX_LOG_ENTRIES records are written; _hardenHistory itself keeps every
        /// record in memory. A failure is logged and not rethrown.
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                var recordsToSave = _hardenHistory;

                // Skip keeps the tail: with MAX_LOG_ENTRIES at 500 and 520 records, the first 20
                // are dropped and the last 500 saved.
                if (recordsToSave.Count > MAX_LOG_ENTRIES)
                    recordsToSave = recordsToSave.Skip(recordsToSave.Count - MAX_LOG_ENTRIES).ToList();

                var serializer = new XmlSerializer(typeof(List<HardenRecord>));
                // FileMode.Create truncates an existing file, so the XML always holds just this
                // snapshot.
                using (var fs = new FileStream(_historyFile, FileMode.Create))
                {
                    serializer.Serialize(fs, recordsToSave);
                }
            }
            catch (Exception ex)
            {
                AddHardenLog("Failed to save hardening history: " + ex.Message, LogLevel.Info);
            }
        }

        /// <summary>
        /// After this call _hardenHistory is never null: a missing file or any read or parse error
        /// leaves an empty list, which replaces whatever was loaded before.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                if (File.Exists(_historyFile))
                {
                    var serializer = new XmlSerializer(typeof(List<HardenRecord>));
                    using (var fs = new FileStream(_historyFile, FileMode.Open))
                    {
                        _hardenHistory = (List<HardenRecord>)serializer.Deserialize(fs);
                    }

                    // Applies the same tail trim as SaveHistory, so a file written with a larger
                    // limit is cut down on load.
                    if (_hardenHistory.Count > MAX_LOG_ENTRIES)
                    {
                        _hardenHistory = _hardenHistory.Skip(_hardenHistory.Count - MAX_LOG_ENTRIES).ToList();
                    }

                    // Backward-compat: old XML may have Commands as null
                    foreach (var r in _hardenHistory)
                    {
                        // Code that appends reverse commands to a record expects a list, so every
                        // record is given one here.
                        if (r.Commands == null)
                            r.Commands = new List<string>();
                    }
                }
                else
                {
                    _hardenHistory = new List<HardenRecord>();
                }
            }
            catch (Exception ex)
            {
                AddHardenLog("Failed to load hardening history: " + ex.Message, LogLevel.Info);
                _hardenHistory = new List<HardenRecord>();
            }
        }

        /// <summary>
        /// Initialize and populate the Log tab panel (pnlLog)
        /// Creates the log viewer controls
        /// </summary>
        private void InitLogPage()
        {
            // Clearing first lets the page be rebuilt without duplicating controls; the
            // txtHardenLog and button fields are then replaced with the new instances.
            pnlLog.Controls.Clear();
            pnlLog.AutoScroll = true;
            // y is the running top coordinate; each control is placed at y and y is then advanced
            // by its height plus a gap.
            int y = 35;

            var lblTitle = new Label
            {
                Text = "Log View",
                Font = new Font("Segoe UI", 13, FontStyle.Bold),
                Location = new Point(23, y),
                AutoSize = true,
                ForeColor = Color.FromArgb(44, 62, 80)
            };
            pnlLog.Controls.Add(lblTitle);
            y += 40;

            var lblDesc = new Label
            {
                Text = "View, export, or clear the hardening log.",
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(25, y),
                Size = new Size(ContentWidth - 40, 24),
                ForeColor = Color.FromArgb(50, 50, 50)
            };
            pnlLog.Controls.Add(lblDesc);
            y += 30;

            // The log box is read-only and fixed at 380 pixels high; y advances 390 so the buttons
            // sit 10 pixels below it.
            txtHardenLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Location = new Point(28, y),
                Size = new Size(ContentWidth - 40, 380),
                Font = new Font("Consolas", 9),
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            pnlLog.Controls.Add(txtHardenLog);
            y += 390;

            int buttonWidth = 100;
            int buttonHeight = 32;
            int buttonSpacing = 10;
            // rightEdge is the log box's right border, left 28 plus width ContentWidth - 40. With
            // ContentWidth 800 it is 788, putting Export at x 688 and Clear at x 578.
            int rightEdge = 28 + (ContentWidth - 40);

            btnExportLog = new Button
            {
                Text = "Export Log",
                Location = new Point(rightEdge - buttonWidth, y),
                Size = new Size(buttonWidth, buttonHeight),
                BackColor = COLOR_BTN_INFO,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnExportLog.FlatAppearance.BorderSize = 0;
            btnExportLog.Click += BtnExportLog_Click;
            pnlLog.Controls.Add(btnExportLog);

            btnClearLog = new Button
            {
                Text = "Clear Log",
                Location = new Point(btnExportLog.Left - buttonSpacing - buttonWidth, y),
                Size = new Size(buttonWidth, buttonHeight),
                BackColor = Color.FromArgb(150, 150, 150),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnClearLog.FlatAppearance.BorderSize = 0;
            btnClearLog.Click += BtnClearLog_Click;
            pnlLog.Controls.Add(btnClearLog);
        }

        private void BtnClearLog_Click(object sender, EventArgs e)
        {
            // Only a Yes answer clears anything; the warning makes clear the on-disk log is
            // deleted too.
            if (MessageBox.Show("Are you sure you want to clear all logs?\nThis cannot be undone!", "Confirm Clear", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Only clear Harden logs, keep Debug logs safe
                lock (_logLock)
                {
                    // The lock keeps the removal from racing with log writes from the background
                    // hardening thread; entries of other categories stay in memory.
                    _logEntries.RemoveAll(l => l.Category == "Harden");
                }

                try
                {
                    // A missing or locked log file is not an error here; a failed delete is
                    // ignored and the in-memory list is still cleared.
                    if (File.Exists(_hardenLogFile))
                        File.Delete(_hardenLogFile);
                }
                catch { }

                RefreshLogDisplay();

                MessageBox.Show("✅ Harden logs cleared", "Info");
            }
        }

        private void BtnExportLog_Click(object sender, EventArgs e)
        {
            try
            {
                // A fresh menu is built on every click, each item calling ExportLog with the
                // chosen format.
                var contextMenu = new ContextMenuStrip
                {
                    Items =
                    {
                        { "Export as TXT", null, (s, args) => ExportLog(false) },
                        { "Export as CSV", null, (s, args) => ExportLog(true) }
                    }
                };
                // The menu opens just below the button's bottom-left corner.
                contextMenu.Show(btnExportLog, new Point(0, btnExportLog.Height));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export menu initialization failed: " + ex.Message);
            }
        }

        private void ExportLog(bool isCsv)
        {
            // Only export Harden category logs
            string category = "Harden";

            string ext = isCsv ? ".csv" : ".txt";
            // The timestamp runs to the second, so two exports within the same second suggest the
            // same name.
            string fileName = $"System_Hardening_Log_{DateTime.Now:yyyyMMddHHmmss}{ext}";

            SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = isCsv ? "CSV files (*.csv)|*.csv" : "Text files (*.txt)|*.txt",
                FileName = fileName,
                Title = "Export Log"
            };

            // Cancelling the dialog returns before the log is read, so nothing is copied or
            // written.
            if (sfd.ShowDialog() != DialogResult.OK)
                return;

            List<LogEntry> exportEntries;
            lock (_logLock)
            {
                // The entries are copied under the lock and written afterwards, so slow file I/O
                // never holds up logging.
                exportEntries = _logEntries.Where(l => l.Category == category).ToList();
            }

            // A file that cannot be written (locked, read-only, access denied) is reported, not
            // thrown out of the menu item's handler.
            try
            {
                if (isCsv)
                {
                    var lines = new List<string> { "Timestamp,Level,Category,Message" };
                    foreach (var entry in exportEntries)
                    {
                        // Every field is wrapped in double quotes and quotes inside the message
                        // are doubled. A message containing say "ok" is thus written as "say
                        // ""ok""", and commas or quotes in it stay in one column.
                        lines.Add($"\"{entry.Timestamp:yyyy-MM-dd HH:mm:ss}\",\"{entry.Level}\",\"{entry.Category}\",\"{entry.Message.Replace("\"", "\"\"")}\"");
                    }
                    // Encoding.UTF8 writes a byte order mark, so readers detect UTF-8 and the
                    // emoji and non-ASCII text in messages survive.
                    File.WriteAllLines(sfd.FileName, lines, System.Text.Encoding.UTF8);
                }
                else
                {
                    // Each line of the text export is whatever LogEntry.ToString produces for the
                    // entry.
                    File.WriteAllLines(sfd.FileName, exportEntries.Select(e => e.ToString()), System.Text.Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            MessageBox.Show("Export successful:\n" + sfd.FileName, "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void AddHardenLog(string message, LogLevel level = LogLevel.Info)
        {
            // Debug messages never reach the log through this method; they return here before
            // AddLogInternal, so every Debug-level call in this class records nothing.
            if (level == LogLevel.Debug)
                return;

            // All messages that pass are filed under the "Harden" category, the only category that
            // Clear Log removes and Export writes.
            AddLogInternal(message, level, "Harden");
        }
    }
}
