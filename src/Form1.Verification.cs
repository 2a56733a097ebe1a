using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.AccessControl;
using System.Linq;
using System.Threading;
using System.Security.Authentication;
using NetFwTypeLib;

namespace WinSystemHarden
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Applies every selected item, then checks each one again against the live system. The
        /// rollback commands, history, success and failure counts and the summary shown on the
        /// results screen all come from that second check. completedItems is passed by ref, so the
        /// caller sees progress advanced by ExecuteSingleHardenItem. summaryMsg is only assigned
        /// once the whole run finishes; if an exception is rethrown, the caller keeps whatever it
        /// passed in.
        /// </summary>
        private void ApplySelectedHardenItems(List<HardenItemInfo> itemsToExecute, int totalChecked, ProgressForm progressForm, ref int completedItems, int totalItems, ref string summaryMsg)
        {
            try
            {
                progressForm.UpdateStatus("Starting hardening...");
                AddHardenLog("Starting to apply [Selected Items System Hardening]...", LogLevel.Info);
                // The batch time is set before any item runs. The fallback checks near the end
                // measure their 60-minute window from this moment, so records made during this run
                // always fall inside it.
                _currentBatchTime = new DateTime?(DateTime.Now);
                // Reset here so that nothing left over from an earlier batch, such as the
                // verification records of the last run, is attributed to this one.
                _actuallyChanged.Clear();
                _pendingRecords.Clear();
                foreach (HardenItemInfo hardenItemInfo in itemsToExecute)
                {
                    ExecuteSingleHardenItem(hardenItemInfo.GroupKey, hardenItemInfo.ItemKey, progressForm, ref completedItems, totalItems);
                }
                // Records queued during execution move into history before verification starts.
                // Verification then calls AddRollbackRecord again, which the code below reads back
                // from _pendingRecords, so the clear on the next line must come first or those
                // entries would mix with the ones just moved.
                foreach (HardenRecord hardenRecord in _pendingRecords.Values)
                {
                    _hardenHistory.Add(hardenRecord);
                }
                _pendingRecords.Clear();
                // Written after the clear, so the on-disk session reflects the emptied pending set
                // at this point.
                SavePendingSessionToDisk();
                // Index 0 holds the oldest entry, so trimming from the front keeps the newest
                // MAX_LOG_ENTRIES records. If the limit is zero or negative, the history empties
                // completely.
                while (_hardenHistory.Count > Form1.MAX_LOG_ENTRIES)
                {
                    _hardenHistory.RemoveAt(0);
                }
                SaveHistory();
                // num counts verified successes, num2 counts failures and num3 counts items
                // skipped as already compliant. text gathers the skipped lines and text2 the
                // failure lines; both go to GenerateHardenResultMessage.
                int num = 0;
                int num2 = 0;
                int num3 = 0;
                string text = "";
                string text2 = "";
                foreach (HardenItemInfo hardenItemInfo2 in itemsToExecute)
                {
                    string itemKey = hardenItemInfo2.ItemKey;
                    // flag marks a definite pass and flag2 a definite failure. When neither is set
                    // after all the branches, the item falls through to the execution-record
                    // checks at the end of the loop.
                    bool flag = false;
                    bool flag2 = false;
                    // Item keys are matched by exact string, including the parenthesised text. A
                    // key that differs in any character matches no branch and goes straight to the
                    // execution-record fallback.
                    if (itemKey == "Block high-risk port 445 (SMB ransomware entry)")
                    {
                        try
                        {
                            // A new COM firewall policy object is created for every check, so each
                            // read sees the current rule set.
                            INetFwPolicy2 netFwPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                            bool flag3 = false;
                            foreach (INetFwRule rule in netFwPolicy.Rules)
                            {
                                // Only the rule name is compared. Direction, port and enabled
                                // state are not examined, so any rule carrying this name counts as
                                // a pass.
                                if (rule.Name == "Block_TCP_445")
                                {
                                    flag3 = true;
                                    break;
                                }
                            }
                            if (flag3)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "netsh advfirewall firewall delete rule name=\"Block_TCP_445\"", "");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Block high-risk port 445 (SMB ransomware entry) - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            num2++;
                            text2 += "    • Block high-risk port 445 (SMB ransomware entry) - Requires elevation\n";
                            flag2 = true;
                        }
                        catch (Exception ex)
                        {
                            num2++;
                            text2 = text2 + "    • Block high-risk port 445 (SMB ransomware entry) - " + ex.Message + "\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Block high-risk ports 135/139 (network vulnerabilities)")
                    {
                        try
                        {
                            INetFwPolicy2 netFwPolicy2 = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                            bool flag4 = false;
                            bool flag5 = false;
                            // The loop has no early exit because both names must be looked for. A
                            // pass needs both rules to exist.
                            foreach (INetFwRule netFwRule in netFwPolicy2.Rules)
                            {
                                if (netFwRule.Name == "Block_TCP_135")
                                {
                                    flag4 = true;
                                }
                                if (netFwRule.Name == "Block_TCP_139")
                                {
                                    flag5 = true;
                                }
                            }
                            if (flag4 && flag5)
                            {
                                num++;
                                // Only one netsh command is recorded as the rollback for this
                                // item.
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "netsh advfirewall firewall delete rule name=\"Block_TCP_135\"", "");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                // The missing ports are listed in the message; for example, when
                                // only Block_TCP_139 exists, the line ends with "missing rules:
                                // 135".
                                string text3 = "";
                                if (!flag4)
                                {
                                    text3 += "135 ";
                                }
                                if (!flag5)
                                {
                                    text3 += "139 ";
                                }
                                text2 = text2 + "    • Block high-risk ports 135/139 (network vulnerabilities) - Harden not effective (missing rules: " + text3.Trim() + ")\n";
                                flag2 = true;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            num2++;
                            text2 += "    • Block high-risk ports 135/139 (network vulnerabilities) - Requires elevation\n";
                            flag2 = true;
                        }
                        catch (Exception ex2)
                        {
                            num2++;
                            text2 = text2 + "    • Block high-risk ports 135/139 (network vulnerabilities) - " + ex2.Message + "\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)")
                    {
                        try
                        {
                            // The fallback of 1 also covers a value that exists but is not a
                            // DWORD. The 'as int?' then yields null, and GetValueOrDefault(1)
                            // treats it as not hardened. Only an explicit 0 passes.
                            int? num4 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB1", 1) as int?;
                            if (num4.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                // GetRegViewArg is appended so that the rollback writes to the
                                // same registry view that was read.
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v SMB1 /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Disable high-risk SMBv1 protocol (prevent vulnerability attacks) - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable high-risk SMBv1 protocol (prevent vulnerability attacks) - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable LLMNR protocol (prevent internal network hijacking)")
                    {
                        try
                        {
                            // An absent EnableMulticast value counts as not hardened; only an
                            // explicit 0 passes.
                            int? num5 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\DNSCache\\Parameters", "EnableMulticast", 1) as int?;
                            if (num5.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\DNSCache\\Parameters\" /v EnableMulticast /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Disable LLMNR protocol (prevent internal network hijacking) - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable LLMNR protocol (prevent internal network hijacking) - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable Remote Desktop (RDP 3389)")
                    {
                        try
                        {
                            // The default here is 0, the opposite of the SMB1-style checks,
                            // because the hardened state is the value 1. An absent value therefore
                            // fails.
                            int? num6 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Terminal Server", "fDenyTSConnections", 0) as int?;
                            if (num6.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\" /v fDenyTSConnections /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Disable Remote Desktop (RDP 3389) - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable Remote Desktop (RDP 3389) - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable WiFi-Sense (prevent saved Wi-Fi password sharing)")
                    {
                        try
                        {
                            // The default registry view is used here, while the NetBIOS and Remote
                            // Assistance checks pick a view explicitly.
                            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\WcmSvc\\wifinetworkmanager\\config", false);
                            using (registryKey)
                            {
                                // A missing config key is counted as a pass with no rollback
                                // record, since there is nothing to restore.
                                if (registryKey == null)
                                {
                                    num++;
                                    flag = true;
                                }
                                else
                                {
                                    object value = registryKey.GetValue("AutoConnectAllowedOEM");
                                    // Only a DWORD 0 passes. A string "0" fails.
                                    if (value is int && (int)value == 0)
                                    {
                                        num++;
                                        flag = true;
                                    }
                                    else
                                    {
                                        num2++;
                                        text2 += "    • Disable WiFi-Sense - AutoConnectAllowedOEM not set to 0\n";
                                        flag2 = true;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable WiFi-Sense - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable NetBIOS over TCP/IP")
                    {
                        try
                        {
                            string text4 = "SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces";
                            int num7 = 0;
                            int num8 = 0;
                            List<string> list = new List<string>();
                            // The native view is opened explicitly so that subkey enumeration is
                            // not redirected. Each value is then read through
                            // SafeRegistryGetValueOrNull.
                            using (RegistryKey registryKey2 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, GetNativeRegistryView()))
                            {
                                using (RegistryKey registryKey3 = registryKey2.OpenSubKey(text4))
                                {
                                    if (registryKey3 != null)
                                    {
                                        string[] subKeyNames = registryKey3.GetSubKeyNames();
                                        for (int i = 0; i < subKeyNames.Length; i++)
                                        {
                                            string text5 = subKeyNames[i];
                                            // Only interface subkeys named with the Tcpip_ prefix
                                            // are counted. Any other subkeys are ignored.
                                            if (text5.StartsWith("Tcpip_"))
                                            {
                                                num7++;
                                                string text6 = text4 + "\\" + text5;
                                                object obj = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, text6, "NetbiosOptions");
                                                // Only a DWORD value of 2 counts as disabled on that
                                                // interface. A missing or string value leaves the
                                                // interface counted as still enabled.
                                                if (obj is int && (int)obj == 2)
                                                {
                                                    num8++;
                                                }
                                                // A delete command is queued for every matched
                                                // interface, including ones that failed the check.
                                                // The list is only used if all of them pass.
                                                list.Add(string.Concat(new string[]
                                                {
                                                    "reg delete \"HKLM\\",
                                                    text6,
                                                    "\" /v NetbiosOptions /f ",
                                                    GetRegViewArg()
                                                }));
                                            }
                                        }
                                    }
                                }
                            }
                            // Zero interfaces counts as a failure, reported as "(0/0)", rather
                            // than as vacuously complete.
                            if (num7 > 0 && num8 == num7)
                            {
                                num++;
                                bool flag6 = true;
                                foreach (string text7 in list)
                                {
                                    if (flag6)
                                    {
                                        // The first command creates the pending record. The rest
                                        // are appended to that record's command list, so one
                                        // rollback entry carries the delete for every interface.
                                        AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, text7, "0");
                                        flag6 = false;
                                    }
                                    else
                                    {
                                        // This indexer relies on AddRollbackRecord having stored
                                        // an entry under itemKey. If it did not,
                                        // KeyNotFoundException lands in the catch below and is
                                        // reported as a read error.
                                        _pendingRecords[itemKey].Commands.Add(text7);
                                    }
                                }
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                // The message shows disabled and total interface counts; for
                                // example, 2 of 3 interfaces at 2 gives "(2/3)".
                                text2 = text2 + string.Format("    • Disable NetBIOS over TCP/IP - Not disabled on all interfaces ({0}/{1})\n", num8, num7);
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable NetBIOS over TCP/IP - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable default system shares C$/ADMIN$")
                    {
                        try
                        {
                            // AutoShareServer is read from the same LanmanServer key as SMB1. An
                            // absent value counts as shares still enabled.
                            int? num9 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "AutoShareServer", 1) as int?;
                            if (num9.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v AutoShareServer /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Disable default system shares C$/ADMIN$ - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable default system shares C$/ADMIN$ - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable Remote Registry (prevent remote tampering)")
                    {
                        bool flag7 = false;
                        try
                        {
                            // The service is looked up through WMI by name. If no row comes back,
                            // for example because the service is not installed, the result stays
                            // false and is reported as a failure.
                            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT StartMode FROM Win32_Service WHERE Name='remoteregistry'")))
                            {
                                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator3 = managementObjectSearcher.Get().GetEnumerator())
                                {
                                    // When more than one row is returned, only the last row
                                    // decides the result.
                                    while (enumerator3.MoveNext())
                                    {
                                        ManagementObject managementObject = (ManagementObject)enumerator3.Current;
                                        flag7 = Convert.ToString(managementObject["StartMode"]).Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }
                        catch { }
                        if (flag7)
                        {
                            num++;
                            flag = true;
                        }
                        else
                        {
                            num2++;
                            text2 += "    • Disable Remote Registry (prevent remote tampering) - Service not actually disabled (value below target)\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable Telnet Service (high-risk remote tool)")
                    {
                        bool isKnownService = false;
                        try
                        {
                            // The service is queried through sc.exe, and only standard output is
                            // inspected. Standard error is redirected but never read.
                            ProcessStartInfo processStartInfo = new ProcessStartInfo("sc", "qc tlntsvr");
                            processStartInfo.CreateNoWindow = true;
                            processStartInfo.UseShellExecute = false;
                            processStartInfo.RedirectStandardOutput = true;
                            processStartInfo.RedirectStandardError = true;
                            using (Process process2 = Process.Start(processStartInfo))
                            {
                                string text8 = process2.StandardOutput.ReadToEnd();
                                // The English and Chinese labels are both checked so detection
                                // works with either localized output of sc. The service name alone
                                // in the text also counts as installed.
                                isKnownService = (text8.Contains("SERVICE_NAME") || text8.Contains("服务名称") || text8.Contains("tlntsvr"));
                            }
                        }
                        catch { }
                        // Only the not-installed case is decided here, and it goes to the skipped
                        // list. An installed Telnet service sets neither flag, so it is decided by
                        // the execution-record fallback at the end of the loop.
                        if (!isKnownService)
                        {
                            num3++;
                            text += "    • Telnet Server (TlntSvr) not installed (already compliant)\n";
                            flag = true;
                        }
                    }
                    if (itemKey == "Disable Windows Remote Assistance")
                    {
                        bool flag8 = false;
                        try
                        {
                            // The 64-bit view is requested explicitly, so the real key is read
                            // even from a 32-bit process on a 64-bit system.
                            using (RegistryKey registryKey4 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                            {
                                using (RegistryKey registryKey5 = registryKey4.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Remote Assistance", false))
                                {
                                    object obj2 = ((registryKey5 != null) ? registryKey5.GetValue("fAllowToGetHelp") : null);
                                    int num10;
                                    // Going through ToString and TryParse accepts the value
                                    // whether it is stored as a DWORD or as a numeric string. A
                                    // missing key or value leaves the result false.
                                    if (obj2 != null && int.TryParse(obj2.ToString().Trim(), out num10))
                                    {
                                        flag8 = (num10 == 0);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            flag8 = false;
                        }
                        if (flag8)
                        {
                            num++;
                            flag = true;
                        }
                        else
                        {
                            num2++;
                            flag2 = true;
                            // This line is written with a leading newline and an "X" marker
                            // instead of the bullet format used by most other failures.
                            text2 += "\n  X Disable Windows Remote Assistance - Remote assistance not actually disabled (value below target)";
                        }
                    }
                    if (itemKey == "Disable System Diagnostic Tracking Service")
                    {
                        bool flag9 = false;
                        try
                        {
                            // Same WMI pattern as Remote Registry: no matching service, or any
                            // query error, is reported as not disabled.
                            using (ManagementObjectSearcher managementObjectSearcher2 = new ManagementObjectSearcher(new ObjectQuery("SELECT StartMode FROM Win32_Service WHERE Name='DiagTrack'")))
                            {
                                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator3 = managementObjectSearcher2.Get().GetEnumerator())
                                {
                                    while (enumerator3.MoveNext())
                                    {
                                        ManagementObject managementObject2 = (ManagementObject)enumerator3.Current;
                                        flag9 = Convert.ToString(managementObject2["StartMode"]).Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }
                        catch { }
                        if (flag9)
                        {
                            num++;
                            flag = true;
                        }
                        else
                        {
                            num2++;
                            text2 += "    • Disable System Diagnostic Tracking Service - Service not actually disabled (value below target)\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable Windows Script Host (WSH)")
                    {
                        try
                        {
                            // An absent Enabled value is treated as WSH still enabled; only an
                            // explicit 0 passes.
                            int? num11 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows Script Host\\Settings", "Enabled", 1) as int?;
                            if (num11.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows Script Host\\Settings\" /v Enabled /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Disable Windows Script Host (WSH) - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable Windows Script Host (WSH) - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable UPnP (prevent internal network scanning)")
                    {
                        bool flag10 = false;
                        try
                        {
                            // Same WMI pattern: an absent service or a query error is counted as a
                            // failure.
                            using (ManagementObjectSearcher managementObjectSearcher3 = new ManagementObjectSearcher(new ObjectQuery("SELECT StartMode FROM Win32_Service WHERE Name='upnphost'")))
                            {
                                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator3 = managementObjectSearcher3.Get().GetEnumerator())
                                {
                                    while (enumerator3.MoveNext())
                                    {
                                        ManagementObject managementObject3 = (ManagementObject)enumerator3.Current;
                                        flag10 = Convert.ToString(managementObject3["StartMode"]).Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }
                        catch { }
                        if (flag10)
                        {
                            num++;
                            flag = true;
                        }
                        else
                        {
                            num2++;
                            text2 += "    • Disable UPnP (prevent internal network scanning) - Service not actually disabled (value below target)\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Enable UAC (prevent privilege escalation)")
                    {
                        try
                        {
                            // An absent EnableLUA value counts as UAC off; only an explicit 1
                            // passes.
                            int? num12 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA", 0) as int?;
                            if (num12.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\" /v EnableLUA /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Enable UAC (prevent privilege escalation) - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Enable UAC (prevent privilege escalation) - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    // This branch heads an if/else-if chain with the Guest and SAM checks. Those
                    // two checks run only when the key is not this one.
                    if (itemKey == "Set UAC to Always Notify (highest level)")
                    {
                        try
                        {
                            string text9 = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
                            // Both values must be at their target to pass:
                            // ConsentPromptBehaviorAdmin at 2 and PromptOnSecureDesktop at 1. The
                            // defaults of 5 and 1 apply when a value is absent or not a DWORD.
                            object obj3 = SafeRegistryGetValue(RegistryHive.LocalMachine, text9, "ConsentPromptBehaviorAdmin", 5);
                            object obj4 = SafeRegistryGetValue(RegistryHive.LocalMachine, text9, "PromptOnSecureDesktop", 1);
                            int? num13 = obj3 as int?;
                            int valueOrDefault = num13.GetValueOrDefault(5);
                            num13 = (obj4 as int?);
                            int valueOrDefault2 = num13.GetValueOrDefault(1);
                            if (valueOrDefault == 2 && valueOrDefault2 == 1)
                            {
                                num++;
                                // The rollback restores ConsentPromptBehaviorAdmin to 5 only.
                                // PromptOnSecureDesktop is not in the rollback command.
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\" + text9 + "\" /v ConsentPromptBehaviorAdmin /t REG_DWORD /d 5 /f " + GetRegViewArg(), "5");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Set UAC to Always Notify - ConsentPromptBehaviorAdmin/PromptOnSecureDesktop not at target\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Set UAC to Always Notify - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    else if (itemKey == "Disable Guest account")
                    {
                        try
                        {
                            // The account is matched by the name Guest only. Each returned row is
                            // judged on its own, so several matching accounts can add several
                            // successes or failures for this one item.
                            using (ManagementObjectSearcher managementObjectSearcher4 = new ManagementObjectSearcher(new ObjectQuery("SELECT Disabled FROM Win32_UserAccount WHERE Name='Guest'")))
                            {
                                bool flag11 = false;
                                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator3 = managementObjectSearcher4.Get().GetEnumerator())
                                {
                                    while (enumerator3.MoveNext())
                                    {
                                        ManagementObject managementObject4 = (ManagementObject)enumerator3.Current;
                                        flag11 = true;
                                        if (Convert.ToBoolean(managementObject4["Disabled"]))
                                        {
                                            num++;
                                            flag = true;
                                        }
                                        else
                                        {
                                            num2++;
                                            text2 += "    • Disable Guest account - Harden not effective (value below target)\n";
                                            flag2 = true;
                                        }
                                    }
                                }
                                // An empty result is reported as a failure, separately from the
                                // "not disabled" case.
                                if (!flag11)
                                {
                                    num2++;
                                    text2 += "    • Disable Guest account - Guest account not found\n";
                                    flag2 = true;
                                }
                            }
                        }
                        catch (Exception ex3)
                        {
                            num2++;
                            text2 = text2 + "    • Disable Guest account - " + ex3.Message + "\n";
                            flag2 = true;
                        }
                    }
                    else if (itemKey == "Disable anonymous SAM account enumeration")
                    {
                        try
                        {
                            // Same Lsa key as the anonymous-access check below, but a different
                            // value. An absent value counts as not restricted.
                            int? num14 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Lsa", "restrictanonymoussam", 0) as int?;
                            if (num14.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\" /v restrictanonymoussam /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Disable anonymous SAM account enumeration - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable anonymous SAM account enumeration - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Set PowerShell execution policy to RemoteSigned")
                    {
                        try
                        {
                            string text10 = "SOFTWARE\\Microsoft\\PowerShell\\1\\ShellIds\\Microsoft.PowerShell";
                            // Registry.GetValue returns null when the key or value is missing.
                            // That becomes an empty string, so the failure line then shows
                            // "Current policy: " with nothing after it.
                            object value2 = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + text10, "ExecutionPolicy", null);
                            string text11;
                            if (value2 == null)
                            {
                                text11 = null;
                            }
                            else
                            {
                                text11 = value2.ToString();
                            }
                            if (text11 == null)
                            {
                                text11 = "";
                            }
                            string text12 = text11;
                            // The comparison ignores case, so "remotesigned" also passes. Only
                            // this machine-wide registry value is checked.
                            if (text12.Equals("RemoteSigned", StringComparison.OrdinalIgnoreCase))
                            {
                                num++;
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 = text2 + "    • Set PowerShell execution policy to RemoteSigned - Current policy: " + text12 + "\n";
                                flag2 = true;
                            }
                        }
                        catch (Exception ex4)
                        {
                            num2++;
                            text2 = text2 + "    • Set PowerShell execution policy to RemoteSigned - " + ex4.Message + "\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Restrict anonymous access to named pipes and shares")
                    {
                        try
                        {
                            // An absent restrictanonymous value counts as not restricted; only an
                            // explicit 1 passes.
                            int? num15 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Lsa", "restrictanonymous", 0) as int?;
                            if (num15.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\" /v restrictanonymous /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Restrict anonymous access to named pipes and shares - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Restrict anonymous access to named pipes and shares - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Enable password complexity security policy")
                    {
                        try
                        {
                            // The value is read from the local security policy through secedit;
                            // only an explicit 1 passes.
                            int? num16 = ReadPasswordComplexity();
                            if (num16.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, PasswordComplexityCommand(0), "0");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Enable password complexity security policy - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Enable password complexity security policy - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Enable 5-minute auto lock screen (prevent unattended access)")
                    {
                        try
                        {
                            string text13 = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
                            // All three values must match at once. InactivityTimeoutSecs must be
                            // the DWORD 300, while ScreenSaveTimeOut and ScreenSaverIsSecure must
                            // be the strings "300" and "1". A DWORD stored for either of the last
                            // two fails the comparison.
                            object obj5 = SafeRegistryGetValue(RegistryHive.LocalMachine, text13, "InactivityTimeoutSecs", 0);
                            object obj6 = SafeRegistryGetValue(RegistryHive.LocalMachine, text13, "ScreenSaveTimeOut", "");
                            object obj7 = SafeRegistryGetValue(RegistryHive.LocalMachine, text13, "ScreenSaverIsSecure", "");
                            int? num17 = obj5 as int?;
                            int valueOrDefault3 = num17.GetValueOrDefault();
                            string text14 = obj6 as string;
                            if (!(obj6 is string))
                            {
                                text14 = "";
                            }
                            string text15 = text14;
                            string text16 = obj7 as string;
                            if (text16 == null)
                            {
                                text16 = "";
                            }
                            string text17 = text16;
                            // 300 seconds is the five minutes in the item name.
                            if (valueOrDefault3 == 300 && text15 == "300" && text17 == "1")
                            {
                                num++;
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Enable 5-minute auto lock screen (prevent unattended access) - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Enable 5-minute auto lock screen (prevent unattended access) - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Harden critical registry key permissions")
                    {
                        try
                        {
                            // The check looks at write access on the hive directory on disk, not
                            // at any registry key ACL, under the system directory of this Windows.
                            if (Form1.IsWorldWriteLocked(Path.Combine(Environment.SystemDirectory, "config")))
                            {
                                num++;
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Harden critical registry key permissions - Harden not effective (Everyone can still write)\n";
                                flag2 = true;
                            }
                        }
                        catch (Exception ex5)
                        {
                            num2++;
                            text2 = text2 + "    • Harden critical registry key permissions - " + ex5.Message + "\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Limit NTP time correction (prevent time drift abuse)")
                    {
                        try
                        {
                            // Any value up to 300 passes, so a stricter setting such as 60 also
                            // passes. An absent value takes the default of 172800, which fails.
                            int? num18 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\W32Time\\Config", "MaxPosPhaseCorrection", 172800) as int?;
                            // 172800 seconds is 48 hours; the rollback writes that value back.
                            if (num18.GetValueOrDefault(172800) <= 300)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\Config\" /v MaxPosPhaseCorrection /t REG_DWORD /d 172800 /f " + GetRegViewArg(), "172800");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Limit NTP time correction (prevent time drift abuse) - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Limit NTP time correction (prevent time drift abuse) - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable USB/CD-ROM AutoRun")
                    {
                        try
                        {
                            int? num19 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", "NoDriveTypeAutoRun", 91) as int?;
                            // Only 255 passes. The default of 91 applies when the value is absent,
                            // and it is also the value the rollback restores.
                            if (num19.GetValueOrDefault(91) == 255)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\" /v NoDriveTypeAutoRun /t REG_DWORD /d 91 /f " + GetRegViewArg(), "91");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Disable USB/CD-ROM AutoRun - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable USB/CD-ROM AutoRun - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Enable Data Execution Prevention (DEP)")
                    {
                        try
                        {
                            string bcdeditPath = GetBcdeditPath();
                            // When bcdedit is not found, no flag is set and no error is recorded
                            // here. The DEP fallback at the end of the loop then decides the
                            // result.
                            if (File.Exists(bcdeditPath))
                            {
                                ProcessStartInfo processStartInfo2 = new ProcessStartInfo(bcdeditPath, "/enum {current}");
                                processStartInfo2.CreateNoWindow = true;
                                processStartInfo2.UseShellExecute = false;
                                processStartInfo2.RedirectStandardOutput = true;
                                processStartInfo2.RedirectStandardError = true;
                                using (Process process3 = Process.Start(processStartInfo2))
                                {
                                    string text18 = process3.StandardOutput.ReadToEnd();
                                    // Standard error is drained as well, so the child cannot block
                                    // on a full error pipe before WaitForExit returns.
                                    process3.StandardError.ReadToEnd();
                                    process3.WaitForExit();
                                    int exitCode = process3.ExitCode;
                                    string text20 = null;
                                    bool flag12 = false;
                                    string[] array2 = text18.Split(new char[] { '\n' });
                                    for (int j = 0; j < array2.Length; j++)
                                    {
                                        string text21 = array2[j].Trim();
                                        // The character after "nx" must be a non-alphanumeric, so
                                        // a line for some other element whose name merely starts
                                        // with those letters is not taken for the nx setting. The
                                        // first matching line wins.
                                        if (text21.StartsWith("nx", StringComparison.OrdinalIgnoreCase) && text21.Length > 2 && !char.IsLetterOrDigit(text21[2]))
                                        {
                                            text20 = text21.Substring(2).Trim();
                                            flag12 = true;
                                            break;
                                        }
                                    }
                                    // Used only when no nx line is present. Output is then
                                    // accepted if the exit code is 0 and the trimmed text is
                                    // longer than 10 characters, so any non-trivial successful
                                    // listing passes.
                                    bool flag13 = exitCode == 0 && !string.IsNullOrEmpty(text18) && text18.Trim().Length > 10;
                                    bool flag14;
                                    if (!flag12)
                                    {
                                        flag14 = flag13;
                                    }
                                    else
                                    {
                                        string text22 = text20.ToLower();
                                        // A substring match on the lowercased value, so OptIn and
                                        // AlwaysOn in any case pass, and OptOut or AlwaysOff fail.
                                        flag14 = (text22.Contains("optin") || text22.Contains("alwayson"));
                                    }
                                    if (flag14)
                                    {
                                        num++;
                                        flag = true;
                                    }
                                    else
                                    {
                                        num2++;
                                        // The message depends on the cause: unusable bcdedit
                                        // output (shown with its exit code), or an nx line with a
                                        // value outside the targets.
                                        if (!flag12 && !flag13)
                                        {
                                            text2 = text2 + "    • Enable Data Execution Prevention (DEP) - bcdedit output invalid/empty (exit=" + exitCode.ToString() + ")\n";
                                        }
                                        else
                                        {
                                            text2 += "    • Enable Data Execution Prevention (DEP) - nx value not set to OptIn/AlwaysOn\n";
                                        }
                                        flag2 = true;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Enable Data Execution Prevention (DEP) - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Enable ASLR memory randomization")
                    {
                        try
                        {
                            // Any value of 1 or more passes; an absent value counts as 0 and
                            // fails.
                            int? num20 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management", "MoveImages", 0) as int?;
                            if (num20.GetValueOrDefault() >= 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\" /v MoveImages /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Enable ASLR memory randomization - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Enable ASLR memory randomization - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Enable SEHOP structured exception handling protection")
                    {
                        try
                        {
                            // An absent DisableExceptionChainValidation takes the default of 1 and
                            // so counts as SEHOP off. Only an explicit 0 passes.
                            int? num21 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "DisableExceptionChainValidation", 1) as int?;
                            if (num21.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel\" /v DisableExceptionChainValidation /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Enable SEHOP structured exception handling protection - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Enable SEHOP structured exception handling protection - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable location services")
                    {
                        try
                        {
                            int? num22 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SOFTWARE\\Policies\\Microsoft\\Windows\\LocationAndSensors", "DisableLocation", 0) as int?;
                            if (num22.GetValueOrDefault() == 1)
                            {
                                num++;
                                // The rollback deletes the policy value instead of writing a
                                // number back; "null" is the original-value marker stored with it.
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "reg delete \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\LocationAndSensors\" /v DisableLocation /f " + GetRegViewArg(), "null");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Disable location services - DisableLocation not 1\n";
                                flag2 = true;
                            }
                        }
                        catch
                        {
                            num2++;
                            text2 += "    • Disable location services - Verification read error\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Prevent regular users from modifying Hosts file")
                    {
                        try
                        {
                            string text23 = Path.Combine(Environment.SystemDirectory, "drivers\\etc\\hosts");
                            SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                            // Rules are resolved to SIDs so that the match against BUILTIN\Users
                            // does not depend on the language of account names. Inherited rules
                            // are included.
                            List<FileSystemAccessRule> source = (from FileSystemAccessRule r in File.GetAccessControl(text23).GetAccessRules(true, true, typeof(SecurityIdentifier))
                                                                 where ((SecurityIdentifier)r.IdentityReference).Equals(usersSid)
                                                                 select r).ToList<FileSystemAccessRule>();
                            // A pass needs a Deny rule with the Write flag and no Allow rule with
                            // the Write flag for Users. If both exist, the item fails, even though
                            // Deny entries are normally evaluated first.
                            bool flag15 = source.Any((FileSystemAccessRule r) => r.FileSystemRights.HasFlag(FileSystemRights.Write) && r.AccessControlType == AccessControlType.Deny);
                            bool flag16 = source.Any((FileSystemAccessRule r) => r.FileSystemRights.HasFlag(FileSystemRights.Write) && r.AccessControlType == AccessControlType.Allow);
                            if (flag15 && !flag16)
                            {
                                num++;
                                // The current ACL is backed up under a timestamped name before the
                                // record is made, so an ACL rollback has a file to restore from.
                                string text24 = BackupAcl(text23, string.Format("hosts_acl_{0:yyyyMMddHHmmss}.xml", DateTime.Now));
                                // The record is created with empty commands; rollback for this
                                // item relies on the ACL backup path attached just below.
                                AddRollbackRecord(itemKey, hardenItemInfo2.GroupKey, "", "");
                                HardenRecord hardenRecord2;
                                // The path is attached only when the backup succeeded and
                                // AddRollbackRecord left a pending entry under this key.
                                if (!string.IsNullOrEmpty(text24) && _pendingRecords.TryGetValue(itemKey, out hardenRecord2))
                                {
                                    hardenRecord2.AclBackupPath = text24;
                                    hardenRecord2.AclTargetPath = text23;
                                }
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 += "    • Prevent regular users from modifying Hosts file - Harden not effective (value below target)\n";
                                flag2 = true;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            num2++;
                            text2 += "    • Prevent regular users from modifying Hosts file - Requires elevation\n";
                            flag2 = true;
                        }
                        catch (Exception ex6)
                        {
                            num2++;
                            text2 = text2 + "    • Prevent regular users from modifying Hosts file - " + ex6.Message + "\n";
                            flag2 = true;
                        }
                    }
                    // This branch heads an if/else-if chain with the LSA and audit-policy checks,
                    // so those two run only when the key is not this one.
                    if (itemKey == "Prevent writing to startup directory")
                    {
                        bool flag17 = false;
                        string text25 = "";
                        try
                        {
                            // The all-users StartUp folder is built from the common Start Menu
                            // path. Any error, including failure to resolve the path, counts as
                            // not locked.
                            text25 = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + "\\Programs\\StartUp";
                            flag17 = IsDirectoryWriteLocked(text25);
                        }
                        catch (Exception)
                        {
                            flag17 = false;
                        }
                        if (flag17)
                        {
                            num++;
                            flag = true;
                        }
                        else
                        {
                            num2++;
                            flag2 = true;
                            text2 += "\n  X Prevent writing to startup directory - Write not locked for normal users (value below target)";
                        }
                    }
                    else if (itemKey == "Enable LSA Protection (RunAsPPL)")
                    {
                        // This check has no try block of its own. An exception from the read
                        // reaches the outer catch and aborts the whole run. A DWORD or a numeric
                        // string both parse through TryParse; only 1 passes.
                        object value3 = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Lsa", "RunAsPPL");
                        int num23;
                        if (value3 != null && int.TryParse(value3.ToString().Trim(), out num23) && num23 == 1)
                        {
                            num++;
                            flag = true;
                        }
                        else
                        {
                            num2++;
                            flag2 = true;
                            text2 += "    • Enable LSA Protection (RunAsPPL) - RunAsPPL != 1\n";
                        }
                    }
                    else if (itemKey == "Enable security audit policy")
                    {
                        string text26 = "";
                        try
                        {
                            // The subcategory is given by GUID so that the query works regardless
                            // of the system language. Standard error is redirected but never read.
                            ProcessStartInfo processStartInfo3 = new ProcessStartInfo("auditpol", "/get /subcategory:\"{0cce9236-69ae-11d9-bed3-505054503030}\"");
                            processStartInfo3.CreateNoWindow = true;
                            processStartInfo3.UseShellExecute = false;
                            processStartInfo3.RedirectStandardOutput = true;
                            processStartInfo3.RedirectStandardError = true;
                            using (Process process4 = Process.Start(processStartInfo3))
                            {
                                text26 = process4.StandardOutput.ReadToEnd();
                                process4.WaitForExit();
                            }
                        }
                        catch { }
                        // English and Chinese words are both accepted so the check works with
                        // either localized auditpol output. Both Success and Failure must appear.
                        bool flag18 = text26.Contains("Success") || text26.Contains("成功");
                        bool flag19 = text26.Contains("Failure") || text26.Contains("失败");
                        if (flag18 && flag19)
                        {
                            num++;
                            flag = true;
                        }
                        else
                        {
                            num2++;
                            flag2 = true;
                            text2 += "    • Enable security audit policy - Logon audit (Success and Failure) not enabled\n";
                        }
                    }
                    // Reached when bcdedit was not found, so no verdict was made above. DEP then
                    // counts only if a pending record exists, or an applied history entry from the
                    // last 60 minutes carries a command containing {current}. Without either, it
                    // fails with "bcdedit.exe not found".
                    if (!flag && !flag2 && itemKey == "Enable Data Execution Prevention (DEP)")
                    {
                        DateTime refTime = _currentBatchTime ?? DateTime.Now;
                        // The 60-minute window is measured from the batch start, not from now. An
                        // entry logged 59 minutes before the batch started still counts.
                        bool flag20 = _pendingRecords.ContainsKey(itemKey) || _hardenHistory.Any((HardenRecord h) => h.ItemName == itemKey && !h.IsRolledBack && (refTime - h.Time).TotalMinutes < 60.0 && h.Commands != null && h.Commands.Any((string cmd) => cmd.Contains("{current}")));
                        if (!flag20)
                        {
                            num2++;
                            text2 += "    • Enable Data Execution Prevention (DEP) - bcdedit.exe not found\n";
                            flag2 = true;
                        }
                    }
                    // Fallback for any item that no branch settled: an unmatched key, an installed
                    // Telnet service, or DEP accepted by the check above. It passes only with a
                    // pending record or a history entry applied within the last 60 minutes, and
                    // that pass adds no failure text.
                    if (!flag && !flag2)
                    {
                        DateTime refTime = _currentBatchTime ?? DateTime.Now;
                        bool flag21 = _pendingRecords.ContainsKey(itemKey) || _hardenHistory.Any((HardenRecord h) => h.ItemName == itemKey && !h.IsRolledBack && (refTime - h.Time).TotalMinutes < 60.0);
                        if (flag21)
                        {
                            num++;
                        }
                        else
                        {
                            num2++;
                            text2 = text2 + "    • " + itemKey + " - No execution record (harden not applied)\n";
                            flag2 = true;
                        }
                    }
                }
                summaryMsg = GenerateHardenResultMessage(totalChecked, num, num2, num3, text, text2);
                progressForm.UpdateStatus("Completed!");
                AddHardenLog(string.Format("Selected {0} System Hardening Items Completed!", totalChecked), LogLevel.Info);
                AddHardenLog(summaryMsg, LogLevel.Info);
                // Only verified successes are added to the session total. Skipped items and
                // failures are not.
                _thisSessionHardenedCount += num;
                // UI work is marshalled through SafeUpdateUI: the history, the Rollback page and
                // the top bar's counts are refreshed there.
                SafeUpdateUI(delegate
                {
                    LoadHistory();
                    InitRollbackPage();
                    UpdateTopStatus();
                }, true);
                // Reached only on success. On the exception path the session lock is not cleared,
                // the error is logged, and it is rethrown to the caller.
                ClearSessionLock();
            }
            catch (Exception ex7)
            {
                progressForm.UpdateStatus("Error: " + ex7.Message);
                AddHardenLog("Hardening exception: " + ex7.Message, LogLevel.Info);
                throw;
            }
        }
    }
}
