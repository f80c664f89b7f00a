using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// Asks which SMART device belongs to a partition, listing the devices in the order of the
    /// grid menu's SMART mapping entries. The caller saves the choice itself; this dialog writes
    /// nothing.
    /// </summary>
    internal sealed class SmartMappingDialog : Form
    {
        private readonly ListBox list = new ListBox();
        private readonly List<SmartDeviceSnapshot> devices;

        public SmartMappingDialog(string language, PartitionRecord record, IEnumerable<SmartDeviceSnapshot> devices)
        {
            this.devices = devices.OrderBy(d => d.PhysicalDriveIndex ?? int.MaxValue).ThenBy(d => d.DeviceSpec, StringComparer.OrdinalIgnoreCase).ToList();
            Text = I18n.T(language, "SmartMapping");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 300);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(244, 247, 250);

            Controls.Add(new Label { Text = string.Format(I18n.T(language, "SelectSmartDevice"), record.DisplayName), Location = new Point(16, 14), Size = new Size(528, 22), ForeColor = Color.FromArgb(35, 43, 53) });
            list.Location = new Point(16, 40);
            list.Size = new Size(528, 200);
            list.Items.AddRange(this.devices.Select(MainForm.SmartDeviceMenuText).Cast<object>().ToArray());
            Controls.Add(list);

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(356, 256), Size = new Size(92, 30), Enabled = false };
            var cancel = new Button { Text = (language ?? "").Equals("de", StringComparison.OrdinalIgnoreCase) ? "Abbrechen" : "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(452, 256), Size = new Size(92, 30) };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            // OK is only possible with a selection.
            list.SelectedIndexChanged += (_, __) => ok.Enabled = list.SelectedIndex >= 0;
            list.DoubleClick += (_, __) =>
            {
                if (list.SelectedIndex >= 0) DialogResult = DialogResult.OK;
            };
            // The device on the partition's own disk is preselected when there is one.
            list.SelectedIndex = this.devices.FindIndex(d => d.PhysicalDriveIndex.HasValue && d.PhysicalDriveIndex == record.PhysicalDriveIndex);
        }

        public SmartDeviceSnapshot SelectedDevice => list.SelectedIndex >= 0 ? devices[list.SelectedIndex] : null;
    }
}
