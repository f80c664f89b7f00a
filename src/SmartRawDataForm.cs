/*
 * Shows one drive's SMART snapshot as read-only plain text in a window, with German or English
 * captions. The constructor lays out a two-row table with the text box above a button strip, and
 * fills the text once from BuildText, so the window never refreshes while open. BuildText lists
 * the summary fields first, then the raw health and raw attribute text unchanged. Copy puts the
 * whole text on the clipboard.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class SmartRawDataForm : Form
    {
        private readonly TextBox textBox = new TextBox();

        public SmartRawDataForm(string language, string driveName, SmartDeviceSnapshot device)
        {
            // Only "de", in any letter case, selects German, and every other code, including an
            // empty one, gives English. Language must not be null, since Equals is called on it.
            bool de = language.Equals("de", StringComparison.OrdinalIgnoreCase);
            Text = de ? "HDSentinel-Rohdaten" : "HDSentinel raw data";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(760, 520);
            Size = new Size(960, 680);
            Font = new Font("Segoe UI", 9F);

            // Row 0 is a 100 percent row, so it takes all the height left after row 1's fixed 42
            // pixels, which hold the 30-pixel buttons plus their margins.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(10) };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            Controls.Add(root);

            textBox.Dock = DockStyle.Fill;
            textBox.Multiline = true;
            textBox.ScrollBars = ScrollBars.Both;
            // With wrapping off and both scroll bars on, each line of the raw blocks stays on one
            // row and wide lines scroll sideways.
            textBox.WordWrap = false;
            textBox.ReadOnly = true;
            textBox.Font = new Font("Consolas", 9F);
            textBox.Text = BuildText(driveName, device);
            root.Controls.Add(textBox, 0, 0);

            // Right-to-left flow puts the first added button at the right edge, so Close sits
            // rightmost and Copy to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            root.Controls.Add(buttons, 0, 1);

            // Close closes the form, shown modeless as it is, and Enter triggers it through
            // AcceptButton.
            Button close = new Button { Text = de ? "Schließen" : "Close", Width = 110, Height = 30 };
            close.Click += (_, __) => Close();
            buttons.Controls.Add(close);

            Button copy = new Button { Text = de ? "Kopieren" : "Copy", Width = 110, Height = 30 };
            // This copies the whole text, whatever part of it is selected.
            copy.Click += (_, __) => Clipboard.SetText(textBox.Text);
            buttons.Controls.Add(copy);
            AcceptButton = close;
        }

        /// <summary>
        /// A null value shows as an empty text after its label, because string concatenation treats
        /// null as empty. A null device throws on its first member access.
        /// </summary>
        private static string BuildText(string driveName, SmartDeviceSnapshot device)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(driveName);
            sb.AppendLine(device.DeviceSpec);
            sb.AppendLine("ID: " + device.SourceId);
            sb.AppendLine("Disk #: " + device.PhysicalDriveIndex);
            sb.AppendLine("Interface: " + device.Interface);
            sb.AppendLine("Port/Enclosure: " + device.Enclosure);
            sb.AppendLine("Health: " + device.HealthStatus);
            sb.AppendLine("Temperature C: " + device.TemperatureC);
            sb.AppendLine("Power-on hours: " + device.PowerOnHours);
            sb.AppendLine("Power cycles: " + device.PowerCycleCount);
            sb.AppendLine();
            sb.AppendLine("== Raw Health ==");
            sb.AppendLine(device.RawHealth);
            sb.AppendLine();
            sb.AppendLine("== Raw Attributes ==");
            sb.AppendLine(device.RawAttributes);
            return sb.ToString();
        }
    }
}
