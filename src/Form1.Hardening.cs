/*
 * Applies network and service hardening items to the local Windows machine. Each item is picked by
 * its display text, reports progress, reads the current registry value or service start type, and
 * applies the change. The change is made directly through the registry helpers, by a command
 * passed to RunCmdWithHistory, or both. RunCmdWithHistory also receives the prior value and a
 * command that puts it back, and every item ends with an AddHardenLog entry. Some service items
 * also add their key to the shared _actuallyChanged collection used elsewhere in the form.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Win32;

namespace WinSystemHarden
{
    public partial class Form1
    {
        // Network security (firewall / SMB / LLMNR / NetBIOS / shares / RDP / WiFi-Sense)
        private void ExecuteNetworkSecurityItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            // itemKey must match a case label exactly, character for character. Any other string
            // matches no case, so nothing is changed or logged. completedItems and totalItems are
            // used only in the status text: for example, 3 and 10 show "Processing 3/10".
            switch (itemKey)
            {
                // Adds two inbound block rules, one for TCP and one for UDP, on every firewall
                // profile. No prior state is read, so the recorded old value is empty.
                case "Block high-risk port 445 (SMB ransomware entry)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Blocking port 445...");
                    // Each rollback command deletes its rule by name, so the rule name in the add
                    // command and in the delete command must stay identical.
                    RunCmdWithHistory(
                        "netsh advfirewall firewall add rule name=\"Block_TCP_445\" dir=in action=block protocol=TCP localport=445 profile=any enable=yes",
                        "Block_TCP_445",
                        itemKey, "FirewallRule", "", "netsh advfirewall firewall delete rule name=\"Block_TCP_445\"");
                    RunCmdWithHistory(
                        "netsh advfirewall firewall add rule name=\"Block_UDP_445\" dir=in action=block protocol=UDP localport=445 profile=any enable=yes",
                        "Block_UDP_445",
                        itemKey, "FirewallRule", "", "netsh advfirewall firewall delete rule name=\"Block_UDP_445\"");
                    AddHardenLog("Blocked high-risk port 445 (SMB ransomware entry)", LogLevel.Info);
                    break;

                // Only TCP rules are added here. Each port gets its own named rule so that each
                // can be deleted on its own.
                case "Block high-risk ports 135/139 (network vulnerabilities)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Blocking ports 135/139...");
                    RunCmdWithHistory(
                        "netsh advfirewall firewall add rule name=\"Block_TCP_135\" dir=in action=block protocol=TCP localport=135 profile=any enable=yes",
                        "Block_TCP_135",
                        itemKey, "FirewallRule", "", "netsh advfirewall firewall delete rule name=\"Block_TCP_135\"");
                    RunCmdWithHistory(
                        "netsh advfirewall firewall add rule name=\"Block_TCP_139\" dir=in action=block protocol=TCP localport=139 profile=any enable=yes",
                        "Block_TCP_139",
                        itemKey, "FirewallRule", "", "netsh advfirewall firewall delete rule name=\"Block_TCP_139\"");
                    AddHardenLog("Blocked high-risk ports 135/139", LogLevel.Info);
                    break;

                case "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling SMBv1...");
                    // 1) Server: HKLM\SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters\SMB1 = 0
                    // 2) Client: HKLM\SYSTEM\...\MrxSmb10\Start = 4
                    {
                        // This is the same LanmanServer Parameters key that the default-shares
                        // case writes to.
                        var serverPath = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
                        var clientPath = @"SYSTEM\CurrentControlSet\Services\MrxSmb10";

                        // Both old values are read before any write so that the rollback commands
                        // restore what was there. A value that does not exist is recorded as the
                        // text "null".
                        var oldServerSmb1 = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, serverPath, "SMB1");
                        var oldClientStart = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, clientPath, "Start");

                        // The value is written twice: first directly through SafeRegistrySetValue,
                        // then by the reg add command that RunCmdWithHistory runs and records with
                        // its rollback.
                        SafeRegistrySetValue(RegistryHive.LocalMachine, serverPath, "SMB1", 0, RegistryValueKind.DWord);
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{serverPath}\" /v SMB1 /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                            "SMB1_Registry",
                            itemKey, "RegistryValue", oldServerSmb1?.ToString() ?? "null",
                            GenerateRollbackCmd(serverPath, "SMB1", oldServerSmb1, "REG_DWORD"));

                        // A service Start value of 4 means disabled. The old Start value is kept
                        // so the driver's previous start mode can be restored.
                        SafeRegistrySetValue(RegistryHive.LocalMachine, clientPath, "Start", 4, RegistryValueKind.DWord);
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{clientPath}\" /v Start /t REG_DWORD /d 4 /f {GetRegViewArg()}",
                            "SMB1_Client",
                            itemKey, "RegistryValue", oldClientStart?.ToString() ?? "null",
                            GenerateRollbackCmd(clientPath, "Start", oldClientStart, "REG_DWORD"));

                        // The Workstation service would not start with a disabled driver among its
                        // dependencies, so MRxSmb10 is taken out of that list; rollback restores
                        // the list as it was.
                        var oldDepends = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\LanmanWorkstation", "DependOnService") as string[];
                        // The "as string[]" cast gives null when the value is missing or is not a
                        // multi-string. In that case, and when MRxSmb10 is not in the list,
                        // nothing runs. The name is compared case-insensitively.
                        if (oldDepends != null && oldDepends.Contains("MRxSmb10", StringComparer.OrdinalIgnoreCase))
                        {
                            RunCmdWithHistory(
                                $"sc config lanmanworkstation depend= {string.Join("/", oldDepends.Where(d => !d.Equals("MRxSmb10", StringComparison.OrdinalIgnoreCase)))}",
                                "SMB1_WorkstationDepend",
                                itemKey, "ServiceConfig", string.Join("/", oldDepends),
                                $"sc config lanmanworkstation depend= {string.Join("/", oldDepends)}");
                        }

                        AddHardenLog("SMBv1 protocol disabled via registry (restart required to take full effect)", LogLevel.Info);
                    }
                    break;

                case "Disable LLMNR protocol (prevent internal network hijacking)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling LLMNR...");
                    {
                        var dnsCachePath = @"SYSTEM\CurrentControlSet\Services\DNSCache\Parameters";
                        // The old EnableMulticast value is captured before the write so the
                        // rollback command can restore it.
                        var oldMulticast = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, dnsCachePath, "EnableMulticast");
                        SafeRegistrySetValue(RegistryHive.LocalMachine, dnsCachePath, "EnableMulticast", 0, RegistryValueKind.DWord);
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{dnsCachePath}\" /v EnableMulticast /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                            "LLMNR", itemKey, "RegistryValue", oldMulticast?.ToString() ?? "null",
                            GenerateRollbackCmd(dnsCachePath, "EnableMulticast", oldMulticast, "REG_DWORD"));

                        // On Windows 11 the DNSClient policy value is also set. It is written only
                        // by the reg add command, with no direct registry write.
                        if (IsWindows11())
                        {
                            var dnsClientPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";
                            var oldPolicy = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, dnsClientPolicyPath, "EnableMulticast");
                            RunCmdWithHistory(
                                $"reg add \"HKLM\\{dnsClientPolicyPath}\" /v EnableMulticast /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                                "LLMNR_Policy", itemKey, "RegistryValue", oldPolicy?.ToString() ?? "null",
                                GenerateRollbackCmd(dnsClientPolicyPath, "EnableMulticast", oldPolicy, "REG_DWORD"));
                        }
                        AddHardenLog("Disabled LLMNR protocol", LogLevel.Info);
                    }
                    break;

                case "Disable NetBIOS over TCP/IP":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling NetBIOS...");
                    {
                        // Every TCP/IP interface is walked; one hard-coded GUID would leave the other
                        // interfaces enabled.
                        var netbtPath = @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces";
                        // Counts the interfaces changed, so the log can warn when none were found.
                        var disabledCount = 0;
                        // The subkey list is read through the view returned by
                        // GetNativeRegistryView, and both keys are disposed when the block ends.
                        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, GetNativeRegistryView()))
                        using (var parent = baseKey.OpenSubKey(netbtPath))
                        {
                            // When the Interfaces key is missing, parent is null, the loop is
                            // skipped, and disabledCount stays 0.
                            if (parent != null)
                            {
                                foreach (var subKeyName in parent.GetSubKeyNames())
                                {
                                    // Only subkeys whose names start with "Tcpip_" are changed.
                                    // The check is case-sensitive, and other subkeys are left
                                    // untouched.
                                    if (subKeyName.StartsWith("Tcpip_"))
                                    {
                                        var subPath = $"{netbtPath}\\{subKeyName}";
                                        // Each interface gets its own old value and its own
                                        // rollback command, so interfaces that had different
                                        // NetbiosOptions are restored one by one.
                                        var oldNetbios = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, subPath, "NetbiosOptions");
                                        // A NetbiosOptions value of 2 disables NetBIOS over TCP/IP
                                        // for that interface.
                                        SafeRegistrySetValue(RegistryHive.LocalMachine, subPath, "NetbiosOptions", 2, RegistryValueKind.DWord);
                                        RunCmdWithHistory(
                                            $"reg add \"HKLM\\{subPath}\" /v NetbiosOptions /t REG_DWORD /d 2 /f {GetRegViewArg()}",
                                            "DisableNetBIOS", itemKey, "RegistryValue", oldNetbios?.ToString() ?? "null",
                                            GenerateRollbackCmd(subPath, "NetbiosOptions", oldNetbios, "REG_DWORD"));
                                        disabledCount++;
                                    }
                                }
                            }
                        }
                        // Zero means the Interfaces key was missing or had no Tcpip_ subkeys. This
                        // is logged as a warning instead of success.
                        if (disabledCount == 0)
                        {
                            AddHardenLog("No TCP/IP interfaces found under NetBT, NetBIOS not changed", LogLevel.Warning);
                        }
                        else
                        {
                            AddHardenLog($"Disabled NetBIOS over TCP/IP on {disabledCount} interface(s) (restart required to take effect)", LogLevel.Info);
                        }
                    }
                    break;

                case "Disable default system shares C$/ADMIN$":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling default system shares...");
                    {
                        var serverParamPath = @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters";
                        // Both old values are read first so that each of the two settings can be
                        // rolled back separately.
                        var oldAutoShare = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, serverParamPath, "AutoShareServer");
                        var oldAutoShareWks = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, serverParamPath, "AutoShareWks");

                        // In this case the values are written only through the reg add commands;
                        // SafeRegistrySetValue is not called.
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{serverParamPath}\" /v AutoShareServer /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                            "DisableAdminShares", itemKey, "RegistryValue", oldAutoShare?.ToString() ?? "null",
                            GenerateRollbackCmd(serverParamPath, "AutoShareServer", oldAutoShare, "REG_DWORD"));
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{serverParamPath}\" /v AutoShareWks /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                            "DisableAdminSharesWks", itemKey, "RegistryValue", oldAutoShareWks?.ToString() ?? "null",
                            GenerateRollbackCmd(serverParamPath, "AutoShareWks", oldAutoShareWks, "REG_DWORD"));
                        AddHardenLog("Disabled default system shares C$/ADMIN$", LogLevel.Info);
                    }
                    break;

                case "Disable Remote Desktop (RDP 3389)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Remote Desktop...");
                    {
                        var tsPath = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
                        // A fDenyTSConnections value of 1 denies Remote Desktop connections. The
                        // old value is kept so the rollback restores it.
                        var old = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, tsPath, "fDenyTSConnections");
                        SafeRegistrySetValue(RegistryHive.LocalMachine, tsPath, "fDenyTSConnections", 1, RegistryValueKind.DWord);
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{tsPath}\" /v fDenyTSConnections /t REG_DWORD /d 1 /f {GetRegViewArg()}",
                            "DisableRDP", itemKey, "RegistryValue", old?.ToString() ?? "null",
                            GenerateRollbackCmd(tsPath, "fDenyTSConnections", old, "REG_DWORD"));
                        AddHardenLog("Disabled Remote Desktop (RDP 3389)", LogLevel.Info);
                    }
                    break;

                case "Disable WiFi-Sense (prevent saved Wi-Fi password sharing)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling WiFi-Sense...");
                    {
                        var wifiPath = @"SOFTWARE\Microsoft\WcmSvc\wifinetworkmanager\config";
                        // The old AutoConnectAllowedOEM value is captured before the write so the
                        // rollback command can restore it.
                        var old = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, wifiPath, "AutoConnectAllowedOEM");
                        SafeRegistrySetValue(RegistryHive.LocalMachine, wifiPath, "AutoConnectAllowedOEM", 0, RegistryValueKind.DWord);
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{wifiPath}\" /v AutoConnectAllowedOEM /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                            "DisableWiFiSense", itemKey, "RegistryValue", old?.ToString() ?? "null",
                            GenerateRollbackCmd(wifiPath, "AutoConnectAllowedOEM", old, "REG_DWORD"));
                        // WiFi-Sense is largely removed on Windows 11; the key is set anyway.
                        var note = IsWindows11() ? " (function largely removed on Windows 11)" : "";
                        // The Windows 11 note changes only the log text. The registry write and
                        // its rollback run on every version.
                        AddHardenLog("Disabled WiFi-Sense" + note, LogLevel.Info);
                    }
                    break;
            }
        }

        // Service hardening (Remote Registry / Telnet / Remote Assistance / WSH / UPnP / DiagTrack)
        private void ExecuteServiceHardeningItem(string itemKey, ProgressForm progressForm, int completedItems, int totalItems)
        {
            // itemKey must match a case label exactly. An unmatched key does nothing. The counters
            // are used only in the status text.
            switch (itemKey)
            {
                case "Disable Remote Registry (prevent remote tampering)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Remote Registry...");
                    {
                        // These defaults stand when the sc queries fail or print no start type. In
                        // that case the rollback sets the service to auto and it is not stopped.
                        var currentStart = "auto";
                        var wasRunning = false;
                        try
                        {
                            // Only standard output is read and parsed; standard error is
                            // redirected but never read.
                            var queryStart = new ProcessStartInfo("sc", "qc remoteregistry");
                            queryStart.CreateNoWindow = true;
                            queryStart.UseShellExecute = false;
                            queryStart.RedirectStandardOutput = true;
                            queryStart.RedirectStandardError = true;
                            using (var process = Process.Start(queryStart))
                            {
                                var output = process.StandardOutput.ReadToEnd();
                                process.WaitForExit();
                                foreach (var line in output.Split('\n'))
                                {
                                    // The start-type line is matched by its English label or by
                                    // the localized label that appears in the query output.
                                    if (line.Contains("START_TYPE") || line.Contains("启动类型"))
                                    {
                                        // Only the first start-type line is used. For example,
                                        // "START_TYPE : 3 DEMAND_START" sets currentStart to
                                        // "demand".
                                        if (line.Contains("DISABLED")) { currentStart = "disabled"; break; }
                                        if (line.Contains("AUTO_START")) { currentStart = "auto"; break; }
                                        if (line.Contains("DEMAND_START")) { currentStart = "demand"; break; }
                                        // A start type that is none of the three listed leaves
                                        // currentStart at its default of "auto", and the scan
                                        // stops there.
                                        break;
                                    }
                                }
                            }
                            var queryRun = new ProcessStartInfo("sc", "query remoteregistry");
                            queryRun.CreateNoWindow = true;
                            queryRun.UseShellExecute = false;
                            queryRun.RedirectStandardOutput = true;
                            queryRun.RedirectStandardError = true;
                            using (var process = Process.Start(queryRun))
                            {
                                var output = process.StandardOutput.ReadToEnd();
                                process.WaitForExit();
                                // The service counts as running when the word RUNNING appears
                                // anywhere in the query output.
                                wasRunning = output.Contains("RUNNING");
                            }
                        }
                        catch { }

                        // The service is stopped before it is disabled, and only when it was
                        // running. That stop is recorded with "net start" as its rollback, so
                        // rollback starts it again.
                        if (wasRunning)
                        {
                            RunCmdWithHistory(
                                "net stop remoteregistry",
                                "remoteregistry_stop", itemKey, "ServiceStop", "running", "net start remoteregistry");
                        }
                        // The rollback restores the start type captured above, for example "sc
                        // config remoteregistry start= demand".
                        RunCmdWithHistory(
                            "sc config remoteregistry start= disabled",
                            "remoteregistry", itemKey, "ServiceConfig", currentStart,
                            $"sc config remoteregistry start= {currentStart}");

                        AddHardenLog($"Disabled Remote Registry service (was: {currentStart})", LogLevel.Info);
                        // This item records itself in _actuallyChanged whenever it reaches this
                        // point, whatever the service's prior state was.
                        _actuallyChanged.Add(itemKey);
                    }
                    break;

                case "Disable Telnet Service (high-risk remote tool)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Telnet...");
                    {
                        // The service is treated as missing until the query output shows
                        // otherwise. If sc throws, it stays missing and nothing is changed.
                        var telnetMissing = true;
                        string telnetCurrentStart = null;
                        try
                        {
                            var queryStart = new ProcessStartInfo("sc", "qc tlntsvr");
                            queryStart.CreateNoWindow = true;
                            queryStart.UseShellExecute = false;
                            queryStart.RedirectStandardOutput = true;
                            queryStart.RedirectStandardError = true;
                            using (var process = Process.Start(queryStart))
                            {
                                var output = process.StandardOutput.ReadToEnd();
                                process.WaitForExit();
                                // The service counts as installed when the output contains a
                                // service-name label or the service name itself.
                                telnetMissing = (!output.Contains("SERVICE_NAME") && !output.Contains("服务名称") && !output.Contains("tlntsvr"));
                                foreach (var line in output.Split('\n'))
                                {
                                    if (line.Contains("START_TYPE") || line.Contains("启动类型"))
                                    {
                                        if (line.Contains("DISABLED")) { telnetCurrentStart = "disabled"; break; }
                                        if (line.Contains("AUTO_START")) { telnetCurrentStart = "auto"; break; }
                                        if (line.Contains("DEMAND_START")) { telnetCurrentStart = "demand"; break; }
                                        break;
                                    }
                                }
                            }
                        }
                        catch { }
                        // When the service is missing, this break leaves the whole switch. No
                        // command is run, nothing is recorded, and _actuallyChanged is not
                        // updated.
                        if (telnetMissing)
                        {
                            AddHardenLog("Telnet service not installed (already secure)", LogLevel.Info);
                            break;
                        }
                        // When no start type could be parsed, "demand" is recorded as the prior
                        // state and is used by the rollback command.
                        var telnetBefore = string.IsNullOrEmpty(telnetCurrentStart) ? "demand" : telnetCurrentStart;
                        RunCmdWithHistory(
                            "sc config tlntsvr start= disabled",
                            "tlntsvr", itemKey, "ServiceConfig", telnetBefore,
                            $"sc config tlntsvr start= {telnetBefore}");
                        AddHardenLog("Disabled Telnet service", LogLevel.Info);
                        // Only reached when Telnet exists and its disable command was issued.
                        _actuallyChanged.Add(itemKey);
                    }
                    break;

                case "Disable Windows Remote Assistance":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Remote Assistance...");
                    {
                        var raPath = @"SYSTEM\CurrentControlSet\Control\Remote Assistance";
                        // A fAllowToGetHelp value of 0 turns off requests for Remote Assistance.
                        // The old value is kept for the rollback.
                        var old = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, raPath, "fAllowToGetHelp");
                        SafeRegistrySetValue(RegistryHive.LocalMachine, raPath, "fAllowToGetHelp", 0, RegistryValueKind.DWord);
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{raPath}\" /v fAllowToGetHelp /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                            "RemoteAssistance", itemKey, "RegistryValue", old?.ToString() ?? "null",
                            GenerateRollbackCmd(raPath, "fAllowToGetHelp", old, "REG_DWORD"));

                        if (IsWindows11())
                        {
                            // The snapshot gives the prior start type used in the rollback. The
                            // missing flag is not checked here, so the sc command runs either way.
                            var raBefore = GetServiceStartTypeSnapshot("RemoteAccess", out var _raMissing);
                            RunCmdWithHistory("sc config RemoteAccess start= disabled",
                                "RemoteAccess", itemKey, "ServiceConfig", raBefore,
                                $"sc config RemoteAccess start= {raBefore}");
                            AddHardenLog($"Remote Access (Win11) disabled (was: {raBefore})", LogLevel.Info);
                        }
                        AddHardenLog("Disabled Remote Assistance", LogLevel.Info);
                    }
                    break;

                case "Disable Windows Script Host (WSH)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Windows Script Host...");
                    {
                        // The WSH Enabled value is written directly and through the recorded
                        // command, with the old value kept for rollback.
                        var wshPath = @"SOFTWARE\Microsoft\Windows Script Host\Settings";
                        var old = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, wshPath, "Enabled");
                        SafeRegistrySetValue(RegistryHive.LocalMachine, wshPath, "Enabled", 0, RegistryValueKind.DWord);
                        RunCmdWithHistory(
                            $"reg add \"HKLM\\{wshPath}\" /v Enabled /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                            "DisableWSH", itemKey, "RegistryValue", old?.ToString() ?? "null",
                            GenerateRollbackCmd(wshPath, "Enabled", old, "REG_DWORD"));

                        // On Windows 11 the policy key is also set, only through the reg add
                        // command, with its own old value and rollback.
                        if (IsWindows11())
                        {
                            var wshPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\ScriptHost";
                            var oldPolicy = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, wshPolicyPath, "Enabled");
                            RunCmdWithHistory(
                                $"reg add \"HKLM\\{wshPolicyPath}\" /v Enabled /t REG_DWORD /d 0 /f {GetRegViewArg()}",
                                "DisableWSH_Policy", itemKey, "RegistryValue", oldPolicy?.ToString() ?? "null",
                                GenerateRollbackCmd(wshPolicyPath, "Enabled", oldPolicy, "REG_DWORD"));
                        }
                        AddHardenLog("Disabled Windows Script Host (WSH)", LogLevel.Info);
                    }
                    break;

                case "Disable UPnP (prevent internal network scanning)":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling UPnP Device Host...");
                    {
                        // The out flag tells whether the service exists. When it does not, nothing
                        // is run or recorded and _actuallyChanged is not updated, as for Telnet.
                        var upnpBefore = GetServiceStartTypeSnapshot("upnphost", out var _upnpMissing);
                        if (!_upnpMissing)
                        {
                            AddHardenLog("UPnP Device Host not installed (already secure)", LogLevel.Info);
                            break;
                        }
                        // The rollback restores the start type captured in the snapshot above.
                        RunCmdWithHistory(
                            "sc config upnphost start= disabled",
                            "upnphost", itemKey, "ServiceConfig", upnpBefore,
                            $"sc config upnphost start= {upnpBefore}");
                        AddHardenLog($"UPnP Device Host disabled (was: {upnpBefore})", LogLevel.Info);
                        _actuallyChanged.Add(itemKey);
                    }
                    break;

                case "Disable System Diagnostic Tracking Service":
                    progressForm.UpdateStatus($"Processing {completedItems}/{totalItems}: Disabling Diagnostic Tracking...");
                    {
                        // Neither missing flag is checked in this case, so both sc commands run
                        // whether or not the services exist.
                        var dtBefore = GetServiceStartTypeSnapshot("diagtrack", out var _dtMissing);
                        RunCmdWithHistory(
                            "sc config diagtrack start= disabled",
                            "diagtrack", itemKey, "ServiceConfig", dtBefore,
                            $"sc config diagtrack start= {dtBefore}");
                        AddHardenLog($"DiagTrack disabled (was: {dtBefore})", LogLevel.Info);
                        var wapBefore = GetServiceStartTypeSnapshot("dmwappushservice", out var _wapMissing);
                        // This entry is recorded under its own item name instead of itemKey, so
                        // its history is kept apart from the DiagTrack entry.
                        RunCmdWithHistory(
                            "sc config dmwappushservice start= disabled",
                            "dmwappush", "Disable WAP Push Message Routing Service", "ServiceConfig", wapBefore,
                            $"sc config dmwappushservice start= {wapBefore}");
                        AddHardenLog($"dmwappushservice disabled (was: {wapBefore})", LogLevel.Info);
                        // Only the outer itemKey is added to _actuallyChanged; the WAP push item
                        // name is not added.
                        _actuallyChanged.Add(itemKey);
                    }
                    break;
            }
        }
    }
}
