/*
 * Turns the warning strings of a scan into categorized, scored warning records and keeps them
 * across scans, so that the first-seen, resolved and acknowledgement times of each warning are
 * kept. UpdateAndWrite builds a record for every current warning through BuildRecord and merges
 * the records with those read back from warnings-state.json by key. Stored records missing from
 * the scan are marked resolved, resolved ones older than a year are dropped, and the ordered list
 * is written as state, as snapshot JSON and CSV, and as a report JSON. SetAcknowledgedUntil
 * rereads the state, changes one record and rewrites the same four files. The state is written by
 * a hand-built JSON writer and read back by splitting objects and pulling fields through
 * SimpleJson, so the field names in WriteJson and ReadRecord must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Festplattenwarner
{
    /// <summary>
    /// Static and stateless apart from the files under RuntimePaths.Root; the only thing shared
    /// between calls is the state file itself.
    /// </summary>
    internal static class WarningStateService
    {
        /// <summary>
        /// The file ReadState loads; it is the only one of the written files that is read back.
        /// </summary>
        private static string StatePath
        {
            get { return Path.Combine(RuntimePaths.Root, "warnings-state.json"); }
        }

        /// <summary>
        /// Holds the JSON and CSV copies; it is created before each write because SafeWrite creates
        /// no directories.
        /// </summary>
        private static string SnapshotDir
        {
            get { return Path.Combine(RuntimePaths.Root, "snapshots"); }
        }

        /// <summary>
        /// Any exception, from building records to writing files, is only logged, so a failed run
        /// leaves result.WarningDetails unchanged and may leave some files written and others not.
        /// </summary>
        public static void UpdateAndWrite(ScanResult result, AppSettings settings, Logger logger, IEnumerable<SmartDeviceSnapshot> smartDevices)
        {
            try
            {
                // SafeWrite writes into these directories directly, so they must exist before any
                // write below.
                RuntimePaths.Ensure();
                Directory.CreateDirectory(SnapshotDir);
                Directory.CreateDirectory(RuntimePaths.Reports);

                // A CheckedAt of DateTime.MinValue counts as unset; every timestamp of this run
                // uses this one value.
                var now = result.CheckedAt == DateTime.MinValue ? DateTime.Now : result.CheckedAt;
                // ToList runs the lazy BuildActive exactly once, so activeKeys and the loop below
                // see the same record objects.
                var active = BuildActive(result, settings, smartDevices.ToList(), now).ToList();
                // Keys compare case-insensitively; if the state file holds two keys that differ
                // only by case, ToDictionary throws and the whole update ends in the catch.
                var existing = ReadState().ToDictionary(w => w.Key, StringComparer.OrdinalIgnoreCase);
                var activeKeys = new HashSet<string>(active.Select(w => w.Key), StringComparer.OrdinalIgnoreCase);

                // Two current warnings that share a key end up as one record; the later one
                // replaces the earlier but inherits its FirstSeenAt and AcknowledgedUntil through
                // the lookup.
                foreach (var warning in active)
                {
                    WarningRecord previous;
                    // A known key keeps the stored first-seen time and acknowledgement, while
                    // text, score, advice and tool paths come from the fresh build, so they follow
                    // the current scan.
                    if (existing.TryGetValue(warning.Key, out previous))
                    {
                        // A stored FirstSeenAt of MinValue means the date was missing or
                        // unreadable in the file (see ReadDate).
                        warning.FirstSeenAt = previous.FirstSeenAt == DateTime.MinValue ? now : previous.FirstSeenAt;
                        warning.AcknowledgedUntil = previous.AcknowledgedUntil;
                        // A warning that shows up again after being resolved becomes open again.
                        warning.ResolvedAt = null;
                    }
                    else if (warning.FirstSeenAt == DateTime.MinValue)
                    {
                        warning.FirstSeenAt = warning.AssignmentAt.HasValue && warning.AssignmentAt.Value < now
                            ? warning.AssignmentAt.Value
                            : now;
                    }
                    // An assignment date earlier than the first sighting moves FirstSeenAt back to
                    // it; for example, an assignment three days before now gives a FirstSeenAt
                    // three days old, even on its first scan.
                    if (warning.AssignmentAt.HasValue && warning.AssignmentAt.Value < warning.FirstSeenAt)
                    {
                        warning.FirstSeenAt = warning.AssignmentAt.Value;
                    }
                    warning.LastSeenAt = now;
                    warning.IsActive = true;
                    // The fresh object replaces the stored one in the dictionary, so the stored
                    // copy is dropped.
                    existing[warning.Key] = warning;
                }

                // Every stored record absent from this scan becomes inactive; ResolvedAt keeps its
                // first value, so later scans without the warning do not move it forward.
                foreach (var inactive in existing.Values.Where(w => !activeKeys.Contains(w.Key)))
                {
                    inactive.IsActive = false;
                    inactive.ResolvedAt = inactive.ResolvedAt ?? now;
                }

                // Keeps active records and resolved ones from the last 365 days, then sorts active
                // first, then by descending score, then by category name.
                var ordered = existing.Values
                    .Where(w => w.IsActive || !w.ResolvedAt.HasValue || w.ResolvedAt.Value >= now.AddDays(-365))
                    .OrderByDescending(w => w.IsActive)
                    .ThenByDescending(w => w.Score)
                    .ThenBy(w => w.Category, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The caller gets the same list, in the same order, that is written to disk.
                result.WarningDetails = ordered;
                // All four files get identical content; only StatePath feeds the next ReadState.
                WriteJson(StatePath, ordered);
                WriteJson(Path.Combine(SnapshotDir, "warnungen.json"), ordered);
                WriteCsv(Path.Combine(SnapshotDir, "warnungen.csv"), ordered);
                WriteJson(Path.Combine(RuntimePaths.Reports, "Festplattenwarner-Warnungen.json"), ordered);
            }
            catch (Exception ex)
            {
                logger.Warn("warning state export failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing file or any read or parse error gives an empty list, so every current warning
        /// then counts as new and stored acknowledgements are lost on the next update.
        /// </summary>
        public static List<WarningRecord> ReadState()
        {
            try
            {
                if (!File.Exists(StatePath)) return new List<WarningRecord>();
                var json = File.ReadAllText(StatePath, Encoding.UTF8);
                // Objects without a Key are dropped, because UpdateAndWrite and
                // SetAcknowledgedUntil match only by key.
                return SplitObjects(json).Select(ReadRecord).Where(r => r.Key.Length > 0).ToList();
            }
            catch
            {
                return new List<WarningRecord>();
            }
        }

        /// <summary>
        /// Passing null for until clears the acknowledgement; an unknown key returns without
        /// writing anything.
        /// </summary>
        public static void SetAcknowledgedUntil(string key, DateTime? until, Logger logger)
        {
            try
            {
                var rows = ReadState();
                // A null key is compared as an empty string, which matches nothing because
                // ReadState drops records with an empty key.
                var row = rows.FirstOrDefault(r => r.Key.Equals(key ?? "", StringComparison.OrdinalIgnoreCase));
                if (row == null) return;
                row.AcknowledgedUntil = until;
                RuntimePaths.Ensure();
                Directory.CreateDirectory(SnapshotDir);
                // Rows are written back in file order, not re-sorted, and result.WarningDetails of
                // earlier scans is not updated.
                WriteJson(StatePath, rows);
                WriteJson(Path.Combine(SnapshotDir, "warnungen.json"), rows);
                WriteCsv(Path.Combine(SnapshotDir, "warnungen.csv"), rows);
                WriteJson(Path.Combine(RuntimePaths.Reports, "Festplattenwarner-Warnungen.json"), rows);
            }
            catch (Exception ex)
            {
                logger.Warn("warning acknowledge failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Lazy iterator; a null warning string is treated as empty text and still yields one
        /// record.
        /// </summary>
        private static IEnumerable<WarningRecord> BuildActive(ScanResult result, AppSettings settings, List<SmartDeviceSnapshot> smartDevices, DateTime now)
        {
            foreach (var raw in result.Warnings)
            {
                var text = raw ?? "";
                yield return BuildRecord(text, result, settings, smartDevices, now);
            }
        }

        /// <summary>
        /// The category is chosen by the first keyword group that matches, in a fixed order: SMART,
        /// space, external/backup, cloud, recycle bin, then general. A text containing both "smart"
        /// and "frei" is therefore SMART. Category and advice follow the language setting, but key
        /// prefixes are fixed, so switching language does not split records.
        /// </summary>
        private static WarningRecord BuildRecord(string text, ScanResult result, AppSettings settings, List<SmartDeviceSnapshot> smartDevices, DateTime now)
        {
            bool de = settings.Language.Equals("de", StringComparison.OrdinalIgnoreCase);
            string lower = text.ToLowerInvariant();
            var record = new WarningRecord
            {
                Text = text,
                FirstSeenAt = now,
                LastSeenAt = now,
                IsActive = true
            };

            // Only a drive letter at the very start of the text counts; the partition is then
            // looked up among the scanned records.
            string drive = ParseDrive(text);
            PartitionRecord part = drive.Length == 0 ? null : result.Records.FirstOrDefault(r => r.Drive.Equals(drive, StringComparison.OrdinalIgnoreCase));
            if (part != null)
            {
                record.Drive = part.Drive;
                record.DriveLabel = part.DisplayLabel;
                // Adds a trailing backslash only if missing, so "C:" becomes "C:\" and "C:\" stays
                // as it is.
                record.DrivePath = part.Drive.EndsWith("\\", StringComparison.Ordinal) ? part.Drive : part.Drive + "\\";
            }

            // Plain substring tests on the lower-cased text. "uncorrectable" raises the score
            // below but does not route a text here by itself.
            if (lower.Contains("smart") || lower.Contains("temperatur") || lower.Contains("health") || lower.Contains("crc") || lower.Contains("pending") || lower.Contains("reallocated") || lower.Contains("risiko"))
            {
                var device = MatchSmartDevice(text, smartDevices);
                var linked = SmartPartitions(device, result.Records).ToList();
                record.Category = "SMART";
                // Temperature, health, pending, uncorrectable and risk texts score 85 (high);
                // others, such as a CRC-only text, score 70 (medium).
                record.Score = lower.Contains("temperatur") || lower.Contains("health") || lower.Contains("pending") || lower.Contains("uncorrectable") || lower.Contains("risiko") ? 85 : 70;
                record.Severity = Severity(record.Score, de);
                record.Trigger = SmartTrigger(text);
                record.TriggerDetail = device == null ? text : SmartDeviceShort(device);
                // Lists the display names of every partition on the same physical disk as the
                // matched device.
                record.PartitionHint = linked.Count == 0 ? (de ? "Partition nicht sicher zugeordnet" : "partition not safely mapped") : string.Join(", ", linked.Select(p => p.DisplayName));
                // The drive is replaced only when exactly one partition is linked; otherwise any
                // drive parsed from the start of the text stays.
                if (linked.Count == 1)
                {
                    record.Drive = linked[0].Drive;
                    record.DriveLabel = linked[0].DisplayLabel;
                    record.DrivePath = linked[0].Drive + "\\";
                }
                // HDSentinel is looked up again for every SMART warning; when it is not found,
                // HdsentinelPath keeps its default.
                var hds = ExternalToolService.FindHardDiskSentinel();
                if (hds != null) record.HdsentinelPath = hds.Path;
                record.Advice = de
                    ? "SMART-Details öffnen, betroffene Partition/physische Platte prüfen und bei HDSentinel die Rohwerte gegenlesen."
                    : "Open SMART details, check the affected partition/physical disk and compare raw values in HDSentinel.";
                // Key uses the device and trigger instead of the full text, so changing raw values
                // in the message keep the same record. A matched device keeps the numbers of its
                // name, so two disks that differ only in them keep a record each.
                record.Key = StableKey("SMART", record.TriggerDetail.Length == 0 ? text : record.TriggerDetail + "|" + record.Trigger, device != null);
                return record;
            }

            // Any text that starts with a known drive letter and was not SMART lands here, as does
            // any text containing "%".
            if (part != null || lower.Contains("frei") || lower.Contains("speicher") || lower.Contains("platz") || lower.Contains("%"))
            {
                record.Category = de ? "Speicherplatz" : "Space";
                // "0,0 GB frei" or "0.0 GB free" in the text raises the score to 90; "20.0 GB
                // free" or a threshold of "0.0 GB" does not.
                record.Score = Regex.IsMatch(lower, @"(?<![0-9])0[,.]0 gb fre") ? 90 : 72;
                record.Severity = Severity(record.Score, de);
                if (part != null)
                {
                    // Compares current free space with the per-drive threshold. For example, 4.5
                    // GB free against a minimum of 10 GB gives "4.5 GB < 10.0 GB", with the
                    // numbers formatted in the current culture.
                    var threshold = settings.GetThreshold(part.Drive);
                    var reasons = new List<string>();
                    if (part.FreeGB < threshold.MinFreeGB) reasons.Add(string.Format("{0:N1} GB < {1:N1} GB", part.FreeGB, threshold.MinFreeGB));
                    if (part.FreePercent < threshold.MinFreePercent) reasons.Add(string.Format("{0:N1}% < {1:N1}%", part.FreePercent, threshold.MinFreePercent));
                    // If no threshold is crossed at the moment, the warning text itself becomes
                    // the trigger; the joining word here and "frei" below are German whatever the
                    // language setting.
                    record.Trigger = reasons.Count == 0 ? text : string.Join(" und ", reasons);
                    record.TriggerDetail = string.Format("{0:N1} GB frei, {1:N1}% frei", part.FreeGB, part.FreePercent);
                }
                else
                {
                    record.Trigger = text;
                }
                var analyzer = ExternalToolService.FindDiskAnalyzer();
                if (analyzer != null)
                {
                    record.ToolName = analyzer.Name;
                    record.ToolPath = analyzer.Path;
                }
                record.Advice = de
                    ? "Laufwerk öffnen, große Ordner prüfen und bei Bedarf Speicherplatz freigeben oder Schwelle anpassen."
                    : "Open the drive, inspect large folders and free space or adjust the threshold if appropriate.";
                // Keyed by drive when one was found, so one space record per drive survives
                // changing figures; otherwise keyed by the text with its numbers masked.
                record.Key = StableKey("SPACE", record.Drive.Length == 0 ? text : record.Drive);
                return record;
            }

            // Substring tests, so any word containing "port" or "extern" also lands here.
            if (lower.Contains("backup") || lower.Contains("extern") || lower.Contains("port") || lower.Contains("gehäuse") || lower.Contains("gehaeuse"))
            {
                record.Category = de ? "Extern/Backup" : "External/backup";
                // Backup texts score 78 (medium), other external texts 58 (medium).
                record.Score = lower.Contains("backup") ? 78 : 58;
                record.Severity = Severity(record.Score, de);
                record.Trigger = ExternalTrigger(text, de);
                // Feeds the back-dating of FirstSeenAt in UpdateAndWrite.
                record.AssignmentAt = ParseAssignmentDate(text);
                record.Advice = de
                    ? "Topologie und externe Profile öffnen. Das Datum zeigt, auf welchem gespeicherten früheren Laufwerks-/Portstand die Warnung basiert."
                    : "Open topology and external profiles. The date shows which stored earlier drive/port assignment this warning is based on.";
                // Numbers in the text, including the assignment date, are masked in the key, so a
                // new date keeps the same record.
                record.Key = StableKey("EXTERNAL", text);
                return record;
            }

            if (lower.Contains("cloud") || lower.Contains("provider") || lower.Contains("sync"))
            {
                record.Category = "Cloud";
                // Score 42 gives severity "notice".
                record.Score = 42;
                record.Severity = Severity(record.Score, de);
                record.Trigger = text;
                record.Advice = de
                    ? "Cloud-Ordner-Tabelle prüfen: graue Einträge sind historische/nicht installierte Spuren, kursive Einträge zeigen fehlende Ordner."
                    : "Check cloud folder table: gray entries are historical/not installed traces, italic entries show missing folders.";
                record.Key = StableKey("CLOUD", text);
                return record;
            }

            if (lower.Contains("papierkorb"))
            {
                record.Category = de ? "Papierkorb" : "Recycle bin";
                // Score 35 gives severity "notice".
                record.Score = 35;
                record.Severity = Severity(record.Score, de);
                record.Trigger = text;
                record.Advice = de ? "Papierkorbgröße kontrollieren; automatisches Leeren nur bewusst aktivieren." : "Check recycle bin size; enable automatic cleanup only deliberately.";
                record.Key = StableKey("RECYCLE", text);
                return record;
            }

            // Any text that matches none of the groups above ends here with a medium score.
            record.Category = de ? "Allgemein" : "General";
            record.Score = 50;
            record.Severity = Severity(record.Score, de);
            record.Trigger = text;
            record.Advice = de ? "Eintrag prüfen und bei Bedarf im Protokoll nach Details suchen." : "Review the entry and check the log for details if needed.";
            record.Key = StableKey("GENERAL", text);
            return record;
        }

        /// <summary>
        /// Accepts leading whitespace and either case and returns the letter upper-cased with its
        /// colon, so "  d: ..." gives "D:"; no match gives an empty string.
        /// </summary>
        private static string ParseDrive(string text)
        {
            var m = Regex.Match(text ?? "", @"^\s*([A-Z]:)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
        }

        /// <summary>
        /// Devices with neither DeviceSpec nor SourceId are skipped. Longer DeviceSpecs are tried
        /// first, so when one spec contains another, a text naming the longer one is not claimed by
        /// the shorter. Devices with only a SourceId have length 0 and are tried last. Matching is
        /// a case-insensitive substring test against the text.
        /// </summary>
        private static SmartDeviceSnapshot MatchSmartDevice(string text, IEnumerable<SmartDeviceSnapshot> devices)
        {
            return devices
                .Where(d => !string.IsNullOrWhiteSpace(d.DeviceSpec) || !string.IsNullOrWhiteSpace(d.SourceId))
                .OrderByDescending(d => (d.DeviceSpec ?? "").Length)
                .FirstOrDefault(d =>
                    (!string.IsNullOrWhiteSpace(d.DeviceSpec) && text.IndexOf(d.DeviceSpec, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrWhiteSpace(d.SourceId) && text.IndexOf(d.SourceId, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>
        /// Links by equal physical drive index only; if either side has no index, nothing is
        /// linked, and a null device yields nothing.
        /// </summary>
        private static IEnumerable<PartitionRecord> SmartPartitions(SmartDeviceSnapshot device, IEnumerable<PartitionRecord> partitions)
        {
            if (device == null) yield break;
            foreach (var p in partitions)
            {
                if (device.PhysicalDriveIndex.HasValue && p.PhysicalDriveIndex.HasValue && device.PhysicalDriveIndex.Value == p.PhysicalDriveIndex.Value) yield return p;
            }
        }

        /// <summary>
        /// The first term in this list found in the text wins, so a text naming both Pending and
        /// CRC gets "Pending"; German and English spellings are both listed.
        /// </summary>
        private static string SmartTrigger(string text)
        {
            foreach (var term in new[] { "Temperatur", "temperature", "Health", "Pending", "Uncorrectable", "Reallocated", "CRC", "Risiko", "risk", "Media" })
            {
                if (text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) return term;
            }
            return "SMART";
        }

        private static string SmartDeviceShort(SmartDeviceSnapshot device)
        {
            var parts = new List<string>();
            // For example, index 2, SourceId "X" and DeviceSpec "HDS: Y" give "Disk #2 | X | Y";
            // blank parts are left out.
            if (device.PhysicalDriveIndex.HasValue) parts.Add("Disk #" + device.PhysicalDriveIndex.Value.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(device.SourceId)) parts.Add(device.SourceId);
            // MatchSmartDevice can pick a device with only a SourceId, so DeviceSpec may be null.
            parts.Add((device.DeviceSpec ?? "").Replace("HDS: ", "").Trim());
            return string.Join(" | ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Checks run in order: a drive-letter change wins over port or enclosure, which wins over
        /// backup.
        /// </summary>
        private static string ExternalTrigger(string text, bool de)
        {
            if (text.IndexOf("erscheint jetzt", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("now appears", StringComparison.OrdinalIgnoreCase) >= 0)
                return de ? "Laufwerksbuchstabe geändert" : "drive letter changed";
            // "Geh" covers both spellings, Gehäuse and Gehaeuse.
            if (text.IndexOf("Port", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Geh", StringComparison.OrdinalIgnoreCase) >= 0)
                return de ? "Port/Gehäuse geändert" : "port/enclosure changed";
            if (text.IndexOf("Backup", StringComparison.OrdinalIgnoreCase) >= 0)
                return de ? "Backup überfällig" : "backup overdue";
            return de ? "Externes Laufwerk" : "external drive";
        }

        private static DateTime? ParseAssignmentDate(string text)
        {
            // Expects a yyyy-MM-dd date, optionally followed by HH:mm, right after "Zuweisung" or
            // "assignment"; it is parsed with invariant culture as local time.
            var m = Regex.Match(text ?? "", @"(?:Zuweisung|assignment)\s+([0-9]{4}-[0-9]{2}-[0-9]{2}(?:\s+[0-9]{2}:[0-9]{2})?)", RegexOptions.IgnoreCase);
            DateTime parsed;
            if (m.Success && DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed)) return parsed;
            // No match or an impossible date such as month 13 gives null.
            return null;
        }

        /// <summary>
        /// A score of 80 or more is high and 50 to 79 is medium; anything lower is a notice. So 85
        /// is high, 78 medium and 42 a notice.
        /// </summary>
        private static string Severity(int score, bool de)
        {
            if (score >= 80) return de ? "hoch" : "high";
            if (score >= 50) return de ? "mittel" : "medium";
            return de ? "Hinweis" : "notice";
        }

        /// <summary>
        /// Normalizes the text so repeated scans map to one key: lower case, collapsed whitespace,
        /// and, unless keepNumbers is set, every number (with an optional , or . decimal part)
        /// replaced by "#". Example: "C: 4,5 GB frei" becomes "space:c: # gb frei".
        /// </summary>
        private static string StableKey(string category, string text, bool keepNumbers = false)
        {
            string value = (text ?? "").ToLowerInvariant();
            value = Regex.Replace(value, @"\s+", " ").Trim();
            // The drive letter survives this step, but without keepNumbers disk numbers do not:
            // "Disk 1" and "Disk 2" end up with the same key.
            if (!keepNumbers) value = Regex.Replace(value, @"[0-9]+([,.][0-9]+)?", "#");
            return category + ":" + value;
        }

        /// <summary>
        /// Hand-built JSON array with one object per record; the field names must match those read
        /// in ReadRecord. Strings go through Escape, Score is a number and IsActive a boolean, and
        /// unset dates are written as empty strings.
        /// </summary>
        private static void WriteJson(string path, List<WarningRecord> records)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (int i = 0; i < records.Count; i++)
            {
                var r = records[i];
                sb.AppendLine("  {");
                Add(sb, "Key", r.Key, true);
                Add(sb, "Text", r.Text, true);
                Add(sb, "Category", r.Category, true);
                Add(sb, "Severity", r.Severity, true);
                Add(sb, "Score", r.Score, true);
                Add(sb, "Advice", r.Advice, true);
                Add(sb, "Drive", r.Drive, true);
                Add(sb, "DriveLabel", r.DriveLabel, true);
                Add(sb, "DrivePath", r.DrivePath, true);
                Add(sb, "Trigger", r.Trigger, true);
                Add(sb, "TriggerDetail", r.TriggerDetail, true);
                Add(sb, "PartitionHint", r.PartitionHint, true);
                Add(sb, "ToolName", r.ToolName, true);
                Add(sb, "ToolPath", r.ToolPath, true);
                Add(sb, "HdsentinelPath", r.HdsentinelPath, true);
                Add(sb, "FirstSeenAt", DateText(r.FirstSeenAt), true);
                Add(sb, "LastSeenAt", DateText(r.LastSeenAt), true);
                Add(sb, "ResolvedAt", r.ResolvedAt.HasValue ? DateText(r.ResolvedAt.Value) : "", true);
                Add(sb, "AssignmentAt", r.AssignmentAt.HasValue ? DateText(r.AssignmentAt.Value) : "", true);
                Add(sb, "AcknowledgedUntil", r.AcknowledgedUntil.HasValue ? DateText(r.AcknowledgedUntil.Value) : "", true);
                // IsActive is written last, so it is the only field without a trailing comma.
                Add(sb, "IsActive", r.IsActive, false);
                sb.Append("  }");
                // Comma only between objects, so the last one has none.
                if (i < records.Count - 1) sb.Append(',');
                sb.AppendLine();
            }
            sb.AppendLine("]");
            SafeWrite(path, sb.ToString());
        }

        /// <summary>
        /// Missing fields fall back to an empty string, 0, DateTime.MinValue or null, so older or
        /// partial files still load.
        /// </summary>
        private static WarningRecord ReadRecord(string json)
        {
            return new WarningRecord
            {
                Key = SimpleJson.GetString(json, "Key", ""),
                Text = SimpleJson.GetString(json, "Text", ""),
                Category = SimpleJson.GetString(json, "Category", ""),
                Severity = SimpleJson.GetString(json, "Severity", ""),
                Score = SimpleJson.GetInt(json, "Score", 0),
                Advice = SimpleJson.GetString(json, "Advice", ""),
                Drive = SimpleJson.GetString(json, "Drive", ""),
                DriveLabel = SimpleJson.GetString(json, "DriveLabel", ""),
                DrivePath = SimpleJson.GetString(json, "DrivePath", ""),
                Trigger = SimpleJson.GetString(json, "Trigger", ""),
                TriggerDetail = SimpleJson.GetString(json, "TriggerDetail", ""),
                PartitionHint = SimpleJson.GetString(json, "PartitionHint", ""),
                ToolName = SimpleJson.GetString(json, "ToolName", ""),
                ToolPath = SimpleJson.GetString(json, "ToolPath", ""),
                HdsentinelPath = SimpleJson.GetString(json, "HdsentinelPath", ""),
                IsActive = SimpleJson.GetString(json, "IsActive", "0") == "1" || SimpleJson.GetBool(json, "IsActive", false),
                FirstSeenAt = ReadDate(json, "FirstSeenAt"),
                LastSeenAt = ReadDate(json, "LastSeenAt"),
                ResolvedAt = ReadNullableDate(json, "ResolvedAt"),
                AssignmentAt = ReadNullableDate(json, "AssignmentAt"),
                AcknowledgedUntil = ReadNullableDate(json, "AcknowledgedUntil")
            };
        }

        private static DateTime ReadDate(string json, string name)
        {
            var d = ReadNullableDate(json, name);
            return d.HasValue ? d.Value : DateTime.MinValue;
        }

        /// <summary>
        /// The "o" format from DateText parses back with its DateTimeKind kept by RoundtripKind; an
        /// empty or unreadable value gives null.
        /// </summary>
        private static DateTime? ReadNullableDate(string json, string name)
        {
            DateTime parsed;
            return DateTime.TryParse(SimpleJson.GetString(json, name, ""), null, DateTimeStyles.RoundtripKind, out parsed) ? parsed : (DateTime?)null;
        }

        /// <summary>
        /// Walks the characters while tracking whether it is inside a string and whether the last
        /// character was an escape, so braces inside quoted values are not counted. It yields each
        /// top-level {...} substring; nested objects stay inside their parent, and a final object
        /// left unclosed is not yielded.
        /// </summary>
        private static IEnumerable<string> SplitObjects(string json)
        {
            int depth = 0;
            int start = -1;
            bool inString = false;
            bool escape = false;
            for (int i = 0; i < json.Length; i++)
            {
                char ch = json[i];
                if (inString)
                {
                    if (escape) escape = false;
                    else if (ch == '\\') escape = true;
                    else if (ch == '"') inString = false;
                    continue;
                }
                if (ch == '"') { inString = true; continue; }
                if (ch == '{')
                {
                    if (depth == 0) start = i;
                    depth++;
                }
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0 && start >= 0)
                    {
                        yield return json.Substring(start, i - start + 1);
                        start = -1;
                    }
                }
            }
        }

        /// <summary>
        /// The three overloads write one indented "name": value line; only the string form quotes
        /// and escapes its value, with null written as an empty string.
        /// </summary>
        private static void Add(StringBuilder sb, string name, string value, bool comma)
        {
            sb.Append("    \"").Append(Escape(name)).Append("\": \"").Append(Escape(value ?? "")).Append('"');
            if (comma) sb.Append(',');
            sb.AppendLine();
        }

        private static void Add(StringBuilder sb, string name, int value, bool comma)
        {
            sb.Append("    \"").Append(Escape(name)).Append("\": ").Append(value.ToString(CultureInfo.InvariantCulture));
            if (comma) sb.Append(',');
            sb.AppendLine();
        }

        private static void Add(StringBuilder sb, string name, bool value, bool comma)
        {
            sb.Append("    \"").Append(Escape(name)).Append("\": ").Append(value ? "true" : "false");
            if (comma) sb.Append(',');
            sb.AppendLine();
        }

        private static string Escape(string value)
        {
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        /// <summary>
        /// Semicolon-separated with every field quoted, header included. The column order differs
        /// from the JSON, and Active is written as 1 or 0.
        /// </summary>
        private static void WriteCsv(string path, List<WarningRecord> records)
        {
            string[] cols = { "Active", "FirstSeenAt", "LastSeenAt", "ResolvedAt", "AssignmentAt", "AcknowledgedUntil", "Category", "Severity", "Score", "Drive", "DriveLabel", "Trigger", "TriggerDetail", "PartitionHint", "Text", "Advice", "ToolName", "ToolPath", "HdsentinelPath", "Key" };
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", cols.Select(Csv)));
            foreach (var r in records)
            {
                sb.AppendLine(string.Join(";", new[]
                {
                    Csv(r.IsActive ? "1" : "0"),
                    Csv(DateText(r.FirstSeenAt)),
                    Csv(DateText(r.LastSeenAt)),
                    Csv(r.ResolvedAt.HasValue ? DateText(r.ResolvedAt.Value) : ""),
                    Csv(r.AssignmentAt.HasValue ? DateText(r.AssignmentAt.Value) : ""),
                    Csv(r.AcknowledgedUntil.HasValue ? DateText(r.AcknowledgedUntil.Value) : ""),
                    Csv(r.Category),
                    Csv(r.Severity),
                    Csv(r.Score.ToString(CultureInfo.InvariantCulture)),
                    Csv(r.Drive),
                    Csv(r.DriveLabel),
                    Csv(r.Trigger),
                    Csv(r.TriggerDetail),
                    Csv(r.PartitionHint),
                    Csv(r.Text),
                    Csv(r.Advice),
                    Csv(r.ToolName),
                    Csv(r.ToolPath),
                    Csv(r.HdsentinelPath),
                    Csv(r.Key)
                }));
            }
            SafeWrite(path, sb.ToString());
        }

        private static string DateText(DateTime value)
        {
            // MinValue, the "unset" marker used by ReadDate, becomes an empty string; other values
            // use the round-trip "o" format.
            return value == DateTime.MinValue ? "" : value.ToString("o", CultureInfo.InvariantCulture);
        }

        private static string Csv(string value)
        {
            // Quotes are doubled and line breaks become spaces, so each record stays on one CSV
            // line.
            return "\"" + (value ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        /// <summary>
        /// The full text goes to a .tmp file first and is copied over the target only after that
        /// write has finished; it is UTF-8 with a byte order mark. Errors are thrown to the
        /// caller's catch.
        /// </summary>
        private static void SafeWrite(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(true));
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
    }
}
