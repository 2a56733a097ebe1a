/*
 * Log messages enter through AddLogInternal, which under _logLock records the first occurrence of
 * a text and only counts later repeats inside the aggregation window. A timer tick checks whether
 * _logSequence has moved past _lastWrittenSequence or a repeat count is pending, and only then
 * calls FlushAggregatedLogs, which turns pending counts into summary entries and rewrites the
 * file. _logLock guards the entry list, the cache and the sequence counter, while _logFlushLock
 * lets one file write run at a time. Saved entries are loaded back at the front of the list, and
 * the text box shows the Harden entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WinSystemHarden
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Adds a log entry from any thread. A message repeated within LOG_AGGREGATION_MS of its
        /// first occurrence is only counted; FlushAggregatedLogs writes the count out.
        /// </summary>
        private void AddLogInternal(string message, LogLevel level, string category)
        {
            lock (_logLock)
            {
                DateTime now = DateTime.Now;
                // The cache is keyed on message text alone, so the same text under another
                // category or level counts as a repeat of the first one, which keeps its level.
                // The window runs from the first occurrence, not from the latest repeat.
                if (_logAggregationCache.TryGetValue(message, out var cached) &&
                    (now - cached.firstOccurrence).TotalMilliseconds < LOG_AGGREGATION_MS)
                {
                    _logAggregationCache[message] = (cached.count + 1, cached.firstOccurrence, cached.level);
                    return;
                }
                // A new text, or one whose window has passed, is logged at once and starts a
                // window with count 0: three identical messages inside one window give one entry
                // now and, at the next flush, one reading "(repeated 2 times)".
                _logAggregationCache[message] = (0, now, level);
                AddLogEntry(new LogEntry { Timestamp = now, Level = level, Category = category, Message = message });
            }
        }

        // Callers hold _logLock.
        private void AddLogEntry(LogEntry entry)
        {
            _logEntries.Add(entry);
            TrimLogEntries();
            // Counts every added entry, trimmed or not; the timer compares it with
            // _lastWrittenSequence to tell whether anything is unsaved.
            _logSequence++;
        }

        // Callers hold _logLock. The oldest entries go first once MAX_LOG_ENTRIES is passed.
        private void TrimLogEntries()
        {
            if (_logEntries.Count > MAX_LOG_ENTRIES)
            {
                // With a cap of 500 and 503 entries, RemoveRange(0, 3) drops the three oldest.
                _logEntries.RemoveRange(0, _logEntries.Count - MAX_LOG_ENTRIES);
            }
        }

        /// <summary>
        /// Writes out the repeats counted in the aggregation cache, then saves the Harden entries
        /// to harden_log.dat.
        /// </summary>
        private void FlushAggregatedLogs()
        {
            lock (_logFlushLock)
            {
                // Lets LogBatchTimer_Tick skip its tick while this write is under way.
                _isLogWriting = true;
                try
                {
                    List<LogEntry> hardenEntries;
                    int sequence;
                    // Cache and list are handled under _logLock and a copy is taken, so the XML
                    // write below runs without blocking callers of AddLogInternal.
                    lock (_logLock)
                    {
                        DateTime now = DateTime.Now;
                        // ToList copies the keys because the loop changes and removes dictionary
                        // entries.
                        foreach (string message in _logAggregationCache.Keys.ToList())
                        {
                            var cached = _logAggregationCache[message];
                            if (cached.count > 0)
                            {
                                AddLogEntry(new LogEntry { Timestamp = now, Level = cached.level, Category = "Harden", Message = $"{message} (repeated {cached.count} times)" });
                            }
                            // An expired message leaves the cache; a recent one keeps its window.
                            if ((now - cached.firstOccurrence).TotalMilliseconds >= LOG_AGGREGATION_MS)
                                _logAggregationCache.Remove(message);
                            else
                                _logAggregationCache[message] = (0, cached.firstOccurrence, cached.level);
                        }
                        // Only Harden entries are saved; entries of other categories stay in
                        // memory only.
                        hardenEntries = _logEntries.Where(l => l.Category == "Harden").ToList();
                        // Entries logged after this snapshot raise _logSequence above the captured
                        // value, so the next tick flushes again.
                        sequence = _logSequence;
                    }
                    XmlSerializer serializer = new XmlSerializer(typeof(List<LogEntry>));
                    // FileMode.Create truncates the file, so each flush rewrites the whole saved
                    // list.
                    using (FileStream fs = new FileStream(_hardenLogFile, FileMode.Create))
                    {
                        serializer.Serialize(fs, hardenEntries);
                    }
                    // Reached only after a successful write; if serialization throws, the old
                    // value stays and the next tick tries again.
                    _lastWrittenSequence = sequence;
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }
                finally
                {
                    _isLogWriting = false;
                }
            }
        }

        private void LogBatchTimer_Tick(object sender, EventArgs e)
        {
            if (_isLogWriting) return;
            bool hasNew;
            lock (_logLock)
            {
                hasNew = _logSequence != _lastWrittenSequence || _logAggregationCache.Values.Any(c => c.count > 0);
            }
            if (!hasNew) return;
            FlushAggregatedLogs();
            if (pnlLog.Visible) RefreshLogDisplay();
        }

        private void LoadLogsFromFile()
        {
            try
            {
                if (!File.Exists(_hardenLogFile)) return;
                XmlSerializer serializer = new XmlSerializer(typeof(List<LogEntry>));
                List<LogEntry> saved;
                using (FileStream fs = new FileStream(_hardenLogFile, FileMode.Open))
                {
                    saved = (List<LogEntry>)serializer.Deserialize(fs);
                }
                lock (_logLock)
                {
                    // Saved entries are older than any logged while the window was built.
                    _logEntries.InsertRange(0, saved);
                    // If saved plus current entries exceed the cap, the trim removes from the
                    // front, so the oldest saved entries go first.
                    TrimLogEntries();
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
        }

        private void RefreshLogDisplay()
        {
            List<string> lines;
            lock (_logLock)
            {
                lines = _logEntries.Where(l => l.Category == "Harden").Select(l => l.ToString()).ToList();
            }
            txtHardenLog.Text = string.Join(Environment.NewLine, lines);
            // Moving the caret to the end and scrolling keeps the newest entry in view.
            txtHardenLog.SelectionStart = txtHardenLog.TextLength;
            txtHardenLog.ScrollToCaret();
        }
    }
}
