/*
 * Shows a small, always-on-top popup near the tray with the drive chart, a summary header and an
 * optional SMART line. ShowNearTray sizes the popup from the number of records and fills the chart
 * and labels. It then places the popup in the bottom-right corner of the working area on the
 * screen under the cursor, and shows and focuses it. The window hides when it loses focus and
 * hides instead of closing on a user close, so one instance is reused. Scale-mode changes from the
 * chart are passed on through ScaleModeChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class MiniChartForm : Form
    {
        public event Action<string> ScaleModeChanged;
        private readonly ChartPanel chart = new ChartPanel();
        private readonly Label header = new Label();
        private readonly Label smartLine = new Label();
        public MiniChartForm()
        {
            Text = "Festplattenwarner Mini"; FormBorderStyle = FormBorderStyle.FixedSingle; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual; Size = new Size(460, 240); BackColor = Color.White;
            header.Dock = DockStyle.Top; header.Height = 30; header.TextAlign = ContentAlignment.MiddleLeft; header.Padding = new Padding(10, 0, 0, 0); header.Font = new Font("Segoe UI", 9F, FontStyle.Bold); header.ForeColor = Color.FromArgb(35, 43, 53); Controls.Add(header);
            smartLine.Dock = DockStyle.Top; smartLine.Height = 22; smartLine.TextAlign = ContentAlignment.MiddleLeft; smartLine.Padding = new Padding(10, 0, 0, 0); smartLine.Font = new Font("Segoe UI", 8F); smartLine.ForeColor = Color.FromArgb(82, 93, 106); Controls.Add(smartLine);
            chart.Dock = DockStyle.Fill; chart.ShowScaleButtons = false;
            // The subscriber check runs at the moment of raising, so handlers attached after
            // construction still receive the chart's mode.
            chart.ScaleModeChanged += mode => { if (ScaleModeChanged != null) ScaleModeChanged(mode); };
            Controls.Add(chart);
            // Docking runs from the last control to the first: header on top, then the SMART line,
            // and the chart fills the rest.
            chart.BringToFront(); header.SendToBack();
            // Clicking anywhere else hides the popup, so it behaves like a tray flyout.
            Deactivate += delegate { Hide(); };
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; } base.OnFormClosing(e); }
        public void ShowNearTray(ScanResult result, AppSettings settings, IReadOnlyList<SmartDeviceSnapshot> smartDevices = null, string smartProvider = "")
        {
            var bounds = Screen.FromPoint(Cursor.Position).WorkingArea;
            int recordCount = result == null ? 0 : result.Records.Count;
            // Allows 22 px per record plus 84 px for header and chrome. Five records give 194,
            // which the clamp raises to 240. The height is capped at the working area minus 24 px.
            int needed = recordCount > 0 ? recordCount * 22 + 84 : 240;
            int maxHeight = Math.Max(240, bounds.Height - 24);
            // The width is clamped to 420–500 px. On a narrow screen it stays at 420 even if that
            // exceeds the screen.
            int miniWidth = Math.Min(500, Math.Max(420, bounds.Width - 24));
            Size = new Size(miniWidth, Compat.Clamp(needed, 240, maxHeight));
            chart.SetData(result, settings);
            int warningCount = result == null ? 0 : result.Warnings.Count;
            // Converts bytes to GiB using binary units and rounds to two places.
            double recycleGb = result == null ? 0 : Math.Round(result.TotalRecycleBinBytes / 1024d / 1024d / 1024d, 2);
            header.Text = warningCount > 0 ? string.Format("{0} {1} | {2} {3:N2} GB", warningCount, I18n.T(settings, "Warnings"), I18n.T(settings, "RecycleBin"), recycleGb) : string.Format("{0} | {1} {2:N2} GB", I18n.T(settings, "EverythingOk"), I18n.T(settings, "RecycleBin"), recycleGb);
            if (smartDevices == null) smartDevices = Array.Empty<SmartDeviceSnapshot>();
            if (smartDevices.Count == 0)
            {
                smartLine.Text = "";
                smartLine.Visible = false;
            }
            else
            {
                string provider = string.IsNullOrWhiteSpace(smartProvider) ? "SMART" : smartProvider.Replace("Hard Disk Sentinel", "HDSentinel");
                // DefaultIfEmpty makes the maximum 0 when no device reports a temperature, instead
                // of throwing. The health minimum below does the same, showing 0 % when nothing is
                // parseable.
                int maxTemp = smartDevices.Where(delegate(SmartDeviceSnapshot x) { return x.TemperatureC.HasValue; }).Select(delegate(SmartDeviceSnapshot x) { return x.TemperatureC.Value; }).DefaultIfEmpty().Max();
                int minHealth = smartDevices.Select(delegate(SmartDeviceSnapshot x) { return HealthPercent(x.HealthStatus); }).Where(delegate(int? x) { return x.HasValue; }).Select(delegate(int? x) { return x.Value; }).DefaultIfEmpty().Min();
                smartLine.Text = string.Format("{0}: {1} | Health min {2:N0}% | Temp max {3:N0} C", provider, smartDevices.Count, minHealth, maxTemp);
                smartLine.Visible = true;
            }
            // Leaves a 12 px gap to the right and bottom edges of the working area, so the popup
            // sits above the taskbar.
            Location = new Point(bounds.Right - Width - 12, bounds.Bottom - Height - 12);
            Show();
            Activate();
        }
        private static int? HealthPercent(string value)
        {
            // Takes the first digits followed by an optional space and a percent sign, so "Good
            // (97 %)" gives 97. No match, or digits too large for int, returns null.
            var match = Regex.Match(value ?? "", @"(\d+)\s*%");
            int parsed;
            return match.Success && int.TryParse(match.Groups[1].Value, out parsed) ? parsed : default(int?);
        }
    }
}
