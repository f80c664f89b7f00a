/*
 * Adds SMART-based warnings to a scan result, forecasts when each drive fills by linear regression
 * over stored free-space history, and builds the coloured summary line together with the
 * smartmontools install notice. The three Add…Warnings methods append text to snapshot.Warnings
 * and increment the shared smartWarningCount, which UpdateSummary later reads through
 * WarningCategorySummary, so the summary shows a current SMART count only if those methods run
 * first. The trend check also writes short per-device notes into smartChangeByDevice via
 * AppendSmartChangeText. The install, uninstall and elevated-recheck helpers are user actions that
 * report their outcome in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Only external physical drives that are not excluded, and whose profile has
        /// CustomTemperatureThreshold set, are checked against the profile's own temperature limit.
        /// The limit is inclusive: a reading of 50 C against a threshold of 50 C adds a warning. A
        /// drive with no matching SMART device or no temperature reading is skipped silently.
        /// </summary>
        private void AddExternalProfileSmartWarnings(ScanResult snapshot, List<SmartDeviceSnapshot> devices)
        {
            // The method returns early only when no result exists yet and the snapshot has no
            // records.
            if (currentResult == null && snapshot.Records.Count == 0)
            {
                return;
            }

            foreach (PartitionRecord record in snapshot.Records.Where(r => r.IsExternalPhysical && !r.IsExcludedFromCalculations))
            {
                ExternalDriveProfile profile = settings.GetExternalProfile(record);
                if (profile == null || !profile.CustomTemperatureThreshold)
                {
                    continue;
                }

                SmartDeviceSnapshot device = FindSmartDevice(record);
                if (device == null || !device.TemperatureC.HasValue)
                {
                    continue;
                }

                if (device.TemperatureC.Value >= profile.TemperatureWarningC)
                {
                    smartWarningCount++;
                    snapshot.Warnings.Add(settings.Language == "de"
                        ? string.Format("Externes Profil {0}: Temperatur {1} C, Schwelle {2} C.", DriveDisplayName(record), device.TemperatureC.Value, profile.TemperatureWarningC)
                        : string.Format("External profile {0}: temperature {1} C, threshold {2} C.", DriveDisplayName(record), device.TemperatureC.Value, profile.TemperatureWarningC));
                }
            }
        }

        /// <summary>
        /// Fits a least-squares line through up to 24 stored readings plus the current one for each
        /// device. It warns when the rise per day reaches the configured limit and the drive is
        /// already at 35 C or hotter.
        /// </summary>
        private void AddSmartTemperatureTrendWarnings(ScanResult snapshot, List<SmartDeviceSnapshot> devices)
        {
            if (devices.Count == 0)
            {
                return;
            }

            // The history is read once and filtered per device, instead of being read again for
            // each device.
            List<SmartDeviceSnapshot> history = SmartReportService.ReadHistory();
            foreach (SmartDeviceSnapshot device in devices.Where(d => d.TemperatureC.HasValue))
            {
                List<TemperaturePoint> points = history
                    .Where(h => h.DeviceSpec.Equals(device.DeviceSpec, StringComparison.OrdinalIgnoreCase))
                    .Where(h => h.TemperatureC.HasValue)
                    .Where(h => h.CheckedAt <= device.CheckedAt.AddSeconds(-1))
                    .OrderBy(h => h.CheckedAt)
                    .Select(h => new TemperaturePoint(h.CheckedAt, h.TemperatureC.Value))
                    .ToList();
                // The list is sorted oldest first, so skipping from the front keeps the newest 24.
                // With 30 matching readings, the 6 oldest are dropped.
                if (points.Count > 24)
                {
                    points = points.Skip(points.Count - 24).ToList();
                }
                // The current reading is added last. It is newer than every kept point, so the
                // list stays sorted and First/Last give the time span.
                points.Add(new TemperaturePoint(device.CheckedAt, device.TemperatureC.Value));
                // At least three points are needed, which means at least two earlier readings
                // besides the current one.
                if (points.Count < 3)
                {
                    continue;
                }

                double spanDays = (points.Last().CheckedAt - points.First().CheckedAt).TotalDays;
                // The points must span at least a quarter day, which is six hours. This keeps
                // readings taken minutes apart from turning small changes into a large daily
                // slope.
                if (spanDays < 0.25)
                {
                    continue;
                }

                double slopePerDay = TemperatureSlopePerDay(points);
                // Both conditions must hold. A slope of 3 C/day at 33 C is skipped because the
                // drive is still cool, and 40 C with a slope below the setting is skipped too.
                if (slopePerDay < settings.SmartTemperatureTrendWarningCPerDay || device.TemperatureC.Value < 35)
                {
                    continue;
                }

                string change = settings.Language == "de"
                    ? string.Format("Temp-Trend +{0:N1} C/Tag", slopePerDay)
                    : string.Format("temp trend +{0:N1} C/day", slopePerDay);
                // The trend note also goes into the per-device change text, next to the general
                // warning added below.
                AppendSmartChangeText(device, change);
                smartWarningCount++;
                snapshot.Warnings.Add(settings.Language == "de"
                    ? string.Format("SMART-Temperaturtrend {0}: +{1:N1} C/Tag ueber {2:N1} Tage.", device.DeviceSpec, slopePerDay, spanDays)
                    : string.Format("SMART temperature trend {0}: +{1:N1} C/day over {2:N1} days.", device.DeviceSpec, slopePerDay, spanDays));
            }
        }

        /// <summary>
        /// Evaluates each distinct device once and warns when its risk score reaches the configured
        /// score.
        /// </summary>
        private void AddSmartRiskWarnings(ScanResult snapshot, List<SmartDeviceSnapshot> devices)
        {
            // DeviceSpec is compared case-insensitively, so the first snapshot of a device wins
            // and later duplicates are ignored.
            HashSet<string> warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SmartDeviceSnapshot device in devices)
            {
                if (!warned.Add(device.DeviceSpec))
                {
                    continue;
                }

                SmartRiskInfo risk = SmartRiskService.Evaluate(device, settings);
                if (risk.Score < settings.SmartRiskWarningScore)
                {
                    continue;
                }

                smartWarningCount++;
                // Both language branches build the same text; only risk.Text and risk.Factors
                // carry the content, and the factors appear in parentheses only when present.
                snapshot.Warnings.Add(settings.Language == "de"
                    ? "SMART-Risiko " + device.DeviceSpec + ": " + risk.Text + (string.IsNullOrWhiteSpace(risk.Factors) ? "." : " (" + risk.Factors + ").")
                    : "SMART risk " + device.DeviceSpec + ": " + risk.Text + (string.IsNullOrWhiteSpace(risk.Factors) ? "." : " (" + risk.Factors + ").")
                );
            }
        }

        /// <summary>
        /// Returns the ordinary least-squares slope in degrees per day, with x counted in days
        /// since the first point. For day 0 at 30 C, day 0.5 at 31 C and day 1 at 32 C: avgX is 0.5
        /// and avgY is 31, the numerator is 0.5 + 0 + 0.5 = 1, and the denominator is 0.25 + 0 +
        /// 0.25 = 0.5, giving 2 C/day. The list must not be empty. When all timestamps are
        /// practically equal, the tiny denominator guard returns 0 so the caller sees no trend.
        /// </summary>
        private static double TemperatureSlopePerDay(List<TemperaturePoint> points)
        {
            DateTime origin = points[0].CheckedAt;
            List<double> x = points.Select(p => (p.CheckedAt - origin).TotalDays).ToList();
            List<double> y = points.Select(p => (double)p.TemperatureC).ToList();
            double avgX = x.Average();
            double avgY = y.Average();
            double denominator = x.Sum(v => Math.Pow(v - avgX, 2));
            if (denominator <= 0.000001)
            {
                return 0;
            }

            return x.Zip(y, (vx, vy) => (vx - avgX) * (vy - avgY)).Sum() / denominator;
        }

        /// <summary>
        /// Appends to any existing non-empty note for the device with ", ", so several changes
        /// found in one scan read as one line per device.
        /// </summary>
        private void AppendSmartChangeText(SmartDeviceSnapshot device, string text)
        {
            string current;
            if (smartChangeByDevice.TryGetValue(device.DeviceSpec, out current) && current.Length > 0)
            {
                smartChangeByDevice[device.DeviceSpec] = current + ", " + text;
            }
            else
            {
                smartChangeByDevice[device.DeviceSpec] = text;
            }
        }

        /// <summary>
        /// Lists notable worsening between two snapshots of the same device. A drop of at least one
        /// health percentage point ("95%" to "93%" gives "health 95% -&gt; 93%") counts, as does a
        /// temperature rise of 8 C or more. Any increase in the five error counters also counts.
        /// Improvements and missing values add nothing, and an empty list means no notable change.
        /// </summary>
        private List<string> SmartChangeParts(SmartDeviceSnapshot previous, SmartDeviceSnapshot current)
        {
            List<string> parts = new List<string>();
            int? oldHealth = ExtractHealthPercent(previous.HealthStatus);
            int? newHealth = ExtractHealthPercent(current.HealthStatus);
            if (oldHealth.HasValue && newHealth.HasValue && oldHealth.Value - newHealth.Value >= 1)
            {
                parts.Add(settings.Language == "de" ? string.Format("Health {0:N0}% -> {1:N0}%", oldHealth.Value, newHealth.Value) : string.Format("health {0:N0}% -> {1:N0}%", oldHealth.Value, newHealth.Value));
            }
            if (previous.TemperatureC.HasValue && current.TemperatureC.HasValue
                && current.TemperatureC.Value - previous.TemperatureC.Value >= 8)
            {
                parts.Add(settings.Language == "de" ? string.Format("Temp +{0:N0} C", current.TemperatureC.Value - previous.TemperatureC.Value) : string.Format("temp +{0:N0} C", current.TemperatureC.Value - previous.TemperatureC.Value));
            }
            // Counter labels are fixed English words in both languages.
            AddCounterChange(parts, "Reallocated", previous.ReallocatedSectors, current.ReallocatedSectors);
            AddCounterChange(parts, "Pending", previous.PendingSectors, current.PendingSectors);
            AddCounterChange(parts, "Uncorrectable", previous.UncorrectableSectors, current.UncorrectableSectors);
            AddCounterChange(parts, "CRC", previous.CrcErrors, current.CrcErrors);
            AddCounterChange(parts, "Media", previous.MediaErrors, current.MediaErrors);
            return parts;
        }

        /// <summary>
        /// Adds a part only when both values exist and the counter went up; resets or decreases are
        /// ignored. Previous 3 and current 5 pending sectors give "Pending +2".
        /// </summary>
        private static void AddCounterChange(List<string> parts, string label, long? previous, long? current)
        {
            if (previous.HasValue && current.HasValue && current.Value > previous.Value)
            {
                parts.Add(string.Format("{0} +{1:N0}", label, current.Value - previous.Value));
            }
        }

        /// <summary>
        /// Takes the first run of digits followed by optional spaces and a percent sign, so "Good
        /// (98 %)" yields 98. Null is treated as an empty string and yields null. A number too
        /// large for int fails TryParse and also yields null.
        /// </summary>
        private static int? ExtractHealthPercent(string value)
        {
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(value ?? "", @"(\d+)\s*%");
            int result;
            return match.Success && int.TryParse(match.Groups[1].Value, out result) ? (int?)result : null;
        }

        private string WarningCategorySummary(int spaceWarnings, int smartWarnings)
        {
            return settings.Language == "de"
                ? string.Format("{0:N0} Speicher, {1:N0} SMART", spaceWarnings, smartWarnings)
                : string.Format("{0:N0} space, {1:N0} SMART", spaceWarnings, smartWarnings);
        }

        /// <summary>
        /// Gives the status-bar suffix naming the SMART source and device count, or an empty string
        /// when no devices were read. With no provider name and three devices it is " | SMART: 3".
        /// </summary>
        private string StatusSmartSourceSuffix()
        {
            if (currentSmartDevices.Count == 0)
            {
                return "";
            }

            string source = string.IsNullOrWhiteSpace(smartProviderName) ? "SMART" : smartProviderName.Replace("Hard Disk Sentinel", "HDSentinel");
            return string.Format(" | {0}: {1:N0}", source, currentSmartDevices.Count);
        }

        /// <summary>
        /// Predicts days until the drive is full from a regression of free bytes over time. The
        /// third ForecastInfo value is the number of days, and positive infinity stands for no
        /// forecast.
        /// </summary>
        private ForecastInfo BuildForecast(PartitionRecord record, List<HistoryEntry> history)
        {
            if (record.IsExcludedFromCalculations)
            {
                string reason = record.IsIgnored ? Tr("IgnoredDriveNote") : (record.IsMappedNetwork ? Tr("MappedDriveNote") : Tr("SpecialDriveNote"));
                return new ForecastInfo(Tr("ForecastExcluded"), reason, double.PositiveInfinity);
            }

            // Only history rows of this drive that were neither excluded nor ignored and had a
            // positive total size are used, so periods when the drive was skipped do not distort
            // the trend.
            List<HistoryEntry> samples = history
                .Where(e => e.Drive.Equals(record.Drive, StringComparison.OrdinalIgnoreCase))
                .Where(e => string.IsNullOrWhiteSpace(e.ExclusionKind) && !e.IsIgnored && e.TotalBytes > 0)
                .OrderBy(e => e.CheckedAt)
                .ToList();
            if (samples.Count < 2)
            {
                return new ForecastInfo(Tr("ForecastNoData"), Tr("TipForecast"), double.PositiveInfinity);
            }

            DateTime first = samples.First().CheckedAt;
            var points = samples
                .Select(e => new { X = (e.CheckedAt - first).TotalDays, Y = (double)e.FreeBytes })
                .Where(p => p.X >= 0)
                .ToList();
            double xSpan = points.Last().X - points.First().X;
            // A span under 0.01 days, about 14 minutes, is too short for a meaningful slope.
            if (points.Count < 2 || xSpan < 0.01)
            {
                return new ForecastInfo(Tr("ForecastNoData"), Tr("TipForecast"), double.PositiveInfinity);
            }

            double avgX = points.Average(p => p.X);
            double avgY = points.Average(p => p.Y);
            double denominator = points.Sum(p => Math.Pow(p.X - avgX, 2));
            if (denominator <= 0)
            {
                return new ForecastInfo(Tr("ForecastNoData"), Tr("TipForecast"), double.PositiveInfinity);
            }

            // Least-squares slope in bytes per day; a negative value means free space is
            // shrinking.
            double slopeBytesPerDay = points.Sum(p => (p.X - avgX) * (p.Y - avgY)) / denominator;
            List<double> predicted = points.Select(p => avgY + slopeBytesPerDay * (p.X - avgX)).ToList();
            double totalVariance = points.Sum(p => Math.Pow(p.Y - avgY, 2));
            double residualVariance = points.Zip(predicted, (p, y) => Math.Pow(p.Y - y, 2)).Sum();
            // R² measures how well the line fits the samples. If every sample has the same free
            // space, the total variance is zero and the fit counts as perfect (1.0). Otherwise R²
            // is clamped to 0..1, so values of 0.75 and above read as stable, 0.35 to 0.75 as
            // noisy, and lower as weak.
            double rSquared = totalVariance <= 0 ? 1.0 : Compat.Clamp(1.0 - (residualVariance / totalVariance), 0, 1);
            string quality = rSquared >= 0.75 ? Tr("ForecastStable") : (rSquared >= 0.35 ? Tr("ForecastNoisy") : Tr("ForecastWeak"));
            // The newest sample's free space is clamped at zero. A negative value then gives zero
            // days, which later formats as "today".
            long latestFree = Math.Max(0, samples.Last().FreeBytes);
            // Free space shrinking by less than 64 MiB (67,108,864 bytes) a day, or growing,
            // counts as not filling up.
            if (slopeBytesPerDay >= -(64.0 * 1024 * 1024))
            {
                return new ForecastInfo(Tr("ForecastNotFull") + " (" + quality + ")", Tr("TipForecast"), double.PositiveInfinity);
            }

            // With 10 GiB free and a slope of -1 GiB/day, this gives 10 days.
            double daysUntilFull = latestFree / -slopeBytesPerDay;
            if (double.IsNaN(daysUntilFull) || double.IsInfinity(daysUntilFull) || daysUntilFull < 0)
            {
                return new ForecastInfo(Tr("ForecastNotFull") + " (" + quality + ")", Tr("TipForecast"), double.PositiveInfinity);
            }

            string text = FormatForecastDays(daysUntilFull) + " (" + quality + ")";
            string tooltip = settings.Language == "de"
                ? string.Format("Lineare Regression ueber {0} Werte. Prognosequalitaet: {1}, R2={2:N2}. Aktueller Trend: {3}.", samples.Count, quality, rSquared, text)
                : string.Format("Linear regression over {0} samples. Forecast quality: {1}, R2={2:N2}. Current trend: {3}.", samples.Count, quality, rSquared, text);
            return new ForecastInfo(text, tooltip, daysUntilFull);
        }

        /// <summary>
        /// Under one day reads as "today". Under 365 days the value is rounded up in days, so 10.2
        /// becomes 11. Beyond that it is rounded up in whole years, so 400 days (1.096 years)
        /// becomes 2.
        /// </summary>
        private string FormatForecastDays(double days)
        {
            if (days < 1)
            {
                return Tr("ForecastToday");
            }
            if (days < 365)
            {
                return string.Format("{0} {1:N0} {2}", Tr("ForecastFullIn"), Math.Ceiling(days), Tr("ForecastDays"));
            }
            return string.Format("{0} {1:N0} {2}", Tr("ForecastFullIn"), Math.Ceiling(days / 365), Tr("ForecastYears"));
        }

        /// <summary>
        /// Checks in priority order: a mapped network drive, then the special exclusion kind shown
        /// as its raw text, then ignored, then warning or "OK".
        /// </summary>
        private string StatusText(PartitionRecord record)
        {
            if (record.IsMappedNetwork)
            {
                return Tr("MappedStatus");
            }
            if (record.IsSpecialExcluded)
            {
                return record.ExclusionKind;
            }
            if (record.IsIgnored)
            {
                return Tr("IgnoredStatus");
            }
            return record.IsWarning ? Tr("WarningStatus") : "OK";
        }

        /// <summary>
        /// Builds the summary line from the given result: green with the count of included
        /// partitions when there are no warnings, otherwise red with the warning total split into
        /// space and SMART. The recycle-bin size is converted from bytes to GiB, and the SMART and
        /// external notes plus exclusion notes are appended in both cases.
        /// </summary>
        private void UpdateSummary(ScanResult result)
        {
            double recycleGb = result.TotalRecycleBinBytes / 1024.0 / 1024.0 / 1024.0;
            string smartText = SmartSummaryText();
            string externalText = ExternalSummaryText();
            // Space warnings are counted from the records' own flags, while the SMART count comes
            // from the shared counter that the warning methods increment.
            int spaceWarnings = result.Records.Count(r => r.IsWarning);
            string warningSummaryText = WarningCategorySummary(spaceWarnings, smartWarningCount);
            if (result.Warnings.Count == 0)
            {
                int included = result.Records.Count(r => !r.IsExcludedFromCalculations);
                SetSummary(string.Format(
                    "{0}. {1} {2}(en), {3} {4:N2} GB, {5} {6:HH:mm:ss}.{7}{8}{9}",
                    Tr("EverythingOk"),
                    included,
                    Tr("Partition"),
                    Tr("TotalRecycleBin"),
                    recycleGb,
                    Tr("LastCheck"),
                    result.CheckedAt,
                    smartText,
                    externalText,
                    ExcludedNotes(result)), Color.FromArgb(45, 125, 92));
            }
            else
            {
                string recyclePartInfo = result.RecycleBinWasEmptied ? (settings.Language == "de" ? " Papierkorb wurde geleert." : " Recycle bin was emptied.") : "";
                SetSummary(string.Format(
                    "{0} {1} ({2}). {3} {4:N2} GB.{5} {6} {7:HH:mm:ss}.{8}{9}{10}",
                    result.Warnings.Count,
                    Tr("Warnings"),
                    warningSummaryText,
                    Tr("TotalRecycleBin"),
                    recycleGb,
                    recyclePartInfo,
                    Tr("LastCheck"),
                    result.CheckedAt,
                    smartText,
                    externalText,
                    ExcludedNotes(result)), Color.FromArgb(166, 68, 50));
            }
            // Refreshes the install notice at the end because the SMART state shown in the summary
            // may have changed.
            UpdateSmartInstallNotice();
        }

        private string ExternalSummaryText()
        {
            return string.IsNullOrWhiteSpace(externalDriveNote) ? "" : " " + externalDriveNote;
        }

        /// <summary>
        /// Sets the label text and colour, then updates the warning button from currentResult
        /// rather than from the result being summarised. The button tooltip lists at most the first
        /// four warnings.
        /// </summary>
        private void SetSummary(string text, Color color)
        {
            summaryLabel.Text = text;
            summaryLabel.ForeColor = color;
            tips.SetToolTip(summaryLabel, text);
            if (warningSummaryButton != null)
            {
                int count = currentResult == null ? 0 : currentResult.Warnings.Count;
                warningSummaryButton.Text = count > 0 ? string.Format("{0} ({1:N0})", Tr("WarningSummary"), count) : Tr("WarningSummary");
                warningSummaryButton.Visible = currentResult != null && count > 0;
                tips.SetToolTip(warningSummaryButton, count > 0 ? Tr("WarningSummaryHover") + Environment.NewLine + string.Join(Environment.NewLine, currentResult.Warnings.Take(4)) : Tr("WarningSummaryHover"));
                Control parent = warningSummaryButton.Parent;
                if (parent != null)
                {
                    // The button is right-aligned with a 2 px margin but never placed left of x =
                    // 360. The label ends 12 px before the visible button, or spans the parent
                    // minus 8 px, and is at least 220 px wide. In an 800 px parent with a 150 px
                    // button, Left is 648 and the label is 636 px wide.
                    warningSummaryButton.Left = Math.Max(360, parent.ClientSize.Width - warningSummaryButton.Width - 2);
                    summaryLabel.Width = Math.Max(220, warningSummaryButton.Visible ? warningSummaryButton.Left - 12 : parent.ClientSize.Width - 8);
                }
            }
        }

        /// <summary>
        /// Explains the SMART state in priority order: paused, tool missing, admin rights needed,
        /// timeout, then no devices. Only when devices were read does it summarise their maxima.
        /// </summary>
        private string SmartSummaryText()
        {
            if (smartScanSuppressed || ShouldSkipSmartScanThisMonth())
            {
                return settings.Language == "de" ? " SMART pausiert bis " + NextSmartRetryMonthLabel() + "." : " SMART paused until " + NextSmartRetryMonthLabel() + ".";
            }
            if (smartctlMissing)
            {
                return settings.Language == "de" ? " SMART fehlt." : " SMART missing.";
            }
            if (smartAccessDenied)
            {
                return " " + Tr("SmartAdminNeeded");
            }
            if (smartScanTimedOut)
            {
                return " " + Tr("SmartScanTimeout");
            }
            if (currentSmartDevices.Count == 0)
            {
                return "";
            }

            // Devices without a value are skipped, and DefaultIfEmpty makes the maximum 0 when
            // none has one. A zero maximum is then left out of the text, as in " SMART: 2
            // device(s), max 45 C, max 12,000 h."
            int maxTemp = currentSmartDevices.Where(d => d.TemperatureC.HasValue).Select(d => d.TemperatureC.Value).DefaultIfEmpty(0).Max();
            long maxOnHours = currentSmartDevices.Where(d => d.PowerOnHours.HasValue).Select(d => d.PowerOnHours.Value).DefaultIfEmpty(0).Max();
            long maxCycles = currentSmartDevices.Where(d => d.PowerCycleCount.HasValue).Select(d => d.PowerCycleCount.Value).DefaultIfEmpty(0).Max();
            List<string> parts = new List<string>();
            if (maxTemp > 0)
            {
                parts.Add(string.Format("max {0:N0} C", maxTemp));
            }
            if (maxOnHours > 0)
            {
                parts.Add(settings.Language == "de" ? string.Format("max {0:N0} h", maxOnHours) : string.Format("max {0:N0} h", maxOnHours));
            }
            if (maxCycles > 0)
            {
                parts.Add(settings.Language == "de" ? string.Format("max {0:N0} Einschaltungen", maxCycles) : string.Format("max {0:N0} power cycles", maxCycles));
            }
            if (parts.Count == 0)
            {
                return "";
            }

            string deviceWord = settings.Language == "de" ? "Geraet(e)" : "device(s)";
            string source = string.IsNullOrWhiteSpace(smartProviderName) ? "SMART" : smartProviderName.Replace("Hard Disk Sentinel", "HDSentinel");
            return string.Format(" {0}: {1} {2}, {3}.", source, currentSmartDevices.Count, deviceWord, string.Join(", ", parts));
        }

        /// <summary>
        /// Starting from day 1 of the current month before adding a month gives the following month
        /// even on the 31st. The label uses the yyyy-MM form.
        /// </summary>
        private static string NextSmartRetryMonthLabel()
        {
            DateTime now = DateTime.Now;
            return new DateTime(now.Year, now.Month, 1).AddMonths(1).ToString("yyyy-MM");
        }

        /// <summary>
        /// Each call flips the blink phase and repaints the notice, so the colours alternate
        /// between calls.
        /// </summary>
        private void BlinkSmartInstallNotice()
        {
            smartBlinkOn = !smartBlinkOn;
            UpdateSmartInstallNotice();
        }

        private void UpdateSmartInstallNotice()
        {
            if (smartInstallNotice == null)
            {
                return;
            }
            // The notice shows only while smartctl is missing and the one-minute window set by
            // ShowSmartInstallNoticeForTodayIfVisible has not expired. The text and tooltip are
            // refreshed even when it is hidden.
            bool visible = smartctlMissing && DateTime.Now < smartNoticeVisibleUntil;
            smartInstallNotice.Visible = visible;
            smartInstallNotice.Text = Tr("SmartInstallNotice");
            tips.SetToolTip(smartInstallNotice, Tr("SmartInstallHover"));
            if (!visible)
            {
                return;
            }
            smartInstallNotice.ForeColor = smartBlinkOn ? Color.White : Color.FromArgb(190, 0, 0);
            smartInstallNotice.BackColor = smartBlinkOn ? Color.FromArgb(205, 0, 0) : Color.FromArgb(255, 238, 236);
        }

        /// <summary>
        /// Opens the notice's one-minute window at most once per calendar day, and not while the
        /// form is hidden after a minimized start.
        /// </summary>
        private void ShowSmartInstallNoticeForTodayIfVisible()
        {
            if (!smartctlMissing || (!Visible && startMinimized))
            {
                return;
            }
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            // The notice was already shown today and its window has ended, so it stays hidden
            // until tomorrow.
            if (settings.SmartmontoolsNoticeShownDate == today && DateTime.Now >= smartNoticeVisibleUntil)
            {
                return;
            }
            // The date is saved only on the first showing each day. A repeated call within the
            // window does not write settings again, though it does restart the minute.
            if (settings.SmartmontoolsNoticeShownDate != today)
            {
                settings.SmartmontoolsNoticeShownDate = today;
                settings.Normalize();
                SettingsStore.Save(settings, logger, "smartmontools-notice-shown");
            }
            smartNoticeVisibleUntil = DateTime.Now.AddMinutes(1);
            UpdateSmartInstallNotice();
        }

        /// <summary>
        /// Asks about installing smartmontools once. The flag is saved before the dialog appears,
        /// so the question is not repeated even if the dialog is dismissed or the app closes while
        /// it is open.
        /// </summary>
        private void OfferSmartmontoolsInstallOnce()
        {
            if (!smartctlMissing || settings.SmartmontoolsOfferAsked)
            {
                return;
            }
            settings.SmartmontoolsOfferAsked = true;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "smartmontools-offer-asked");
            RefreshTrayChecks();
            if (MessageBox.Show(Tr("SmartInstallOffer"), Tr("SmartInstallTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // No second confirmation is shown, since the user has just answered yes.
                StartSmartmontoolsInstall(false);
            }
        }

        /// <summary>
        /// When showConfirm is true the user must confirm first. The result box reports only
        /// success or failure; the installer's message text is not shown.
        /// </summary>
        private void StartSmartmontoolsInstall(bool showConfirm)
        {
            if (showConfirm && MessageBox.Show(Tr("SmartInstallOffer"), Tr("InstallSmartmontools"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            string message;
            bool ok = SmartmontoolsInstaller.StartInstall(logger, out message);
            MessageBox.Show(ok ? Tr("SmartInstallStarted") : Tr("SmartInstallerMissing"), Tr("InstallSmartmontools"), MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void StartSmartmontoolsUninstall()
        {
            if (MessageBox.Show(Tr("ConfirmSmartUninstall"), Tr("UninstallSmartmontools"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            string message;
            bool ok = SmartmontoolsInstaller.StartUninstall(logger, out message);
            MessageBox.Show(ok ? Tr("SmartUninstallStarted") : Tr("SmartInstallerMissing"), Tr("UninstallSmartmontools"), MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Restarts the program's own executable with "--smart-check-once" using the shell "runas"
        /// verb, which asks Windows for elevation and needs UseShellExecute. If elevation is
        /// declined or the start fails, the exception is logged and its message shown instead.
        /// </summary>
        private void StartSmartAdminCheck()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(Compat.ExePath(), "--smart-check-once");
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                psi.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                System.Diagnostics.Process.Start(psi);
                MessageBox.Show(Tr("SmartAdminStarted"), Tr("SmartRecheckAdmin"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                logger.Error("smart admin check failed", ex);
                MessageBox.Show(ex.Message, Tr("SmartRecheckAdmin"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
