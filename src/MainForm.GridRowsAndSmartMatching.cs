/*
 * Fills the drive grid from a scan result, one row per partition record, and pairs each record
 * with a SMART device snapshot so that health, temperature, risk, connection and port columns can
 * be shown. UpdateGrid runs the process: for each record it finds a device with FindSmartDevice,
 * rates the pairing with SmartMappingConfidence, builds cell text and tooltips through the
 * formatting helpers, and stores raw numbers for sorting. Device lookup tries a saved mapping
 * override first, then the Windows disk index, then a loose comparison of normalized device
 * strings. AddSmartChangeWarnings fills the shared smartChangeByDevice dictionary and
 * smartWarningCount from stored SMART history, and SmartChangeText reads that dictionary, so
 * change text appears only after that method has run for the current devices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the grid from scratch on each call. The recent history, up to 10000 entries, is
        /// read once here and shared by every row's forecast instead of being read per record.
        /// </summary>
        private void UpdateGrid(ScanResult result)
        {
            // Clearing first keeps rows from a previous scan from staying next to the new ones.
            grid.Rows.Clear();
            List<HistoryEntry> history = HistoryStore.ReadRecent(10000);
            // With ShowWarningsOnly set, only records flagged IsWarning are kept; otherwise the
            // result's own Records list is used as it is.
            List<PartitionRecord> rows = settings.ShowWarningsOnly ? result.Records.Where(r => r.IsWarning).ToList() : result.Records;
            foreach (PartitionRecord record in rows)
            {
                ForecastInfo forecast = BuildForecast(record, history);
                DriveThreshold threshold = settings.GetThreshold(record.Drive);
                SmartDeviceSnapshot smartDevice = FindSmartDevice(record);
                MappingConfidence mappingConfidence = SmartMappingConfidence(record, smartDevice);
                SmartRiskInfo smartRisk = SmartRiskService.Evaluate(smartDevice, settings);
                // The argument order must match the grid's column order exactly, because Rows.Add
                // fills cells by position and returns the new row's index.
                int index = grid.Rows.Add(
                    record.Drive,
                    record.DisplayLabel,
                    record.FileSystem,
                    record.TotalGB.ToString("N1"),
                    record.FreeGB.ToString("N1"),
                    record.FreePercent.ToString("N1"),
                    record.RecycleBinGB.ToString("N2"),
                    record.RecycleBinItems.ToString("N0"),
                    ShortPhysicalDevice(record.PhysicalDevice),
                    ConnectionText(record, smartDevice),
                    PortText(record, smartDevice),
                    SmartHealthText(smartDevice),
                    SmartTempText(smartDevice),
                    smartRisk.Text,
                    SmartChangeText(smartDevice),
                    mappingConfidence.Text,
                    StatusText(record),
                    record.ScanDurationMs.ToString("N0"),
                    forecast.Text);
                DataGridViewRow row = grid.Rows[index];
                // The row keeps its PartitionRecord in Tag, so code that only has the row can
                // still reach the source record.
                row.Tag = record;
                // Cell text is culture-formatted with separators and fixed decimals, so the raw
                // values are handed to SetNumericSortValue by column name next to the displayed
                // text.
                SetNumericSortValue(row, "Total", record.TotalGB);
                SetNumericSortValue(row, "Free", record.FreeGB);
                SetNumericSortValue(row, "FreePct", record.FreePercent);
                SetNumericSortValue(row, "Recycle", record.RecycleBinGB);
                SetNumericSortValue(row, "RecycleItems", record.RecycleBinItems);
                // With no matched device, health gets an empty status string and temperature gets
                // null, so those rows carry no real SMART number.
                SetNumericSortValue(row, "SmartHealth", ExtractHealthPercent(smartDevice?.HealthStatus ?? ""));
                SetNumericSortValue(row, "SmartTemp", smartDevice?.TemperatureC);
                SetNumericSortValue(row, "SmartRisk", (int?)smartRisk.Score);
                SetNumericSortValue(row, "ScanMs", record.ScanDurationMs);
                // The forecast column's sort key is the forecast's SortDays, stored directly as
                // the cell Tag.
                row.Cells["Forecast"].Tag = forecast.SortDays;
                // Colour precedence is excluded, then warning, then normal, so a record that is
                // both excluded and warning is shown grey.
                if (record.IsExcludedFromCalculations)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(240, 242, 244);
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(126, 134, 143);
                }
                else if (record.IsWarning)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 238, 234);
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(120, 30, 26);
                }
                else
                {
                    row.DefaultCellStyle.BackColor = Color.White;
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(35, 43, 53);
                }
                // Drive and Label cells share one tooltip made of two translated texts joined with
                // " | ".
                string historyTip = I18n.T(settings, "DriveHistoryTitle") + " | " + I18n.T(settings, "OpenDriveInExplorer");
                row.Cells["Drive"].ToolTipText = historyTip;
                row.Cells["Label"].ToolTipText = historyTip;
                // A record message, when present, replaces the generic type tip so the reason for
                // the record's state is visible on hover.
                row.Cells["Fs"].ToolTipText = string.IsNullOrWhiteSpace(record.Message) ? Tr("TipType") : record.Message;
                // The Total and Free tooltips show terabytes while the cells show gigabytes, so
                // both scales are available.
                row.Cells["Total"].ToolTipText = string.Format("{0} {1:N1} TB.", Tr("TipTotal"), record.TotalTB);
                row.Cells["Free"].ToolTipText = string.Format("{0} {1:N1} TB.", Tr("TipFree"), record.FreeTB);
                row.Cells["FreePct"].ToolTipText = string.Format("{0} {1:N1}%.", Tr("TipFreePct"), record.FreePercent);
                row.Cells["Recycle"].ToolTipText = string.Format("{0} {1:N2} GB.", Tr("TipRecycle"), record.RecycleBinGB);
                row.Cells["RecycleItems"].ToolTipText = string.Format("{0} {1:N0}.", Tr("TipRecycleItems"), record.RecycleBinItems);
                row.Cells["Physical"].ToolTipText = string.IsNullOrWhiteSpace(record.PhysicalDevice) ? Tr("TipPhysicalDisk") : record.PhysicalDevice;
                row.Cells["Connection"].ToolTipText = ConnectionTooltip(record, smartDevice);
                row.Cells["Port"].ToolTipText = PortTooltip(record, smartDevice);
                row.Cells["SmartHealth"].ToolTipText = SmartTooltip(smartDevice);
                row.Cells["SmartTemp"].ToolTipText = SmartTooltip(smartDevice);
                row.Cells["SmartRisk"].ToolTipText = SmartRiskTooltip(smartDevice, smartRisk);
                ApplySmartRiskCellStyle(row.Cells["SmartRisk"], smartRisk);
                // Change text comes from the dictionary filled by AddSmartChangeWarnings; when it
                // is empty the generic tip is shown instead.
                row.Cells["SmartChange"].ToolTipText = string.IsNullOrWhiteSpace(SmartChangeText(smartDevice)) ? Tr("TipSmartChange") : SmartChangeText(smartDevice);
                row.Cells["SmartMapping"].ToolTipText = mappingConfidence.Tooltip;
                ExternalDriveProfile profile = settings.GetExternalProfile(record);
                // A custom drive threshold adds text such as " <DriveThresholdSet>: 50.0 GB /
                // 10.0%." to the status tooltip; without one nothing is added.
                string thresholdTip = threshold.IsCustom ? string.Format(" {0}: {1:N1} GB / {2:N1}%.", Tr("DriveThresholdSet"), threshold.MinFreeGB, threshold.MinFreePercent) : "";
                // The external profile is mentioned only when it overrides the space or
                // temperature threshold, so a profile that only carries a name adds nothing.
                if (profile != null && (profile.CustomSpaceThreshold || profile.CustomTemperatureThreshold))
                {
                    thresholdTip += " " + ExternalProfileTip(profile);
                }
                // The status tooltip is the record message (or the generic tip) followed by any
                // threshold and profile text built above.
                row.Cells["Status"].ToolTipText = (string.IsNullOrWhiteSpace(record.Message) ? Tr("TipStatus") : record.Message) + thresholdTip;
                row.Cells["ScanMs"].ToolTipText = Tr("TipScanMs");
                row.Cells["Forecast"].ToolTipText = forecast.Tooltip;
                // Included rows get blue Drive and Label text at cell level, which overrides the
                // row's default fore colour for those two cells only.
                if (!record.IsExcludedFromCalculations)
                {
                    row.Cells["Drive"].Style.ForeColor = Color.FromArgb(28, 100, 144);
                    row.Cells["Label"].Style.ForeColor = Color.FromArgb(28, 100, 144);
                }
            }
            // After a rebuild no row is left selected.
            grid.ClearSelection();
        }

        /// <summary>
        /// Returns the SMART snapshot for a partition, or null. The order of precedence is: a user
        /// mapping override, then an equal Windows physical disk index, then loose text matching of
        /// the physical device name against each device spec.
        /// </summary>
        private SmartDeviceSnapshot FindSmartDevice(PartitionRecord record)
        {
            // With no SMART data loaded there is nothing to match, so every record gets null and
            // the SMART columns stay empty.
            if (currentSmartDevices.Count == 0)
            {
                return null;
            }

            // An override that matches none of the current devices does not stop the search; the
            // automatic steps below are still tried.
            SmartMappingOverride mapping = settings.GetSmartMappingOverride(record.Drive);
            if (mapping != null)
            {
                SmartDeviceSnapshot manual = currentSmartDevices.FirstOrDefault(device => SmartMappingMatches(mapping, device));
                if (manual != null)
                {
                    return manual;
                }
            }

            if (record.PhysicalDriveIndex.HasValue)
            {
                SmartDeviceSnapshot indexed = currentSmartDevices.FirstOrDefault(device =>
                    device.PhysicalDriveIndex.HasValue &&
                    device.PhysicalDriveIndex.Value == record.PhysicalDriveIndex.Value);
                if (indexed != null)
                {
                    return indexed;
                }
            }

            // Without a physical device name the text comparison has nothing to work with, so the
            // result is null.
            if (string.IsNullOrWhiteSpace(record.PhysicalDevice))
            {
                return null;
            }

            // A name made only of separators or punctuation normalizes to an empty key and is
            // treated as no name.
            string physical = NormalizeDeviceKey(record.PhysicalDevice);
            if (physical.Length == 0)
            {
                return null;
            }

            // A device matches when either normalized key contains the other, or when every long
            // token of the physical name occurs in the device key. Example: "Vendor Disk
            // MODEL12345" gives tokens VENDOR and MODEL12345, so a spec containing both matches
            // even if other text sits between them. The first device in list order that matches
            // wins.
            return currentSmartDevices.FirstOrDefault(device =>
            {
                string smart = NormalizeDeviceKey(device.DeviceSpec);
                List<string> tokens = PhysicalTokens(record.PhysicalDevice).ToList();
                return smart.IndexOf(physical, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       physical.IndexOf(smart, StringComparison.OrdinalIgnoreCase) >= 0 ||
                       (tokens.Count > 0 && tokens.All(token => smart.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0));
            });
        }

        /// <summary>
        /// An override matches a device on any one of three tests, checked in order: equal SourceId
        /// ignoring case, equal physical disk index, or one normalized device spec containing the
        /// other.
        /// </summary>
        private static bool SmartMappingMatches(SmartMappingOverride mapping, SmartDeviceSnapshot device)
        {
            if (!string.IsNullOrWhiteSpace(mapping.SourceId) && !string.IsNullOrWhiteSpace(device.SourceId) &&
                mapping.SourceId.Equals(device.SourceId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (mapping.PhysicalDriveIndex.HasValue && device.PhysicalDriveIndex.HasValue &&
                mapping.PhysicalDriveIndex.Value == device.PhysicalDriveIndex.Value)
            {
                return true;
            }

            // Both keys must be non-empty, because IndexOf with an empty string returns 0 and
            // would make every device match.
            string mappingKey = NormalizeDeviceKey(mapping.DeviceSpec);
            string deviceKey = NormalizeDeviceKey(device.DeviceSpec);
            return mappingKey.Length > 0 && deviceKey.Length > 0 &&
                   (deviceKey.IndexOf(mappingKey, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    mappingKey.IndexOf(deviceKey, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Rates how sure the record-to-device pairing is. The label is empty for excluded records
        /// or when no SMART data exists, learned or manual when a matching override chose the
        /// device, automatic when the disk indexes agree, weak when only text matching found the
        /// device, and uncertain when no device was found.
        /// </summary>
        private MappingConfidence SmartMappingConfidence(PartitionRecord record, SmartDeviceSnapshot device)
        {
            if (record.IsExcludedFromCalculations || currentSmartDevices.Count == 0)
            {
                return new MappingConfidence("", Tr("TipMappingTrust"));
            }
            SmartMappingOverride mapping = settings.GetSmartMappingOverride(record.Drive);
            if (mapping != null && device != null && SmartMappingMatches(mapping, device))
            {
                // Only the trust value "learned", in any case, gives the learned label; every
                // other value is shown as manual.
                string label = mapping.Trust.Equals("learned", StringComparison.OrdinalIgnoreCase)
                    ? Tr("MappingLearned")
                    : Tr("MappingManual");
                return new MappingConfidence(label, Tr("SmartMapping") + ": " + SmartMappingLabel(mapping));
            }
            if (device != null)
            {
                bool indexMatches = record.PhysicalDriveIndex.HasValue && device.PhysicalDriveIndex.HasValue &&
                                    record.PhysicalDriveIndex.Value == device.PhysicalDriveIndex.Value;
                // A device found without an equal disk index can only have come from the text
                // matching in FindSmartDevice, so it is rated weak.
                if (!indexMatches)
                {
                    return new MappingConfidence(Tr("MappingWeak"), Tr("MappingWeakTip"));
                }
                return new MappingConfidence(Tr("MappingAuto"), Tr("MappingAutoTip"));
            }
            return new MappingConfidence(Tr("MappingUncertain"), Tr("MappingUncertainTip"));
        }

        /// <summary>
        /// Splits a physical device name on spaces, tabs, underscores and hyphens, normalizes each
        /// piece, drops pieces shorter than five characters, and returns at most the last two.
        /// Example: "Vendor X Disk MODEL12345" keeps VENDOR and MODEL12345; X and DISK are too
        /// short. An input with no long piece yields no tokens, and the caller then skips the token
        /// test.
        /// </summary>
        private static IEnumerable<string> PhysicalTokens(string value)
        {
            List<string> tokens = value
                .Split(new[] { ' ', '\t', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeDeviceKey)
                .Where(token => token.Length >= 5)
                .ToList();
            return tokens.Skip(Math.Max(0, tokens.Count - 2));
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased invariantly, so spacing, punctuation and case
        /// do not affect comparisons. A leading "HDS" is then removed, so "hds: Disk-01" and "Disk
        /// 01" both become DISK01. Null input gives an empty key.
        /// </summary>
        private static string NormalizeDeviceKey(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value ?? "")
            {
                if (char.IsLetterOrDigit(ch))
                {
                    sb.Append(char.ToUpperInvariant(ch));
                }
            }
            string key = sb.ToString();
            return key.StartsWith("HDS", StringComparison.OrdinalIgnoreCase) ? key.Substring(3) : key;
        }

        /// <summary>
        /// Names longer than 38 characters are cut to 35 plus "...", which is 38 in total; the full
        /// name stays in the cell tooltip.
        /// </summary>
        private static string ShortPhysicalDevice(string value)
        {
            value = (value ?? "").Trim();
            return value.Length > 38 ? value.Substring(0, 35) + "..." : value;
        }

        /// <summary>
        /// Shows the first non-empty source among the SMART interface, the Windows interface and
        /// the Windows connection class, shortened, followed by the connection class in
        /// parentheses, as in "SATA (Internal)". If both are the same ignoring case the class is
        /// not repeated; if either is empty only the other is returned.
        /// </summary>
        private string ConnectionText(PartitionRecord record, SmartDeviceSnapshot smartDevice)
        {
            string text = FirstNonEmpty(
                smartDevice != null ? smartDevice.Interface : "",
                record.PhysicalInterface,
                record.PhysicalConnection);
            text = CompactConnectionText(text);
            string marker = ConnectionMarker(record, smartDevice);
            if (string.IsNullOrWhiteSpace(text))
            {
                return marker;
            }
            if (string.IsNullOrWhiteSpace(marker))
            {
                return text;
            }
            return text.Equals(marker, StringComparison.OrdinalIgnoreCase) ? text : text + " (" + marker + ")";
        }

        /// <summary>
        /// Builds a multi-line tooltip of every source that fed the connection column. Empty
        /// entries are dropped at the end, so an empty translation or mapping label leaves no blank
        /// line.
        /// </summary>
        private string ConnectionTooltip(PartitionRecord record, SmartDeviceSnapshot smartDevice)
        {
            List<string> lines = new List<string> { Tr("TipConnection") };
            SmartMappingOverride mapping = settings.GetSmartMappingOverride(record.Drive);
            if (mapping != null)
            {
                lines.Add(Tr("SmartMapping") + ": " + SmartMappingLabel(mapping));
            }
            if (record.PhysicalDriveIndex.HasValue)
            {
                lines.Add(string.Format("Windows: Disk #{0}", record.PhysicalDriveIndex.Value));
            }
            if (!string.IsNullOrWhiteSpace(record.PhysicalInterface))
            {
                lines.Add("Windows Interface: " + record.PhysicalInterface);
            }
            if (!string.IsNullOrWhiteSpace(record.PhysicalConnection))
            {
                // The class line is shown only when Windows reported a connection, but its text
                // comes from ConnectionMarker, which also looks at the SMART and device fields.
                lines.Add((settings.Language == "de" ? "Einordnung: " : "Class: ") + ConnectionMarker(record, smartDevice));
            }
            // For cloud records the port field holds the provider name, so it is shown as such.
            if (record.PhysicalConnection.Equals("Cloud", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(record.PhysicalPort))
            {
                lines.Add((settings.Language == "de" ? "Cloud-Anbieter: " : "Cloud provider: ") + record.PhysicalPort);
            }
            if (smartDevice != null)
            {
                if (!string.IsNullOrWhiteSpace(smartDevice.SourceId))
                {
                    lines.Add("SMART: " + smartDevice.SourceId);
                }
                if (!string.IsNullOrWhiteSpace(smartDevice.Interface))
                {
                    lines.Add("HDSentinel: " + smartDevice.Interface);
                }
                if (!string.IsNullOrWhiteSpace(smartDevice.Enclosure))
                {
                    lines.Add("SMART Port: " + smartDevice.Enclosure);
                }
            }
            return string.Join(Environment.NewLine, lines.Where(line => !string.IsNullOrWhiteSpace(line)));
        }

        /// <summary>
        /// The SMART enclosure takes precedence over the Windows port, and the result is shortened
        /// for the cell.
        /// </summary>
        private string PortText(PartitionRecord record, SmartDeviceSnapshot smartDevice)
        {
            string port = FirstNonEmpty(smartDevice != null ? smartDevice.Enclosure : "", record.PhysicalPort);
            return CompactPortText(port);
        }

        private string PortTooltip(PartitionRecord record, SmartDeviceSnapshot smartDevice)
        {
            List<string> lines = new List<string> { Tr("TipPort") };
            // The port label depends on the connection: cloud records store a provider name in
            // PhysicalPort, other records a Windows device port.
            if (!string.IsNullOrWhiteSpace(record.PhysicalPort))
            {
                lines.Add(record.PhysicalConnection.Equals("Cloud", StringComparison.OrdinalIgnoreCase) ? "Cloud: " + record.PhysicalPort : "Windows PNP: " + record.PhysicalPort);
            }
            if (smartDevice != null && !string.IsNullOrWhiteSpace(smartDevice.Enclosure))
            {
                lines.Add("SMART/HDSentinel: " + smartDevice.Enclosure);
            }
            return string.Join(Environment.NewLine, lines.Where(line => !string.IsNullOrWhiteSpace(line)));
        }

        /// <summary>
        /// Joins the override's disk index, source id and device spec (with "HDS: " removed) using
        /// " | ", skipping empty parts, for example "Disk #2 | &lt;id&gt; | &lt;spec&gt;". The
        /// index is formatted invariantly so no culture separators appear.
        /// </summary>
        private static string SmartMappingLabel(SmartMappingOverride mapping)
        {
            List<string> parts = new List<string>();
            if (mapping.PhysicalDriveIndex.HasValue)
            {
                parts.Add("Disk #" + mapping.PhysicalDriveIndex.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrWhiteSpace(mapping.SourceId))
            {
                parts.Add(mapping.SourceId);
            }
            if (!string.IsNullOrWhiteSpace(mapping.DeviceSpec))
            {
                parts.Add(mapping.DeviceSpec.Replace("HDS: ", "").Trim());
            }
            return string.Join(" | ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Classifies the connection from six fields joined by spaces. Cloud is tested first, then
        /// external (any "USB" or "UASP" text, or a connection of External), then Internal, and
        /// anything else is unknown. Because the matching is by substring over all fields, a known
        /// name or "USB" anywhere in the device or port text decides the class, even when
        /// PhysicalConnection says Internal.
        /// </summary>
        private string ConnectionMarker(PartitionRecord record, SmartDeviceSnapshot smartDevice)
        {
            string combined = string.Join(" ", new[]
            {
                smartDevice == null ? "" : smartDevice.Interface,
                smartDevice == null ? "" : smartDevice.Enclosure,
                record.PhysicalConnection,
                record.PhysicalInterface,
                record.PhysicalDevice,
                record.PhysicalPort
            });
            // A record is cloud when it is flagged as one, when its connection is "Cloud", or when
            // any listed provider name occurs in the joined text ignoring case. This test runs
            // before the USB test, so cloud wins over external.
            if (record.IsCloudDrive ||
                record.PhysicalConnection.Equals("Cloud", StringComparison.OrdinalIgnoreCase) ||
                combined.IndexOf("Google Drive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("pCloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("OneDrive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Dropbox", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("iCloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Nextcloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("ownCloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Box Drive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Box Sync", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Synology Drive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Seafile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Proton Drive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Tresorit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Koofr", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Yandex Disk", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Creative Cloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Amazon Drive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("MediaFire", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Internxt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Sync.com", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("kDrive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("HiDrive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("MagentaCLOUD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Icedrive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Jottacloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("SugarSync", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("IDrive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Egnyte", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("MEGAsync", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("Cloud Drive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Tr("CloudConnection");
            }
            if (combined.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                combined.IndexOf("UASP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                record.PhysicalConnection.Equals("External", StringComparison.OrdinalIgnoreCase))
            {
                return Tr("ExternalConnection");
            }
            if (record.PhysicalConnection.Equals("Internal", StringComparison.OrdinalIgnoreCase))
            {
                return Tr("InternalConnection");
            }
            return Tr("UnknownConnection");
        }

        /// <summary>
        /// Shortens long interface descriptions with three case-insensitive replacements and then
        /// cuts anything over 42 characters to 39 plus "...".
        /// </summary>
        private static string CompactConnectionText(string value)
        {
            value = (value ?? "").Trim();
            if (value.Length == 0)
            {
                return "";
            }
            // The longer phrases are replaced first; "S-ATA" to "SATA" comes last and only touches
            // text left after them.
            value = ReplaceIgnoreCase(value, "USB Attached SCSI (UASP)", "UASP");
            value = ReplaceIgnoreCase(value, "SAT Standard USB/ATA", "SAT USB/ATA");
            value = ReplaceIgnoreCase(value, "S-ATA", "SATA");
            return value.Length > 42 ? value.Substring(0, 39) + "..." : value;
        }

        /// <summary>
        /// Ports longer than 24 characters keep their first 10 and last 8 characters around "...",
        /// so a 30-character id becomes 21 characters and both ends stay readable.
        /// </summary>
        private static string CompactPortText(string value)
        {
            value = (value ?? "").Trim();
            return value.Length > 24 ? value.Substring(0, 10) + "..." + value.Substring(value.Length - 8) : value;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
        /// there is none, so callers never get null.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
        }

        private static string ReplaceIgnoreCase(string value, string oldValue, string newValue)
        {
            // Regex.Escape makes the search text literal, and "$" in the replacement is doubled so
            // it is not read as a group substitution.
            return System.Text.RegularExpressions.Regex.Replace(value, System.Text.RegularExpressions.Regex.Escape(oldValue), newValue.Replace("$", "$$"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Shows a whole percentage when one can be extracted from the status; otherwise the status
        /// text with the fixed prefix phrase removed.
        /// </summary>
        private static string SmartHealthText(SmartDeviceSnapshot device)
        {
            if (device == null) return "";
            int? health = ExtractHealthPercent(device.HealthStatus);
            return health.HasValue ? health.Value.ToString("N0") + "%" : device.HealthStatus.Replace("Hard Disk Sentinel Health", "").Trim();
        }

        /// <summary>
        /// Whole degrees followed by " C"; empty when there is no device or no reading.
        /// </summary>
        private static string SmartTempText(SmartDeviceSnapshot device)
        {
            return device != null && device.TemperatureC.HasValue ? device.TemperatureC.Value.ToString("N0") + " C" : "";
        }

        /// <summary>
        /// Looks up the change text for the device spec in the dictionary filled by
        /// AddSmartChangeWarnings; empty when the device is null or has no entry.
        /// </summary>
        private string SmartChangeText(SmartDeviceSnapshot device)
        {
            if (device == null) return "";
            string change;
            return smartChangeByDevice.TryGetValue(device.DeviceSpec, out change) ? change : "";
        }

        /// <summary>
        /// Lists the device's details line by line, dropping empty ones, with any change text added
        /// last. Missing temperature, hours or cycle values are shown as "-".
        /// </summary>
        private string SmartTooltip(SmartDeviceSnapshot device)
        {
            if (device == null) return Tr("TipSmartHealth");
            List<string> lines = new List<string>
            {
                device.DeviceSpec,
                string.IsNullOrWhiteSpace(device.SourceId) ? "" : "ID: " + device.SourceId,
                device.PhysicalDriveIndex.HasValue ? "Disk #: " + device.PhysicalDriveIndex.Value : "",
                string.IsNullOrWhiteSpace(device.Interface) ? "" : Tr("Connection") + ": " + device.Interface,
                string.IsNullOrWhiteSpace(device.Enclosure) ? "" : Tr("Port") + ": " + device.Enclosure,
                "Health: " + device.HealthStatus,
                "Temp: " + (device.TemperatureC.HasValue ? device.TemperatureC.Value.ToString("N0") + " C" : "-"),
                settings.Language == "de" ? "Betriebsstunden: " + (device.PowerOnHours.HasValue ? device.PowerOnHours.Value.ToString("N0") : "-") : "Power-on hours: " + (device.PowerOnHours.HasValue ? device.PowerOnHours.Value.ToString("N0") : "-"),
                settings.Language == "de" ? "Einschaltungen: " + (device.PowerCycleCount.HasValue ? device.PowerCycleCount.Value.ToString("N0") : "-") : "Power cycles: " + (device.PowerCycleCount.HasValue ? device.PowerCycleCount.Value.ToString("N0") : "-"),
                Tr("SmartValueNote")
            }.Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            string change = SmartChangeText(device);
            if (!string.IsNullOrWhiteSpace(change)) lines.Add((settings.Language == "de" ? "Änderung: " : "Change: ") + change);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Shows the score, the configured warning score and, when present, the contributing
        /// factors; without a device only the generic tip is returned.
        /// </summary>
        private string SmartRiskTooltip(SmartDeviceSnapshot device, SmartRiskInfo risk)
        {
            if (device == null) return Tr("TipSmartRisk");
            List<string> lines = new List<string>
            {
                Tr("TipSmartRisk"),
                (settings.Language == "de" ? "Score: " : "Score: ") + risk.Score.ToString("N0"),
                (settings.Language == "de" ? "Warnung ab: " : "Warning from: ") + settings.SmartRiskWarningScore.ToString("N0")
            };
            if (!string.IsNullOrWhiteSpace(risk.Factors))
            {
                lines.Add((settings.Language == "de" ? "Faktoren: " : "Factors: ") + risk.Factors);
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Colours the risk cell in three bands: red from the warning score up, amber from the
        /// larger of 35 and half the warning score, and green for any positive score below that.
        /// Example: with a warning score of 60, half is 30, so amber starts at 35; with 80, amber
        /// covers 40 to 79. A score of 0 or less leaves the cell style unchanged, so the row
        /// colours show through.
        /// </summary>
        private void ApplySmartRiskCellStyle(DataGridViewCell cell, SmartRiskInfo risk)
        {
            if (risk.Score >= settings.SmartRiskWarningScore)
            {
                cell.Style.BackColor = Color.FromArgb(218, 72, 58);
                cell.Style.ForeColor = Color.White;
            }
            else if (risk.Score >= Math.Max(35, settings.SmartRiskWarningScore / 2))
            {
                cell.Style.BackColor = Color.FromArgb(255, 238, 204);
                cell.Style.ForeColor = Color.FromArgb(102, 70, 10);
            }
            else if (risk.Score > 0)
            {
                cell.Style.BackColor = Color.FromArgb(226, 241, 233);
                cell.Style.ForeColor = Color.FromArgb(35, 91, 64);
            }
        }

        /// <summary>
        /// Builds text such as "&lt;ExternalProfile&gt;: Backup, 100.0 GB / 5.0%, 50 C", adding
        /// only the name and the thresholds the profile actually overrides.
        /// </summary>
        private string ExternalProfileTip(ExternalDriveProfile profile)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(profile.DisplayName))
            {
                parts.Add(profile.DisplayName);
            }
            if (profile.CustomSpaceThreshold)
            {
                parts.Add(string.Format("{0:N1} GB / {1:N1}%", profile.MinFreeGB, profile.MinFreePercent));
            }
            if (profile.CustomTemperatureThreshold)
            {
                parts.Add(string.Format("{0} C", profile.TemperatureWarningC));
            }
            return Tr("ExternalProfile") + ": " + string.Join(", ", parts);
        }

        /// <summary>
        /// Compares each current SMART snapshot with the newest stored reading for the same device
        /// and records any differences. Both shared fields are reset first, so changes from an
        /// earlier scan are cleared even when no devices are passed.
        /// </summary>
        private void AddSmartChangeWarnings(ScanResult snapshot, List<SmartDeviceSnapshot> devices)
        {
            smartChangeByDevice.Clear();
            smartWarningCount = 0;
            if (devices.Count == 0)
            {
                return;
            }
            List<SmartDeviceSnapshot> history = SmartReportService.ReadHistory();
            foreach (SmartDeviceSnapshot device in devices)
            {
                // Only history entries with the same spec (ignoring case) and at least one second
                // older than the current check are considered, which excludes an entry with the
                // current reading's own timestamp; ordering by time and taking the last gives the
                // newest of these.
                SmartDeviceSnapshot previous = history
                    .Where(h => h.DeviceSpec.Equals(device.DeviceSpec, StringComparison.OrdinalIgnoreCase))
                    .Where(h => h.CheckedAt < device.CheckedAt.AddSeconds(-1))
                    .OrderBy(h => h.CheckedAt)
                    .LastOrDefault();
                // A device with no earlier reading has nothing to compare against and gets no
                // change entry.
                if (previous == null)
                {
                    continue;
                }
                List<string> changes = SmartChangeParts(previous, device);
                // Each device with differences adds one to the warning count, stores the joined
                // change text under its spec for the grid, and adds a warning line to the scan
                // result.
                if (changes.Count > 0)
                {
                    string change = string.Join(", ", changes);
                    smartChangeByDevice[device.DeviceSpec] = change;
                    smartWarningCount++;
                    snapshot.Warnings.Add((settings.Language == "de" ? "SMART-Aenderung " : "SMART change ") + device.DeviceSpec + ": " + change);
                }
            }
        }
    }
}
