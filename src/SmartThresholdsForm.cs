/*
 * Modal dialog for editing eight SMART warning limits in the AppSettings object passed in. The
 * constructor lays out one labelled NumericUpDown per limit through AddNumber, which registers
 * each box in a dictionary under a short key. OK or Enter runs ApplyToSettings, which reads each
 * box back through V into that same settings instance and then calls Normalize. Cancel or Escape
 * closes without writing anything, so the settings change only through OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class SmartThresholdsForm : Form
    {
        private readonly AppSettings settings;
        private readonly string language;
        private readonly Dictionary<string, NumericUpDown> boxes = new Dictionary<string, NumericUpDown>();
        private readonly ToolTip tips = new ToolTip();

        public SmartThresholdsForm(AppSettings settings)
        {
            this.settings = settings;
            // Any language other than "en" (case-insensitive), such as "fr", falls back to German,
            // and the later texts test only for "de".
            language = settings.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            Text = I18n.T(language, "SmartThresholds");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 430);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(244, 247, 250);

            var title = new Label
            {
                Text = I18n.T(language, "SmartThresholds"),
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.FromArgb(35, 43, 53),
                Location = new Point(18, 16),
                Size = new Size(460, 28)
            };
            Controls.Add(title);

            var hint = new Label
            {
                Text = language == "de"
                    ? "Diese Grenzwerte werden für SMART-Warnungen genutzt, wenn smartctl Daten liefert. Wert 0 deaktiviert Zählerwarnungen."
                    : "These thresholds are used for SMART warnings when smartctl returns data. Value 0 disables counter warnings.",
                Location = new Point(18, 52),
                Size = new Size(470, 42),
                ForeColor = Color.FromArgb(82, 93, 106)
            };
            Controls.Add(hint);

            // Rows are placed 36 pixels apart starting at 104, so the eighth row starts at 356.
            int y = 104;
            // These keys must match the ones read in ApplyToSettings. The min and max arguments
            // bound what the user can enter, e.g. 35 to 90 for temperature.
            AddNumber("Temp", I18n.T(language, "SmartTempThreshold"), settings.SmartTemperatureWarningC, 35, 90, y, language == "de" ? "Temperaturwarnung ab diesem Celsius-Wert." : "Temperature warning from this Celsius value."); y += 36;
            AddNumber("Pending", I18n.T(language, "SmartPendingThreshold"), settings.SmartPendingSectorWarning, 0, 1000000, y, language == "de" ? "Pending-Sektoren sind kritisch, wenn sie nicht wieder verschwinden." : "Pending sectors are critical if they do not disappear again."); y += 36;
            AddNumber("Uncorrectable", I18n.T(language, "SmartUncorrectableThreshold"), settings.SmartUncorrectableWarning, 0, 1000000, y, language == "de" ? "Nicht korrigierbare Sektoren oder Fehler." : "Uncorrectable sectors or errors."); y += 36;
            AddNumber("Crc", I18n.T(language, "SmartCrcThreshold"), settings.SmartCrcErrorWarning, 0, 1000000, y, language == "de" ? "CRC-Fehler deuten oft auf Kabel, Adapter oder Controller hin." : "CRC errors often point to cable, adapter or controller issues."); y += 36;
            AddNumber("Wear", I18n.T(language, "SmartWearThreshold"), settings.SmartWearWarningPercent, 1, 100, y, language == "de" ? "SSD-Verschleiss in Prozent, soweit gemeldet." : "SSD wear percentage if reported."); y += 36;
            AddNumber("Spare", I18n.T(language, "SmartSpareThreshold"), settings.SmartAvailableSpareWarningPercent, 0, 100, y, language == "de" ? "NVMe Available Spare. Niedrige Werte warnen." : "NVMe available spare. Low values warn."); y += 36;
            AddNumber("Media", I18n.T(language, "SmartMediaThreshold"), settings.SmartMediaErrorWarning, 0, 1000000, y, language == "de" ? "NVMe Media/Data-Integrity-Fehler." : "NVMe media/data integrity errors."); y += 36;
            AddNumber("Reallocated", I18n.T(language, "SmartReallocatedThreshold"), settings.SmartReallocatedWarning, 0, 1000000, y, language == "de" ? "Neu zugewiesene Sektoren. 0 deaktiviert diese Warnung." : "Reallocated sectors. 0 disables this warning.");

            var ok = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(288, 380),
                Size = new Size(92, 30),
                BackColor = Color.FromArgb(232, 238, 244),
                FlatStyle = FlatStyle.Flat
            };
            ok.FlatAppearance.BorderColor = Color.FromArgb(190, 199, 210);
            // The handler runs before the button's DialogResult ends ShowDialog, so the settings
            // are written by the time OK is returned. Because this button is the AcceptButton,
            // pressing Enter applies the values too.
            ok.Click += delegate { ApplyToSettings(); };
            Controls.Add(ok);

            var cancel = new Button
            {
                Text = language == "de" ? "Abbrechen" : "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(388, 380),
                Size = new Size(92, 30),
                BackColor = Color.FromArgb(232, 238, 244),
                FlatStyle = FlatStyle.Flat
            };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(190, 199, 210);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Adds one label and spin box at height y and attaches the same tooltip to both, so
        /// hovering over either one shows it.
        /// </summary>
        private void AddNumber(string key, string label, int value, int min, int max, int y, string tip)
        {
            var lbl = new Label
            {
                Text = label,
                Location = new Point(24, y + 4),
                Size = new Size(315, 24),
                ForeColor = Color.FromArgb(35, 43, 53),
                TextAlign = ContentAlignment.TopLeft
            };
            Controls.Add(lbl);

            // The stored value is clamped into min..max before assignment, because NumericUpDown
            // throws on a Value outside its range. For example, a saved temperature of 120 shows
            // as 90 and is written back as 90 on OK.
            var box = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Min(Math.Max(value, min), max),
                Location = new Point(348, y),
                Size = new Size(118, 26),
                TextAlign = HorizontalAlignment.Right
            };
            Controls.Add(box);
            // Indexer assignment replaces an earlier box with the same key instead of throwing.
            boxes[key] = box;
            tips.SetToolTip(lbl, tip);
            tips.SetToolTip(box, tip);
        }

        /// <summary>
        /// Overwrites all eight limits from the boxes, then calls settings.Normalize on the result.
        /// </summary>
        private void ApplyToSettings()
        {
            settings.SmartTemperatureWarningC = V("Temp");
            settings.SmartPendingSectorWarning = V("Pending");
            settings.SmartUncorrectableWarning = V("Uncorrectable");
            settings.SmartCrcErrorWarning = V("Crc");
            settings.SmartWearWarningPercent = V("Wear");
            settings.SmartAvailableSpareWarningPercent = V("Spare");
            settings.SmartMediaErrorWarning = V("Media");
            settings.SmartReallocatedWarning = V("Reallocated");
            settings.Normalize();
        }

        /// <summary>
        /// Converts the box value to int. A key that was never added through AddNumber returns 0
        /// rather than throwing.
        /// </summary>
        private int V(string key)
        {
            NumericUpDown box;
            return boxes.TryGetValue(key, out box) ? (int)box.Value : 0;
        }
    }
}
