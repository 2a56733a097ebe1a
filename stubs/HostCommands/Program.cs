// Stand-ins for the Windows commands that the program starts: reg, sc, net, auditpol, bcdedit,
// secedit and shutdown. stubs/bin/hostcmd runs this with the command's name first. They change
// Mono's registry, the one Form1 reads: services are HKLM\SYSTEM\CurrentControlSet\Services\<name>
// with a Start value, as on Windows; what Windows keeps elsewhere (running state, accounts, audit
// policy, boot settings, security policy) is kept under HKLM\SOFTWARE\HostStandIn. shutdown
// restarts nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace HostCommands
{
    internal static class Program
    {
        private const string StandInKey = @"SOFTWARE\HostStandIn\";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private static readonly string[] StartTypes = { "BOOT_START", "SYSTEM_START", "AUTO_START", "DEMAND_START", "DISABLED" };
        private static readonly string[] StartNames = { "boot", "system", "auto", "demand", "disabled" };

        private static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string[] rest = args.Skip(1).ToArray();
            switch (command)
            {
                case "reg": return Reg(rest);
                case "sc": return Sc(rest);
                case "net": return Net(rest);
                case "auditpol": return AuditPol(rest);
                case "bcdedit": return BcdEdit(rest);
                case "secedit": return SecEdit(rest);
                case "shutdown": return Shutdown(rest);
                default: return Fail($"Unknown command '{command}'.", 1);
            }
        }

        private static int Fail(string message, int exitCode)
        {
            Console.Error.WriteLine(message);
            return exitCode;
        }

        // Reads "/name value" pairs and bare "/flag" switches.
        private static Dictionary<string, string> Options(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("/")) continue;
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("/");
                options[args[i]] = hasValue ? args[++i] : "";
            }
            return options;
        }

        // reg add "HKLM\<key>" /v <name> /t REG_DWORD|REG_SZ /d <data> /f, reg delete "HKLM\<key>" /v <name> /f
        private static int Reg(string[] args)
        {
            const string notFound = "ERROR: The system was unable to find the specified registry key or value.";
            // Real reg also takes HKEY_LOCAL_MACHINE\ and other roots such as HKCU\; here any
            // other prefix fails with exit code 1.
            if (args.Length < 2 || !args[1].StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase))
                return Fail("ERROR: Invalid syntax.", 1);
            string keyPath = args[1].Substring(5);
            var options = Options(args.Skip(2).ToArray());
            // Real reg add accepts /ve and real reg delete without /v removes the whole key; here
            // /v is required.
            if (!options.TryGetValue("/v", out string valueName)) return Fail("ERROR: Invalid syntax.", 1);
            switch (args[0].ToLowerInvariant())
            {
                case "add":
                    options.TryGetValue("/t", out string type);
                    options.TryGetValue("/d", out string data);
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
                    {
                        if (string.Equals(type, "REG_DWORD", StringComparison.OrdinalIgnoreCase))
                        {
                            // Real reg add also takes hex data such as 0x1 for REG_DWORD, which
                            // int.TryParse rejects here; /f is ignored, where real reg asks before
                            // overwriting without it.
                            if (!int.TryParse(data, out int number)) return Fail("ERROR: Invalid syntax.", 1);
                            key.SetValue(valueName, number, RegistryValueKind.DWord);
                        }
                        else if (type == null || string.Equals(type, "REG_SZ", StringComparison.OrdinalIgnoreCase))
                            key.SetValue(valueName, data ?? "", RegistryValueKind.String);
                        else
                            return Fail("ERROR: Invalid syntax.", 1);
                    }
                    break;
                case "delete":
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                    {
                        if (key == null || key.GetValue(valueName) == null) return Fail(notFound, 1);
                        key.DeleteValue(valueName);
                    }
                    break;
                default:
                    return Fail("ERROR: Invalid syntax.", 1);
            }
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }

        private static int? ServiceStart(string service)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + service))
            {
                return key?.GetValue("Start") as int?;
            }
        }

        private static bool IsRunning(string service)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StandInKey + "ServiceState"))
            {
                return key?.GetValue(service.ToLowerInvariant()) is int running && running == 1;
            }
        }

        private static void SetStandInValue(string area, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StandInKey + area))
            {
                key.SetValue(name, value);
            }
        }

        // sc qc <svc>, sc query <svc>, sc config <svc> start= <type>, sc config <svc> depend= <a/b/c>
        private static int Sc(string[] args)
        {
            if (args.Length < 2) return Fail("[SC] Invalid syntax.", 1);
            string service = args[1];
            int? start = ServiceStart(service);
            if (start == null)
            {
                Console.WriteLine($"[SC] OpenService FAILED 1060:{Environment.NewLine}{Environment.NewLine}The specified service does not exist as an installed service.");
                return 1060;
            }
            switch (args[0].ToLowerInvariant())
            {
                case "qc":
                    Console.WriteLine("[SC] QueryServiceConfig SUCCESS");
                    Console.WriteLine();
                    Console.WriteLine($"SERVICE_NAME: {service}");
                    Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
                    // Real sc qc also prints fields such as ERROR_CONTROL and BINARY_PATH_NAME;
                    // here TYPE is fixed and only START_TYPE varies.
                    Console.WriteLine($"        START_TYPE         : {start}   {(start >= 0 && start < StartTypes.Length ? StartTypes[start.Value] : "UNKNOWN")}");
                    return 0;
                case "query":
                    Console.WriteLine($"SERVICE_NAME: {service}");
                    Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
                    Console.WriteLine(IsRunning(service) ? "        STATE              : 4  RUNNING" : "        STATE              : 1  STOPPED");
                    return 0;
                case "config":
                    if (args.Length > 3 && args[2] == "depend=")
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + service, true))
                        {
                            key.SetValue("DependOnService", args[3].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries), RegistryValueKind.MultiString);
                        }
                        Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                        return 0;
                    }
                    // Real sc also accepts delayed-auto, which fails here as invalid syntax.
                    int index = args.Length > 3 && args[2] == "start=" ? Array.IndexOf(StartNames, args[3].ToLowerInvariant()) : -1;
                    if (index < 0) return Fail("[SC] Invalid syntax.", 1);
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + service, true))
                    {
                        key.SetValue("Start", index, RegistryValueKind.DWord);
                    }
                    Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                    return 0;
                default:
                    return Fail("[SC] Invalid syntax.", 1);
            }
        }

        // net stop|start <svc>, net user <name> /active:yes|no
        private static int Net(string[] args)
        {
            if (args.Length < 2) return Fail("The syntax of this command is incorrect.", 1);
            string verb = args[0].ToLowerInvariant();
            if (verb == "start" || verb == "stop")
            {
                if (ServiceStart(args[1]) == null) return Fail("The service name is invalid.", 2);
                // Real net start fails on a disabled service or one already running, and net stop
                // on a stopped one; here the state value is written regardless.
                SetStandInValue("ServiceState", args[1].ToLowerInvariant(), verb == "start" ? 1 : 0);
                Console.WriteLine($"The {args[1]} service was {(verb == "start" ? "started" : "stopped")} successfully.");
                return 0;
            }
            if (verb == "user" && args.Length > 2 && args[2].StartsWith("/active:", StringComparison.OrdinalIgnoreCase))
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StandInKey + "Accounts", true))
                {
                    if (key?.GetValue(args[1]) == null) return Fail("The user name could not be found.", 2);
                    key.SetValue(args[1], args[2].Substring(8).Equals("yes", StringComparison.OrdinalIgnoreCase) ? 1 : 0, RegistryValueKind.DWord);
                }
                Console.WriteLine("The command completed successfully.");
                return 0;
            }
            return Fail("The syntax of this command is incorrect.", 1);
        }

        // auditpol /set /subcategory:{guid} /success:enable|disable /failure:enable|disable,
        // auditpol /get /subcategory:{guid}. The setting is kept as bits: 1 success, 2 failure.
        private static int AuditPol(string[] args)
        {
            string subcategory = args.FirstOrDefault(a => a.StartsWith("/subcategory:", StringComparison.OrdinalIgnoreCase))?.Substring(13).Trim('"').ToLowerInvariant();
            if (subcategory == null || args.Length == 0) return Fail("Error 0x00000057 occurred: The parameter is incorrect.", 87);
            int setting;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StandInKey + "AuditPolicy"))
            {
                setting = key?.GetValue(subcategory) as int? ?? 0;
            }
            if (args[0].Equals("/get", StringComparison.OrdinalIgnoreCase))
            {
                string[] names = { "No Auditing", "Success", "Failure", "Success and Failure" };
                Console.WriteLine("System audit policy");
                Console.WriteLine("Category/Subcategory                      Setting");
                // Real auditpol prints the subcategory's name; here the lower-cased GUID from the
                // argument is printed.
                Console.WriteLine($"  {subcategory,-40}{names[setting & 3]}");
                return 0;
            }
            if (!args[0].Equals("/set", StringComparison.OrdinalIgnoreCase)) return Fail("Error 0x00000057 occurred: The parameter is incorrect.", 87);
            foreach (string arg in args.Skip(1))
            {
                string[] parts = arg.ToLowerInvariant().Split(':');
                int bit = parts[0] == "/success" ? 1 : parts[0] == "/failure" ? 2 : 0;
                if (bit == 0) continue;
                setting = parts[1] == "enable" ? setting | bit : setting & ~bit;
            }
            SetStandInValue("AuditPolicy", subcategory, setting);
            Console.WriteLine("The command was successfully executed.");
            return 0;
        }

        // bcdedit /enum {current}, bcdedit /set {current} nx <policy>
        private static int BcdEdit(string[] args)
        {
            if (args.Length >= 2 && args[0].Equals("/enum", StringComparison.OrdinalIgnoreCase) && args[1] == "{current}")
            {
                Console.WriteLine("Windows Boot Loader");
                Console.WriteLine("-------------------");
                Console.WriteLine("identifier              {current}");
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StandInKey + "Boot"))
                {
                    // Real bcdedit lists many more settings; here only identifier and a stored nx
                    // value appear.
                    if (key?.GetValue("nx") is string nx) Console.WriteLine($"nx                      {nx}");
                }
                return 0;
            }
            if (args.Length == 4 && args[0].Equals("/set", StringComparison.OrdinalIgnoreCase) && args[1] == "{current}" && args[2].Equals("nx", StringComparison.OrdinalIgnoreCase))
            {
                SetStandInValue("Boot", "nx", args[3]);
                Console.WriteLine("The operation completed successfully.");
                return 0;
            }
            return Fail("The parameter is incorrect.", 1);
        }

        // secedit /export /cfg <file> /areas SECURITYPOLICY, secedit /configure /db <db> /cfg <file>
        // /areas SECURITYPOLICY: the [System Access] values (PasswordComplexity) are kept under
        // HostStandIn\SecurityPolicy. The file path is taken as it is, since on Linux it starts
        // with "/".
        private static int SecEdit(string[] args)
        {
            int cfgAt = Array.IndexOf(args, "/cfg") + 1;
            if (cfgAt == 0 || cfgAt >= args.Length) return Fail("The parameter is incorrect.", 87);
            string cfg = args[cfgAt];
            if (args[0].Equals("/export", StringComparison.OrdinalIgnoreCase))
            {
                int complexity;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StandInKey + "SecurityPolicy"))
                {
                    complexity = key?.GetValue("PasswordComplexity") as int? ?? 0;
                }
                // Real secedit exports the whole policy; this file holds only PasswordComplexity.
                File.WriteAllText(cfg, "[Unicode]\r\nUnicode=yes\r\n[System Access]\r\n" +
                    $"PasswordComplexity = {complexity}\r\n[Version]\r\nsignature=\"$CHICAGO$\"\r\nRevision=1\r\n", Encoding.Unicode);
            }
            else if (args[0].Equals("/configure", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(cfg)) return Fail("The system cannot find the file specified.", 2);
                string section = "";
                // /db and /areas are ignored, and every [System Access] key is stored as a value
                // instead of being applied.
                foreach (string line in File.ReadAllLines(cfg))
                {
                    if (line.StartsWith("[")) section = line.Trim();
                    else if (section == "[System Access]" && line.Contains("="))
                        SetStandInValue("SecurityPolicy", line.Split('=')[0].Trim(), int.Parse(line.Split('=')[1].Trim()));
                }
            }
            else
                return Fail("The parameter is incorrect.", 87);
            Console.WriteLine("The task has completed successfully.");
            return 0;
        }

        // shutdown /r /t N /c "comment": says what was asked; nothing is restarted.
        private static int Shutdown(string[] args)
        {
            var options = Options(args);
            options.TryGetValue("/t", out string seconds);
            options.TryGetValue("/c", out string comment);
            Console.WriteLine($"Restart requested{(options.ContainsKey("/r") ? "" : " (no /r)")} in {seconds ?? "30"} s: {comment} (stand-in: nothing is restarted)");
            return 0;
        }
    }
}
