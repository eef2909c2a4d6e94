/*
 * Collects test results as ReportItem lines and gives them back in three forms: a plain-text
 * report grouped by section, a JSON document, and a one-line-per-item stdout protocol. Add is the
 * single way in, including from AddRange. It appends under a lock on Items and then raises
 * ItemAdded, so listeners see each line as it arrives. ToText and ToJson copy Items under the same
 * lock before rendering. ToWorkerLine and FromWorkerLine are inverse encoders, so one process can
 * print items and another can parse them back into ReportItem objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DigitalCertificateTester {
    /// <summary>
    /// Severity of a report line, from plain information to a failure.
    /// </summary>
    internal enum Level {
        /// <summary>
        /// The numeric values are sent in worker lines and clamped to the Info..Error range when
        /// read back, so reordering or inserting members changes how existing lines decode.
        /// </summary>
        Info,
        Ok,
        Warn,
        Error
    }

    /// <summary>
    /// Outcome of a single test line.
    /// </summary>
    internal sealed class ReportItem {
        public string Section;
        public string Name;
        public string Value;
        public Level Level;

        public ReportItem(string section, string name, string value, Level level = Level.Info) {
            Section = section;
            Name = name;
            // Only Value is normalised, so consumers can use Value without a null check; Section
            // and Name may still be null.
            Value = value ?? string.Empty;
            Level = level;
        }
    }

    /// <summary>
    /// Accumulator of test results; also converts items to and from the
    /// worker stdout protocol.
    /// </summary>
    internal sealed class Report {
        /// <summary>
        /// FromWorkerLine ignores any stdout line that does not start with this exact,
        /// case-sensitive prefix.
        /// </summary>
        public const string WorkerPrefix = "DCT|";

        /// <summary>
        /// Raised synchronously on the thread that called Add, after the item is stored and outside
        /// the lock.
        /// </summary>
        public event Action<ReportItem> ItemAdded;
        public readonly List<ReportItem> Items = new List<ReportItem>();

        public bool HasErrors {
            get { return Items.Any(i => i.Level == Level.Error); }
        }

        public int Count(Level level) {
            return Items.Count(i => i.Level == level);
        }

        /// <summary>
        /// Adds a line.
        /// </summary>
        public void Add(string section, string name, string value, Level level = Level.Info) {
            ReportItem item = new ReportItem(section, name, value, level);
            // The same lock guards the snapshots in ToText and ToJson, so rendering never
            // enumerates the list while another thread is appending.
            lock (Items) {
                Items.Add(item);
            }
            // Copying to a local keeps the null check and the call on the same delegate even if a
            // subscriber detaches in between.
            Action<ReportItem> handler = ItemAdded;
            if (handler != null) {
                handler(item);
            }
        }

        /// <summary>
        /// Adds a list of already-created items preserving their original values.
        /// </summary>
        public void AddRange(IEnumerable<ReportItem> items) {
            foreach (ReportItem i in items) {
                // Each item goes through Add, so ItemAdded fires once per imported item, just as
                // for directly added lines.
                Add(i.Section, i.Name, i.Value, i.Level);
            }
        }

        /// <summary>
        /// Every tag is six characters wide, so names line up in the text report; Info and any
        /// other value fall to the blank tag.
        /// </summary>
        public static string Tag(Level l) {
            switch (l) {
                case Level.Ok: return "[ OK ]";
                case Level.Warn: return "[WARN]";
                case Level.Error: return "[FAIL]";
                default: return "[    ]";
            }
        }

        // ------------------------------------------------------------------
        // Report rendering
        // ------------------------------------------------------------------

        /// <summary>
        /// Plain-text report grouped by section.
        /// </summary>
        public string ToText() {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            ReportItem[] snapshot;
            lock (Items) {
                snapshot = Items.ToArray();
            }
            // GroupBy orders groups by the first appearance of each section, so items added later
            // under an earlier section are gathered under that earlier heading.
            foreach (IGrouping<string, ReportItem> s in snapshot.GroupBy(i => i.Section)) {
                if (!first) {
                    sb.AppendLine();
                }
                first = false;
                // Masking is applied only at render time; the stored items keep their real values.
                sb.AppendLine("== " + Demo.Mask(s.Key) + " ==");
                foreach (ReportItem i in s) {
                    sb.AppendLine(Tag(i.Level) + " " + Demo.Mask(i.Name) + ": " + Demo.Mask(i.Value));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// JSON report.
        /// </summary>
        public string ToJson() {
            StringBuilder sb = new StringBuilder();
            ReportItem[] snapshot;
            lock (Items) {
                snapshot = Items.ToArray();
            }
            // Success means there are no Error items. Warnings are counted separately and do not
            // affect it.
            sb.Append("{\"success\":").Append(snapshot.Any(i => i.Level == Level.Error) ? "false" : "true");
            sb.Append(",\"errors\":").Append(snapshot.Count(i => i.Level == Level.Error));
            sb.Append(",\"warnings\":").Append(snapshot.Count(i => i.Level == Level.Warn));
            sb.Append(",\"items\":[");
            for (int i = 0; i < snapshot.Length; i++) {
                if (i > 0) {
                    sb.Append(',');
                }
                ReportItem r = snapshot[i];
                sb.Append("{\"section\":").Append(Quote(r.Section));
                sb.Append(",\"name\":").Append(Quote(r.Name));
                sb.Append(",\"value\":").Append(Quote(r.Value));
                // Produces "info", "ok", "warn" or "error" from the enum names.
                sb.Append(",\"level\":").Append(Quote(r.Level.ToString().ToLowerInvariant()));
                sb.Append('}');
            }
            sb.Append("]}");
            return sb.ToString();
        }

        private static string Quote(string s) {
            StringBuilder sb = new StringBuilder("\"");
            string v = s ?? string.Empty;
            for (int i = 0; i < v.Length; i++) {
                char c = v[i];
                switch (c) {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        } else {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        // ------------------------------------------------------------------
        // Worker protocol
        // ------------------------------------------------------------------

        /// <summary>
        /// Encodes one item as a stdout line: "DCT|Level|Section|Name|Value"
        /// with field separators escaped (backslash, pipe, newline).
        /// </summary>
        public static string ToWorkerLine(ReportItem i) {
            // The level is written as its integer value. For example, Warn in section "A|B" named
            // "x" with value "1" gives DCT|2|A\pB|x|1.
            return WorkerPrefix +
                   ((int)i.Level) + "|" +
                   Escape(i.Section) + "|" +
                   Escape(i.Name) + "|" +
                   Escape(i.Value);
        }

        /// <summary>
        /// Decodes a stdout line back into an item; null for non-protocol lines.
        /// </summary>
        public static ReportItem FromWorkerLine(string line) {
            if (line == null || !line.StartsWith(WorkerPrefix, StringComparison.Ordinal)) {
                return null;
            }
            // Splitting on raw pipes works because Escape has turned every pipe inside a field
            // into \p.
            string[] f = line.Substring(WorkerPrefix.Length).Split('|');
            // Lines with fewer than four fields are rejected, and any fields beyond the fourth are
            // ignored.
            if (f.Length < 4) {
                return null;
            }
            int lvl;
            if (!int.TryParse(f[0], out lvl)) {
                return null;
            }
            return new ReportItem(Unescape(f[1]), Unescape(f[2]), Unescape(f[3]),
                                  (Level)Math.Max(0, Math.Min((int)Level.Error, lvl)));
        }

        private static string Escape(string s) {
            // Backslashes must be doubled first. Otherwise the backslashes added for \p, \r and \n
            // would be doubled again and decode wrongly.
            return (s ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("|", "\\p")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }

        private static string Unescape(string s) {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++) {
                // A lone backslash at the end of a field has no following character, so it is kept
                // as a literal backslash.
                if (s[i] == '\\' && i + 1 < s.Length) {
                    char n = s[++i];
                    // Any other escaped character is taken literally, which turns \\ back into a
                    // single backslash.
                    sb.Append(n == 'n' ? '\n' : (n == 'r' ? '\r' : (n == 'p' ? '|' : n)));
                } else {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }
    }
}
