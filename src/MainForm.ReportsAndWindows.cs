/*
 * Turns scan and SMART data into what the user sees: tray balloons and tooltip text, SMART
 * reports, an HTML page of SMART charts, and the secondary windows. Modeless windows are kept in
 * fields. If ActivateExisting reports one for that field, the method returns before building
 * another, and each field is cleared on FormClosed so the next request creates a fresh window.
 * Balloon throttling relies on state shared across scans: a consecutive-warning key and count,
 * plus the key and time of the last balloon shown. The chart export reads SMART history, picks one
 * snapshot per device, writes one card and SVG per device to the reports folder, and shows the
 * HTML in a window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Adds each note at most once, however many records match, in a fixed order, and prefixes
        /// a space so the result can be appended to a sentence. One mapped and one ignored drive
        /// give " " + mapped note + " " + ignored note; no matches give an empty string.
        /// </summary>
        private string ExcludedNotes(ScanResult result) {
            var notes = new System.Collections.Generic.List<string>();
            if (result.Records.Any(r => r.IsMappedNetwork)) notes.Add(Tr("MappedDriveNote"));
            // Mapped network drives are left out here because they already got their own note
            // above.
            if (result.Records.Any(r => r.IsSpecialExcluded && !r.IsMappedNetwork)) notes.Add(Tr("SpecialDriveNote"));
            if (result.Records.Any(r => r.IsIgnored)) notes.Add(Tr("IgnoredDriveNote"));
            if (result.Records.Any(r => r.IsCloudExcludedFromCalculations)) notes.Add(Tr("CloudDriveNote"));
            return notes.Count > 0 ? " " + string.Join(" ", notes) : "";
        }

        /// <summary>
        /// The key is the warnings joined by "|", so only the same warnings in the same order count
        /// as a repeat. A scan with no warnings ends the streak.
        /// </summary>
        private void ShowWarningBalloonIfNeeded(ScanResult result, bool manual) {
            if (result.Warnings.Count == 0) { consecutiveWarningKey = ""; consecutiveWarningCount = 0; return; }
            var key = string.Join("|", result.Warnings);
            if (key.Equals(consecutiveWarningKey, StringComparison.Ordinal)) consecutiveWarningCount++;
            else { consecutiveWarningKey = key; consecutiveWarningCount = 1; }
            // Automatic checks need the same warnings several scans in a row. With
            // WarningRepeatCount 3, the first two identical scans return here and the third shows
            // the balloon. Manual checks skip this gate, quiet hours and the cooldown.
            if (!manual && consecutiveWarningCount < settings.WarningRepeatCount) return;
            if (!manual && settings.IsQuietTime(DateTime.Now)) { logger.Info("warning balloon suppressed by quiet hours"); return; }
            var cooldown = TimeSpan.FromMinutes(settings.AlertCooldownMinutes);
            // The same key shown less than AlertCooldownMinutes ago is suppressed. A different key
            // shows at once.
            if (!manual && key == lastWarningKey && DateTime.Now - lastWarningAt < cooldown) return;
            // Key and time are recorded only when a balloon is actually shown, so the cooldown
            // counts from the last visible balloon.
            lastWarningKey = key;
            lastWarningAt = DateTime.Now;
            // Shows at most five warnings; eight warnings give five lines plus "... plus 3
            // weitere".
            var text = string.Join(Environment.NewLine, result.Warnings.Take(5));
            if (result.Warnings.Count > 5) text += Environment.NewLine + string.Format("... plus {0} weitere", result.Warnings.Count - 5);
            if (result.RecycleBinWasEmptied) text += Environment.NewLine + (settings.Language == "de" ? "Papierkorb wurde bei Platzmangel geleert." : "Recycle bin was emptied because of low space.");
            // The balloon timeout is given in milliseconds (9000 = 9 s).
            notifyIcon.ShowBalloonTip(9000, "Festplattenwarner", text, ToolTipIcon.Warning);
        }

        /// <summary>
        /// The report path is shown first and then opened. Any exception from creating or opening
        /// it is logged and shown instead.
        /// </summary>
        private void CreateSmartReport() {
            try {
                var reportPath = SmartReportService.CreateReport(logger);
                MessageBox.Show(reportPath, Tr("SmartReport"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                OpenFile(reportPath);
            } catch (Exception ex) {
                logger.Error("smart report failed", ex);
                MessageBox.Show(ex.Message, Tr("SmartReport"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportAllSmartChartsHtml() {
            try {
                var history = SmartReportService.ReadHistory();
                // Uses the devices from the current scan when there are any. Otherwise it groups
                // history by DeviceSpec, ignoring case, and takes each group's newest snapshot by
                // CheckedAt.
                var latest = (currentSmartDevices.Count > 0 ? currentSmartDevices : history
                    .GroupBy(h => h.DeviceSpec, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderBy(x => x.CheckedAt).Last()).ToList());
                // Without any snapshot no file is written and no window opens.
                if (latest.Count == 0) { MessageBox.Show(Tr("SmartNoData"), Tr("SmartDetails"), MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                Directory.CreateDirectory(RuntimePaths.Reports);
                // These CSV and JSON paths are only linked from the page; nothing here writes
                // them.
                var csvPath = Path.Combine(RuntimePaths.Root, "snapshots", "smart-werte.csv");
                var jsonPath = Path.Combine(RuntimePaths.Root, "snapshots", "smart-werte.json");
                var html = BuildAllSmartChartsHtml(latest, history, csvPath, jsonPath);
                // The timestamp down to the second gives each export its own file name.
                var path = Path.Combine(RuntimePaths.Reports, string.Format("Festplattenwarner-SMART-Grafiken-{0:yyyyMMdd-HHmmss}.html", DateTime.Now));
                File.WriteAllText(path, html, Encoding.UTF8);
                // When an open charts window is activated, the method returns here: the new file
                // is already written, but that window and the status label are not updated.
                if (ActivateExisting(smartChartsForm)) return;
                smartChartsForm = new HtmlReportForm(Tr("ExportAllSmartCharts"), html, settings, logger, "smart-charts-html");
                // Clearing the field on close lets the next export build a new window.
                smartChartsForm.FormClosed += (_, _) => smartChartsForm = null;
                smartChartsForm.Show(this);
                smartChartsForm.Activate();
                statusLabel.Text = path;
            } catch (Exception ex) {
                logger.Error("smart chart html export failed", ex);
                MessageBox.Show(ex.Message, Tr("ExportAllSmartCharts"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Devices without a physical drive index sort last, because int.MaxValue stands in for
        /// them; ties sort by DeviceSpec. Each card plots that device's history, oldest first.
        /// </summary>
        private string BuildAllSmartChartsHtml(List<SmartDeviceSnapshot> latest, List<SmartDeviceSnapshot> history, string csvPath, string jsonPath) {
            var sb = new StringBuilder();
            sb.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\"><style>");
            sb.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;margin:0;background:#f4f7fa;color:#202832}main{padding:20px}h1{margin:0 0 8px}.links a{margin-right:14px}.card{background:#fff;border:1px solid #c2ccd8;border-radius:6px;margin:14px 0;padding:12px}svg{width:100%;height:260px;border:1px solid #d4dde7;background:white}.muted{color:#667484}.metrics{display:flex;gap:10px;flex-wrap:wrap;margin:8px 0}.metrics span{background:#e8eef4;border:1px solid #c5d0dc;border-radius:6px;padding:4px 8px}</style></head><body><main>");
            sb.AppendLine("<h1>" + Html(Tr("ExportAllSmartCharts")) + "</h1>");
            sb.AppendLine("<div class=\"links\"><a href=\"" + Html(csvPath) + "\">CSV</a><a href=\"" + Html(jsonPath) + "\">JSON</a></div>");
            foreach (var device in latest.OrderBy(d => d.PhysicalDriveIndex ?? int.MaxValue).ThenBy(d => d.DeviceSpec, StringComparer.OrdinalIgnoreCase)) {
                var series = history.Where(h => h.DeviceSpec.Equals(device.DeviceSpec, StringComparison.OrdinalIgnoreCase)).OrderBy(h => h.CheckedAt).ToList();
                // With no history for the device, its latest snapshot alone is plotted, so every
                // card gets at least one point.
                if (series.Count == 0) series.Add(device);
                var risk = SmartRiskService.Evaluate(device, settings);
                sb.AppendLine("<section class=\"card\"><h2>" + Html(SmartDeviceMenuText(device)) + "</h2>");
                sb.AppendLine("<div class=\"muted\">" + Html(DriveLettersForSmart(device)) + "</div>");
                // Missing values render as empty text, for example "Temp  C". The risk score comes
                // from SmartRiskService using the current settings.
                sb.AppendLine("<div class=\"metrics\"><span>Health " + Html(device.HealthStatus) + "</span><span>Temp " + Html(device.TemperatureC?.ToString("N0") ?? "") + " C</span><span>Risiko " + risk.Score.ToString("N0") + "</span><span>Betriebsstunden " + Html(device.PowerOnHours?.ToString("N0") ?? "") + "</span><span>Einschaltungen " + Html(device.PowerCycleCount?.ToString("N0") ?? "") + "</span><span>Fehlerzähler " + ErrorSum(device).ToString("N0") + "</span></div>");
                sb.AppendLine(BuildSmartSvg(series, device.DeviceSpec));
                sb.AppendLine("</section>");
            }
            sb.AppendLine("</main></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when there is no scan result or the device has no physical
        /// index. Otherwise it returns the display names of all partitions on the same physical
        /// drive, sorted by drive and joined with commas.
        /// </summary>
        private string DriveLettersForSmart(SmartDeviceSnapshot device) {
            if (currentResult == null || !device.PhysicalDriveIndex.HasValue) return "";
            return string.Join(", ", currentResult.Records.Where(p => p.PhysicalDriveIndex.HasValue && p.PhysicalDriveIndex.Value == device.PhysicalDriveIndex.Value).OrderBy(p => p.Drive, StringComparer.OrdinalIgnoreCase).Select(p => p.DisplayName));
        }

        /// <summary>
        /// The plot area is 832 by 186 at (74,30) inside a 980 by 260 viewBox; the legend and date
        /// labels sit outside it.
        /// </summary>
        private string BuildSmartSvg(List<SmartDeviceSnapshot> points, string title) {
            int width = 832, height = 186, left = 74, top = 30;
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("<svg viewBox=\"0 0 {0} {1}\" role=\"img\" aria-label=\"{2}\">", 980, 260, Html(title)));
            sb.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"#fff\"/>");
            sb.AppendLine("<rect x=\"" + left + "\" y=\"" + top + "\" width=\"" + width + "\" height=\"" + height + "\" fill=\"none\" stroke=\"#aab5c2\"/>");
            foreach (var level in new[] { 0, 25, 50, 75, 100 }) {
                // Gridlines run bottom to top; level 25 lies at y = 30 + 186 − 46.5 = 169.5. The
                // "%/C" labels fit temperature and risk, which use a fixed 0–100 scale; hours and
                // errors scale to their own range.
                double y = top + height - (height * level / 100.0);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "<line x1=\"{0}\" y1=\"{1:0.#}\" x2=\"{2}\" y2=\"{3:0.#}\" stroke=\"#e1e7ee\"/>", left, y, left + width, y));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "<text x=\"8\" y=\"{0:0.#}\" font-size=\"11\" fill=\"#667484\">{1}%/C</text>", y + 4, level));
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "<text x=\"{0}\" y=\"{1:0.#}\" font-size=\"11\" text-anchor=\"end\" fill=\"#667484\">{2}</text>", 972, y + 4, level));
            }
            DrawSvgSeries(sb, points.Select(p => p.TemperatureC.HasValue ? (double?)p.TemperatureC.Value : null).ToList(), left, top, width, height, "#2d7d5c", 0, 100);
            // Hours are shifted by the smallest value so the line shows growth since the first
            // sample. DefaultIfEmpty(0) keeps Min from throwing when no snapshot has hours.
            var minHours = points.Where(p => p.PowerOnHours.HasValue).Select(p => p.PowerOnHours.Value).DefaultIfEmpty(0).Min();
            DrawSvgSeries(sb, points.Select(p => p.PowerOnHours.HasValue ? (double?)(p.PowerOnHours.Value - minHours) : null).ToList(), left, top, width, height, "#295ba0", null, null);
            // The error sum is never null, so every snapshot adds a point to this line.
            DrawSvgSeries(sb, points.Select(p => (double?)ErrorSum(p)).ToList(), left, top, width, height, "#c44e3a", null, null);
            // Each historical snapshot is re-scored with the current settings.
            DrawSvgSeries(sb, points.Select(p => (double?)SmartRiskService.Evaluate(p, settings).Score).ToList(), left, top, width, height, "#8e55aa", 0, 100);
            if (points.Count > 0) {
                // The first and last CheckedAt dates label the x-axis ends, which relies on the
                // points being sorted oldest first.
                sb.AppendLine(string.Format("<text x=\"{0}\" y=\"{1}\" font-size=\"11\" fill=\"#667484\">{2}</text>", left, 248, Html(points.First().CheckedAt.ToString("yyyy-MM-dd"))));
                sb.AppendLine(string.Format("<text x=\"{0}\" y=\"{1}\" font-size=\"11\" text-anchor=\"end\" fill=\"#667484\">{2}</text>", left + width, 248, Html(points.Last().CheckedAt.ToString("yyyy-MM-dd"))));
            }
            sb.AppendLine("<text x=\"74\" y=\"18\" font-size=\"12\" fill=\"#2d7d5c\">Temp</text><text x=\"130\" y=\"18\" font-size=\"12\" fill=\"#295ba0\">Stunden</text><text x=\"214\" y=\"18\" font-size=\"12\" fill=\"#c44e3a\">Fehler</text><text x=\"274\" y=\"18\" font-size=\"12\" fill=\"#8e55aa\">Risiko</text>");
            sb.AppendLine("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// The x position comes from each value's index in the full list, nulls included, so gaps
        /// keep their spacing; the polyline still joins across them. For [10, null, 30] with left
        /// 74 and width 832, x is 74 and 906, and y is 216 for 10 (the minimum) and 30 for 30 (the
        /// maximum).
        /// </summary>
        private static void DrawSvgSeries(StringBuilder sb, List<double?> values, int left, int top, int plotWidth, int plotHeight, string color, double? forcedMin, double? forcedMax) {
            var vals = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
            if (vals.Count == 0) return;
            double min = forcedMin ?? vals.Min();
            double max = forcedMax ?? vals.Max();
            // A flat series would divide by zero, so the range is widened by one: all values 5
            // give a 5–6 range, drawn along the bottom edge.
            if (Math.Abs(max - min) < 0.001) max = min + 1;
            var points = new StringBuilder();
            for (int i = 0; i < values.Count; i++) {
                var v = values[i];
                if (!v.HasValue) continue;
                // A single value is drawn centred horizontally.
                double x = values.Count == 1 ? left + plotWidth / 2.0 : left + (plotWidth * i) / (double)(values.Count - 1);
                // Clamping keeps values outside a forced range on the border, so 110 °C on the
                // 0–100 scale is drawn at the top.
                double y = top + plotHeight - (plotHeight * Compat.Clamp((v.Value - min) / (max - min), 0, 1));
                if (points.Length > 0) points.Append(' ');
                // Invariant culture keeps a dot as the decimal separator. A comma, as in German
                // formatting, would break the points list.
                points.Append(x.ToString("0.##", CultureInfo.InvariantCulture)).Append(',').Append(y.ToString("0.##", CultureInfo.InvariantCulture));
            }
            if (points.Length > 0) sb.AppendLine(string.Format("<polyline points=\"{0}\" fill=\"none\" stroke=\"{1}\" stroke-width=\"2.2\"/>", points, color));
        }

        /// <summary>
        /// Missing counters count as zero, so snapshots with only some counters still get a sum of
        /// the ones present.
        /// </summary>
        private static long ErrorSum(SmartDeviceSnapshot snapshot) {
            return (snapshot.ReallocatedSectors ?? 0) + (snapshot.PendingSectors ?? 0) + (snapshot.UncorrectableSectors ?? 0) + (snapshot.CrcErrors ?? 0) + (snapshot.MediaErrors ?? 0);
        }

        /// <summary>
        /// A null value encodes as an empty string.
        /// </summary>
        private static string Html(string value) {
            return System.Net.WebUtility.HtmlEncode(value ?? "");
        }

        private void ShowSmartDetails() {
            try {
                if (ActivateExisting(smartDetailsForm)) return;
                var history = SmartReportService.ReadHistory();
                // Passes a copy of the current device list and an empty record sequence when no
                // scan result exists yet.
                smartDetailsForm = new SmartDetailsForm(currentSmartDevices.ToList(), history, smartctlMissing, smartAccessDenied, settings, logger, currentResult?.Records ?? Enumerable.Empty<PartitionRecord>());
                smartDetailsForm.FormClosed += (_, _) => smartDetailsForm = null;
                smartDetailsForm.Show(this);
                smartDetailsForm.Activate();
            } catch (Exception ex) {
                logger.Error("smart details failed", ex);
                MessageBox.Show(ex.Message, Tr("SmartDetails"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The dialog is modal. A recheck runs only when the dialog reports a change, and
        /// exceptions from that awaited check reach this catch.
        /// </summary>
        private async void ShowExternalProfiles() {
            try {
                using (var form = new ExternalProfilesForm(settings, logger, currentResult?.Records ?? Enumerable.Empty<PartitionRecord>())) {
                    form.ShowDialog(this);
                    if (form.Changed) await RunCheckAsync(true);
                }
            } catch (Exception ex) {
                logger.Error("external profiles failed", ex);
                MessageBox.Show(ex.Message, Tr("ExternalProfiles"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowExternalTopology() {
            try {
                if (ActivateExisting(externalTopologyForm)) return;
                externalTopologyForm = new ExternalTopologyForm(settings, logger, currentResult?.Records ?? Enumerable.Empty<PartitionRecord>(), currentSmartDevices);
                externalTopologyForm.FormClosed += (_, _) => externalTopologyForm = null;
                externalTopologyForm.Show(this);
                externalTopologyForm.Activate();
            } catch (Exception ex) {
                logger.Error("external topology failed", ex);
                MessageBox.Show(ex.Message, Tr("ExternalTopology"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowSmartDiagnostics() {
            try {
                if (ActivateExisting(smartDiagnosticsForm)) return;
                smartDiagnosticsForm = new SmartDiagnosticsForm(SmartReportService.ReadDiagnostics(), settings, logger);
                smartDiagnosticsForm.FormClosed += (_, _) => smartDiagnosticsForm = null;
                smartDiagnosticsForm.Show(this);
                smartDiagnosticsForm.Activate();
            } catch (Exception ex) {
                logger.Error("smart diagnostics failed", ex);
                MessageBox.Show(ex.Message, Tr("SmartDiagnostics"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowWarningSummary() {
            try {
                if (ActivateExisting(warningSummaryForm)) return;
                // The summary window gets callbacks so it can open the profiles and topology
                // windows itself. currentResult may still be null here.
                warningSummaryForm = new WarningSummaryForm(currentResult, settings, logger, () => ShowExternalProfiles(), () => ShowExternalTopology());
                warningSummaryForm.FormClosed += (_, _) => warningSummaryForm = null;
                warningSummaryForm.Show(this);
                warningSummaryForm.Activate();
            } catch (Exception ex) {
                logger.Error("warning summary failed", ex);
                MessageBox.Show(ex.Message, Tr("WarningSummary"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async void ConfigureSmartThresholds() {
            try {
                using (var form = new SmartThresholdsForm(settings)) {
                    // Cancelling leaves the settings unsaved and runs no check.
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    // Settings are normalized before saving, so the stored file holds the adjusted
                    // values. The tray checks refresh before the new check runs.
                    settings.Normalize();
                    SettingsStore.Save(settings, logger, "smart-thresholds");
                    RefreshTrayChecks();
                    await RunCheckAsync(true);
                }
            } catch (Exception ex) {
                logger.Error("smart thresholds failed", ex);
                MessageBox.Show(ex.Message, Tr("SmartThresholds"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CreateMonthlyReport(bool showMessage) {
            MonthlyReportService.WriteCurrentMonth(settings, logger);
            if (showMessage) {
                // The path is rebuilt from the current month rather than returned by the service.
                // It is opened only if the file exists.
                var path = Path.Combine(RuntimePaths.Reports, string.Format("Festplattenwarner-Monatsbericht-{0:yyyy-MM}.html", DateTime.Now));
                MessageBox.Show(path, Tr("MonthlyReport"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (File.Exists(path)) OpenFile(path);
            }
        }

        private void UpdateTrayIcon() {
            var oldIcon = notifyIcon.Icon;
            notifyIcon.Icon = TrayIconFactory.Create(currentResult, settings.Active);
            // The old icon is disposed only after the new one is assigned, so the tray never
            // points at a disposed icon.
            if (oldIcon != null) oldIcon.Dispose();
            var warnings = currentResult?.Warnings.Count ?? 0;
            var worst = (currentResult?.Records.Where(r => !r.IsExcludedFromCalculations).ToList() ?? new List<PartitionRecord>());
            // The tooltip uses the highest used percentage among records not excluded from
            // calculations, or 0 when there are none.
            var maxPercent = worst.Count > 0 ? worst.Max(r => r.UsedPercent) : 0;
            notifyIcon.Text = TrimTrayText(warnings > 0 ? string.Format("Festplattenwarner: {0:N0} {1}", warnings, Tr("Warnings")) : string.Format("Festplattenwarner: OK, {0} {1:N1}%", Tr("UsedPct"), maxPercent));
            RefreshTrayChecks();
        }

        /// <summary>
        /// Replaces line breaks with spaces and caps the text at 120 characters: 119 characters
        /// plus an ellipsis.
        /// </summary>
        private static string TrimTrayText(string text) {
            text = text.Replace("\r", " ").Replace("\n", " ").Trim();
            return text.Length <= 120 ? text : text.Substring(0, 119) + "…";
        }
    }
}
