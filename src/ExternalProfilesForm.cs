/*
 * Lists every known external drive stored in the settings in a read-only grid, marks it as present
 * or absent against the external physical partitions passed in, and lets the user edit or delete
 * its profile. The constructor filters the records, builds the layout and the grid, then fills it.
 * Each row's Tag holds its KnownExternalDrive, so edit and delete act on the selected row. Editing
 * opens ExternalDriveProfileDialog; on OK, the form writes the values into the settings,
 * normalizes and saves them, sets Changed and refills the grid. Deleting clears the profile by key
 * and then does the same.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class ExternalProfilesForm : Form
    {
        private readonly AppSettings settings;
        private readonly Logger logger;
        /// <summary>
        /// This snapshot of external physical records is taken once, so presence is not re-detected
        /// when the grid is refilled after an edit.
        /// </summary>
        private readonly System.Collections.Generic.List<PartitionRecord> currentRecords;
        private readonly DataGridView grid = new DataGridView();
        private readonly string language;
        /// <summary>
        /// Becomes true after the first save from this form and never goes back to false, so after
        /// closing, the caller can tell whether the settings were written.
        /// </summary>
        public bool Changed { get; private set; }

        public ExternalProfilesForm(AppSettings settings, Logger logger, System.Collections.Generic.IEnumerable<PartitionRecord> currentRecords)
        {
            this.settings = settings;
            this.logger = logger;
            // ToList copies the filtered records right away, so later changes to the caller's
            // sequence do not affect this form.
            this.currentRecords = currentRecords.Where(r => r.IsExternalPhysical).ToList();
            language = settings.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            Text = I18n.T(language, "ExternalProfiles");
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(820, 420);
            Size = new Size(980, 560);
            Font = new Font("Segoe UI", 9.0f);
            BackColor = Color.FromArgb(244, 247, 250);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(12)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(root);

            Label hint = new Label { Dock = DockStyle.Fill, Text = I18n.T(language, "ExternalProfilesHint"), ForeColor = Color.FromArgb(82, 93, 106), TextAlign = ContentAlignment.MiddleLeft };
            root.Controls.Add(hint, 0, 0);

            BuildGrid();
            root.Controls.Add(grid, 0, 1);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            // Only the close button returns a DialogResult; edit and delete act inside the form
            // and leave it open.
            Button close = new Button { Text = language == "de" ? "Schließen" : "Close", Width = 100, DialogResult = DialogResult.OK };
            Button edit = new Button { Text = I18n.T(language, "Edit"), Width = 110 };
            Button clear = new Button { Text = I18n.T(language, "DeleteProfile"), Width = 130 };
            edit.Click += delegate { EditSelected(); };
            clear.Click += delegate { DeleteSelectedProfile(); };
            buttons.Controls.Add(close);
            buttons.Controls.Add(edit);
            buttons.Controls.Add(clear);
            root.Controls.Add(buttons, 0, 2);

            AcceptButton = close;
            // FillGrid must run after BuildGrid, because Rows.Add places its values by position
            // into the columns that already exist.
            FillGrid();
        }

        private void BuildGrid()
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeColumns = true;
            // The grid is read-only, so profile changes go only through the dialog opened by the
            // edit button or a double-click.
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.ScrollBars = ScrollBars.Both;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 40;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 235, 241);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(35, 43, 53);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(203, 225, 236);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 30, 40);
            // The arguments are column name, header, width, minimum width, and whether to
            // right-align; only the disk number column is right-aligned.
            AddColumn("State", I18n.T(language, "Status"), 90, 40, false);
            AddColumn("Drive", I18n.T(language, "Partition"), 70, 34, false);
            AddColumn("Name", I18n.T(language, "ExternalProfileName"), 160, 50, false);
            AddColumn("Disk", "Disk #", 70, 34, true);
            AddColumn("Connection", I18n.T(language, "Connection"), 160, 50, false);
            AddColumn("Port", I18n.T(language, "Port"), 220, 50, false);
            AddColumn("LastSeen", language == "de" ? "Zuletzt gesehen" : "Last seen", 135, 50, false);
            AddColumn("Backup", I18n.T(language, "ExternalBackupExpected"), 150, 50, false);
            AddColumn("Schedule", I18n.T(language, "ExternalBackupSchedule"), 135, 50, false);
            AddColumn("Thresholds", language == "de" ? "Schwellen" : "Thresholds", 210, 60, false);
            // A double-click uses the same path as the edit button and works on the currently
            // selected row.
            grid.CellDoubleClick += delegate { EditSelected(); };
        }

        private void AddColumn(string name, string header, int width, int minWidth, bool numeric)
        {
            int index = grid.Columns.Add(name, header);
            DataGridViewColumn column = grid.Columns[index];
            column.Width = width;
            column.MinimumWidth = minWidth;
            // Clicking a header sorts by that column's cell values, which FillGrid always sets as
            // strings.
            column.SortMode = DataGridViewColumnSortMode.Automatic;
            column.Resizable = DataGridViewTriState.True;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            column.DefaultCellStyle.Alignment = numeric ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            column.HeaderCell.Style.Alignment = numeric ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
        }

        private void FillGrid()
        {
            // The grid is cleared and rebuilt from the settings each time, so it shows saved data
            // after every edit or delete.
            grid.Rows.Clear();
            // Drives are listed by drive letter, compared case-insensitively.
            foreach (KnownExternalDrive drive in settings.ParseKnownExternalDrives().OrderBy(d => d.Drive, StringComparer.OrdinalIgnoreCase))
            {
                ExternalDriveProfile profile = settings.GetExternalProfile(drive);
                string stableKey = AppSettings.ExternalStableKey(drive);
                // A drive counts as present when the stable key matches case-insensitively. Only an
                // empty stable key falls back to the drive letter, so another disk that now holds
                // the same letter does not make a drive with a key present.
                PartitionRecord current = currentRecords.FirstOrDefault(r => stableKey.Length > 0 ? AppSettings.ExternalStableKey(r).Equals(stableKey, StringComparison.OrdinalIgnoreCase) : r.Drive.Equals(drive.Drive, StringComparison.OrdinalIgnoreCase));
                string state = current == null ? I18n.T(language, "Absent") : I18n.T(language, "Present");
                // The values must follow the column order from BuildGrid. The name falls back to
                // the drive letter, an unset last-seen time shows blank, and the schedule is shown
                // only when a backup is expected.
                int row = grid.Rows.Add(
                    state,
                    drive.Drive,
                    !string.IsNullOrWhiteSpace(profile?.DisplayName) ? profile.DisplayName : drive.Drive,
                    drive.PhysicalDriveIndex?.ToString(CultureInfo.InvariantCulture) ?? "",
                    drive.Interface,
                    drive.Port,
                    drive.LastSeenAt == DateTime.MinValue ? "" : drive.LastSeenAt.ToString("yyyy-MM-dd HH:mm"),
                    BackupText(profile),
                    profile?.BackupExpected == true ? ScheduleText(profile.BackupSchedule, language) : "",
                    ThresholdText(profile));
                // The Tag is how SelectedDrive maps the selected row back to its stored drive,
                // even after the user re-sorts the grid.
                grid.Rows[row].Tag = drive;
                // Drives without a matching current record are greyed out but can still be edited
                // or deleted.
                if (current == null)
                {
                    grid.Rows[row].DefaultCellStyle.ForeColor = Color.FromArgb(126, 134, 143);
                    grid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(240, 242, 244);
                }
            }
        }

        /// <summary>
        /// Lists only the custom thresholds. In a culture that uses a period as the decimal mark,
        /// MinFreeGB 50, MinFreePercent 10 and a custom temperature of 55 give "50.0 GB / 10.0%, 55
        /// C". With no custom thresholds, the result is empty.
        /// </summary>
        private string ThresholdText(ExternalDriveProfile profile)
        {
            if (profile == null) return "";
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            if (profile.CustomSpaceThreshold) parts.Add(profile.MinFreeGB.ToString("N1") + " GB / " + profile.MinFreePercent.ToString("N1") + "%");
            if (profile.CustomTemperatureThreshold) parts.Add(profile.TemperatureWarningC.ToString(CultureInfo.InvariantCulture) + " C");
            return string.Join(", ", parts);
        }

        private string BackupText(ExternalDriveProfile profile)
        {
            if (profile == null || !profile.BackupExpected) return "";
            // The localized text is used as a composite format string, with MissingWarningDays as
            // its only argument.
            return string.Format(I18n.T(language, "ExternalBackupDaysValue"), profile.MissingWarningDays);
        }

        /// <summary>
        /// The labels match BackupScheduleItems in the profile dialog, and any normalized value not
        /// listed here shows as day count.
        /// </summary>
        private static string ScheduleText(string schedule, string language)
        {
            schedule = AppSettings.NormalizeBackupSchedule(schedule);
            bool de = language.Equals("de", StringComparison.OrdinalIgnoreCase);
            switch (schedule)
            {
                case "daily": return de ? "Taeglich" : "Daily";
                case "weekly": return de ? "Woechentlich" : "Weekly";
                case "monthly": return de ? "Monatlich" : "Monthly";
                case "monday": return de ? "Montag" : "Monday";
                case "tuesday": return de ? "Dienstag" : "Tuesday";
                case "wednesday": return de ? "Mittwoch" : "Wednesday";
                case "thursday": return de ? "Donnerstag" : "Thursday";
                case "friday": return de ? "Freitag" : "Friday";
                case "saturday": return de ? "Samstag" : "Saturday";
                case "sunday": return de ? "Sonntag" : "Sunday";
                default: return de ? "Tageszahl" : "Day count";
            }
        }

        /// <summary>
        /// Returns null when no row is selected or the row's Tag is not a KnownExternalDrive.
        /// </summary>
        private KnownExternalDrive SelectedDrive()
        {
            if (grid.SelectedRows.Count <= 0)
            {
                return null;
            }
            return grid.SelectedRows[0].Tag as KnownExternalDrive;
        }

        private void EditSelected()
        {
            KnownExternalDrive drive = SelectedDrive();
            if (drive == null)
            {
                return;
            }
            // The using block disposes the dialog after its values have been read, since a closed
            // modal form is not disposed automatically.
            using (ExternalDriveProfileDialog dialog = new ExternalDriveProfileDialog(settings, drive))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // The arguments are positional and must match the parameter order of
                // SetExternalProfile. The settings are then normalized before saving, and the grid
                // is refilled last so it shows the saved state.
                settings.SetExternalProfile(drive, dialog.DisplayNameValue, dialog.MinFreeGbValue, dialog.MinFreePercentValue, dialog.TemperatureWarningCValue, dialog.CustomSpaceThreshold, dialog.CustomTemperatureThreshold, dialog.BackupExpected, dialog.MissingWarningDaysValue, dialog.BackupScheduleValue);
                settings.Normalize();
                SettingsStore.Save(settings, logger, "external-profiles");
                Changed = true;
                FillGrid();
            }
        }

        private void DeleteSelectedProfile()
        {
            KnownExternalDrive drive = SelectedDrive();
            if (drive == null)
            {
                return;
            }
            string key = AppSettings.ExternalProfileKey(drive);
            // A drive that produces an empty profile key is skipped, so nothing is cleared or
            // saved and Changed stays false.
            if (key.Length == 0)
            {
                return;
            }
            settings.ClearExternalProfile(key);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "external-profile-delete");
            Changed = true;
            FillGrid();
        }
    }
}
