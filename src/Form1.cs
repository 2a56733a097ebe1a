/*
 * Debug and startup logging, throttled marshalling of UI updates, rollback-record bookkeeping, the
 * hardening item catalogue, XML config persistence and locking of the data directory, all sharing
 * the machine-wide data folder under CommonApplicationData. The constructor creates that folder
 * and fixes the file paths before it loads config and history, builds the pages and starts a
 * two-second log batch timer. Hardening steps add entries to _pendingRecords, keyed by item name,
 * and SavePendingSessionToDisk writes them to session.lock, which ClearSessionLock deletes. When
 * the user closes the window, the closing handler stops the timers, flushes aggregated logs,
 * releases the lock file and saves config and history.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml;
using System.Linq;

namespace WinSystemHarden
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method and the evaluation of their
        /// arguments are left out of non-DEBUG builds. Each call appends one line to trace.log,
        /// creates the data folder first if it is missing, and ignores every exception.
        /// </summary>
        [Conditional("DEBUG")]
        private void TraceLog(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "", [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            try
            {
                if (!Directory.Exists(_commonDataDir))
                {
                    Directory.CreateDirectory(_commonDataDir);
                }
                string tracePath = Path.Combine(_commonDataDir, "trace.log");
                // Each line holds a millisecond timestamp, then caller member and line number in
                // brackets, then the message, and ends with a bare \n rather than
                // Environment.NewLine.
                string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{caller}:{line}] {message}\n";
                File.AppendAllText(tracePath, logLine, Encoding.UTF8);
                FileInfo info = new FileInfo(tracePath);
                // The size check runs after every append, but the file is read back only once it
                // passes 5 MB. For example, a 6 MB log of 20,000 lines is rewritten with its last
                // 1,000 lines. A file over 5 MB with 1,000 lines or fewer is left as it is.
                if (info.Length > 5 * 1024 * 1024)
                {
                    string[] lines = File.ReadAllLines(tracePath, Encoding.UTF8);
                    if (lines.Length > 1000)
                    {
                        File.WriteAllLines(tracePath, lines.Skip(lines.Length - 1000).ToArray(), Encoding.UTF8);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Unlike TraceLog, this runs in every build. It does not create the data folder or trim
        /// the file, and it swallows its own failures. Each entry carries the exception type,
        /// message and stack trace, and the extra NewLine leaves a blank line between entries.
        /// </summary>
        private void TraceException(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            try
            {
                string tracePath = Path.Combine(_commonDataDir, "trace.log");
                string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [EXCEPTION in {caller}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n";
                File.AppendAllText(tracePath, logLine + Environment.NewLine);
            }
            catch { }
        }
        #region Fields
        /// <summary>
        /// Starts at zero on each launch, because the field is not loaded from disk here.
        /// </summary>
        private int _thisSessionHardenedCount = 0;
        /// <summary>
        /// Returns without doing anything once the form is disposed or before its window handle
        /// exists. The throttle timestamp is shared by every caller whatever the action is, so an
        /// update from one caller can cause another caller's update to be dropped. Updates that
        /// must not be lost need forceImmediate.
        /// </summary>
        private void SafeUpdateUI(Action action, bool forceImmediate = false)
        {
            try
            {
                if (this.IsDisposed || this.Disposing) return;
                if (!this.IsHandleCreated) return;
                // The lock guards the shared timestamp. Unless forceImmediate is set, a call within 100 ms
                // of the last accepted one is dropped, not queued. For example, calls at t=0, 50
                // and 120 ms run the first and third actions only.
                lock (_safeUpdateLock)
                {
                    if (!forceImmediate)
                    {
                        TimeSpan elapsed = DateTime.Now - _lastSafeUpdateTime;
                        if (elapsed.TotalMilliseconds < SAFE_UPDATE_THROTTLE_MS)
                        {
                            return;
                        }
                    }
                    // The timestamp is taken when a call is accepted, not when the action
                    // finishes, so a slow action does not widen the window.
                    _lastSafeUpdateTime = DateTime.Now;
                }
                // On the UI thread the action runs at once, and any exception it throws reaches
                // the outer catch. From any other thread it is queued and this method returns
                // without waiting.
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        // The disposal check is repeated because the form can close between
                        // queueing and running. An exception from the queued action cannot reach
                        // the outer catch, so it is traced here.
                        if (!this.IsDisposed && !this.Disposing)
                        {
                            try
                            {
                                action();
                            }
                            catch (Exception ex)
                            {
                                TraceException(ex, "SafeUpdateUI");
                            }
                        }
                    }));
                }
                else
                {
                    action();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                TraceException(ex, "SafeUpdateUI");
            }
        }
        private bool _pendingRebootRequired = false;
        private bool _isHardenOrRollbackInProgress = false;
        /// <summary>
        /// Decides only by build number. For example, 22631 gives Windows11, 19045 gives Windows10,
        /// and anything below 10240 gives Unknown.
        /// </summary>
        private WindowsVersion GetWindowsVersion()
        {
            var version = Environment.OSVersion.Version;
            int build = version.Build;
            if (build >= 22000) return WindowsVersion.Windows11;
            if (build >= 10240) return WindowsVersion.Windows10;
            return WindowsVersion.Unknown;
        }
        private bool IsWindows11()
        {
            return GetWindowsVersion() == WindowsVersion.Windows11;
        }
        /// <summary>
        /// The Failed and Skipped sections appear only when their counts are positive, and TrimEnd
        /// removes trailing newlines from the reason text. totalItems is printed as passed and is
        /// not checked against the three counts. For example, (5, 3, 1, 1) produces the header, a
        /// Success line of 3, then Failed 1 and Skipped 1, each followed by its reasons.
        /// </summary>
        private string GenerateHardenResultMessage(int totalItems, int successCount, int failedCount, int skippedCount, 
            string skipReasons = "", string failReasons = "")
        {
            string msg = $"{totalItems} hardening item(s) processed.\n\n";
            msg += $"✅ Success: {successCount}";
            if (failedCount > 0)
            {
                msg += $"\n❌ Failed: {failedCount}\n{failReasons.TrimEnd()}";
            }
            if (skippedCount > 0)
            {
                msg += $"\n⏭️ Skipped: {skippedCount}\n{skipReasons.TrimEnd()}";
            }
            return msg;
        }
        /// <summary>
        /// Overwrites session.lock with the current pending records. When there are none, the
        /// method returns and any existing file is left untouched. Failures go only to the debug
        /// log.
        /// </summary>
        private void SavePendingSessionToDisk()
        {
            try
            {
                if (_pendingRecords == null || _pendingRecords.Count == 0) return;
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<HardenRecord>));
                using (FileStream fs = new System.IO.FileStream(_sessionLockFile, System.IO.FileMode.Create))
                {
                    // Only the dictionary values are stored, so on reading the file back the item
                    // name must come from each record's ItemName.
                    serializer.Serialize(fs, _pendingRecords.Values.ToList());
                }
            }
            catch (Exception ex)
            {
                WriteDebugLog($"Failed to save session lock: {ex.Message}", "SavePendingSessionToDisk");
            }
        }
        /// <summary>
        /// Deleting a missing file is skipped, and errors go to the debug log rather than to the
        /// user.
        /// </summary>
        private void ClearSessionLock()
        {
            try
            {
                if (System.IO.File.Exists(_sessionLockFile))
                {
                    System.IO.File.Delete(_sessionLockFile);
                }
            }
            catch (Exception ex)
            {
                WriteDebugLog($"Failed to clear session lock: {ex.Message}", "ClearSessionLock");
            }
        }
        /// <summary>
        /// Keyed by itemName, so the first record for an item wins: later calls with the same name
        /// keep the earlier originalValue and reverse command. ItemKey receives the group name and
        /// ActionType is always RegistryValue. A null or empty reverseCmd leaves Commands empty.
        /// </summary>
        private void AddRollbackRecord(string itemName, string groupName, string reverseCmd, string originalValue = "")
        {
            if (!_pendingRecords.ContainsKey(itemName))
            {
                var record = new HardenRecord
                {
                    ItemKey = groupName,
                    ItemName = itemName,
                    ActionType = "RegistryValue",
                    OriginalValue = originalValue,
                    Time = _currentBatchTime ?? DateTime.Now,
                    Commands = new List<string>()
                };
                if (!string.IsNullOrEmpty(reverseCmd))
                {
                    record.Commands.Add(reverseCmd);
                }
                _pendingRecords[itemName] = record;
            }
        }
        /// <summary>
        /// Tries Environment.SystemDirectory, then SysNative for a 32-bit process on 64-bit
        /// Windows, then SystemRoot\System32. SystemRoot falls back to C:\Windows when it is unset.
        /// If none of the files exists, the first candidate is returned anyway, so callers can
        /// receive a path that does not exist.
        /// </summary>
        private string GetBcdeditPath()
        {
            string winDir = Environment.GetEnvironmentVariable("SystemRoot") ?? "C:\\Windows";
            string systemPath = Path.Combine(Environment.SystemDirectory, "bcdedit.exe");
            if (File.Exists(systemPath))
            {
                return systemPath;
            }
            // In a 32-bit process on 64-bit Windows, file system redirection maps System32 to
            // SysWOW64, so the first check can miss. The SysNative alias reaches the real
            // System32.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                string sysNativePath = Path.Combine(Path.Combine(winDir, "SysNative"), "bcdedit.exe");
                if (File.Exists(sysNativePath))
                {
                    return sysNativePath;
                }
            }
            string system32Path = Path.Combine(winDir, "System32", "bcdedit.exe");
            if (File.Exists(system32Path))
            {
                return system32Path;
            }
            return systemPath;
        }
        /// <summary>
        /// Compares with exact, case-sensitive string equality against display names that also
        /// appear in _hardenItems. If an item is renamed there, its name must be changed here too,
        /// or the item stops reporting a reboot.
        /// </summary>
        private bool IsItemNeedReboot(string itemKey)
        {
            return new[] { 
                "Enable UAC (prevent privilege escalation)",
                "Disable high-risk SMBv1 protocol (prevent vulnerability attacks)",
                "Disable System Diagnostic Tracking Service",
                "Limit NTP time correction (prevent time drift abuse)",
                "Disable default system shares C$/ADMIN$",
                "Enable Data Execution Prevention (DEP)",
                "Enable ASLR memory randomization",
                "Enable SEHOP structured exception handling protection",
                "Enable LSA Protection (RunAsPPL)"
            }.Contains(itemKey);
        }
        public AppConfig Config { get; set; }
        /// <summary>
        /// 1000 - 200 - 2 × 15 = 770 pixels.
        /// </summary>
        private int ContentWidth => FORM_WIDTH - NAV_WIDTH - 2 * CONTENT_PADDING;
        /// <summary>
        /// MinValue lets the first SafeUpdateUI call always pass the throttle.
        /// </summary>
        private DateTime _lastSafeUpdateTime = DateTime.MinValue;
        private readonly object _safeUpdateLock = new object();
        private List<CheckBox> _hardenChecks = new List<CheckBox>();
        private List<CheckBox> _groupCheckBoxes = new List<CheckBox>();
        /// <summary>
        /// A machine-wide folder shared by all users. The config, history, log, session lock and
        /// lock files all live in it.
        /// </summary>
        private readonly string _commonDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "WinSystemHarden");
        private readonly string _configFile;
        private readonly string _historyFile;
        private readonly string _sessionLockFile;
        private readonly string _aclBackupDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "WinSystemHarden", "acl_backup");
        /// <summary>
        /// Holds the open handle from LockDataDirectory. It is null whenever the directory is not
        /// locked.
        /// </summary>
        private FileStream _directoryLockFile;
        private const string LOCK_FILE_NAME = "~wsh.tmp";
        private object _logLock = new object();
        private List<LogEntry> _logEntries = new List<LogEntry>();
        /// <summary>
        /// TruncateDebugFile also uses this as the number of lines it keeps.
        /// </summary>
        private const int MAX_LOG_ENTRIES = 500;
        private const int LOG_AGGREGATION_MS = 5000;
        /// <summary>
        /// Each value holds a count, the time of the first occurrence and a level.
        /// </summary>
        private Dictionary<string, (int count, DateTime firstOccurrence, LogLevel level)> _logAggregationCache = new Dictionary<string, (int count, DateTime firstOccurrence, LogLevel level)>();
        private System.Windows.Forms.Timer _logBatchTimer;
        private bool _isLogWriting = false;
        private readonly object _logFlushLock = new object();
        private readonly string _hardenLogFile;
        private int _logSequence = 0;
        private int _lastWrittenSequence = 0;
        private System.Threading.Timer _logFlushTimer;
        private bool _isLogFlushScheduled = false;
        private List<HardenRecord> _hardenHistory = new List<HardenRecord>();
        private HashSet<string> _actuallyChanged = new HashSet<string>();
        /// <summary>
        /// Filled by AddRollbackRecord, keyed by item name, and written out by
        /// SavePendingSessionToDisk.
        /// </summary>
        private Dictionary<string, HardenRecord> _pendingRecords = new Dictionary<string, HardenRecord>();
        private bool _isRollingBack = false;
        /// <summary>
        /// When non-null, AddRollbackRecord stamps new records with this time instead of the
        /// current time.
        /// </summary>
        private DateTime? _currentBatchTime;
        /// <summary>
        /// Maps each group name to its item display names, each with a default checked state. All
        /// items here default to true. The constructor gives every group an entry in
        /// _menuExpandState, and IsItemNeedReboot matches some of these names exactly.
        /// </summary>
        private Dictionary<string, Dictionary<string, bool>> _hardenItems = new Dictionary<string, Dictionary<string, bool>>
        {
            {"Network Security", new Dictionary<string, bool>
            {
                {"Block high-risk port 445 (SMB ransomware entry)", true},
                {"Block high-risk ports 135/139 (network vulnerabilities)", true},
                {"Disable high-risk SMBv1 protocol (prevent vulnerability attacks)", true},
                {"Disable LLMNR protocol (prevent internal network hijacking)", true},
                {"Disable Remote Desktop (RDP 3389)", true},
                {"Disable WiFi-Sense (prevent saved Wi-Fi password sharing)", true},
                {"Disable NetBIOS over TCP/IP", true},
                {"Disable default system shares C$/ADMIN$", true},
            }},
            {"Service Hardening", new Dictionary<string, bool>
            {
                {"Disable Remote Registry (prevent remote tampering)", true},
                {"Disable Telnet Service (high-risk remote tool)", true},
                {"Disable Windows Remote Assistance", true},
                {"Disable System Diagnostic Tracking Service", true},
                {"Disable Windows Script Host (WSH)", true},
                {"Disable UPnP (prevent internal network scanning)", true},
            }},
            {"Account Policy", new Dictionary<string, bool>
            {
                {"Enable UAC (prevent privilege escalation)", true},
                {"Set UAC to Always Notify (highest level)", true},
                {"Disable Guest account", true},
                {"Disable anonymous SAM account enumeration", true},
                {"Set PowerShell execution policy to RemoteSigned", true},
                {"Restrict anonymous access to named pipes and shares", true},
                {"Enable password complexity security policy", true},
                {"Enable 5-minute auto lock screen (prevent unattended access)", true},
            }},
            {"System Hardening", new Dictionary<string, bool>
            {
                {"Harden critical registry key permissions", true},
                {"Limit NTP time correction (prevent time drift abuse)", true},
                {"Enable security audit policy", true},
                {"Disable USB/CD-ROM AutoRun", true},
                {"Enable Data Execution Prevention (DEP)", true},
                {"Enable ASLR memory randomization", true},
                {"Enable SEHOP structured exception handling protection", true},
                {"Disable location services", true},
                {"Enable LSA Protection (RunAsPPL)", true},
            }},
            {"Permission Management", new Dictionary<string, bool>
            {
                {"Prevent regular users from modifying Hosts file", true},
                {"Prevent writing to startup directory", true},
            }}
        };
        /// <summary>
        /// The constructor marks every group as expanded before the pages are built.
        /// </summary>
        private Dictionary<string, bool> _menuExpandState = new Dictionary<string, bool>();
        private const int NAV_WIDTH = 200;
        private const int FORM_WIDTH = 1000;
        private const int FORM_HEIGHT = 650;
        private const int TOP_PANEL_HEIGHT = 70;
        private const int CARD_HEIGHT = 50;
        private const int ITEM_HEIGHT = 40;
        private const int CONTENT_PADDING = 15;
        private Panel panelTop;
        private Label lblTopStatus;
        private Label lblTopThisSession;
        private Label lblTopTotalApplied;
        private PowerHelpButton btnHelpTop;
        private Panel panelNav;
        private Panel pnlHarden;
        private Panel pnlRollback;
        private Panel pnlLog;
        private Panel pnlAbout;
        private Button btnHarden;
        private Button btnRollback;
        private Button btnLog;
        private Button btnAbout;
        private Button btnRunHarden;
        private Button btnExportLog;
        private Button btnClearLog;
        private TextBox txtHardenLog;
        private Panel pnlHardenTopBar;
        private ToolTip customTooltip;
        private IContainer components;
        private Color COLOR_NAV_NORMAL = Color.FromArgb(50, 62, 74);
        private Color COLOR_NAV_ACTIVE = Color.FromArgb(26, 188, 156);
        private Color COLOR_TOP_BAR = Color.FromArgb(65, 80, 95);
        private Color COLOR_BG = Color.FromArgb(245, 247, 250);
        private Color COLOR_CARD = Color.White;
        private Color COLOR_HEADER_BG = Color.FromArgb(230, 230, 230);
        private Color COLOR_BTN_SUCCESS = Color.FromArgb(46, 204, 113);
        private Color COLOR_BTN_DANGER = Color.FromArgb(231, 76, 60);
        private Color COLOR_BTN_INFO = Color.FromArgb(52, 152, 219);
        private const uint WM_CLOSE = 0x0010;
        private const uint MF_BYCOMMAND = 0x0;
        /// <summary>
        /// The constructor uses SC_MAXIMIZE and WS_MAXIMIZEBOX to remove maximizing from both the
        /// system menu and the title bar.
        /// </summary>
        private const uint SC_MAXIMIZE = 0xF030;
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x10000;
        private const int SystemHandleInfoClass = 16;
        private const uint PROCESS_TERMINATE = 0x0001;
        private const byte FILE_OBJECT_TYPE = 0x1C;
        private const uint THREAD_SUSPEND_RESUME = 0x0002;
        /// <summary>
        /// The window, in milliseconds, within which SafeUpdateUI drops calls that are not forced.
        /// </summary>
        private const int SAFE_UPDATE_THROTTLE_MS = 100;
        private const string APP_NAME = "WinSystemHarden";
        private const string APP_VERSION = "V1.4";
        private const string APP_SUBTITLE = "Offline System Hardening";
        #endregion
        [DllImport("user32.dll")]
        static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll")]
        static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")]
        static extern bool SetLocalTime(ref SYSTEMTIME lpSystemTime);
        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("shell32.dll")]
        static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
        [DllImport("user32.dll")]
        static extern IntPtr FindWindow(string className, string windowName);
        [DllImport("ntdll.dll")]
        static extern int NtSetInformationProcess(IntPtr ProcessHandle, int ProcessInformationClass, ref int ProcessInformationValue, int ProcessInformationLength);
        [DllImport("ntdll.dll")]
        static extern int NtQuerySystemInformation(int infoClass, IntPtr buffer, int bufLen, out int needLen);
        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(uint dwDesiredAccess, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        static extern bool TerminateProcess(IntPtr hProc, uint exitCode);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr hObj);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetFinalPathNameByHandle(IntPtr hFile, StringBuilder buf, uint bufSize, uint flag);
        [DllImport("gdi32.dll")]
        static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);
        /// <summary>
        /// Static, so the lock is shared by every Form1 instance. Only WriteDebugLog takes it,
        /// while TraceLog and TraceException write without locking.
        /// </summary>
        private static readonly object _debugLock = new object();
        /// <summary>
        /// Does not create the data folder. The constructor creates it, so an earlier call fails
        /// silently. Every append is followed by a size check.
        /// </summary>
        private void WriteDebugLog(string message, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            lock (_debugLock)
            {
                try
                {
                    string debugPath = Path.Combine(_commonDataDir, "debug_startup.log");
                    string logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{caller}] {message}";
                    File.AppendAllText(debugPath, logLine + Environment.NewLine);
                    TruncateDebugFile(debugPath);
                }
                catch { }
            }
        }
        /// <summary>
        /// Trims only when the file is over 5 MB and has more than 500 lines, keeping the last 500.
        /// For example, a 6 MB file of 40,000 lines becomes its final 500 lines. Any error leaves
        /// the file as it was.
        /// </summary>
        private void TruncateDebugFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath)) return;
                FileInfo info = new FileInfo(filePath);
                if (info.Length > 5 * 1024 * 1024)
                {
                    string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
                    if (lines.Length > MAX_LOG_ENTRIES)
                    {
                        File.WriteAllLines(filePath, lines.Skip(lines.Length - MAX_LOG_ENTRIES).ToArray(), Encoding.UTF8);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// The readonly path fields can be assigned only here, and they must be set before
        /// LoadConfig and LoadHistory read them, so the folder and paths come first.
        /// </summary>
        public Form1()
        {
            if (!Directory.Exists(_commonDataDir)) Directory.CreateDirectory(_commonDataDir);
            _configFile = Path.Combine(_commonDataDir, "config.dat");
            _historyFile = Path.Combine(_commonDataDir, "hardening_history.dat");
            _hardenLogFile = Path.Combine(_commonDataDir, "harden_log.dat");
            _sessionLockFile = Path.Combine(_commonDataDir, "session.lock");
            MyInitializeComponent();
            LoadConfig();
            LoadHistory();
            BuildTopDashboard();
            UpdateTopStatus();
            this.Text = $"{APP_NAME} {APP_VERSION} (Free) - {APP_SUBTITLE}";
            this.Size = new Size(FORM_WIDTH, FORM_HEIGHT);
            // Equal minimum, maximum and initial sizes keep the window at 1000×650 even though the
            // border style is Sizable.
            this.MaximumSize = new Size(FORM_WIDTH, FORM_HEIGHT);
            this.MinimumSize = new Size(FORM_WIDTH, FORM_HEIGHT);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = COLOR_BG;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            string iconPath = Path.Combine(Application.StartupPath, "WinSystemHarden.ico");
            if (File.Exists(iconPath)) this.Icon = new Icon(iconPath);
            // Reading this.Handle creates the window handle if needed. The maximize command is
            // then taken out of the system menu, and the WS_MAXIMIZEBOX style bit is cleared so
            // the title bar has no maximize button.
            RemoveMenu(GetSystemMenu(this.Handle, false), SC_MAXIMIZE, MF_BYCOMMAND);
            int style = GetWindowLong(this.Handle, GWL_STYLE);
            SetWindowLong(this.Handle, GWL_STYLE, style & ~WS_MAXIMIZEBOX);
            // Runs before the Init*Page calls, so the expand state already exists when the pages
            // are built.
            foreach (var group in _hardenItems.Keys)
            {
                _menuExpandState[group] = true;
            }
            InitHardenPage();
            InitRollbackPage();
            InitLogPage();
            InitAboutPage();
            SwitchPage("Hardening");
            this.FormClosing += Form1_FormClosing;
            this.Shown += Form1_Shown;
            this.ShowInTaskbar = true;
            // A Windows Forms timer, so LogBatchTimer_Tick runs on the UI thread every 2 seconds
            // once the message loop is running.
            _logBatchTimer = new System.Windows.Forms.Timer();
            _logBatchTimer.Interval = 2000;
            _logBatchTimer.Tick += LogBatchTimer_Tick;
            _logBatchTimer.Start();
            LoadLogsFromFile();
        }
        private void UpdateWindowTitle()
        {
            this.Text = $"{APP_NAME} {APP_VERSION} (Free) - {APP_SUBTITLE}";
        }
        #region Configuration Management
        /// <summary>
        /// Any failure, whether a missing, unreadable or malformed file, leaves a default
        /// AppConfig, so Config is never null after this runs. Despite the .dat extension, the
        /// content is XML.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(_configFile))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
                    // FileStream opened with only a FileMode requests read-write access, so a file
                    // the process may read but not write throws and falls back to defaults.
                    using (FileStream fs = new FileStream(_configFile, FileMode.Open))
                    {
                        Config = (AppConfig)serializer.Deserialize(fs);
                    }
                }
                else
                {
                    Config = new AppConfig();
                }
            }
            catch
            {
                Config = new AppConfig();
            }
        }
        /// <summary>
        /// FileMode.Create truncates the existing file before writing. Unlike LoadConfig, a failure
        /// here is shown to the user in a message box.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
                using (FileStream fs = new FileStream(_configFile, FileMode.Create))
                {
                    serializer.Serialize(fs, Config);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Save failed: " + ex.Message);
            }
        }
        #endregion
        #region Data Directory Protection
        /// <summary>
        /// Runs takeown and then four icacls commands through hidden cmd.exe processes, waiting up
        /// to 10 seconds for each. Only a nonzero exit code from takeown stops the sequence. The
        /// reset step's error text is read but not logged, and the exit codes of the inheritance
        /// and grant steps are not checked.
        /// </summary>
        private void ProtectDataDirectoryWhileRunning()
        {
            try
            {
                string dirPath = _commonDataDir;
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                string takeownCmd = $"takeown /f \"{dirPath}\"";
                var psiTakeown = new ProcessStartInfo("cmd.exe", $"/c {takeownCmd}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = Process.Start(psiTakeown))
                {
                    proc.WaitForExit(10000);
                    // If the process is still running after 10 seconds, reading ExitCode throws,
                    // and the outer catch logs it as a warning.
                    if (proc.ExitCode != 0)
                    {
                        // Without ownership the ACL steps below cannot succeed, so they are skipped.
                        string error = proc.StandardError.ReadToEnd();
                        AddHardenLog($"⚠️ takeown returned error: {error}", LogLevel.Warning);
                        return;
                    }
                }
                // /reset /t replaces the ACLs of the folder and everything beneath it with default
                // inherited ones.
                string resetCmd = $"icacls \"{dirPath}\" /reset /t";
                var psiReset = new ProcessStartInfo("cmd.exe", $"/c {resetCmd}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = Process.Start(psiReset))
                {
                    proc.WaitForExit(10000);
                    if (proc.ExitCode != 0)
                    {
                        string error = proc.StandardError.ReadToEnd();
                    }
                }
                // Removes the inherited entries the reset just restored. The folder has no access
                // entries until the grant step that follows, so the grant must always run after
                // this one.
                string deInheritCmd = $"icacls \"{dirPath}\" /inheritance:r";
                var psiDeInherit = new ProcessStartInfo("cmd.exe", $"/c {deInheritCmd}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = Process.Start(psiDeInherit)) { proc.WaitForExit(10000); }
                // (OI)(CI)F gives full control that files and subfolders inherit. /grant:r
                // replaces any explicit grants those accounts already hold.
                string grantCmd = $"icacls \"{dirPath}\" /grant:r SYSTEM:(OI)(CI)F /grant:r Administrators:(OI)(CI)F";
                var psiGrant = new ProcessStartInfo("cmd.exe", $"/c {grantCmd}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = Process.Start(psiGrant)) { proc.WaitForExit(10000); }
                // DE and DC deny deleting the folder and deleting its children. Everyone includes
                // SYSTEM and Administrators, and an explicit deny outranks the explicit grants
                // above.
                string denyEveryoneCmd = $"icacls \"{dirPath}\" /deny Everyone:(DE,DC)";
                var psiDenyEveryone = new ProcessStartInfo("cmd.exe", $"/c {denyEveryoneCmd}")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = Process.Start(psiDenyEveryone))
                {
                    proc.WaitForExit(10000);
                    if (proc.ExitCode != 0)
                    {
                        string error = proc.StandardError.ReadToEnd();
                        AddHardenLog($"⚠️ icacls returned error: {error}", LogLevel.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                AddHardenLog($"Failed to protect data directory: {ex.Message}", LogLevel.Warning);
            }
        }
        /// <summary>
        /// Holds ~wsh.tmp open with FileShare.None, so any other attempt to open that one file
        /// fails while the handle lives. DeleteOnClose removes the file when the stream is closed.
        /// A leftover file is deleted first. If another process holds it open, that delete fails
        /// quietly, creation throws a sharing violation, and a warning is logged.
        /// </summary>
        private void LockDataDirectory()
        {
            try
            {
                string dirPath = _commonDataDir;
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                string lockFilePath = Path.Combine(dirPath, LOCK_FILE_NAME);
                if (File.Exists(lockFilePath))
                {
                    try { File.Delete(lockFilePath); } catch { }
                }
                _directoryLockFile = new FileStream(
                    lockFilePath,
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    4096,
                    FileOptions.DeleteOnClose);
                byte[] lockData = System.Text.Encoding.UTF8.GetBytes(
                    $"Locked by {APP_NAME} at {DateTime.Now}");
                _directoryLockFile.Write(lockData, 0, lockData.Length);
                _directoryLockFile.Flush();
                WriteDebugLog($"Directory locked: {dirPath}", "LockDataDirectory");
            }
            catch (Exception ex)
            {
                WriteDebugLog($"Failed to lock directory: {ex.Message}", "LockDataDirectory");
                AddHardenLog($"⚠️ Failed to lock directory: {ex.Message}", LogLevel.Warning);
            }
        }
        /// <summary>
        /// Does nothing when no lock is held, and setting the field to null makes a second call do
        /// nothing too. The explicit delete covers a lock file that remains after the stream
        /// closes.
        /// </summary>
        private void UnlockDataDirectory()
        {
            try
            {
                if (_directoryLockFile != null)
                {
                    _directoryLockFile.Close();
                    _directoryLockFile.Dispose();
                    _directoryLockFile = null;
                    string lockFilePath = Path.Combine(_commonDataDir, LOCK_FILE_NAME);
                    if (File.Exists(lockFilePath))
                    {
                        try { File.Delete(lockFilePath); } catch { }
                    }
                    WriteDebugLog("Directory unlocked", "UnlockDataDirectory");
                }
            }
            catch (Exception ex)
            {
                WriteDebugLog($"Failed to unlock directory: {ex.Message}", "UnlockDataDirectory");
            }
        }
        /// <summary>
        /// The batch timer is stopped first so that no tick runs during the final flush. Each timer
        /// and flush step has its own try, so a failure there does not prevent saving config and
        /// history.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Timers are stopped and data is saved when the user closes the window, and when
            // Windows shuts down or the user logs off. Other close reasons skip all of this.
            if (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.WindowsShutDown)
            {
                if (_logBatchTimer != null)
                {
                    // Setting the field to null makes the null check skip this block if the
                    // handler runs again.
                    _logBatchTimer.Stop();
                    _logBatchTimer.Dispose();
                    _logBatchTimer = null;
                }
                try
                {
                    _logFlushTimer?.Dispose();
                    _logFlushTimer = null;
                }
                catch { }
                try
                {
                    FlushAggregatedLogs();
                }
                catch { }
                UnlockDataDirectory();
                SaveConfig();
                SaveHistory();
            }
        }
        #endregion
    }
}
