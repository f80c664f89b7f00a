/*
 * Exports the latest scan, cloud-folder and SMART data as paired JSON and semicolon CSV files in a
 * snapshots folder, followed by a manifest and a README. Each data set is first turned into a list
 * of key/value rows, and both writers then serialize that same list, so the JSON and the CSV for
 * one set always hold the same rows. Every file goes through a temp-file-then-copy write. Any
 * exception aborts the rest of the export and is only logged, so files written before the failure
 * stay updated while later ones keep their previous contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal static class SnapshotExportService
    {
        /// <summary>
        /// Recomputed on every access from the runtime root, so it follows whatever that root
        /// returns at the time.
        /// </summary>
        private static string SnapshotDir { get { return Path.Combine(RuntimePaths.Root, "snapshots"); } }
        /// <summary>
        /// The order matters: the manifest is built after the three row lists so its counts match
        /// the rows just written, and a failure in any write skips every file after it.
        /// </summary>
        public static void WriteAll(ScanResult result, IEnumerable<CloudFolderRecord> cloudFolders, IEnumerable<SmartDeviceSnapshot> smartDevices, Logger logger)
        {
            try
            {
                RuntimePaths.Ensure();
                Directory.CreateDirectory(SnapshotDir);

                var partitionRows = PartitionRows(result);
                WriteJson(Path.Combine(SnapshotDir, "partitionen.json"), partitionRows);
                WriteCsv(Path.Combine(SnapshotDir, "partitionen.csv"), partitionRows, PartitionHeaders());

                var cloudRows = CloudRows(cloudFolders);
                WriteJson(Path.Combine(SnapshotDir, "cloud-ordner.json"), cloudRows);
                WriteCsv(Path.Combine(SnapshotDir, "cloud-ordner.csv"), cloudRows, CloudHeaders());

                var smartRows = SmartRows(smartDevices);
                WriteJson(Path.Combine(SnapshotDir, "smart-werte.json"), smartRows);
                WriteCsv(Path.Combine(SnapshotDir, "smart-werte.csv"), smartRows, SmartHeaders());

                // The warning count prefers WarningDetails and falls back to Warnings when result
                // exists but WarningDetails is null. A null result gives 0, and DateTime.Now is
                // written through ValueText as a round-trip "o" string.
                var manifest = new[] { new Dictionary<string, object> { {"created_at", DateTime.Now}, {"folder", SnapshotDir}, {"partitionen", partitionRows.Count}, {"cloud_ordner", cloudRows.Count}, {"smart_werte", smartRows.Count}, {"warnungen", result?.WarningDetails?.Count ?? result?.Warnings.Count ?? 0}, {"note", "Diese Dateien werden bei jeder Prüfung und Cloud-Aktualisierung überschrieben."} } };
                WriteJson(Path.Combine(SnapshotDir, "manifest.json"), manifest.ToList());
                WriteReadme(Path.Combine(SnapshotDir, "README.txt"));
            }
            catch (Exception ex) { logger.Warn("snapshot export failed: " + ex.Message); }
        }
        private static List<Dictionary<string, object>> PartitionRows(ScanResult result)
        {
            // DateTime.MinValue marks "no scan time" and is exported as an empty string instead of
            // year 0001.
            var checkedAt = result?.CheckedAt ?? DateTime.MinValue;
            // A null result yields an empty list, so empty files with headers are still written.
            // Rows are sorted case-insensitively by drive letter, and UsedBytes is clamped at
            // zero, e.g. total 100 with free 120 gives 0, not -20.
            return (result?.Records ?? new List<PartitionRecord>()).OrderBy(r => r.Drive, StringComparer.OrdinalIgnoreCase).Select(r => new Dictionary<string, object>
            {
                {"CheckedAt", checkedAt == DateTime.MinValue ? "" : checkedAt.ToString("o", CultureInfo.InvariantCulture)},
                {"Drive", r.Drive}, {"Name", r.DisplayLabel}, {"FileSystem", r.FileSystem}, {"TotalBytes", r.TotalBytes}, {"FreeBytes", r.FreeBytes}, {"UsedBytes", Math.Max(0L, r.TotalBytes - r.FreeBytes)}, {"TotalGB", r.TotalGB}, {"FreeGB", r.FreeGB}, {"FreePercent", r.FreePercent}, {"UsedPercent", r.UsedPercent}, {"RecycleBinBytes", r.RecycleBinBytes}, {"RecycleBinItems", r.RecycleBinItems}, {"Status", r.Status}, {"IsWarning", r.IsWarning}, {"IsMappedNetwork", r.IsMappedNetwork}, {"IsCloudDrive", r.IsCloudDrive}, {"IsExcludedFromCalculations", r.IsExcludedFromCalculations}, {"ExclusionKind", r.ExclusionKind}, {"PhysicalDevice", r.PhysicalDevice}, {"PhysicalDriveIndex", r.PhysicalDriveIndex}, {"Connection", r.PhysicalInterface}, {"Port", r.PhysicalPort}, {"ScanDurationMs", r.ScanDurationMs}
            }).ToList();
        }
        private static List<Dictionary<string, object>> CloudRows(IEnumerable<CloudFolderRecord> cloudFolders)
        {
            // Rows are sorted by provider, then by folder, both case-insensitive, so the output
            // order is stable across runs.
            return cloudFolders.OrderBy(r => r.Provider, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Folder, StringComparer.OrdinalIgnoreCase).Select(r => new Dictionary<string, object>
            {
                {"Provider", r.Provider}, {"Folder", r.Folder}, {"Source", r.Source}, {"SourceDetail", r.SourceDetail}, {"FolderType", r.FolderType}, {"Status", r.Status}, {"Confidence", r.Confidence}, {"LocalCache", r.LocalCache}, {"CheckedAt", r.CheckedAt.ToString("o", CultureInfo.InvariantCulture)}, {"ProviderRunning", r.ProviderRunning}, {"RunningProcesses", r.RunningProcesses}, {"RunningProcessDetails", r.RunningProcessDetails}, {"IsReparsePoint", r.IsReparsePoint}, {"IsCloudDrive", r.IsCloudDrive}, {"IsManual", r.IsManual}, {"ProviderOverridden", r.ProviderOverridden}, {"FolderExists", r.FolderExists}, {"IsInstalled", r.IsInstalled}, {"IsHistorical", r.IsHistorical}, {"IsUnknownProvider", r.IsUnknownProvider}, {"IsEvidenceOnly", r.IsEvidenceOnly}, {"Evidence", r.Evidence}
            }).ToList();
        }
        private static List<Dictionary<string, object>> SmartRows(IEnumerable<SmartDeviceSnapshot> smartDevices)
        {
            // Drives without a physical index sort last because null is treated as int.MaxValue,
            // e.g. indices 1, null, 0 come out as 0, 1, null. Ties are broken by DeviceSpec.
            return smartDevices.OrderBy(d => d.PhysicalDriveIndex.GetValueOrDefault(int.MaxValue)).ThenBy(d => d.DeviceSpec, StringComparer.OrdinalIgnoreCase).Select(d => new Dictionary<string, object>
            {
                {"CheckedAt", d.CheckedAt.ToString("o", CultureInfo.InvariantCulture)}, {"DeviceSpec", d.DeviceSpec}, {"SourceId", d.SourceId}, {"PhysicalDriveIndex", d.PhysicalDriveIndex}, {"Interface", d.Interface}, {"Enclosure", d.Enclosure}, {"HealthStatus", d.HealthStatus}, {"TemperatureC", d.TemperatureC}, {"PowerOnHours", d.PowerOnHours}, {"PowerCycleCount", d.PowerCycleCount}, {"ReallocatedSectors", d.ReallocatedSectors}, {"PendingSectors", d.PendingSectors}, {"UncorrectableSectors", d.UncorrectableSectors}, {"CrcErrors", d.CrcErrors}, {"WearPercent", d.WearPercent}, {"AvailableSparePercent", d.AvailableSparePercent}, {"MediaErrors", d.MediaErrors}, {"Note", "0 bei Fehlerzählern bedeutet normalerweise: keine gemeldeten Fehler. Leere Werte bedeuten: Quelle lieferte keinen Wert oder die Zuordnung fehlt."}
            }).ToList();
        }
        /// <summary>
        /// Builds the JSON text by hand. A comma follows every element except the last at both
        /// object and array level, and an empty list gives "[" followed by "]".
        /// </summary>
        private static void WriteJson(string path, List<Dictionary<string, object>> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[");
            for (int i = 0; i < rows.Count; i++)
            {
                var pairs = rows[i].ToList();
                sb.AppendLine("  {");
                for (int k = 0; k < pairs.Count; k++)
                {
                    var pair = pairs[k];
                    sb.Append("    \"").Append(JsonEscape(pair.Key)).Append("\": ");
                    AppendJsonValue(sb, pair.Value);
                    if (k < pairs.Count - 1) sb.Append(',');
                    sb.AppendLine();
                }
                sb.Append("  }");
                if (i < rows.Count - 1) sb.Append(',');
                sb.AppendLine();
            }
            sb.AppendLine("]");
            SafeWrite(path, sb.ToString());
        }
        /// <summary>
        /// Columns are the fixed headers followed by any extra row keys not already present,
        /// de-duplicated case-insensitively. A row lacking a column gets an empty quoted field.
        /// </summary>
        private static void WriteCsv(string path, List<Dictionary<string, object>> rows, List<string> fixedHeaders)
        {
            var headers = fixedHeaders.Concat(rows.SelectMany(r => r.Keys)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", headers.Select(Csv)));
            // Each value goes through ValueText and then Csv, so numbers and dates use invariant
            // formatting and every field is quoted.
            foreach (var row in rows) sb.AppendLine(string.Join(";", headers.Select(h => Csv(ValueText(row.TryGetValue(h, out object v) ? v : "")))));
            SafeWrite(path, sb.ToString());
        }
        /// <summary>
        /// These lists fix the CSV column order and must stay in step with the keys built in
        /// PartitionRows, CloudRows and SmartRows, or the extra keys are appended at the end.
        /// </summary>
        private static List<string> PartitionHeaders() { return new List<string> { "CheckedAt", "Drive", "Name", "FileSystem", "TotalBytes", "FreeBytes", "UsedBytes", "TotalGB", "FreeGB", "FreePercent", "UsedPercent", "RecycleBinBytes", "RecycleBinItems", "Status", "IsWarning", "IsMappedNetwork", "IsCloudDrive", "IsExcludedFromCalculations", "ExclusionKind", "PhysicalDevice", "PhysicalDriveIndex", "Connection", "Port", "ScanDurationMs" }; }
        private static List<string> CloudHeaders() { return new List<string> { "Provider", "Folder", "Source", "SourceDetail", "FolderType", "Status", "Confidence", "LocalCache", "CheckedAt", "ProviderRunning", "RunningProcesses", "RunningProcessDetails", "IsReparsePoint", "IsCloudDrive", "IsManual", "ProviderOverridden", "FolderExists", "IsInstalled", "IsHistorical", "IsUnknownProvider", "IsEvidenceOnly", "Evidence" }; }
        private static List<string> SmartHeaders() { return new List<string> { "CheckedAt", "DeviceSpec", "SourceId", "PhysicalDriveIndex", "Interface", "Enclosure", "HealthStatus", "TemperatureC", "PowerOnHours", "PowerCycleCount", "ReallocatedSectors", "PendingSectors", "UncorrectableSectors", "CrcErrors", "WearPercent", "AvailableSparePercent", "MediaErrors", "Note" }; }
        /// <summary>
        /// Null, bool and the listed numeric types become bare JSON literals, and everything else
        /// becomes a quoted, escaped string. A boxed nullable int arrives either as an int or as
        /// null, so it maps to a number or null. Invariant culture keeps 1.5 from becoming "1,5"
        /// under a German locale.
        /// </summary>
        private static void AppendJsonValue(StringBuilder sb, object value)
        {
            if (value == null) { sb.Append("null"); return; }
            if (value is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (value is byte || value is short || value is int || value is long || value is float || value is double || value is decimal) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            sb.Append('"').Append(JsonEscape(ValueText(value))).Append('"');
        }
        /// <summary>
        /// DateTime is checked before IFormattable so it gets the round-trip "o" format rather than
        /// the default invariant pattern.
        /// </summary>
        private static string ValueText(object value)
        {
            if (value == null) return "";
            if (value is DateTime d) return d.ToString("o", CultureInfo.InvariantCulture);
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture) ?? "";
            return value.ToString() ?? "";
        }
        /// <summary>
        /// Quotes are doubled and line breaks turned into spaces so each record stays on one line,
        /// e.g. a"b becomes "a""b".
        /// </summary>
        private static string Csv(string value) { if (value == null) value = ""; return "\"" + value.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\""; }
        /// <summary>
        /// Backslashes must be escaped first; otherwise the backslashes added for quotes and
        /// control characters would be doubled again.
        /// </summary>
        private static string JsonEscape(string value) { return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t"); }
        /// <summary>
        /// Writes the full text to path.tmp as UTF-8 with BOM, then copies it over the target, so
        /// the target is only replaced once the text is complete. Exceptions propagate to
        /// WriteAll's catch.
        /// </summary>
        private static void SafeWrite(string path, string text)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(true));
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
        private static void WriteReadme(string path)
        {
            var text = @"Festplattenwarner Snapshots
==========================

Dieser Ordner wird von der App automatisch aktualisiert. Andere Programme können die Dateien lesen; sie sollten nicht direkt bearbeitet werden.

Dateien:
- partitionen.json / partitionen.csv: aktuelle Laufwerks- und Speicherplatz-Tabelle.
- cloud-ordner.json / cloud-ordner.csv: erkannte Cloud-Ordner und Cloud-Laufwerke inklusive Quelle, Provider-Prozess und Prozessdetails.
- smart-werte.json / smart-werte.csv: aktuelle SMART-/HDSentinel-Werte, soweit die Quelle sie liefert.
- warnungen.json / warnungen.csv: aktive und abgelaufene Warnungen mit Erstauftreten, letztem Auftreten, Auslöser, Laufwerk und Tool-Hinweisen.
- manifest.json: Zeitstempel und Zeilenzahlen der letzten Aktualisierung.

Hinweise:
- CSV-Dateien sind UTF-8 mit BOM und Semikolon-getrennt.
- JSON-Dateien sind UTF-8 mit BOM.
- 0 bei SMART-Fehlerzählern bedeutet normalerweise keine gemeldeten Fehler.
- Leere SMART-Felder bedeuten, dass HDSentinel/smartctl diesen Wert nicht geliefert hat oder die Zuordnung fehlt.
- Cloud-Namensfunde beweisen nur einen vorhandenen Ordner; Konfigurationsquellen sind staerker.
- Die optionale Cloud-Cachegroesse wird nur manuell per Rechtsklick gemessen.
";
            // Existing CRLF pairs are collapsed to LF first, so the following LF-to-CRLF pass does
            // not produce CR CR LF.
            SafeWrite(path, text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }
    }
}
