/*
 * Applies a batch of selected hardening items, then checks item by item whether the machine
 * actually reached each target state, and builds a summary message from the results. Each item
 * first runs through ExecuteSingleHardenItem. The collected _pendingRecords are then moved into
 * _hardenHistory, and the history is trimmed and saved. Verification starts only after that, so it
 * reads the live system after every change has been made. Verification reads registry values,
 * firewall rules, WMI service and account data, file ACLs, and the output of sc, bcdedit and
 * auditpol, and it may add a fresh rollback record to _pendingRecords for a passing item. Items
 * that no branch settles are judged by whether an execution record exists, and the resulting
 * counts feed GenerateHardenResultMessage, the session total and the UI refresh.
 */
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
        /// Runs and then verifies the items in itemsToExecute, in list order. completedItems is
        /// shared by reference with ExecuteSingleHardenItem, so the progress count grows across
        /// calls and the caller sees the final value. summaryMsg is assigned only when the whole
        /// run finishes without an exception. totalChecked is used only in the summary and log
        /// text, so it can differ from itemsToExecute.Count without changing any check. Any
        /// exception is reported to the progress form and the log, then rethrown to the caller.
        /// </summary>
        private void ApplySelectedHardenItems(List<HardenItemInfo> itemsToExecute, int totalChecked, ProgressForm progressForm, ref int completedItems, int totalItems, ref string summaryMsg)
        {
            try
            {
                progressForm.UpdateStatus("Starting hardening...");
                AddHardenLog("Starting to apply [Selected Items System Hardening]...", LogLevel.Info);
                // _currentBatchTime marks the start of the batch. The fallback checks near the end
                // measure the age of history records from it, so it must be set before any item
                // executes.
                _currentBatchTime = DateTime.Now;
                // Reset here so that nothing left over from an earlier batch, such as the
                // verification records of the last run, is attributed to this one.
                _actuallyChanged.Clear();
                // _pendingRecords collects rollback records while items run. Clearing it first
                // means the records moved into history below belong only to this batch.
                _pendingRecords.Clear();
                foreach (HardenItemInfo hardenItemInfo in itemsToExecute)
                {
                    // Items execute in list order. Each call may add records to _pendingRecords
                    // and advances completedItems, which drives the progress form against
                    // totalItems.
                    ExecuteSingleHardenItem(hardenItemInfo.GroupKey, hardenItemInfo.ItemKey, progressForm, ref completedItems, totalItems);
                }
                // Records gathered during execution become history here, before verification
                // starts. This lets the history-based fallback near the end still find them after
                // _pendingRecords is emptied on the next step.
                foreach (HardenRecord hardenRecord in _pendingRecords.Values)
                {
                    _hardenHistory.Add(hardenRecord);
                }
                // After this clear, _pendingRecords holds only what verification itself adds. A
                // ContainsKey hit in the fallback checks therefore means a record written during
                // this verification pass.
                _pendingRecords.Clear();
                SavePendingSessionToDisk();
                // New records are appended, so the oldest sit at index 0, and removing from the
                // front keeps the newest entries. For example, with a limit of 100 and 103
                // entries, the loop runs three times and drops the three oldest.
                while (_hardenHistory.Count > MAX_LOG_ENTRIES)
                {
                    _hardenHistory.RemoveAt(0);
                }
                // The save happens after the trim, so at most MAX_LOG_ENTRIES records are written
                // by this run.
                SaveHistory();
                // num counts items verified as applied, num2 counts items that failed
                // verification, and num3 counts items found already compliant with nothing to
                // change. text collects the lines for num3 and text2 collects the failure lines.
                // All five values go to GenerateHardenResultMessage at the end.
                int num = 0;
                int num2 = 0;
                int num3 = 0;
                string text = "";
                string text2 = "";
                // Verification walks the same list again in the same order, after every item has
                // run. An item's check therefore also sees changes made by items later in the
                // list.
                foreach (HardenItemInfo hardenItemInfo in itemsToExecute)
                {
                    string itemKey = hardenItemInfo.ItemKey;
                    // flag marks an item settled as passed or compliant, and flag2 marks an item
                    // settled as failed. An item left with both false falls through to the
                    // execution-record checks after the branches.
                    bool flag = false;
                    bool flag2 = false;
                    // Each branch compares the item key with an exact literal using ordinal,
                    // case-sensitive equality. A key with different wording matches no branch and
                    // is judged only by the execution-record fallback.
                    if (itemKey == "Block high-risk port 445 (SMB ransomware entry)")
                    {
                        try
                        {
                            // The firewall policy is reached through the HNetCfg.FwPolicy2 COM
                            // object. The check only looks for a rule by its name; the rule's
                            // direction, port, profile and enabled state are not examined.
                            INetFwPolicy2 netFwPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                            bool ruleFound = false;
                            // Rule names are matched exactly and case-sensitively, and the loop
                            // stops at the first hit.
                            foreach (INetFwRule rule in netFwPolicy.Rules)
                            {
                                if (rule.Name == "Block_TCP_445")
                                {
                                    ruleFound = true;
                                    break;
                                }
                            }
                            // On a pass, a rollback record holding the netsh command that deletes
                            // this rule by name is added to _pendingRecords, with an empty
                            // previous value.
                            if (ruleFound)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "netsh advfirewall firewall delete rule name=\"Block_TCP_445\"", "");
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
                            INetFwPolicy2 netFwPolicy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                            bool found135 = false;
                            bool found139 = false;
                            // Unlike the 445 loop, this one does not stop early, because both
                            // names must be searched for across the whole rule list.
                            foreach (INetFwRule netFwRule in netFwPolicy.Rules)
                            {
                                if (netFwRule.Name == "Block_TCP_135")
                                {
                                    found135 = true;
                                }
                                if (netFwRule.Name == "Block_TCP_139")
                                {
                                    found139 = true;
                                }
                            }
                            // Both rules must exist. With only Block_TCP_135 present, missingPorts
                            // becomes "139 ", and Trim turns the message into "missing rules:
                            // 139". With neither present it reads "135 139".
                            if (found135 && found139)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "netsh advfirewall firewall delete rule name=\"Block_TCP_135\"", "");
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                string missingPorts = "";
                                if (!found135)
                                {
                                    missingPorts += "135 ";
                                }
                                if (!found139)
                                {
                                    missingPorts += "139 ";
                                }
                                text2 = text2 + "    • Block high-risk ports 135/139 (network vulnerabilities) - Harden not effective (missing rules: " + missingPorts.Trim() + ")\n";
                                flag2 = true;
                            }
                        }
                        catch (UnauthorizedAccessException)
                        {
                            num2++;
                            text2 += "    • Block high-risk ports 135/139 (network vulnerabilities) - Requires elevation\n";
                            flag2 = true;
                        }
                        catch (Exception ex)
                        {
                            num2++;
                            text2 = text2 + "    • Block high-risk ports 135/139 (network vulnerabilities) - " + ex.Message + "\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)")
                    {
                        try
                        {
                            // The as int? cast yields null for anything that is not a boxed int,
                            // such as a REG_SZ "0". GetValueOrDefault(1) then turns that null into
                            // 1, so a string value fails the check just as a missing one does.
                            // Only an int 0 passes.
                            int? smb1 = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "SMB1", 1) as int?;
                            if (smb1.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                // The rollback command writes SMB1 back to 1 in the registry view
                                // chosen by GetRegViewArg, and "1" is recorded as the previous
                                // value.
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v SMB1 /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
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
                            // This follows the SMB1 pattern: only an int 0 for EnableMulticast
                            // passes, and missing or non-int values fall back to 1 and fail.
                            // Rollback writes 1.
                            int? enableMulticast = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\DNSCache\\Parameters", "EnableMulticast", 1) as int?;
                            if (enableMulticast.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\DNSCache\\Parameters\" /v EnableMulticast /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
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
                            int? denyTsConnections = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Terminal Server", "fDenyTSConnections", 0) as int?;
                            // Here the polarity is reversed: fDenyTSConnections must be an int 1,
                            // and a missing value falls back to 0 and fails. Rollback writes 0.
                            if (denyTsConnections.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\" /v fDenyTSConnections /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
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
                            // OpenSubKey returns null when the key does not exist, and a using
                            // block accepts a null reference without error. A missing config key
                            // counts as a pass with no rollback record.
                            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\WcmSvc\\wifinetworkmanager\\config", false);
                            using (registryKey)
                            {
                                if (registryKey == null)
                                {
                                    num++;
                                    flag = true;
                                }
                                else
                                {
                                    object value = registryKey.GetValue("AutoConnectAllowedOEM");
                                    // When the key exists, AutoConnectAllowedOEM must be a boxed
                                    // int equal to 0. A missing value, or a value of another type
                                    // such as a string "0", fails. Neither outcome adds a rollback
                                    // record.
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
                            // Each subkey whose name starts with Tcpip_ is counted as one
                            // interface. The item passes only when every such interface has
                            // NetbiosOptions set to an int 2.
                            string netbtPath = "SYSTEM\\CurrentControlSet\\Services\\NetBT\\Parameters\\Interfaces";
                            int interfaceCount = 0;
                            int disabledCount = 0;
                            List<string> rollbackCommands = new List<string>();
                            // The interface list is enumerated in the registry view returned by
                            // GetNativeRegistryView, while each value is read back through
                            // SafeRegistryGetValueOrNull.
                            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, GetNativeRegistryView()))
                            {
                                using (RegistryKey interfacesKey = baseKey.OpenSubKey(netbtPath))
                                {
                                    // If the Interfaces key is missing, interfaceCount stays 0,
                                    // and the check below fails with the message "(0/0)".
                                    if (interfacesKey != null)
                                    {
                                        string[] subKeyNames = interfacesKey.GetSubKeyNames();
                                        for (int i = 0; i < subKeyNames.Length; i++)
                                        {
                                            string subKeyName = subKeyNames[i];
                                            if (subKeyName.StartsWith("Tcpip_"))
                                            {
                                                interfaceCount++;
                                                string subPath = netbtPath + "\\" + subKeyName;
                                                // A null, a non-int or any number other than 2
                                                // leaves the interface counted but not disabled.
                                                object netbiosOptions = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, subPath, "NetbiosOptions");
                                                if (netbiosOptions is int && (int)netbiosOptions == 2)
                                                {
                                                    disabledCount++;
                                                }
                                                // A delete command is gathered for every Tcpip_
                                                // interface, not only the disabled ones. The list is
                                                // used only when all interfaces passed, so in that
                                                // case the two sets coincide.
                                                rollbackCommands.Add(string.Concat(new string[]
                                                {
                                                    "reg delete \"HKLM\\",
                                                    subPath,
                                                    "\" /v NetbiosOptions /f ",
                                                    GetRegViewArg()
                                                }));
                                            }
                                        }
                                    }
                                }
                            }
                            // Example: three interfaces with two set to 2 gives 2 of 3 and fails
                            // with "(2/3)", while three of three passes. Zero interfaces always
                            // fails, because interfaceCount > 0 is required.
                            if (interfaceCount > 0 && disabledCount == interfaceCount)
                            {
                                num++;
                                // The first command creates the item's rollback record through
                                // AddRollbackRecord, with "0" as the recorded value. The remaining
                                // commands are appended to that record's Commands list. This
                                // relies on AddRollbackRecord having stored a record under
                                // itemKey; if it had not, the indexer would throw and the catch
                                // would report a read error.
                                bool isFirst = true;
                                foreach (string rollbackCommand in rollbackCommands)
                                {
                                    if (isFirst)
                                    {
                                        AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, rollbackCommand, "0");
                                        isFirst = false;
                                    }
                                    else
                                    {
                                        _pendingRecords[itemKey].Commands.Add(rollbackCommand);
                                    }
                                }
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                // The counts are inserted in disabled/total order, so two of three
                                // disabled reads "(2/3)".
                                text2 = text2 + string.Format("    • Disable NetBIOS over TCP/IP - Not disabled on all interfaces ({0}/{1})\n", disabledCount, interfaceCount);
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
                            // AutoShareServer must be an int 0. A missing or non-int value falls
                            // back to 1 and fails, and rollback writes 1.
                            int? autoShareServer = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters", "AutoShareServer", 1) as int?;
                            if (autoShareServer.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\LanmanServer\\Parameters\" /v AutoShareServer /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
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
                        // The flag starts false, so a missing service, an empty WMI result or a
                        // swallowed query error all count as not disabled.
                        bool remoteRegistryDisabled = false;
                        try
                        {
                            // The WMI query selects the service by its name. If several rows came
                            // back, the last row's StartMode would decide the outcome.
                            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT StartMode FROM Win32_Service WHERE Name='remoteregistry'")))
                            {
                                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectSearcher.Get().GetEnumerator())
                                {
                                    while (enumerator.MoveNext())
                                    {
                                        ManagementObject managementObject = (ManagementObject)enumerator.Current;
                                        // Convert.ToString returns an empty string for a null
                                        // property, so a missing StartMode compares unequal and
                                        // fails. The comparison with Disabled ignores case.
                                        remoteRegistryDisabled = Convert.ToString(managementObject["StartMode"]).Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }
                        catch { }
                        // None of the WMI service checks adds a rollback record, so a pass here
                        // leaves nothing new in _pendingRecords.
                        if (remoteRegistryDisabled)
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
                        // The flag starts false, so when sc cannot be started or its output lacks
                        // every marker, the Telnet service is treated as not installed.
                        bool isKnownService = false;
                        try
                        {
                            // sc qc runs without a window, and its output is captured instead of
                            // shown.
                            ProcessStartInfo processStartInfo = new ProcessStartInfo("sc", "qc tlntsvr");
                            processStartInfo.CreateNoWindow = true;
                            processStartInfo.UseShellExecute = false;
                            processStartInfo.RedirectStandardOutput = true;
                            processStartInfo.RedirectStandardError = true;
                            using (Process process = Process.Start(processStartInfo))
                            {
                                string scOutput = process.StandardOutput.ReadToEnd();
                                // These are plain ordinal substring tests. The service counts as
                                // present if the output contains the English SERVICE_NAME label,
                                // its Chinese-language counterpart, or the service name itself.
                                isKnownService = (scOutput.Contains("SERVICE_NAME") || scOutput.Contains("服务名称") || scOutput.Contains("tlntsvr"));
                            }
                        }
                        catch { }
                        // A missing Telnet service counts in num3 as already compliant and goes
                        // into text, not text2. When the service is present, neither flag is set,
                        // so the item is decided by the execution-record fallback below.
                        if (!isKnownService)
                        {
                            num3++;
                            text += "    • Telnet Server (TlntSvr) not installed (already compliant)\n";
                            flag = true;
                        }
                    }
                    if (itemKey == "Disable Windows Remote Assistance")
                    {
                        bool remoteAssistanceDisabled = false;
                        try
                        {
                            // This read opens the 64-bit registry view directly instead of going
                            // through SafeRegistryGetValue, and it opens the key read-only.
                            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                            {
                                using (RegistryKey remoteAssistanceKey = baseKey.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Remote Assistance", false))
                                {
                                    object allowToGetHelp = ((remoteAssistanceKey != null) ? remoteAssistanceKey.GetValue("fAllowToGetHelp") : null);
                                    int allowValue;
                                    // The value is converted with ToString and then parsed, so
                                    // either a DWORD 0 or a string "0" counts as disabled. A
                                    // missing key or value, or text that does not parse, leaves
                                    // the flag false and fails.
                                    if (allowToGetHelp != null && int.TryParse(allowToGetHelp.ToString().Trim(), out allowValue))
                                    {
                                        remoteAssistanceDisabled = (allowValue == 0);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            remoteAssistanceDisabled = false;
                        }
                        // A pass here adds no rollback record.
                        if (remoteAssistanceDisabled)
                        {
                            num++;
                            flag = true;
                        }
                        else
                        {
                            num2++;
                            flag2 = true;
                            text2 += "\n  X Disable Windows Remote Assistance - Remote assistance not actually disabled (value below target)";
                        }
                    }
                    if (itemKey == "Disable System Diagnostic Tracking Service")
                    {
                        bool diagTrackDisabled = false;
                        try
                        {
                            // This uses the same WMI pattern as Remote Registry, for the DiagTrack
                            // service. Only a StartMode of Disabled passes, and a service that
                            // does not exist fails.
                            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT StartMode FROM Win32_Service WHERE Name='DiagTrack'")))
                            {
                                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectSearcher.Get().GetEnumerator())
                                {
                                    while (enumerator.MoveNext())
                                    {
                                        ManagementObject managementObject = (ManagementObject)enumerator.Current;
                                        diagTrackDisabled = Convert.ToString(managementObject["StartMode"]).Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }
                        catch { }
                        if (diagTrackDisabled)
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
                            // Enabled must be an int 0 under the machine-wide Windows Script Host
                            // settings. Missing or non-int values become 1 and fail, and rollback
                            // writes 1.
                            int? wshEnabled = SafeRegistryGetValue(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows Script Host\\Settings", "Enabled", 1) as int?;
                            if (wshEnabled.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows Script Host\\Settings\" /v Enabled /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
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
                        bool upnpDisabled = false;
                        try
                        {
                            // This uses the same WMI pattern for upnphost. Only a StartMode of
                            // Disabled passes; an absent service or a query error fails.
                            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT StartMode FROM Win32_Service WHERE Name='upnphost'")))
                            {
                                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectSearcher.Get().GetEnumerator())
                                {
                                    while (enumerator.MoveNext())
                                    {
                                        ManagementObject managementObject = (ManagementObject)enumerator.Current;
                                        upnpDisabled = Convert.ToString(managementObject["StartMode"]).Equals("Disabled", StringComparison.OrdinalIgnoreCase);
                                    }
                                }
                            }
                        }
                        catch { }
                        if (upnpDisabled)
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
                            // EnableLUA must be an int 1. A missing value falls back to 0 and
                            // fails, and rollback writes 0.
                            int? enableLua = SafeRegistryGetValue(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA", 0) as int?;
                            if (enableLua.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\" /v EnableLUA /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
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
                    // This if starts an if/else-if chain with the Guest and SAM checks. One key
                    // can equal only one literal, so the chain decides the same way separate ifs
                    // would.
                    if (itemKey == "Set UAC to Always Notify (highest level)")
                    {
                        try
                        {
                            string policyKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
                            object consentPrompt = SafeRegistryGetValue(RegistryHive.LocalMachine, policyKey, "ConsentPromptBehaviorAdmin", 5);
                            object secureDesktop = SafeRegistryGetValue(RegistryHive.LocalMachine, policyKey, "PromptOnSecureDesktop", 1);
                            // Both values are needed. A missing ConsentPromptBehaviorAdmin becomes
                            // 5 and fails, while a missing PromptOnSecureDesktop becomes 1 and
                            // satisfies that half. Examples: 2 and 1 pass; 2 and 0 fail; 5 and 1
                            // fail.
                            int consentPromptBehaviorAdmin = (consentPrompt as int?).GetValueOrDefault(5);
                            int promptOnSecureDesktop = (secureDesktop as int?).GetValueOrDefault(1);
                            if (consentPromptBehaviorAdmin == 2 && promptOnSecureDesktop == 1)
                            {
                                num++;
                                // The rollback record restores ConsentPromptBehaviorAdmin to 5 in
                                // the view from GetRegViewArg, with "5" as the recorded value.
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\" + policyKey + "\" /v ConsentPromptBehaviorAdmin /t REG_DWORD /d 5 /f " + GetRegViewArg(), "5");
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
                            // The account is looked up through WMI by the name Guest. Each
                            // returned row adds one pass or one failure, depending on its Disabled
                            // property.
                            using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(new ObjectQuery("SELECT Disabled FROM Win32_UserAccount WHERE Name='Guest'")))
                            {
                                bool guestFound = false;
                                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectSearcher.Get().GetEnumerator())
                                {
                                    while (enumerator.MoveNext())
                                    {
                                        ManagementObject managementObject = (ManagementObject)enumerator.Current;
                                        guestFound = true;
                                        // Convert.ToBoolean reads the Disabled property of the
                                        // current row, and each row settles the item on its own.
                                        if (Convert.ToBoolean(managementObject["Disabled"]))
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
                                // If no row came back, a separate failure is recorded, so a
                                // machine without a Guest account fails this item instead of
                                // passing it.
                                if (!guestFound)
                                {
                                    num2++;
                                    text2 += "    • Disable Guest account - Guest account not found\n";
                                    flag2 = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            num2++;
                            text2 = text2 + "    • Disable Guest account - " + ex.Message + "\n";
                            flag2 = true;
                        }
                    }
                    else if (itemKey == "Disable anonymous SAM account enumeration")
                    {
                        try
                        {
                            // restrictanonymoussam must be an int 1. The fallback 0 fails, and
                            // rollback writes 0.
                            int? restrictAnonymousSam = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Lsa", "restrictanonymoussam", 0) as int?;
                            if (restrictAnonymousSam.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\" /v restrictanonymoussam /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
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
                            string psKey = "SOFTWARE\\Microsoft\\PowerShell\\1\\ShellIds\\Microsoft.PowerShell";
                            // Registry.GetValue takes a full key path that includes the hive name.
                            // It returns null when the key is missing, and the supplied default,
                            // here also null, when only the value is missing. Both cases lead to
                            // an empty policy string below.
                            object policyValue = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + psKey, "ExecutionPolicy", null);
                            string currentPolicy;
                            if (policyValue == null)
                            {
                                currentPolicy = null;
                            }
                            else
                            {
                                currentPolicy = policyValue.ToString();
                            }
                            if (currentPolicy == null)
                            {
                                currentPolicy = "";
                            }
                            // The comparison ignores case, so remotesigned passes. Any other
                            // policy, including an empty one, fails, and the message shows the
                            // current text, which is blank when nothing was found. No rollback
                            // record is added.
                            if (currentPolicy.Equals("RemoteSigned", StringComparison.OrdinalIgnoreCase))
                            {
                                num++;
                                flag = true;
                            }
                            else
                            {
                                num2++;
                                text2 = text2 + "    • Set PowerShell execution policy to RemoteSigned - Current policy: " + currentPolicy + "\n";
                                flag2 = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            num2++;
                            text2 = text2 + "    • Set PowerShell execution policy to RemoteSigned - " + ex.Message + "\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Restrict anonymous access to named pipes and shares")
                    {
                        try
                        {
                            // restrictanonymous must be an int 1. The fallback 0 fails, and
                            // rollback writes 0.
                            int? restrictAnonymous = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Lsa", "restrictanonymous", 0) as int?;
                            if (restrictAnonymous.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Lsa\" /v restrictanonymous /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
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
                            int? passwordComplexity = ReadPasswordComplexity();
                            // A null result fails in the same way as any value other than 1.
                            // Rollback uses the command built by PasswordComplexityCommand with
                            // the argument 0, and "0" is recorded as the value.
                            if (passwordComplexity.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, PasswordComplexityCommand(0), "0");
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
                            string policyKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System";
                            // All three values live under the machine Policies\System key.
                            // InactivityTimeoutSecs must be an int 300, while ScreenSaveTimeOut
                            // and ScreenSaverIsSecure must be the strings "300" and "1". The 300
                            // seconds are the five minutes in the item name.
                            object inactivityTimeout = SafeRegistryGetValue(RegistryHive.LocalMachine, policyKey, "InactivityTimeoutSecs", 0);
                            object screenSaveTimeOut = SafeRegistryGetValue(RegistryHive.LocalMachine, policyKey, "ScreenSaveTimeOut", "");
                            object screenSaverIsSecure = SafeRegistryGetValue(RegistryHive.LocalMachine, policyKey, "ScreenSaverIsSecure", "");
                            int inactivitySecs = (inactivityTimeout as int?).GetValueOrDefault();
                            string timeoutText = screenSaveTimeOut as string;
                            // Any non-string value, including an int 300, becomes an empty string
                            // and fails the comparison. The type of the stored value therefore
                            // matters as well as its number.
                            if (!(screenSaveTimeOut is string))
                            {
                                timeoutText = "";
                            }
                            string secureText = screenSaverIsSecure as string;
                            if (secureText == null)
                            {
                                secureText = "";
                            }
                            // Example: 300, "300" and "1" pass; 300, "600" and "1" fail; a missing
                            // InactivityTimeoutSecs reads as 0 and fails. No rollback record is
                            // added for this item.
                            if (inactivitySecs == 300 && timeoutText == "300" && secureText == "1")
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
                            if (IsWorldWriteLocked(Path.Combine(Environment.SystemDirectory, "config")))
                            {
                                // Neither outcome adds a rollback record. An exception from the
                                // check is reported with its own message as the failure text.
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
                        catch (Exception ex)
                        {
                            num2++;
                            text2 = text2 + "    • Harden critical registry key permissions - " + ex.Message + "\n";
                            flag2 = true;
                        }
                    }
                    if (itemKey == "Limit NTP time correction (prevent time drift abuse)")
                    {
                        try
                        {
                            // This check is a ceiling, not an equality: any int of 300 or less
                            // passes. Missing or non-int values fall back to 172800 and fail, and
                            // 3600 also fails. Rollback writes 172800.
                            int? maxPosPhaseCorrection = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Services\\W32Time\\Config", "MaxPosPhaseCorrection", 172800) as int?;
                            if (maxPosPhaseCorrection.GetValueOrDefault(172800) <= 300)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\Config\" /v MaxPosPhaseCorrection /t REG_DWORD /d 172800 /f " + GetRegViewArg(), "172800");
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
                            int? noDriveTypeAutoRun = SafeRegistryGetValue(RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer", "NoDriveTypeAutoRun", 91) as int?;
                            // NoDriveTypeAutoRun must be exactly 255. A missing or non-int value
                            // becomes 91 and fails, as does any other number. Rollback writes 91.
                            if (noDriveTypeAutoRun.GetValueOrDefault(91) == 255)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\" /v NoDriveTypeAutoRun /t REG_DWORD /d 91 /f " + GetRegViewArg(), "91");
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
                            // If no file exists at the path from GetBcdeditPath, the whole block
                            // is skipped without setting either flag. The DEP-specific fallback
                            // after the branches then decides the item.
                            string bcdeditPath = GetBcdeditPath();
                            if (File.Exists(bcdeditPath))
                            {
                                // bcdedit lists the {current} boot entry. Standard output and
                                // standard error are both read to the end before WaitForExit, so
                                // the exit code read afterwards is final.
                                ProcessStartInfo processStartInfo = new ProcessStartInfo(bcdeditPath, "/enum {current}");
                                processStartInfo.CreateNoWindow = true;
                                processStartInfo.UseShellExecute = false;
                                processStartInfo.RedirectStandardOutput = true;
                                processStartInfo.RedirectStandardError = true;
                                using (Process process = Process.Start(processStartInfo))
                                {
                                    string bcdeditOutput = process.StandardOutput.ReadToEnd();
                                    process.StandardError.ReadToEnd();
                                    process.WaitForExit();
                                    int exitCode = process.ExitCode;
                                    string nxValue = null;
                                    bool nxLineFound = false;
                                    // Splitting on '\n' and trimming each line also removes a
                                    // trailing '\r'. A line qualifies only when it starts with nx
                                    // in any case and its third character is neither a letter nor
                                    // a digit. So "nx   OptIn" matches, while a longer name that
                                    // merely starts with nx does not.
                                    string[] outputLines = bcdeditOutput.Split(new char[] { '\n' });
                                    for (int j = 0; j < outputLines.Length; j++)
                                    {
                                        string line = outputLines[j].Trim();
                                        if (line.StartsWith("nx", StringComparison.OrdinalIgnoreCase) && line.Length > 2 && !char.IsLetterOrDigit(line[2]))
                                        {
                                            // The value is the rest of the line after nx, trimmed;
                                            // for "nx      OptIn" it is "OptIn". Only the first
                                            // qualifying line is used.
                                            nxValue = line.Substring(2).Trim();
                                            nxLineFound = true;
                                            break;
                                        }
                                    }
                                    // Output counts as usable when bcdedit exited with 0 and
                                    // printed more than ten characters after trimming. This test
                                    // is consulted only when no nx line was found, and in that
                                    // case usable output alone is taken as DEP enabled.
                                    bool outputUsable = exitCode == 0 && !string.IsNullOrEmpty(bcdeditOutput) && bcdeditOutput.Trim().Length > 10;
                                    bool depEnabled;
                                    if (!nxLineFound)
                                    {
                                        depEnabled = outputUsable;
                                    }
                                    else
                                    {
                                        string nxLower = nxValue.ToLower();
                                        // The lower-cased value must contain optin or alwayson.
                                        // OptIn and AlwaysOn pass, while OptOut and AlwaysOff
                                        // contain neither and fail.
                                        depEnabled = (nxLower.Contains("optin") || nxLower.Contains("alwayson"));
                                    }
                                    if (depEnabled)
                                    {
                                        num++;
                                        flag = true;
                                    }
                                    else
                                    {
                                        num2++;
                                        // The message separates output that could not be used,
                                        // shown with its exit code, from an nx value that was
                                        // found but not accepted.
                                        if (!nxLineFound && !outputUsable)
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
                            // Any int of 1 or more passes, so 1 and 2 both count. A missing or
                            // non-int value becomes 0 and fails, and rollback writes 0.
                            int? moveImages = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management", "MoveImages", 0) as int?;
                            if (moveImages.GetValueOrDefault() >= 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\" /v MoveImages /t REG_DWORD /d 0 /f " + GetRegViewArg(), "0");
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
                            // DisableExceptionChainValidation must be an int 0. A missing value
                            // becomes 1 and fails, and rollback writes 1.
                            int? disableExceptionChainValidation = SafeRegistryGetValue(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel", "DisableExceptionChainValidation", 1) as int?;
                            if (disableExceptionChainValidation.GetValueOrDefault(1) == 0)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\kernel\" /v DisableExceptionChainValidation /t REG_DWORD /d 1 /f " + GetRegViewArg(), "1");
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
                            // DisableLocation must be an int 1 under the machine policy key.
                            // Rollback deletes the value instead of writing one, and records
                            // "null" as the previous value.
                            int? disableLocation = SafeRegistryGetValue(RegistryHive.LocalMachine, "SOFTWARE\\Policies\\Microsoft\\Windows\\LocationAndSensors", "DisableLocation", 0) as int?;
                            if (disableLocation.GetValueOrDefault() == 1)
                            {
                                num++;
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "reg delete \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\LocationAndSensors\" /v DisableLocation /f " + GetRegViewArg(), "null");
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
                            // The hosts file is located under the system directory. Only access
                            // rules whose identity is the built-in Users group are considered.
                            string hostsPath = Path.Combine(Environment.SystemDirectory, "drivers\\etc\\hosts");
                            SecurityIdentifier usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                            // Both explicit and inherited rules are included, and their identities
                            // are returned as SecurityIdentifier, which is why the cast in the
                            // filter holds for every rule.
                            List<FileSystemAccessRule> usersRules = (from FileSystemAccessRule r in File.GetAccessControl(hostsPath).GetAccessRules(true, true, typeof(SecurityIdentifier))
                                                                 where ((SecurityIdentifier)r.IdentityReference).Equals(usersSid)
                                                                 select r).ToList<FileSystemAccessRule>();
                            // HasFlag(Write) needs every bit of the Write combination, so rules
                            // that grant Modify or FullControl match as well. The item passes only
                            // with a deny-write rule and no allow-write rule; a FullControl allow
                            // for Users fails it even alongside a deny.
                            bool hasDenyWrite = usersRules.Any((FileSystemAccessRule r) => r.FileSystemRights.HasFlag(FileSystemRights.Write) && r.AccessControlType == AccessControlType.Deny);
                            bool hasAllowWrite = usersRules.Any((FileSystemAccessRule r) => r.FileSystemRights.HasFlag(FileSystemRights.Write) && r.AccessControlType == AccessControlType.Allow);
                            if (hasDenyWrite && !hasAllowWrite)
                            {
                                num++;
                                // The current ACL is saved through BackupAcl under a file name
                                // stamped with the current time down to the second. The rollback
                                // record for this item carries no command.
                                string aclBackup = BackupAcl(hostsPath, string.Format("hosts_acl_{0:yyyyMMddHHmmss}.xml", DateTime.Now));
                                AddRollbackRecord(itemKey, hardenItemInfo.GroupKey, "", "");
                                HardenRecord hostsRecord;
                                // The backup and target paths are attached only when BackupAcl
                                // returned a non-empty path and a pending record exists under the
                                // item key. Otherwise the record stays without an ACL to restore.
                                if (!string.IsNullOrEmpty(aclBackup) && _pendingRecords.TryGetValue(itemKey, out hostsRecord))
                                {
                                    hostsRecord.AclBackupPath = aclBackup;
                                    hostsRecord.AclTargetPath = hostsPath;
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
                        catch (Exception ex)
                        {
                            num2++;
                            text2 = text2 + "    • Prevent regular users from modifying Hosts file - " + ex.Message + "\n";
                            flag2 = true;
                        }
                    }
                    // This if starts a second if/else-if chain with the LSA and audit checks. The
                    // keys are distinct, so only one branch can run for an item.
                    if (itemKey == "Prevent writing to startup directory")
                    {
                        bool startupLocked = false;
                        string startupPath = "";
                        try
                        {
                            // The folder is the all-users startup folder, built as CommonStartMenu
                            // plus Programs\StartUp.
                            startupPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + "\\Programs\\StartUp";
                            // IsDirectoryWriteLocked decides whether the folder is locked. If the
                            // path lookup or that check throws, the item is treated as unlocked
                            // and fails.
                            startupLocked = IsDirectoryWriteLocked(startupPath);
                        }
                        catch (Exception)
                        {
                            startupLocked = false;
                        }
                        // A pass adds no rollback record, and a failure adds its line to text2
                        // like the other failures.
                        if (startupLocked)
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
                        // RunAsPPL is converted with ToString and parsed, so both a DWORD 1 and a
                        // string "1" pass, and a missing or other value fails. This branch has no
                        // local try, so an exception here leaves through the outer catch and ends
                        // the whole run.
                        object runAsPplValue = SafeRegistryGetValueOrNull(RegistryHive.LocalMachine, "SYSTEM\\CurrentControlSet\\Control\\Lsa", "RunAsPPL");
                        int runAsPpl;
                        if (runAsPplValue != null && int.TryParse(runAsPplValue.ToString().Trim(), out runAsPpl) && runAsPpl == 1)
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
                        // auditOutput starts empty, so a failed launch of auditpol leaves nothing
                        // to match, and the item fails.
                        string auditOutput = "";
                        try
                        {
                            // auditpol is asked for a single subcategory by its GUID. Its output
                            // is only searched for words, not parsed by column.
                            ProcessStartInfo processStartInfo = new ProcessStartInfo("auditpol", "/get /subcategory:\"{0cce9236-69ae-11d9-bed3-505054503030}\"");
                            processStartInfo.CreateNoWindow = true;
                            processStartInfo.UseShellExecute = false;
                            processStartInfo.RedirectStandardOutput = true;
                            processStartInfo.RedirectStandardError = true;
                            using (Process process = Process.Start(processStartInfo))
                            {
                                // Output is read to the end before WaitForExit, and any exception
                                // is swallowed by the empty catch.
                                auditOutput = process.StandardOutput.ReadToEnd();
                                process.WaitForExit();
                            }
                        }
                        catch { }
                        // Both words must appear, in English or in Chinese. Output containing
                        // "Success and Failure" passes, while "Success" alone or "No Auditing"
                        // fails.
                        bool successAudited = auditOutput.Contains("Success") || auditOutput.Contains("成功");
                        bool failureAudited = auditOutput.Contains("Failure") || auditOutput.Contains("失败");
                        if (successAudited && failureAudited)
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
                    // This is reached for DEP only when the bcdedit block set no flag, which
                    // happens when bcdedit was not found. The item then needs a record, pending or
                    // in history, that is not rolled back, is within 60 minutes of the batch start
                    // and has a command mentioning {current}. Without one, the failure names
                    // bcdedit as missing and the general fallback is skipped.
                    if (!flag && !flag2 && itemKey == "Enable Data Execution Prevention (DEP)")
                    {
                        // _currentBatchTime is nullable; when it is unset, the current time is
                        // used as the reference.
                        DateTime refTime = _currentBatchTime ?? DateTime.Now;
                        bool depRecorded = _pendingRecords.ContainsKey(itemKey) || _hardenHistory.Any((HardenRecord h) => h.ItemName == itemKey && !h.IsRolledBack && (refTime - h.Time).TotalMinutes < 60.0 && h.Commands != null && h.Commands.Any((string cmd) => cmd.Contains("{current}")));
                        if (!depRecorded)
                        {
                            num2++;
                            text2 += "    • Enable Data Execution Prevention (DEP) - bcdedit.exe not found\n";
                            flag2 = true;
                        }
                    }
                    // Items that no branch settled pass only on evidence of execution. These
                    // include a Telnet service that is installed, a DEP item with a matching
                    // record, and a key that has no verification branch.
                    if (!flag && !flag2)
                    {
                        DateTime refTime = _currentBatchTime ?? DateTime.Now;
                        // A record counts when its item name matches, it is not rolled back, and
                        // it is less than 60 minutes older than the batch start. Records made
                        // during this batch are newer than the start, so the difference is
                        // negative and always below 60. With a batch at 10:00, a record at 10:02
                        // gives -2 and one at 09:30 gives 30, and both count; one at 08:50 gives
                        // 70 and does not.
                        bool executionRecorded = _pendingRecords.ContainsKey(itemKey) || _hardenHistory.Any((HardenRecord h) => h.ItemName == itemKey && !h.IsRolledBack && (refTime - h.Time).TotalMinutes < 60.0);
                        if (executionRecorded)
                        {
                            num++;
                        }
                        else
                        {
                            // The failure line quotes the item key itself, because no
                            // branch-specific message exists for it.
                            num2++;
                            text2 = text2 + "    • " + itemKey + " - No execution record (harden not applied)\n";
                            flag2 = true;
                        }
                    }
                }
                // The summary is built from the three counts and the two text buffers, with
                // totalChecked passed as the number of selected items whatever the verified totals
                // add up to.
                summaryMsg = GenerateHardenResultMessage(totalChecked, num, num2, num3, text, text2);
                progressForm.UpdateStatus("Completed!");
                AddHardenLog(string.Format("Selected {0} System Hardening Items Completed!", totalChecked), LogLevel.Info);
                AddHardenLog(summaryMsg, LogLevel.Info);
                // Only verified passes in num are added to the session count. Items counted in
                // num3 as already compliant are not added.
                _thisSessionHardenedCount += num;
                // UI work is marshalled through SafeUpdateUI: the history, the Rollback page and
                // the top bar's counts are refreshed there.
                SafeUpdateUI(delegate
                {
                    LoadHistory();
                    InitRollbackPage();
                    UpdateTopStatus();
                }, true);
                // This is reached only when no exception escaped the run; the error path below
                // rethrows without calling it.
                ClearSessionLock();
            }
            catch (Exception ex)
            {
                // The error is shown in the progress form and written to the log. The bare throw
                // then rethrows the original exception with its stack, and summaryMsg keeps
                // whatever value the caller passed in.
                progressForm.UpdateStatus("Error: " + ex.Message);
                AddHardenLog("Hardening exception: " + ex.Message, LogLevel.Info);
                throw;
            }
        }
    }
}
