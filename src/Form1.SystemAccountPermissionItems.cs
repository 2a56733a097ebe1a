/*
 * Applies individual hardening items chosen by their display text, in three groups: system
 * settings, account policy, and file and folder permissions. An itemKey that matches no case in
 * its group's switch does nothing. In most cases the current value is read first, then the change
 * goes through RunCmdWithHistory together with that original value and a command that would put it
 * back, and then a log line is added. Permission items also save the ACL to a file and attach that
 * file to the pending record under the same display text. Helpers at the end read and set password
 * complexity through secedit and test whether a directory grants write rights to broad groups.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Windows.Forms;

namespace WinSystemHarden
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Each case reports progress as "completedItems/totalItems" through progressForm. The
        /// caller supplies both counts; this method does not change them.
        /// </summary>
        private void ExecuteSystemHardeningItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            switch (itemKey)
            {
                case "Harden critical registry key permissions":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Hardening registry permissions...");
                    // Path.Combine with the system directory yields the "config" folder under
                    // System32, so this case changes that folder's ACL through icacls rather than
                    // any single registry key.
                    string configPath = Path.Combine(Environment.SystemDirectory, "config");
                    // The ACL is saved before icacls runs, so the backup holds the permissions as
                    // they were. The timestamp in the file name keeps repeated runs from
                    // overwriting an earlier backup.
                    string configAclBackup = BackupAcl(configPath, $"config_acl_{DateTime.Now:yyyyMMddHHmmss}.xml");
                    // /grant:r replaces any explicit grant TrustedInstaller already had with full
                    // control. /deny adds a Deny rule for Everyone covering write, delete child
                    // and delete. The original value and rollback command are empty because
                    // undoing this relies on the saved ACL file.
                    RunCmdWithHistory(
                        $@"icacls ""{configPath}"" /grant:r ""NT SERVICE\TrustedInstaller:(F)"" /deny Everyone:(W,DC,DE)",
                        "HardenRegistry", "Harden critical registry key permissions", "Permission", "", ""
                    );
                    if (!string.IsNullOrEmpty(configAclBackup))
                    {
                        // The lookup runs after RunCmdWithHistory and uses the same display text.
                        // If no pending record exists under that text, the backup path is silently
                        // not attached.
                        if (_pendingRecords.TryGetValue("Harden critical registry key permissions", out HardenRecord configHr))
                        { configHr.AclBackupPath = configAclBackup; configHr.AclTargetPath = configPath; }
                    }
                    AddHardenLog("Hardened critical registry key permissions", LogLevel.Info);
                    break;

                case "Limit NTP time correction (prevent time drift abuse)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Limiting NTP correction...");
                    string w32TimeKey = @"SYSTEM\CurrentControlSet\Services\W32Time\Config";
                    // The original is read before reg add runs; reading afterwards would capture
                    // the new value, and the rollback would then restore 300. A missing value
                    // comes back as null, and it is passed on as the text "null".
                    object origNtp = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, w32TimeKey, "MaxPosPhaseCorrection");
                    // 300 matches the "5 minutes" in the log line below. GetRegViewArg is appended
                    // to every reg add here, so the command targets the same registry view on each
                    // call.
                    RunCmdWithHistory($@"reg add ""HKLM\{w32TimeKey}"" /v MaxPosPhaseCorrection /t REG_DWORD /d 300 /f {GetRegViewArg()}",
                        "LimitNtpCorrection", "Limit NTP time correction (prevent time drift abuse)", "RegistryValue",
                        origNtp?.ToString() ?? "null", GenerateRollbackCmd(w32TimeKey, "MaxPosPhaseCorrection", origNtp, "REG_DWORD")
                    );
                    AddHardenLog("Limited NTP time correction to 5 minutes", LogLevel.Info);
                    break;

                case "Enable security audit policy":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling security audit...");
                    // The subcategory is named by GUID. The rollback is a fixed command that
                    // disables both success and failure auditing, not one built from an earlier
                    // reading.
                    RunCmdWithHistory(
                        "auditpol /set /subcategory:\"{0cce9236-69ae-11d9-bed3-505054503030}\" /success:enable /failure:enable",
                        "EnableAudit", "Enable security audit policy", "AuditPolicy", "",
                        "auditpol /set /subcategory:\"{0cce9236-69ae-11d9-bed3-505054503030}\" /success:disable /failure:disable"
                    );
                    AddHardenLog("Enabled security audit policy", LogLevel.Info);
                    break;

                case "Disable USB/CD-ROM AutoRun":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling AutoRun...");
                    string autoRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";
                    object origAutoRun = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, autoRunKey, "NoDriveTypeAutoRun");
                    // 255 is 0xFF, which sets every bit of the DWORD.
                    RunCmdWithHistory($@"reg add ""HKLM\{autoRunKey}"" /v NoDriveTypeAutoRun /t REG_DWORD /d 255 /f {GetRegViewArg()}",
                        "DisableAutoRun", "Disable USB/CD-ROM AutoRun", "RegistryValue",
                        origAutoRun?.ToString() ?? "null", GenerateRollbackCmd(autoRunKey, "NoDriveTypeAutoRun", origAutoRun, "REG_DWORD")
                    );
                    AddHardenLog("Disabled USB/CD-ROM AutoRun", LogLevel.Info);
                    break;

                case "Enable Data Execution Prevention (DEP)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Configuring DEP...");

                    // null means no "nx" line was found or bcdedit could not be run. The empty
                    // catch below leaves it null in that case too.
                    string currentNxValue = null;
                    try
                    {
                        Process bcdeditEnumProc = Process.Start(new ProcessStartInfo("bcdedit", "/enum {current}")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        });

                        using (bcdeditEnumProc)
                        {
                            // Standard output is read to the end before WaitForExit, so a full
                            // output pipe cannot block the child while this thread waits.
                            string bcdeditOutput = bcdeditEnumProc.StandardOutput.ReadToEnd();
                            bcdeditEnumProc.WaitForExit();

                            string[] enumLines = bcdeditOutput.Split('\n');
                            foreach (string enumLine in enumLines)
                            {
                                string trimmedLine = enumLine.Trim();
                                // Example: the line "nx    OptIn" starts with "nx", and character
                                // 2 is a space, so Substring(2).Trim() gives "OptIn". A line such
                                // as "nxfoo" is skipped because character 2 is a letter. The
                                // Length > 2 check keeps trimmedLine[2] in range for a bare "nx".
                                if (trimmedLine.StartsWith("nx", StringComparison.OrdinalIgnoreCase) &&
                                    trimmedLine.Length > 2 && !char.IsLetterOrDigit(trimmedLine[2]))
                                {
                                    currentNxValue = trimmedLine.Substring(2).Trim();
                                    break;
                                }
                            }
                        }
                    }
                    catch { }

                    // When no value was found, the original defaults to "OptIn". The rollback then
                    // sets the same value the change sets.
                    string origNx = string.IsNullOrEmpty(currentNxValue) ? "OptIn" : currentNxValue;
                    // In the interpolated rollback string, {{current}} produces the literal
                    // {current}, so an original of "AlwaysOn" gives "bcdedit /set {current} nx
                    // AlwaysOn".
                    RunCmdWithHistory(
                        "bcdedit /set {current} nx OptIn",
                        "DEP", "Enable Data Execution Prevention (DEP)", "BootConfig",
                        origNx, $"bcdedit /set {{current}} nx {origNx}"
                    );
                    AddHardenLog($"DEP enabled (was: {origNx}); restart required to apply both hardening and rollback", LogLevel.Info);
                    // Only this case adds itemKey to _actuallyChanged directly. No other case in
                    // this file does.
                    _actuallyChanged.Add(itemKey);
                    break;

                case "Enable ASLR memory randomization":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling ASLR...");
                    string memKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
                    // The value written depends on IsWindows11: 2 there, 1 otherwise. The rollback
                    // still restores whatever origAslr held.
                    int aslrValue = IsWindows11() ? 2 : 1;
                    object origAslr = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, memKey, "MoveImages");
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{memKey}"" /v MoveImages /t REG_DWORD /d {aslrValue} /f {GetRegViewArg()}",
                        "EnableASLR_MoveImages", "Enable ASLR memory randomization", "RegistryValue",
                        origAslr?.ToString() ?? "null", GenerateRollbackCmd(memKey, "MoveImages", origAslr, "REG_DWORD")
                    );
                    AddHardenLog("Enabled ASLR memory randomization (MoveImages)", LogLevel.Info);
                    break;

                case "Enable SEHOP structured exception handling protection":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling SEHOP...");
                    string kernelKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
                    // The original is captured before SafeRegistrySetValue writes 0. Otherwise
                    // both the direct write and the reg add would leave nothing to roll back to.
                    object origSehop = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, kernelKey, "DisableExceptionChainValidation");
                    // The value is written twice: directly here, then again by the reg add command
                    // that goes into the history with the original value and rollback command.
                    SafeRegistrySetValue(RegistryHive.LocalMachine, kernelKey, "DisableExceptionChainValidation", 0, RegistryValueKind.DWord);
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{kernelKey}"" /v DisableExceptionChainValidation /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                        "EnableSEHOP", "Enable SEHOP structured exception handling protection", "RegistryValue",
                        origSehop?.ToString() ?? "null", GenerateRollbackCmd(kernelKey, "DisableExceptionChainValidation", origSehop, "REG_DWORD")
                    );
                    AddHardenLog("Enabled SEHOP structured exception handling protection", LogLevel.Info);
                    break;

                case "Enable LSA Protection (RunAsPPL)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling LSA Protection...");
                    string lsaKey = @"SYSTEM\CurrentControlSet\Control\Lsa";
                    object origLsa = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, lsaKey, "RunAsPPL");
                    // As with SEHOP, the direct write comes after origLsa is read and before the
                    // recorded reg add.
                    SafeRegistrySetValue(RegistryHive.LocalMachine, lsaKey, "RunAsPPL", 1, RegistryValueKind.DWord);
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{lsaKey}"" /v RunAsPPL /t REG_DWORD /d 1 /f {GetRegViewArg()}",
                        "EnableLsaPPL", "Enable LSA Protection (RunAsPPL)", "RegistryValue",
                        origLsa?.ToString() ?? "null", GenerateRollbackCmd(lsaKey, "RunAsPPL", origLsa, "REG_DWORD")
                    );
                    AddHardenLog("Enabled LSA Protection (Restart required to take effect)", LogLevel.Info);
                    break;

                case "Disable location services":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling location services...");
                    string locKey = @"SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors";
                    object origLoc = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, locKey, "DisableLocation");
                    // The policy key may not exist yet. A missing value still yields null, so
                    // GenerateRollbackCmd receives null as the original.
                    SafeRegistrySetValue(RegistryHive.LocalMachine, locKey, "DisableLocation", 1, RegistryValueKind.DWord);
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{locKey}"" /v DisableLocation /t REG_DWORD /d 1 /f {GetRegViewArg()}",
                        "DisableLocation", "Disable location services", "RegistryValue",
                        origLoc?.ToString() ?? "null", GenerateRollbackCmd(locKey, "DisableLocation", origLoc, "REG_DWORD")
                    );
                    AddHardenLog("Disabled location services", LogLevel.Info);
                    break;
            }
        }

        private void ExecuteAccountPolicyItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            // One constant serves the restrictanonymous and restrictanonymoussam cases, which both
            // write under the Lsa key.
            const string lsaKey = @"SYSTEM\CurrentControlSet\Control\Lsa";

            switch (itemKey)
            {
                case "Enable UAC (prevent privilege escalation)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling UAC...");
                    string policyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
                    // Captured before the direct write and the reg add, like every other registry
                    // case in this file.
                    object origUac = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, policyKey, "EnableLUA");
                    SafeRegistrySetValue(RegistryHive.LocalMachine, policyKey, "EnableLUA", 1, RegistryValueKind.DWord);
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{policyKey}"" /v EnableLUA /t REG_DWORD /d 1 /f {GetRegViewArg()}",
                        "EnableUAC", "Enable UAC (prevent privilege escalation)", "RegistryValue",
                        origUac?.ToString() ?? "null", GenerateRollbackCmd(policyKey, "EnableLUA", origUac, "REG_DWORD")
                    );
                    AddHardenLog("Enabled UAC", LogLevel.Info);
                    break;

                case "Set PowerShell execution policy to RemoteSigned":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Resetting PowerShell execution policy...");
                    string psKey = @"SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell";
                    // ExecutionPolicy is a string value, so it is written and rolled back as
                    // REG_SZ, not REG_DWORD.
                    object origPs = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, psKey, "ExecutionPolicy");
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{psKey}"" /v ExecutionPolicy /t REG_SZ /d RemoteSigned /f {GetRegViewArg()}",
                        "PowerShellExecutionPolicy", "Set PowerShell execution policy to RemoteSigned", "RegistryValue",
                        origPs?.ToString() ?? "null", GenerateRollbackCmd(psKey, "ExecutionPolicy", origPs, "REG_SZ")
                    );
                    AddHardenLog("Set PowerShell execution policy to RemoteSigned", LogLevel.Info);
                    break;

                case "Restrict anonymous access to named pipes and shares":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Restricting anonymous access...");
                    object origRestrict = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, lsaKey, "restrictanonymous");
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{lsaKey}"" /v restrictanonymous /t REG_DWORD /d 1 /f {GetRegViewArg()}",
                        "RestrictAnonymousLsa", "Restrict anonymous access to named pipes and shares", "RegistryValue",
                        origRestrict?.ToString() ?? "null", GenerateRollbackCmd(lsaKey, "restrictanonymous", origRestrict, "REG_DWORD")
                    );
                    AddHardenLog("Restricted anonymous access to named pipes and shares", LogLevel.Info);
                    break;

                case "Disable Guest account":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Guest account...");
                    // This defaults to true, so if the WMI query throws or returns no Guest row,
                    // the disable command still runs and its rollback is recorded.
                    bool guestWasEnabled = true;
                    try
                    {
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                            new ObjectQuery("SELECT Disabled FROM Win32_UserAccount WHERE Name='Guest'")))
                        {
                            // Only the first matching account is read. Disabled is converted to
                            // bool and negated, so Disabled = true gives guestWasEnabled = false.
                            foreach (ManagementObject mo in searcher.Get())
                            {
                                guestWasEnabled = !Convert.ToBoolean(mo["Disabled"]);
                                break;
                            }
                        }
                    }
                    catch { }
                    // When the account is already disabled, nothing goes through
                    // RunCmdWithHistory. No rollback is recorded, so a later rollback cannot
                    // enable an account that was never enabled by this tool.
                    if (guestWasEnabled)
                    {
                        RunCmdWithHistory(
                            "net user Guest /active:no",
                            "DisableGuest", "Disable Guest account", "UserAccount",
                            "yes", "net user Guest /active:yes"
                        );
                        AddHardenLog("Disabled Guest account", LogLevel.Info);
                    }
                    else
                    {
                        AddHardenLog("Guest account already disabled (skipped, no rollback needed)", LogLevel.Info);
                    }
                    break;

                case "Disable anonymous SAM account enumeration":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling anonymous SAM enumeration...");
                    object origSam = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, lsaKey, "restrictanonymoussam");
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{lsaKey}"" /v restrictanonymoussam /t REG_DWORD /d 1 /f {GetRegViewArg()}",
                        "DisableSamEnum", "Disable anonymous SAM account enumeration", "RegistryValue",
                        origSam?.ToString() ?? "null", GenerateRollbackCmd(lsaKey, "restrictanonymoussam", origSam, "REG_DWORD")
                    );
                    AddHardenLog("Disabled anonymous SAM account enumeration", LogLevel.Info);
                    break;

                case "Enable password complexity security policy":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling password complexity...");
                    // Windows keeps this in the local security policy, not in the registry, so it is
                    // read and set through secedit. The rollback applies the value read before.
                    int? origComplex = ReadPasswordComplexity();
                    // PasswordComplexityCommand writes its template at call time. With origComplex
                    // = 0, password_complexity_0.inf is written now for the rollback, next to
                    // password_complexity_1.inf for the change. When the original could not be
                    // read, the rollback command is the empty string.
                    RunCmdWithHistory(
                        PasswordComplexityCommand(1),
                        "PasswordComplexity", "Enable password complexity security policy", "SecurityPolicy",
                        origComplex?.ToString() ?? "null", origComplex == null ? "" : PasswordComplexityCommand(origComplex.Value)
                    );
                    AddHardenLog("Enabled password complexity security policy", LogLevel.Info);
                    break;

                case "Enable 5-minute auto lock screen (prevent unattended access)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Enabling auto lock screen...");
                    string sysPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

                    // Four values under the same policy key are changed as separate history
                    // entries that share one display text. Each original is read just before its
                    // own write, so each can be rolled back on its own.
                    object origInactivity = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, sysPolicyKey, "InactivityTimeoutSecs");
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{sysPolicyKey}"" /v InactivityTimeoutSecs /t REG_DWORD /d 300 /f {GetRegViewArg()}",
                        "AutoLockScreen_Timeout", "Enable 5-minute auto lock screen (prevent unattended access)", "RegistryValue",
                        origInactivity?.ToString() ?? "null", GenerateRollbackCmd(sysPolicyKey, "InactivityTimeoutSecs", origInactivity, "REG_DWORD")
                    );

                    object origScrSaveActive = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, sysPolicyKey, "ScreenSaveActive");
                    // The three screen saver values are written as REG_SZ strings ("1", "300",
                    // "1"), while InactivityTimeoutSecs above is a REG_DWORD. Each rollback uses
                    // the matching type.
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{sysPolicyKey}"" /v ScreenSaveActive /t REG_SZ /d 1 /f {GetRegViewArg()}",
                        "AutoLockScreen_Active", "Enable 5-minute auto lock screen (prevent unattended access)", "RegistryValue",
                        origScrSaveActive?.ToString() ?? "null", GenerateRollbackCmd(sysPolicyKey, "ScreenSaveActive", origScrSaveActive, "REG_SZ")
                    );

                    object origScrSaveTimeout = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, sysPolicyKey, "ScreenSaveTimeOut");
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{sysPolicyKey}"" /v ScreenSaveTimeOut /t REG_SZ /d 300 /f {GetRegViewArg()}",
                        "AutoLockScreen_TimeoutSeconds", "Enable 5-minute auto lock screen (prevent unattended access)", "RegistryValue",
                        origScrSaveTimeout?.ToString() ?? "null", GenerateRollbackCmd(sysPolicyKey, "ScreenSaveTimeOut", origScrSaveTimeout, "REG_SZ")
                    );

                    object origScrSaverSecure = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, sysPolicyKey, "ScreenSaverIsSecure");
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{sysPolicyKey}"" /v ScreenSaverIsSecure /t REG_SZ /d 1 /f {GetRegViewArg()}",
                        "AutoLockScreen_Secure", "Enable 5-minute auto lock screen (prevent unattended access)", "RegistryValue",
                        origScrSaverSecure?.ToString() ?? "null", GenerateRollbackCmd(sysPolicyKey, "ScreenSaverIsSecure", origScrSaverSecure, "REG_SZ")
                    );
                    AddHardenLog("Enabled 5-minute auto lock screen (with screen saver policy)", LogLevel.Info);
                    break;

                case "Set UAC to Always Notify (highest level)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Setting UAC to highest level...");
                    string uacKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
                    // Both originals are read before either value is changed, so each rollback
                    // restores the state from before this item started.
                    object origCons = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, uacKey, "ConsentPromptBehaviorAdmin");
                    object origSec = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, uacKey, "PromptOnSecureDesktop");

                    // 2 and 1 are written both directly and through the recorded reg add, the same
                    // pattern as the other UAC item.
                    SafeRegistrySetValue(RegistryHive.LocalMachine, uacKey, "ConsentPromptBehaviorAdmin", 2, RegistryValueKind.DWord);
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{uacKey}"" /v ConsentPromptBehaviorAdmin /t REG_DWORD /d 2 /f {GetRegViewArg()}",
                        "UACAlwaysNotify_Con", "Set UAC to Always Notify (highest level)", "RegistryValue",
                        origCons?.ToString() ?? "null", GenerateRollbackCmd(uacKey, "ConsentPromptBehaviorAdmin", origCons, "REG_DWORD")
                    );

                    SafeRegistrySetValue(RegistryHive.LocalMachine, uacKey, "PromptOnSecureDesktop", 1, RegistryValueKind.DWord);
                    RunCmdWithHistory(
                        $@"reg add ""HKLM\{uacKey}"" /v PromptOnSecureDesktop /t REG_DWORD /d 1 /f {GetRegViewArg()}",
                        "UACAlwaysNotify_Dsk", "Set UAC to Always Notify (highest level)", "RegistryValue",
                        origSec?.ToString() ?? "null", GenerateRollbackCmd(uacKey, "PromptOnSecureDesktop", origSec, "REG_DWORD")
                    );
                    AddHardenLog("Set UAC to Always Notify (highest level)", LogLevel.Info);
                    break;
            }
        }

        private void ExecutePermissionManagementItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            switch (itemKey)
            {
                case "Prevent regular users from modifying Hosts file":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Locking Hosts file...");
                    // The path is fixed to C:\Windows. It is not built from
                    // Environment.SystemDirectory like the config path above.
                    string hostsPath = @"C:\Windows\System32\drivers\etc\hosts";
                    // Back up the ACL first so rollback can restore the original permissions.
                    string hostsAclBackup = BackupAcl(hostsPath, $"hosts_acl_{DateTime.Now:yyyyMMddHHmmss}.xml");
                    // /inheritance:r drops inherited rules, and each /grant:r replaces that
                    // group's explicit grant. The result: SYSTEM and Administrators get full
                    // control, while Users and ALL APPLICATION PACKAGES get read and execute only.
                    RunCmdWithHistory(
                        @"icacls ""C:\Windows\System32\drivers\etc\hosts"" /inheritance:r /grant:r SYSTEM:(F) /grant:r Administrators:(F) /grant:r Users:(RX) /grant:r ""ALL APPLICATION PACKAGES"":(RX)",
                        "LockHosts", "Prevent regular users from modifying Hosts file", "Permission", "", ""
                    );
                    // Only a successful backup is attached, under the same display text passed to
                    // RunCmdWithHistory. On failure, a warning is logged, but the icacls change
                    // has already been applied.
                    if (!string.IsNullOrEmpty(hostsAclBackup))
                    {
                        if (_pendingRecords.TryGetValue("Prevent regular users from modifying Hosts file", out HardenRecord hostsHr))
                        { hostsHr.AclBackupPath = hostsAclBackup; hostsHr.AclTargetPath = hostsPath; }
                    }
                    else
                    {
                        AddHardenLog("⚠️ hosts ACL backup failed, rollback will fall back to simple restore", LogLevel.Warning);
                    }
                    AddHardenLog("Locked Hosts file (read allowed, write denied for regular users)", LogLevel.Info);
                    break;

                case "Prevent writing to startup directory":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Locking startup directory...");
                    // CommonStartMenu is the all-users Start Menu, so this locks the shared
                    // StartUp folder rather than a per-user one.
                    string startupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "StartUp");
                    // Inheritance must be disabled first. /inheritance:d turns inherited rules
                    // into explicit copies, and only explicit rules can be taken out by the
                    // /remove:g below. Its rollback re-enables inheritance.
                    RunCmdWithHistory(
                        $@"icacls ""{startupPath}"" /inheritance:d",
                        "LockStartup-Inh", "Prevent writing to startup directory", "Permission", "",
                        $@"icacls ""{startupPath}"" /inheritance:e"
                    );
                    // /remove:g strips grants for the three named groups. The rollback gives
                    // BUILTIN\Users, by SID S-1-5-32-545, read and execute on the folder and
                    // everything below it through (OI)(CI); it does not restore the removed rules
                    // exactly.
                    RunCmdWithHistory(
                        $@"icacls ""{startupPath}"" /remove:g ""NT AUTHORITY\Authenticated Users"" ""Everyone"" ""BUILTIN\Users""",
                        "LockStartup", "Prevent writing to startup directory", "Permission", "",
                        $@"icacls ""{startupPath}"" /grant ""*S-1-5-32-545:(OI)(CI)(RX)"""
                    );
                    AddHardenLog("Locked startup directory", LogLevel.Info);
                    break;
            }
        }

        // Password complexity is part of the local security policy. secedit exports that policy
        // as an INF file whose [System Access] section holds "PasswordComplexity = 0" or "= 1".
        // Returns null when no value could be read.
        private int? ReadPasswordComplexity()
        {
            // The export file is shared by every call and lives in _commonDataDir beside the
            // password complexity templates.
            string exportPath = Path.Combine(_commonDataDir, "secpol_export.inf");
            // An old export is removed first so a failed export is not read as this one.
            if (File.Exists(exportPath)) File.Delete(exportPath);
            RunCmd($"secedit /export /cfg \"{exportPath}\" /areas SECURITYPOLICY", 60, true);
            // If the export did not produce a file, or has no matching line, line stays null and
            // the method returns null.
            string line = File.Exists(exportPath) ? File.ReadAllLines(exportPath).FirstOrDefault(l => l.StartsWith("PasswordComplexity")) : null;
            // Example: "PasswordComplexity = 1" splits on '=' into "PasswordComplexity " and " 1",
            // and trimming the second part gives 1.
            return line == null ? (int?)null : int.Parse(line.Split('=')[1].Trim());
        }

        // Writes a security template that sets PasswordComplexity to the given value and returns
        // the secedit command that applies it. The template stays in the data folder, so a
        // rollback command can still apply it later.
        private string PasswordComplexityCommand(int value)
        {
            // The file name carries the value, so each value has one template that is rewritten on
            // every call; values 0 and 1 never collide.
            string templatePath = Path.Combine(_commonDataDir, $"password_complexity_{value}.inf");
            // The template is written as Unicode to match the "Unicode=yes" header it declares. It
            // contains only the [System Access] setting, so /areas SECURITYPOLICY applies just
            // that value.
            File.WriteAllText(templatePath, "[Unicode]\r\nUnicode=yes\r\n[System Access]\r\n" +
                $"PasswordComplexity = {value}\r\n[Version]\r\nsignature=\"$CHICAGO$\"\r\nRevision=1\r\n", System.Text.Encoding.Unicode);
            // The command is returned, not run; the caller decides when to run it, and both the
            // change and the rollback go through the same secedit database file in _commonDataDir.
            return $"secedit /configure /db \"{Path.Combine(_commonDataDir, "secedit.sdb")}\" /cfg \"{templatePath}\" /areas SECURITYPOLICY";
        }

        // Rights that let a holder change a directory: write and delete rights, changing
        // permissions or owner, plus GENERIC_ALL and GENERIC_WRITE (0x50000000). Read and execute
        // rights are not among them.
        private const FileSystemRights WriteRights = FileSystemRights.Write | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles |
            FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership | (FileSystemRights)0x50000000;

        // Walks a directory's ACL (explicit and inherited rules) and reports whether any Allow
        // rule grants rights to Everyone (S-1-1-0), BUILTIN\Users (S-1-5-32-545) or
        // NT AUTHORITY\Authenticated Users (S-1-5-11). Administrators, TrustedInstaller and
        // SYSTEM are not checked.
        private bool IsDirectoryWriteLocked(string dirPath)
        {
            // Only the DACL section is read, which is all the rule scan below needs.
            DirectorySecurity dirSecurity = new DirectoryInfo(dirPath).GetAccessControl(AccessControlSections.Access);
            // Passing typeof(SecurityIdentifier) returns identities as SIDs, so the IsWellKnown
            // checks work regardless of the system language that account names would appear in.
            foreach (AccessRule rule in dirSecurity.GetAccessRules(includeExplicit: true, includeInherited: true, typeof(SecurityIdentifier)))
            {
                FileSystemAccessRule fsRule = rule as FileSystemAccessRule;
                SecurityIdentifier sid = fsRule?.IdentityReference as SecurityIdentifier;
                if (fsRule == null || sid == null) continue;
                // Deny rules are skipped. A Deny on Everyone does not make the directory count as
                // locked, and it does not stop an Allow rule from making it unlocked.
                if (fsRule.AccessControlType != AccessControlType.Allow) continue;

                bool riskyIdentity =
                    sid.IsWellKnown(WellKnownSidType.WorldSid) ||
                    sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid) ||
                    sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid);
                if (!riskyIdentity) continue;

                // Read and execute rights alone leave it locked.
                if ((fsRule.FileSystemRights & WriteRights) != 0)
                {
                    return false;
                }
            }
            // Reached when no Allow rule for the three broad groups carries any write right. A
            // directory whose ACL has no such rules, or no rules at all, also counts as locked.
            return true;
        }
    }
}
