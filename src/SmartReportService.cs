/*
 * CheckHealth and CheckHardDiskSentinelOnly each fill a SmartCheckResult from a provider and pass
 * it to Finish. Finish adds threshold warnings, appends new snapshots to smart-history.jsonl and
 * rewrites smart-diagnostics.json. The smartctl path runs FindSmartctl, then Run for a scan and
 * per device, walks the parsed JSON with Node, and turns each answer into a snapshot in
 * ToSnapshot. ReadHistory and ReadDiagnostics read those two files back, and CreateReport builds
 * its HTML from them alone, without a new check. The history append is serialized within the
 * process by HistorySync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Festplattenwarner
{
    /// <summary>
    /// The SMART check: Hard Disk Sentinel first, smartctl only when that gives no device. Every
    /// check applies the SMART thresholds, appends its devices to the SMART history and writes the
    /// diagnostics file, so an elevated command-line check hands its data to the GUI.
    /// </summary>
    internal static class SmartReportService
    {
        /// <summary>
        /// Each smartctl run is limited in time; a run past its limit is killed and reported as a
        /// scan timeout.
        /// </summary>
        private const int ScanTimeoutMs = 15000;
        /// <summary>
        /// A device query past this limit also sets ScanTimedOut in Run, and ReadSmartctl then
        /// skips all remaining devices.
        /// </summary>
        private const int DeviceTimeoutMs = 30000;
        /// <summary>
        /// Guards the read, dedupe and append sequence in AppendHistory so two checks in this
        /// process cannot both append the same entry.
        /// </summary>
        private static readonly object HistorySync = new object();

        /// <summary>
        /// JSON Lines: one compact snapshot per line, appended over time.
        /// </summary>
        private static string HistoryPath { get { return Path.Combine(RuntimePaths.Root, "smart-history.jsonl"); } }
        private static string DiagnosticsPath { get { return Path.Combine(RuntimePaths.Root, "smart-diagnostics.json"); } }

        /// <summary>
        /// The stopwatch starts before the Hard Disk Sentinel read, so the recorded duration covers
        /// both providers.
        /// </summary>
        public static SmartCheckResult CheckHealth(Logger logger, AppSettings settings)
        {
            var watch = Stopwatch.StartNew();
            var result = ReadHardDiskSentinel(logger);
            // ReadSmartctl looks for smartctl itself; beside Hard Disk Sentinel it is only looked up.
            if (result.Devices.Count == 0)
            {
                // When smartctl is found, ReadSmartctl replaces the provider name and detail that
                // Hard Disk Sentinel left.
                ReadSmartctl(result, logger);
            }
            else
            {
                result.SmartctlFound = IsSmartctlAvailable();
            }
            return Finish(result, settings, watch, logger);
        }

        /// <summary>
        /// Never runs smartctl. The diagnostics file still records the smartctl lookup that Finish
        /// makes.
        /// </summary>
        public static SmartCheckResult CheckHardDiskSentinelOnly(Logger logger, AppSettings settings)
        {
            var watch = Stopwatch.StartNew();
            return Finish(ReadHardDiskSentinel(logger), settings, watch, logger);
        }

        public static bool IsSmartctlAvailable()
        {
            // Searches the folders again on every call.
            return FindSmartctl().Length > 0;
        }

        /// <summary>
        /// All stored snapshots in file order; a missing or unreadable file gives an empty list and
        /// a bad line is skipped.
        /// </summary>
        public static List<SmartDeviceSnapshot> ReadHistory()
        {
            var result = new List<SmartDeviceSnapshot>();
            try
            {
                if (!File.Exists(HistoryPath)) return result;
                // Splitting on '\n' leaves a '\r' on CRLF lines. Parse skips trailing whitespace,
                // so such lines still read.
                foreach (var line in ReadShared(HistoryPath).Split('\n'))
                {
                    try
                    {
                        // Each line is parsed on its own, so a bad line only drops that entry.
                        if (line.Trim().Length > 0) result.Add(SimpleJson.ReadProperties<SmartDeviceSnapshot>(line));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        public static SmartDiagnosticsSnapshot ReadDiagnostics()
        {
            try
            {
                // A corrupt or unreadable file gives a fresh default snapshot, as a missing one
                // does.
                if (File.Exists(DiagnosticsPath)) return SimpleJson.ReadProperties<SmartDiagnosticsSnapshot>(ReadShared(DiagnosticsPath));
            }
            catch
            {
            }
            return new SmartDiagnosticsSnapshot();
        }

        /// <summary>
        /// Builds the HTML report from stored data: the latest reading of each device with the
        /// warnings the current thresholds give, then the diagnostics of the last check.
        /// </summary>
        public static string CreateReport(Logger logger)
        {
            RuntimePaths.Ensure();
            // Loads the settings itself, so the thresholds in force now decide the warnings.
            var settings = SettingsStore.Load(logger);
            bool de = settings.Language == "de";
            // Keeps one row per device spec, ignoring case: for "/dev/sda" read earlier and
            // "/dev/SDA" read later, only the later reading stays. Among equal times, the stable
            // sort makes the one last in the file win.
            var latest = ReadHistory()
                .GroupBy(d => d.DeviceSpec, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(d => d.CheckedAt).Last())
                .OrderBy(d => d.DeviceSpec, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var diagnostics = ReadDiagnostics();
            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\"><title>Festplattenwarner SMART</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#232b35}table{border-collapse:collapse;width:100%;margin:0 0 22px}th,td{border:1px solid #ccd3db;padding:6px 8px;text-align:left;vertical-align:top}th{background:#e6ebf1}.warn{color:#d44b3c}.muted{color:#52606e}</style></head><body>");
            sb.AppendLine("<h1>Festplattenwarner SMART " + Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm")) + "</h1>");
            if (latest.Count == 0)
            {
                sb.AppendLine("<p class=\"muted\">" + Html(I18n.T(settings, "SmartNoData")) + "</p>");
            }
            else
            {
                sb.AppendLine(de
                    ? "<table><tr><th>Geraet</th><th>Stand</th><th>Status</th><th>Temp C</th><th>Betriebsstunden</th><th>Einschaltungen</th><th>Reallocated</th><th>Pending</th><th>Uncorrectable</th><th>CRC</th><th>Wear %</th><th>Spare %</th><th>Media Errors</th><th>Warnungen</th></tr>"
                    : "<table><tr><th>Device</th><th>Read at</th><th>Status</th><th>Temp C</th><th>Power-on hours</th><th>Power cycles</th><th>Reallocated</th><th>Pending</th><th>Uncorrectable</th><th>CRC</th><th>Wear %</th><th>Spare %</th><th>Media errors</th><th>Warnings</th></tr>");
                foreach (var d in latest)
                {
                    // Warnings are recomputed from the current thresholds, so older readings can
                    // gain or lose warnings after a settings change.
                    var warnings = DeviceWarnings(d, settings);
                    // A missing nullable value becomes an empty cell through Convert.ToString.
                    // Numbers use the current culture. Every cell is HTML-encoded.
                    sb.AppendLine("<tr><td>" + string.Join("</td><td>", new object[] { d.DeviceSpec, d.CheckedAt.ToString("yyyy-MM-dd HH:mm"), d.HealthStatus, d.TemperatureC, d.PowerOnHours, d.PowerCycleCount, d.ReallocatedSectors, d.PendingSectors, d.UncorrectableSectors, d.CrcErrors, d.WearPercent, d.AvailableSparePercent, d.MediaErrors }.Select(v => Html(Convert.ToString(v, CultureInfo.CurrentCulture)))) +
                        "</td><td class=\"warn\">" + string.Join("<br>", warnings.Select(Html)) + "</td></tr>");
                }
                sb.AppendLine("</table>");
            }
            // The diagnostics table is written even when there is no history.
            sb.AppendLine(de ? "<h2>Diagnose</h2><table>" : "<h2>Diagnostics</h2><table>");
            foreach (var row in new[]
            {
                new[] { de ? "Quelle" : "Provider", diagnostics.ProviderName },
                new[] { "Detail", diagnostics.ProviderDetail },
                new[] { de ? "Geprueft" : "Checked at", diagnostics.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss") },
                new[] { de ? "Dauer ms" : "Duration ms", diagnostics.ScanDurationMs.ToString("N0") },
                new[] { de ? "smartctl gefunden" : "smartctl found", diagnostics.SmartctlFound + " " + diagnostics.SmartctlPath },
                new[] { de ? "Letzter Erfolg" : "Last success", diagnostics.LastSuccess },
                new[] { de ? "Letzter Fehler" : "Last error", diagnostics.LastError },
                new[] { de ? "Geraete" : "Devices", string.Join(", ", diagnostics.Devices) },
            })
            {
                sb.AppendLine("<tr><th>" + Html(row[0]) + "</th><td>" + Html(row[1]) + "</td></tr>");
            }
            sb.AppendLine("</table></body></html>");
            var path = Path.Combine(RuntimePaths.Reports, "Festplattenwarner-SMART-Bericht-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".html");
            // Written as UTF-8 into the reports folder; the returned path names the new file.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            logger.Info("smart report written path=" + path);
            return path;
        }

        private static SmartCheckResult ReadHardDiskSentinel(Logger logger)
        {
            var result = new SmartCheckResult();
            // The source and detail come back through out parameters and stay even when no device
            // is found.
            result.Devices = HardDiskSentinelService.ReadSnapshots(logger, out var source, out var detail);
            result.ProviderName = source;
            result.ProviderDetail = detail;
            return result;
        }

        /// <summary>
        /// Looks up smartctl.exe on PATH, then in Program Files\smartmontools\bin; "" when it is
        /// in neither.
        /// </summary>
        private static string FindSmartctl()
        {
            // PATH entries are trimmed of spaces and quotes, and empty ones are skipped. The
            // Program Files folder is added last, so a copy on PATH wins.
            var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).ToList();
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (programFiles.Length > 0) folders.Add(Path.Combine(programFiles, "smartmontools", "bin"));
            foreach (var folder in folders.Select(f => f.Trim().Trim('"')).Where(f => f.Length > 0))
            {
                try
                {
                    var candidate = Path.Combine(folder, "smartctl.exe");
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException)
                {
                }
            }
            return "";
        }

        /// <summary>
        /// A device scan, then one JSON query per device. A device that cannot be opened for lack
        /// of rights sets AccessDenied; LastError keeps the last failure.
        /// </summary>
        private static void ReadSmartctl(SmartCheckResult result, Logger logger)
        {
            var smartctl = FindSmartctl();
            result.SmartctlFound = smartctl.Length > 0;
            // Without smartctl, the Hard Disk Sentinel provider name and detail stay in the
            // result.
            if (!result.SmartctlFound) return;
            result.ProviderName = "smartctl";
            result.ProviderDetail = smartctl;
            try
            {
                var scan = Run(smartctl, "--scan -j", ScanTimeoutMs, result);
                if (scan == null) return;
                var scanned = SimpleJson.Parse(scan) as Dictionary<string, object>;
                // A missing or non-array "devices" value counts as no device.
                var devices = Node(scanned, "devices") as List<object> ?? new List<object>();
                if (devices.Count == 0)
                {
                    result.LastError = "smartctl --scan: no device";
                    return;
                }
                // Each element must be an object; anything else throws, which the catch below
                // turns into LastError.
                foreach (Dictionary<string, object> device in devices)
                {
                    var name = Node(device, "name") as string ?? "";
                    var type = Node(device, "type") as string ?? "";
                    // The arguments are unquoted: name "/dev/sda" with type "sat" gives "-a -j -d
                    // sat /dev/sda".
                    var output = Run(smartctl, "-a -j " + (type.Length > 0 ? "-d " + type + " " : "") + name, DeviceTimeoutMs, result);
                    if (output == null)
                    {
                        // A timeout ends the whole loop. A run that gave no output only skips this
                        // device.
                        if (result.ScanTimedOut) return;
                        continue;
                    }
                    var json = SimpleJson.Parse(output) as Dictionary<string, object>;
                    // Joins the text of every smartctl.messages entry to report why a device
                    // failed.
                    var messages = string.Join(" ", (Node(json, "smartctl", "messages") as List<object> ?? new List<object>()).Select(m => Node(m, "string") as string));
                    // Exit status bit 1 means the device could not be opened.
                    if ((Convert.ToInt32(Node(json, "smartctl", "exit_status") ?? 0d) & 2) != 0)
                    {
                        // Prefers smartctl's own messages as the error text.
                        result.LastError = messages.Length > 0 ? messages : "smartctl: open failed " + name;
                        // Matches ignoring case, so "Permission denied" sets AccessDenied.
                        if (Regex.IsMatch(messages, "denied|permission|administrator", RegexOptions.IgnoreCase)) result.AccessDenied = true;
                        continue;
                    }
                    // The full JSON output is kept in the snapshot as RawHealth.
                    result.Devices.Add(ToSnapshot(name, type, json, output));
                }
            }
            catch (Exception ex)
            {
                // An exception ends the remaining devices; devices added before it stay in the
                // result.
                result.LastError = ex.Message;
                logger.Error("smartctl read failed", ex);
            }
        }

        /// <summary>
        /// Runs smartctl and returns its output, or null with LastError set when the run gave no
        /// output or timed out (then the process is killed and ScanTimedOut set).
        /// </summary>
        private static string Run(string smartctl, string arguments, int timeoutMs, SmartCheckResult result)
        {
            // Both streams are redirected and read asynchronously before waiting, so a child that
            // fills one pipe cannot block while only the other is read.
            var info = new ProcessStartInfo(smartctl, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    // Kill can throw when the process ends in the meantime; that case is ignored.
                    try { process.Kill(); } catch { }
                    result.ScanTimedOut = true;
                    result.LastError = "smartctl " + arguments + ": timeout after " + timeoutMs + " ms";
                    return null;
                }
                // The wait without limit makes sure the process has fully ended before its output
                // and exit code are read.
                process.WaitForExit();
                // Non-empty output is returned whatever the exit code; the caller checks
                // smartctl's exit bits itself.
                if (output.Result.Trim().Length > 0) return output.Result;
                result.LastError = "smartctl " + arguments + ": " + (error.Result.Trim().Length > 0 ? error.Result.Trim() : "no output, exit code " + process.ExitCode);
                return null;
            }
        }

        private static SmartDeviceSnapshot ToSnapshot(string name, string type, Dictionary<string, object> json, string raw)
        {
            // Null for drives without an NVMe log. Node on null returns null, so the NVMe fields
            // then stay null.
            var nvme = Node(json, "nvme_smart_health_information_log");
            var passed = Node(json, "smart_status", "passed");
            var attributes = (Node(json, "ata_smart_attributes", "table") as List<object> ?? new List<object>()).Cast<Dictionary<string, object>>().ToList();
            // Returns the first entry in table order whose id is listed and whose raw value is a
            // number. For Attribute(198, 187), whichever of the two comes first in the table wins,
            // not 198 by priority.
            long? Attribute(params int[] ids) => attributes.Where(a => ids.Contains(Convert.ToInt32(Node(a, "id") ?? 0d))).Select(a => Long(Node(a, "raw", "value"))).FirstOrDefault(v => v.HasValue);
            var table = new StringBuilder();
            table.AppendLine("ID# ATTRIBUTE_NAME               VALUE WORST THRESH RAW_VALUE");
            foreach (var a in attributes)
            {
                // The raw string is preferred over the numeric raw value.
                table.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,3} {1,-28} {2,5} {3,5} {4,6} {5}", Node(a, "id"), Node(a, "name"), Node(a, "value"), Node(a, "worst"), Node(a, "thresh"), Node(a, "raw", "string") ?? Node(a, "raw", "value")));
            }
            if (nvme is Dictionary<string, object> log)
            {
                // NVMe log fields are added one per line as key and value.
                foreach (var pair in log) table.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0,-40} {1}", pair.Key, pair.Value));
            }
            // Maps /dev/sdc to 'c' − 'a' = 2 and /dev/pd1 to 1. The match ignores case, hence the
            // lowercasing, so /dev/sdC also gives 2. Other names, such as /dev/nvme0, give null.
            var match = Regex.Match(name, @"^/dev/(?:sd([a-z])|pd(\d+))$", RegexOptions.IgnoreCase);
            // ATA readings take precedence over the NVMe log for temperature, hours and cycles. A
            // missing smart_status gives an empty HealthStatus.
            return new SmartDeviceSnapshot
            {
                CheckedAt = DateTime.Now,
                DeviceSpec = name,
                SourceId = (Node(json, "serial_number") as string ?? "").Trim(),
                PhysicalDriveIndex = !match.Success ? (int?)null : match.Groups[1].Success ? char.ToLowerInvariant(match.Groups[1].Value[0]) - 'a' : int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture),
                Interface = FirstText(Node(json, "device", "protocol"), type),
                Enclosure = FirstText(Node(json, "model_name"), Node(json, "model_family")),
                HealthStatus = passed == null ? "" : (bool)passed ? "PASSED" : "FAILED",
                RawHealth = raw,
                RawAttributes = table.ToString(),
                TemperatureC = (int?)Long(Node(json, "temperature", "current") ?? Node(nvme, "temperature")),
                PowerOnHours = Long(Node(json, "power_on_time", "hours") ?? Node(nvme, "power_on_hours")),
                PowerCycleCount = Long(Node(json, "power_cycle_count") ?? Node(nvme, "power_cycles")),
                ReallocatedSectors = Attribute(5),
                PendingSectors = Attribute(197),
                UncorrectableSectors = Attribute(198, 187),
                CrcErrors = Attribute(199),
                WearPercent = (int?)Long(Node(nvme, "percentage_used")),
                AvailableSparePercent = (int?)Long(Node(nvme, "available_spare")),
                MediaErrors = Long(Node(nvme, "media_errors")),
            };
        }

        /// <summary>
        /// Warnings are gathered before any file is written, so a write failure, which is only
        /// logged, still returns them.
        /// </summary>
        private static SmartCheckResult Finish(SmartCheckResult result, AppSettings settings, Stopwatch watch, Logger logger)
        {
            foreach (var device in result.Devices)
            {
                result.Warnings.AddRange(DeviceWarnings(device, settings));
            }
            try
            {
                RuntimePaths.Ensure();
                AppendHistory(result.Devices);
                // The previous file supplies LastSuccess when this check found no device.
                var previous = ReadDiagnostics();
                // Looked up again so the diagnostics record smartctl even after a Hard Disk
                // Sentinel–only check.
                var smartctl = FindSmartctl();
                var diagnostics = new SmartDiagnosticsSnapshot
                {
                    CheckedAt = DateTime.Now,
                    ScanDurationMs = (int)watch.ElapsedMilliseconds,
                    SmartctlFound = smartctl.Length > 0,
                    SmartctlPath = smartctl,
                    LastError = result.LastError,
                    LastSuccess = result.Devices.Count > 0 ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + result.ProviderName : previous.LastSuccess,
                    ProviderName = result.ProviderName,
                    ProviderDetail = result.ProviderDetail,
                    Devices = result.Devices.Select(d => d.DeviceSpec).ToList(),
                };
                // Indented JSON that ReadDiagnostics reads back through ReadProperties.
                File.WriteAllText(DiagnosticsPath, SimpleJson.Properties(diagnostics, true));
            }
            catch (Exception ex)
            {
                logger.Error("smart history write failed", ex);
            }
            logger.Info("smart check provider=" + result.ProviderName + " devices=" + result.Devices.Count + " warnings=" + result.Warnings.Count);
            return result;
        }

        /// <summary>
        /// Counters warn at or above their threshold, available spare at or below it; a threshold
        /// of 0 switches that warning off.
        /// </summary>
        private static List<string> DeviceWarnings(SmartDeviceSnapshot d, AppSettings settings)
        {
            bool de = settings.Language == "de";
            var warnings = new List<string>();
            void Check(long? value, int threshold, bool below, string german, string english)
            {
                // With below false, 55 against a threshold of 55 warns and 54 does not. With below
                // true, a spare of 10 against 10 warns and 11 does not. A missing value never
                // warns.
                if (!value.HasValue || threshold <= 0 || (below ? value.Value > threshold : value.Value < threshold)) return;
                warnings.Add(de
                    ? string.Format("SMART {0}: {1} {2:N0} (Grenzwert {3:N0}).", d.DeviceSpec, german, value.Value, threshold)
                    : string.Format("SMART {0}: {1} {2:N0} (threshold {3:N0}).", d.DeviceSpec, english, value.Value, threshold));
            }
            Check(d.TemperatureC, settings.SmartTemperatureWarningC, false, "Temperatur C", "Temperature C");
            Check(d.PendingSectors, settings.SmartPendingSectorWarning, false, "Pending-Sektoren", "Pending sectors");
            Check(d.UncorrectableSectors, settings.SmartUncorrectableWarning, false, "Uncorrectable-Sektoren", "Uncorrectable sectors");
            Check(d.ReallocatedSectors, settings.SmartReallocatedWarning, false, "Reallocated-Sektoren", "Reallocated sectors");
            Check(d.CrcErrors, settings.SmartCrcErrorWarning, false, "CRC-Fehler", "CRC errors");
            Check(d.MediaErrors, settings.SmartMediaErrorWarning, false, "Media-Fehler", "Media errors");
            // Wear counts up like the counters and warns at or above its threshold.
            Check(d.WearPercent, settings.SmartWearWarningPercent, false, "Abnutzung %", "Wear %");
            Check(d.AvailableSparePercent, settings.SmartAvailableSpareWarningPercent, true, "Verfuegbare Reserve %", "Available spare %");
            return warnings;
        }

        /// <summary>
        /// Appends each device once per reading: an entry with the same device and reading time
        /// that is already stored is not written again.
        /// </summary>
        private static void AppendHistory(List<SmartDeviceSnapshot> devices)
        {
            lock (HistorySync)
            {
                // Set.Add returns false for a key already stored, which also drops duplicates
                // within the same batch.
                var stored = new HashSet<string>(ReadHistory().Select(HistoryKey), StringComparer.OrdinalIgnoreCase);
                var lines = devices.Where(d => stored.Add(HistoryKey(d))).Select(d => SimpleJson.Properties(d, false) + "\n").ToList();
                if (lines.Count == 0) return;
                // Append mode creates the file when it is missing. ReadWrite sharing lets readers
                // open it meanwhile. The encoding writes no byte-order mark.
                using (var stream = new FileStream(HistoryPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    foreach (var line in lines) writer.Write(line);
                }
            }
        }

        private static string HistoryKey(SmartDeviceSnapshot device)
        {
            // Device spec, a bar, then the reading time in round-trip form, matched ignoring case.
            return device.DeviceSpec + "|" + device.CheckedAt.ToString("o", CultureInfo.InvariantCulture);
        }

        private static string ReadShared(string path)
        {
            // Sharing ReadWrite and Delete lets this read succeed while another handle has the
            // file open for appending.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static object Node(object node, params string[] path)
        {
            foreach (var name in path)
            {
                // Returns null as soon as a step is not an object or lacks the key. For example,
                // Node(json, "smart_status", "passed") needs both levels.
                if (!(node is Dictionary<string, object> map) || !map.TryGetValue(name, out node)) return null;
            }
            return node;
        }

        private static long? Long(object value)
        {
            // Only doubles, the parser's number type, convert. The cast truncates toward zero, so
            // 41.9 gives 41. Strings and other values give null.
            return value is double d ? (long)d : (long?)null;
        }

        private static string FirstText(params object[] values)
        {
            // Takes the first non-blank string, trimmed, and ignores non-strings. A missing
            // protocol therefore falls back to the scan's type.
            return values.OfType<string>().FirstOrDefault(v => v.Trim().Length > 0)?.Trim() ?? "";
        }

        private static string Html(string value)
        {
            // Null becomes an empty string before encoding.
            return WebUtility.HtmlEncode(value ?? "");
        }
    }
}
