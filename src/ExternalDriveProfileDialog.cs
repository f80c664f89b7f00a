/*
 * Shows a modal dialog for editing the per-drive settings of one external drive. The drive can
 * come from a current partition record or from a stored known drive. Each public constructor works
 * out a profile key, a target description, a default name and the stored profile, then passes them
 * to the private constructor, which builds a two-column table of controls. Controls take their
 * values from the profile, or from the global settings when there is no profile. The dialog saves
 * nothing itself: after an OK result, the caller reads the public properties, which convert
 * control values into the types the settings use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class ExternalDriveProfileDialog : Form
    {
        private readonly TextBox nameBox = new TextBox();
        private readonly CheckBox customSpaceBox = new CheckBox();
        private readonly NumericUpDown minGbBox = new NumericUpDown();
        private readonly NumericUpDown minPercentBox = new NumericUpDown();
        private readonly CheckBox customTempBox = new CheckBox();
        private readonly NumericUpDown tempBox = new NumericUpDown();
        private readonly CheckBox backupBox = new CheckBox();
        private readonly NumericUpDown missingDaysBox = new NumericUpDown();
        private readonly ComboBox backupScheduleBox = new ComboBox();
        /// <summary>
        /// Holds only "en" or "de", set once in the constructor and used for every label lookup.
        /// </summary>
        private readonly string language;

        /// <summary>
        /// The target text joins the record's display name and physical port with " | ", and the
        /// record's display label is the default name.
        /// </summary>
        public ExternalDriveProfileDialog(AppSettings settings, PartitionRecord record)
            : this(settings, AppSettings.ExternalProfileKey(record), record.DisplayName + " | " + record.PhysicalPort, record.DisplayLabel, settings.GetExternalProfile(record))
        {
        }

        /// <summary>
        /// The target text comes from DriveLabel, and the drive letter is the default name.
        /// </summary>
        public ExternalDriveProfileDialog(AppSettings settings, KnownExternalDrive drive)
            : this(settings, AppSettings.ExternalProfileKey(drive), DriveLabel(drive), drive.Drive, settings.GetExternalProfile(drive))
        {
        }

        private ExternalDriveProfileDialog(AppSettings settings, string profileKey, string targetText, string defaultName, ExternalDriveProfile profile)
        {
            // Any language other than "en" (matched case-insensitively), including an empty one,
            // falls back to German.
            language = settings.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            Text = I18n.T(language, "ExternalProfile");
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(560, 480);
            Size = new Size(640, 520);
            Font = new Font("Segoe UI", 9.0f);
            BackColor = Color.FromArgb(244, 247, 250);

            // Controls go into rows 0 to 7 and row 9, with labels or checkboxes in the fixed-width
            // first column and editors in the stretching second column.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 10, Padding = new Padding(16) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(root);

            AddLabel(root, I18n.T(language, "ExternalProfileDrive"), 0);
            AddValue(root, targetText, 0);

            AddLabel(root, I18n.T(language, "ExternalProfileName"), 1);
            nameBox.Dock = DockStyle.Fill;
            // The stored display name is used only when it is non-empty, so a blank saved name
            // shows the default name again.
            nameBox.Text = profile != null && profile.DisplayName.Length > 0 ? profile.DisplayName : defaultName;
            root.Controls.Add(nameBox, 1, 1);

            customSpaceBox.Text = I18n.T(language, "ExternalProfileSpace");
            // With no profile, all three checkboxes start unchecked, but the number boxes still
            // show the global values.
            customSpaceBox.Checked = profile != null && profile.CustomSpaceThreshold;
            customSpaceBox.Dock = DockStyle.Fill;
            root.Controls.Add(customSpaceBox, 0, 2);
            FlowLayoutPanel spacePanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // Minimum and Maximum are set before Value because NumericUpDown throws
            // ArgumentOutOfRangeException for a Value outside its range, so stored values must lie
            // within 0–100000 GB and 0–100 percent.
            minGbBox.DecimalPlaces = 1;
            minGbBox.Minimum = 0;
            minGbBox.Maximum = 100000;
            minGbBox.Value = (decimal)(profile != null ? profile.MinFreeGB : settings.MinFreeGB);
            minGbBox.Width = 90;
            minPercentBox.DecimalPlaces = 1;
            minPercentBox.Minimum = 0;
            minPercentBox.Maximum = 100;
            minPercentBox.Value = (decimal)(profile != null ? profile.MinFreePercent : settings.MinFreePercent);
            minPercentBox.Width = 90;
            spacePanel.Controls.Add(minGbBox);
            spacePanel.Controls.Add(new Label { Text = "GB", Width = 32, TextAlign = ContentAlignment.MiddleLeft });
            spacePanel.Controls.Add(minPercentBox);
            spacePanel.Controls.Add(new Label { Text = "%", Width = 32, TextAlign = ContentAlignment.MiddleLeft });
            root.Controls.Add(spacePanel, 1, 2);

            customTempBox.Text = I18n.T(language, "ExternalProfileTemp");
            customTempBox.Checked = profile != null && profile.CustomTemperatureThreshold;
            customTempBox.Dock = DockStyle.Fill;
            root.Controls.Add(customTempBox, 0, 3);
            // The warning temperature is limited to 35–90 °C, and it defaults to the global SMART
            // warning temperature when no profile exists.
            tempBox.Minimum = 35;
            tempBox.Maximum = 90;
            tempBox.Value = profile != null ? profile.TemperatureWarningC : settings.SmartTemperatureWarningC;
            tempBox.Dock = DockStyle.Left;
            root.Controls.Add(tempBox, 1, 3);

            backupBox.Text = I18n.T(language, "ExternalBackupExpected");
            backupBox.Checked = profile != null && profile.BackupExpected;
            backupBox.Dock = DockStyle.Fill;
            root.Controls.Add(backupBox, 0, 4);
            FlowLayoutPanel backupPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            // The missing-backup warning accepts 1 to 365 days, so a stored value of 0 could not
            // be loaded here.
            missingDaysBox.Minimum = 1;
            missingDaysBox.Maximum = 365;
            missingDaysBox.Value = profile != null ? profile.MissingWarningDays : settings.ExternalBackupMissingDays;
            missingDaysBox.Width = 90;
            backupPanel.Controls.Add(missingDaysBox);
            backupPanel.Controls.Add(new Label { Text = I18n.T(language, "ExternalBackupDays"), Width = 180, TextAlign = ContentAlignment.MiddleLeft });
            root.Controls.Add(backupPanel, 1, 4);

            AddLabel(root, I18n.T(language, "ExternalBackupSchedule"), 5);
            backupScheduleBox.DropDownStyle = ComboBoxStyle.DropDownList;
            backupScheduleBox.Dock = DockStyle.Left;
            backupScheduleBox.Width = 220;
            // Items are added in a fixed order, and the first one, with the empty value, stands
            // for the day-count mode that the fallback in SelectBackupSchedule picks.
            foreach (BackupScheduleItem item in BackupScheduleItems(language))
            {
                backupScheduleBox.Items.Add(item);
            }
            // A missing profile or schedule becomes an empty string before normalization, so the
            // combo box always ends up with a selection.
            SelectBackupSchedule(profile?.BackupSchedule ?? "");
            root.Controls.Add(backupScheduleBox, 1, 5);
            // The handler is attached first and then run once, so the enabled state matches the
            // loaded checkbox. Without that call, the days and schedule editors would stay enabled
            // even when backup is unchecked.
            backupBox.CheckedChanged += delegate { UpdateBackupControlState(); };
            UpdateBackupControlState();

            AddLabel(root, I18n.T(language, "ExternalProfileKey"), 6);
            AddValue(root, profileKey, 6);

            Label hint = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(82, 93, 106), Text = I18n.T(language, "ExternalProfileHint") };
            root.SetColumnSpan(hint, 2);
            root.Controls.Add(hint, 0, 7);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            // Each button's DialogResult closes the modal dialog with that result, and
            // AcceptButton and CancelButton map Enter and Escape to them.
            Button ok = new Button { Text = "OK", Width = 100, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = language == "de" ? "Abbrechen" : "Cancel", Width = 100, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            root.SetColumnSpan(buttons, 2);
            root.Controls.Add(buttons, 0, 9);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Surrounding whitespace is trimmed, so an all-blank name comes back as an empty string.
        /// </summary>
        public string DisplayNameValue { get { return nameBox.Text.Trim(); } }
        public bool CustomSpaceThreshold { get { return customSpaceBox.Checked; } }
        /// <summary>
        /// The decimal is converted to double, and with one decimal place 12.34 typed in is held as
        /// 12.3.
        /// </summary>
        public double MinFreeGbValue { get { return (double)minGbBox.Value; } }
        public double MinFreePercentValue { get { return (double)minPercentBox.Value; } }
        public bool CustomTemperatureThreshold { get { return customTempBox.Checked; } }
        /// <summary>
        /// The cast is exact because this box has no decimal places, so its value is always a whole
        /// number from 35 to 90.
        /// </summary>
        public int TemperatureWarningCValue { get { return (int)tempBox.Value; } }
        public bool BackupExpected { get { return backupBox.Checked; } }
        public int MissingWarningDaysValue { get { return (int)missingDaysBox.Value; } }
        public string BackupScheduleValue
        {
            get
            {
                // Returns the internal value such as "weekly", not the shown label, or an empty
                // string if nothing is selected.
                BackupScheduleItem item = backupScheduleBox.SelectedItem as BackupScheduleItem;
                return item == null ? "" : item.Value;
            }
        }

        /// <summary>
        /// Only the enabled state changes; the properties still return the days and schedule values
        /// when backup is unchecked.
        /// </summary>
        private void UpdateBackupControlState()
        {
            missingDaysBox.Enabled = backupBox.Checked;
            backupScheduleBox.Enabled = backupBox.Checked;
        }

        /// <summary>
        /// The stored value is normalized and then compared case-insensitively with each item's
        /// value. If nothing matches, the first item (day count) is selected.
        /// </summary>
        private void SelectBackupSchedule(string value)
        {
            value = AppSettings.NormalizeBackupSchedule(value);
            foreach (BackupScheduleItem item in backupScheduleBox.Items.OfType<BackupScheduleItem>())
            {
                if (item.Value.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    backupScheduleBox.SelectedItem = item;
                    return;
                }
            }
            if (backupScheduleBox.Items.Count > 0)
            {
                backupScheduleBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Pairs a stored schedule value with its shown label; the combo box displays ToString, so
        /// it shows the label.
        /// </summary>
        private sealed class BackupScheduleItem
        {
            public BackupScheduleItem(string value, string label)
            {
                Value = value;
                Label = label;
            }

            public string Value { get; private set; }
            private string Label { get; set; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Returns a new set of items on each call, with German labels for "de" and English labels
        /// for any other language.
        /// </summary>
        private static IEnumerable<BackupScheduleItem> BackupScheduleItems(string language)
        {
            bool de = language.Equals("de", StringComparison.OrdinalIgnoreCase);
            yield return new BackupScheduleItem("", de ? "Nach Tageszahl" : "By day count");
            yield return new BackupScheduleItem("daily", de ? "Taeglich" : "Daily");
            yield return new BackupScheduleItem("weekly", de ? "Woechentlich" : "Weekly");
            yield return new BackupScheduleItem("monthly", de ? "Monatlich" : "Monthly");
            yield return new BackupScheduleItem("monday", de ? "Montag" : "Monday");
            yield return new BackupScheduleItem("tuesday", de ? "Dienstag" : "Tuesday");
            yield return new BackupScheduleItem("wednesday", de ? "Mittwoch" : "Wednesday");
            yield return new BackupScheduleItem("thursday", de ? "Donnerstag" : "Thursday");
            yield return new BackupScheduleItem("friday", de ? "Freitag" : "Friday");
            yield return new BackupScheduleItem("saturday", de ? "Samstag" : "Saturday");
            yield return new BackupScheduleItem("sunday", de ? "Sonntag" : "Sunday");
        }

        /// <summary>
        /// Joins the drive letter and any known disk index, interface and port with " | ", skipping
        /// missing or blank parts. For example, drive "E:", index 2, interface "USB" and an empty
        /// port give "E: | Disk #2 | USB".
        /// </summary>
        private static string DriveLabel(KnownExternalDrive drive)
        {
            List<string> parts = new List<string> { drive.Drive };
            if (drive.PhysicalDriveIndex.HasValue)
            {
                parts.Add("Disk #" + drive.PhysicalDriveIndex.Value.ToString());
            }
            if (!string.IsNullOrWhiteSpace(drive.Interface))
            {
                parts.Add(drive.Interface);
            }
            if (!string.IsNullOrWhiteSpace(drive.Port))
            {
                parts.Add(drive.Port);
            }
            return string.Join(" | ", parts);
        }

        /// <summary>
        /// Each call adds a fixed 40-pixel row style and puts a grey caption label into the first
        /// column of the given row.
        /// </summary>
        private static void AddLabel(TableLayoutPanel root, string text, int row)
        {
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(82, 93, 106) }, 0, row);
        }

        private static void AddValue(TableLayoutPanel root, string text, int row)
        {
            // AutoEllipsis cuts off long values such as profile keys with an ellipsis instead of
            // wrapping them.
            root.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true }, 1, row);
        }
    }
}
