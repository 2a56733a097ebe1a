/*
 * Shared types: log levels and entries, the detected Windows version, persisted configuration and
 * applied-change records with their undo commands, per-item metadata, the Win32 SYSTEMTIME layout
 * for native calls, and the styled help button of the top bar. LogEntry is written and read with
 * XmlSerializer, which relies on its public settable properties and parameterless constructor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WinSystemHarden
{
    /// <summary>
    /// Members keep their default values 0 to 3 in this order.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public enum WindowsVersion
    {
        Unknown,
        Windows10,
        Windows11
    }

    /// <summary>
    /// Settings kept in config.dat.
    /// </summary>
    public class AppConfig
    {
        public bool PendingRebootRequired { get; set; }
        public DateTime PendingRebootTime { get; set; }
    }

    /// <summary>
    /// One applied change with the commands that undo it, kept in the history file and in
    /// session.lock.
    /// </summary>
    public class HardenRecord
    {
        public string ItemKey { get; set; }
        public string ItemName { get; set; }
        public string ActionType { get; set; }
        public string OriginalValue { get; set; }
        public DateTime Time { get; set; }
        /// <summary>
        /// Starts as an empty list, so a newly built record never holds a null command list.
        /// </summary>
        public List<string> Commands { get; set; } = new List<string>();
        public bool IsRolledBack { get; set; }
        public bool IsRollbackSession { get; set; }
        public string AclBackupPath { get; set; }
        public string AclTargetPath { get; set; }
    }

    public class HardenItemInfo
    {
        public string GroupKey { get; set; }
        public string ItemKey { get; set; }
        public bool NeedReboot { get; set; }
    }

    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            // The text shown in the log box: time to the second, the level name and the message;
            // Category is left out.
            return $"[{Timestamp:yyyy-MM-dd HH:mm:ss}] [{Level}] {Message}";
        }
    }

    /// <summary>
    /// Sequential layout keeps the eight 16-bit fields in the order of the Win32 SYSTEMTIME
    /// structure, 16 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
    }

    /// <summary>
    /// The help button of the top bar.
    /// </summary>
    public class PowerHelpButton : Button
    {
        public PowerHelpButton()
        {
            Text = "?";
            Size = new Size(28, 28);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.FromArgb(52, 152, 219);
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 10, FontStyle.Bold);
            Cursor = Cursors.Hand;
        }
    }
}
