/*
 * Provides the main form's helper members. CreateErrorReport zips whichever runtime files exist
 * into the reports folder, opens a mail draft that names the zip and shows where it was saved. The
 * remaining helpers build tooltipped buttons, check boxes and labels, open folders and files
 * through the shell, bring an existing window back to the front, format byte counts and shorten
 * long paths. It also defines the check-interval choices and small immutable value holders. The
 * controls share the form's `tips` tooltip component, and the interval label falls back to
 * `settings`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Nothing is written unless the user confirms with OK. Any exception in the steps below is
        /// logged and reported with one generic message, so a failed mail launch also shows as a
        /// failed report.
        /// </summary>
        private void CreateErrorReport()
        {
            if (MessageBox.Show(Tr("ErrorReportPrompt"), Tr("ReportIssue"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            try
            {
                RuntimePaths.Ensure();
                // The file name carries the local time down to the second in the form
                // yyyyMMdd-HHmmss, which keeps successive reports apart.
                string zipPath = Path.Combine(RuntimePaths.Reports, "Festplattenwarner-Fehlerbericht-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
                using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // Each runtime file gets an entry only if it exists, so a missing history or
                    // log file leaves the archive without that entry and the report still
                    // succeeds.
                    AddZipFile(zip, RuntimePaths.SettingsJson, "settings.json");
                    AddZipFile(zip, RuntimePaths.RegistrySnapshotJson, "registry-settings.json");
                    AddZipFile(zip, RuntimePaths.HistoryJsonl, "drive-history.jsonl");
                    AddZipFile(zip, RuntimePaths.LogFile, "Festplattenwarner.log");
                    AddZipFile(zip, RuntimePaths.RuntimeStatusJson, "runtime-status.json");
                }
                // Written after the archive is closed, so the zip it names is complete and can be
                // attached while the message below is still shown.
                File.WriteAllText(Path.Combine(RuntimePaths.Reports, "last-report-path.txt"), zipPath);
                // The body goes into a mailto URI, so it is percent-escaped. The zip path is only
                // quoted in the text; nothing is attached.
                string body = Uri.EscapeDataString(string.Format(Tr("ErrorReportMailBody"), zipPath));
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mailto:Festplattenwarner@support.example?subject=Festplattenwarner Fehlerbericht&body=" + body) { UseShellExecute = true });
                MessageBox.Show(string.Format(Tr("ErrorReportCreated"), zipPath), Tr("ReportIssue"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { logger.Error("error report failed", ex); MessageBox.Show(Tr("ErrorReportFailed"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        /// <summary>
        /// Compresses the file at Optimal level under the given entry name. A path that does not
        /// exist is skipped without an error.
        /// </summary>
        private static void AddZipFile(System.IO.Compression.ZipArchive archive, string path, string entryName)
        { if (File.Exists(path)) System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, path, entryName, System.IO.Compression.CompressionLevel.Optimal); }

        private Button BuildButton(string text, string tip, EventHandler handler)
        {
            // The width is the measured text plus 16 px of padding, with a minimum of 54. A label
            // measuring 30 px gets 54, and one measuring 70 px gets 86.
            int width = Math.Max(54, TextRenderer.MeasureText(text, Font).Width + 16);
            var b = new RoundedButton { Text = text, Width = width, Height = 28, Padding = new Padding(2, 0, 2, 0), Margin = new Padding(2, 4, 0, 4), BackColor = Color.FromArgb(232, 238, 244), FlatStyle = FlatStyle.Flat };
            b.FlatAppearance.BorderColor = Color.FromArgb(190, 199, 210);
            b.FlatAppearance.BorderSize = 1;
            b.Click += handler;
            tips.SetToolTip(b, tip);
            return b;
        }
        private CheckBox AddCheck(Control parent, string text, int y, string tip)
        {
            // The x position and the 260x22 size are fixed, and the caller passes y, so stacking
            // rows is up to the caller.
            var c = new CheckBox { Text = text, Location = new Point(8, y), Size = new Size(260, 22) };
            parent.Controls.Add(c);
            tips.SetToolTip(c, tip);
            return c;
        }
        private static void AddLabel(Control parent, string text, int y)
        {
            parent.Controls.Add(new Label { Text = text, Location = new Point(8, y), Size = new Size(260, 18), ForeColor = Color.FromArgb(82, 93, 106) });
        }

        private static void OpenFolder(string path)
        {
            // Creating the directory first means the shell open never targets a missing folder.
            // OpenExistingFolder does nothing in that case instead, and OpenFile does no check at
            // all.
            Directory.CreateDirectory(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        private static void OpenExistingFolder(string path) { if (Directory.Exists(path)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        private static void OpenFile(string path) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }

        private static bool ActivateExisting(Form form)
        {
            // Returns false for a null or disposed form so the caller knows it must build a new
            // one. Otherwise the form is shown, un-minimized and focused.
            if (form == null || form.IsDisposed) return false;
            if (!form.Visible) form.Show();
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Activate();
            return true;
        }

        private static string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double value = Math.Max(0, bytes);
            int index = 0;
            // Divides by 1024 until the value drops below 1024 or TB is reached. Negative input
            // counts as 0. For example, 1536 gives 1.5 KB, and 500 gives "500 B" because whole
            // bytes use N0. The decimal separator follows the current culture.
            while (value >= 1024 && index < suffix.Length - 1) { value /= 1024; index++; }
            return value.ToString(index == 0 ? "N0" : "N1", CultureInfo.CurrentCulture) + " " + suffix[index];
        }

        private static string CompactPath(string path, int maxLength)
        {
            path = (path ?? "").Trim();
            if (path.Length <= maxLength) return path;
            // Below 12 characters there is no room for an ellipsis with useful ends, so the path
            // is simply cut.
            if (maxLength < 12) return path.Substring(0, maxLength);
            // With maxLength 20, left = 8 and right = 9, and 8 + 3 + 9 = 20. The ends keep the
            // drive or root and the file name.
            int left = Math.Max(4, maxLength / 2 - 2);
            int right = Math.Max(4, maxLength - left - 3);
            return path.Substring(0, left) + "..." + path.Substring(path.Length - right);
        }

        private static string DriveDisplayName(PartitionRecord record) { return record.DisplayName; }

        private string SelectedIntervalLabel()
        {
            var selected = intervalCombo.SelectedItem as IntervalOption;
            // Falls back to the stored minutes when the combo has no selection, for example when
            // the saved value is not in the list.
            if (selected == null) return string.Format("{0} Minuten", settings.CheckIntervalMinutes);
            return selected.Label;
        }

        private static List<IntervalOption> IntervalOptions()
        {
            // Values are in minutes. The month entry is 30 days, since 43200 = 30 × 1440.
            return new List<IntervalOption>
            {
                new IntervalOption("1 Stunde", 60),
                new IntervalOption("2 Stunden", 120),
                new IntervalOption("3 Stunden", 180),
                new IntervalOption("6 Stunden", 360),
                new IntervalOption("12 Stunden", 720),
                new IntervalOption("1 Tag", 1440),
                new IntervalOption("2 Tage", 2880),
                new IntervalOption("3 Tage", 4320),
                new IntervalOption("1 Woche", 10080),
                new IntervalOption("2 Wochen", 20160),
                new IntervalOption("1 Monat", 43200)
            };
        }

        private sealed class IntervalOption
        {
            public IntervalOption(string label, int minutes) { Label = label; Minutes = minutes; }
            public string Label { get; }
            public int Minutes { get; }
            /// <summary>
            /// The combo box displays items through ToString, so this makes the list show the
            /// label.
            /// </summary>
            public override string ToString() { return Label; }
        }

        private sealed class ForecastInfo
        {
            /// <summary>
            /// The value set here is fixed at construction; every property is get-only.
            /// </summary>
            public ForecastInfo(string text, string tooltip, double sortDays)
            {
                Text = text;
                Tooltip = tooltip;
                SortDays = sortDays;
            }
            public string Text { get; }
            public string Tooltip { get; }
            public double SortDays { get; }
        }

        private sealed class MappingConfidence
        {
            public MappingConfidence(string text, string tooltip)
            {
                Text = text;
                Tooltip = tooltip;
            }
            public string Text { get; }
            public string Tooltip { get; }
        }

        private sealed class TemperaturePoint
        {
            public TemperaturePoint(DateTime checkedAt, int temperatureC) { CheckedAt = checkedAt; TemperatureC = temperatureC; }
            public DateTime CheckedAt { get; }
            public int TemperatureC { get; }
        }
    }
}
