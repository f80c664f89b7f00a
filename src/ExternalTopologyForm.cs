/*
 * Shows a read-only window that lines up the external drives remembered in the settings with the
 * external physical partitions attached right now. FillGrid pairs each remembered drive with at
 * most one attached record, matched by drive letter, stable key or physical disk number. It then
 * appends the attached records that no remembered drive claimed. SMART snapshots, matched by
 * physical disk number, supply interface and enclosure when a record lacks them. Columns must
 * exist before rows are filled, because row values are positional, and the Disk column sorts by
 * numeric tags set on each row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class ExternalTopologyForm : Form
    {
        private readonly AppSettings settings;
        private readonly Logger logger;
        private readonly string language;
        /// <summary>
        /// Holds only the records flagged as external physical; the filtering happens in the
        /// constructor.
        /// </summary>
        private readonly List<PartitionRecord> currentRecords;
        private readonly List<SmartDeviceSnapshot> smartDevices;
        /// <summary>
        /// Created along with the form, so BuildGrid, FillGrid and the sort handler all work on the
        /// same instance.
        /// </summary>
        private readonly DataGridView grid = new DataGridView();

        public ExternalTopologyForm(AppSettings settings, Logger logger, IEnumerable<PartitionRecord> currentRecords, IEnumerable<SmartDeviceSnapshot> smartDevices)
        {
            this.settings = settings;
            this.logger = logger;
            // Any language other than en, ignoring case, becomes de; for example, fr shows German
            // text. The labels below test only for these two values.
            this.language = settings.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            this.currentRecords = currentRecords.Where(r => r.IsExternalPhysical).ToList();
            this.smartDevices = smartDevices.ToList();

            Text = I18n.T(language, "ExternalTopology");
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(900, 460);
            Size = new Size(1120, 620);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);
            // Registered under the key external-topology, which the grid registration below
            // shares, with 1120 by 620 as the default size.
            SubWindowStateService.AttachWindow(this, "external-topology", settings, logger, new Size(1120, 620));

            // Three rows: a fixed 36-pixel hint line, the grid taking all remaining height, and a
            // fixed 44-pixel button strip.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(layout);

            layout.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = I18n.T(language, "ExternalTopologyHint"),
                ForeColor = Color.FromArgb(82, 93, 106),
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);

            BuildGrid();
            layout.Controls.Add(grid, 0, 1);

            // Right-to-left flow places the single button at the right edge.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var close = new Button { Text = language == "de" ? "Schließen" : "Close", Width = 100 };
            close.Click += (_, _) => Close();
            buttons.Controls.Add(close);
            layout.Controls.Add(buttons, 0, 2);
            // As AcceptButton, the close button also closes the window when Enter is pressed.
            AcceptButton = close;

            // Runs after BuildGrid, because Rows.Add fills cells by position and the by-name Disk
            // lookups need the columns in place. The grid is attached to the window state only
            // once columns and rows exist.
            FillGrid();
            SubWindowStateService.AttachGrid(this, grid, "external-topology", settings, logger);
        }

        /// <summary>
        /// Sets up a read-only grid with single full-row selection and a fixed 44-pixel header that
        /// wraps long titles. It then adds the twelve columns in the same order AddKnownRow and
        /// AddCurrentOnlyRow pass their values; reordering columns here without changing those
        /// calls would shift the data.
        /// </summary>
        private void BuildGrid()
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeColumns = true;
            grid.AllowUserToOrderColumns = true;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.ScrollBars = ScrollBars.Both;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 44;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 235, 241);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(35, 43, 53);
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(2);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(203, 225, 236);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 30, 40);
            grid.RowTemplate.Height = 22;

            AddColumn("State", I18n.T(language, "Status"), 86, 40, false, I18n.T(language, "ExternalTopologyHint"));
            AddColumn("Profile", language == "de" ? "Profil" : "Profile", 160, 46, false, language == "de" ? "Eigener Profilname oder Laufwerksbuchstabe." : "Custom profile name or drive letter.");
            AddColumn("LastDrive", I18n.T(language, "LastDrive"), 82, 36, false, language == "de" ? "Zuletzt gespeicherter Laufwerksbuchstabe." : "Last remembered drive letter.");
            AddColumn("CurrentDrive", I18n.T(language, "CurrentDrive"), 88, 36, false, language == "de" ? "Aktueller Laufwerksbuchstabe, falls der Datentraeger gerade da ist." : "Current drive letter if the disk is present.");
            AddColumn("Disk", "Disk #", 70, 34, true, language == "de" ? "Physische Windows-Laufwerksnummer." : "Physical Windows disk number.");
            AddColumn("Connection", I18n.T(language, "Connection"), 150, 46, false, I18n.T(language, "TipConnection"));
            AddColumn("LastPort", I18n.T(language, "LastPort"), 220, 54, false, I18n.T(language, "TipPort"));
            AddColumn("CurrentPort", I18n.T(language, "Port"), 220, 54, false, I18n.T(language, "TipPort"));
            AddColumn("LastSeen", language == "de" ? "Zuletzt gesehen" : "Last seen", 136, 48, false, language == "de" ? "Zeitpunkt der letzten Erkennung." : "Time of last detection.");
            AddColumn("Backup", I18n.T(language, "ExternalBackupExpected"), 145, 48, false, language == "de" ? "Backup-Erwartung und Karenztage." : "Backup expectation and grace days.");
            AddColumn("Schedule", I18n.T(language, "ExternalBackupSchedule"), 130, 48, false, language == "de" ? "Kalenderplan für Backup-Laufwerke." : "Calendar schedule for backup drives.");
            AddColumn("Key", I18n.T(language, "StableKey"), 230, 60, false, language == "de" ? "Stabiler interner Schlüssel aus Datenträger-/Portdaten." : "Stable internal key from disk/port data.");
            // Only the Disk column gets custom ordering; the other columns keep the grid's default
            // comparison.
            grid.SortCompare += OnSortCompare;
        }

        /// <summary>
        /// The name is the key used by the Cells lookups and OnSortCompare, and the header is the
        /// visible text. Numeric columns center both cells and header; all others align left.
        /// </summary>
        private void AddColumn(string name, string header, int width, int minWidth, bool numeric, string tip)
        {
            int index = grid.Columns.Add(name, header);
            var column = grid.Columns[index];
            column.Width = width;
            column.MinimumWidth = minWidth;
            column.SortMode = DataGridViewColumnSortMode.Automatic;
            column.Resizable = DataGridViewTriState.True;
            column.ToolTipText = tip;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            column.DefaultCellStyle.Alignment = numeric ? DataGridViewContentAlignment.MiddleCenter : DataGridViewContentAlignment.MiddleLeft;
            column.HeaderCell.Style.Alignment = numeric ? DataGridViewContentAlignment.MiddleCenter : DataGridViewContentAlignment.MiddleLeft;
        }

        /// <summary>
        /// Clears the existing rows first, so filling again never duplicates them.
        /// </summary>
        private void FillGrid()
        {
            grid.Rows.Clear();
            var known = settings.ParseKnownExternalDrives();
            // Holds the drive letters of attached records already assigned to a remembered drive.
            var usedCurrent = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Remembered drives are processed in drive-letter order, so when two could claim the
            // same attached disk, the lower letter wins. Example: remembered E: and F:, attached
            // G: whose stable key equals F:'s. If E: matches nothing, F: claims G: and shows as
            // present, and G: gets no row of its own.
            foreach (var drive in known.OrderBy(d => d.Drive, StringComparer.OrdinalIgnoreCase))
            {
                // A record already claimed by an earlier known drive is skipped, so one attached
                // disk shows as present on one known row at most.
                var current = currentRecords.FirstOrDefault(r => !usedCurrent.Contains(r.Drive) && CurrentMatchesKnown(r, drive));
                if (current != null) usedCurrent.Add(current.Drive);
                AddKnownRow(drive, current);
            }

            // Attached records that no remembered drive claimed get their own rows, sorted by
            // drive letter, after all remembered rows.
            foreach (var record in currentRecords.Where(r => !usedCurrent.Contains(r.Drive)).OrderBy(r => r.Drive, StringComparer.OrdinalIgnoreCase))
                AddCurrentOnlyRow(record);
        }

        /// <summary>
        /// Fills the twelve cells in column order, preferring live data from the attached record
        /// over remembered values. The disk number comes from the record, else the stored one.
        /// Connection comes from the record, then its SMART snapshot, then the stored interface.
        /// The current port comes from the record or the SMART enclosure.
        /// </summary>
        private void AddKnownRow(KnownExternalDrive drive, PartitionRecord current)
        {
            var profile = settings.GetExternalProfile(drive);
            string state = current == null ? I18n.T(language, "Absent") : I18n.T(language, "Present");
            // Falls back to the remembered drive letter when there is no profile or its name is
            // blank.
            string profileName = !string.IsNullOrWhiteSpace(profile?.DisplayName) ? profile.DisplayName : drive.Drive;
            int index = grid.Rows.Add(
                state,
                profileName,
                drive.Drive,
                current?.Drive ?? "",
                (current?.PhysicalDriveIndex ?? drive.PhysicalDriveIndex)?.ToString(CultureInfo.InvariantCulture) ?? "",
                FirstNonEmpty(current?.PhysicalInterface ?? "", MatchingSmart(current)?.Interface ?? "", drive.Interface),
                drive.Port,
                FirstNonEmpty(current?.PhysicalPort ?? "", MatchingSmart(current)?.Enclosure ?? ""),
                drive.LastSeenAt == DateTime.MinValue ? "" : drive.LastSeenAt.ToString("yyyy-MM-dd HH:mm"),
                BackupText(profile),
                ScheduleText(profile?.BackupSchedule ?? ""),
                AppSettings.ExternalStableKey(drive));
            var row = grid.Rows[index];
            // The numeric tag drives OnSortCompare. A value of -1 marks an unknown disk number, so
            // such rows sort before disk 0 in ascending order.
            row.Cells["Disk"].Tag = (double)(current?.PhysicalDriveIndex ?? drive.PhysicalDriveIndex ?? -1);
            // Absent drives are greyed out. Because MatchingSmart(null) returns null, their
            // current drive and current port stay empty, and connection falls back to the stored
            // interface.
            if (current == null)
            {
                row.DefaultCellStyle.ForeColor = Color.FromArgb(126, 134, 143);
                row.DefaultCellStyle.BackColor = Color.FromArgb(240, 242, 244);
            }
        }

        /// <summary>
        /// Builds the row for an attached disk with no remembered entry. Last drive, last port,
        /// last seen, backup and schedule are blank, and the profile column shows the record's own
        /// label.
        /// </summary>
        private void AddCurrentOnlyRow(PartitionRecord record)
        {
            int index = grid.Rows.Add(
                I18n.T(language, "Present"),
                record.DisplayLabel,
                "",
                record.Drive,
                record.PhysicalDriveIndex?.ToString(CultureInfo.InvariantCulture) ?? "",
                FirstNonEmpty(record.PhysicalInterface, MatchingSmart(record)?.Interface ?? ""),
                "",
                FirstNonEmpty(record.PhysicalPort, MatchingSmart(record)?.Enclosure ?? ""),
                "",
                "",
                "",
                AppSettings.ExternalStableKey(record));
            // Uses the same -1 tag convention as remembered rows, so both kinds sort together by
            // disk number.
            grid.Rows[index].Cells["Disk"].Tag = (double)(record.PhysicalDriveIndex ?? -1);
        }

        /// <summary>
        /// Pairs a record with the first SMART snapshot that has the same physical disk number.
        /// Returns null when the record is null or either side lacks a number.
        /// </summary>
        private SmartDeviceSnapshot MatchingSmart(PartitionRecord record)
        {
            if (record == null) return null;
            return smartDevices.FirstOrDefault(d => d.PhysicalDriveIndex.HasValue && record.PhysicalDriveIndex.HasValue && d.PhysicalDriveIndex.Value == record.PhysicalDriveIndex.Value);
        }

        /// <summary>
        /// Any one of three tests is enough: same drive letter, equal stable keys, or same physical
        /// disk number. Empty keys never count as equal. Example: a drive remembered as E: on disk
        /// 3, now mounted as F: on disk 3, still matches through the disk number.
        /// </summary>
        private static bool CurrentMatchesKnown(PartitionRecord record, KnownExternalDrive drive)
        {
            string currentKey = AppSettings.ExternalStableKey(record);
            string knownKey = AppSettings.ExternalStableKey(drive);
            return record.Drive.Equals(drive.Drive, StringComparison.OrdinalIgnoreCase) ||
                (currentKey.Length > 0 && knownKey.Length > 0 && currentKey.Equals(knownKey, StringComparison.OrdinalIgnoreCase)) ||
                (record.PhysicalDriveIndex.HasValue && drive.PhysicalDriveIndex.HasValue && record.PhysicalDriveIndex.Value == drive.PhysicalDriveIndex.Value);
        }

        /// <summary>
        /// Fills the configured warning days into the localized template only when a backup is
        /// expected. A null profile, or no expectation, gives an empty cell.
        /// </summary>
        private string BackupText(ExternalDriveProfile profile)
        {
            return profile?.BackupExpected == true
                ? string.Format(I18n.T(language, "ExternalBackupDaysValue"), profile.MissingWarningDays)
                : "";
        }

        private string ScheduleText(string schedule)
        {
            // The stored value passes through NormalizeBackupSchedule before matching. Anything
            // that does not come out as one of the keys below, including empty, shows an empty
            // cell.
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
                default: return "";
            }
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, else an empty string. For
        /// example, empty, a single space and USB give USB.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        }

        /// <summary>
        /// Compares Disk cells by their numeric tags instead of their text, so disk 10 sorts after
        /// disk 2 rather than before it. Tags 2, -1 and 10 sort as -1, 2, 10. A cell with no value,
        /// or no tag, counts as infinity and sorts last in ascending order.
        /// </summary>
        private void OnSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            if (e.Column.Name != "Disk") return;
            double a = e.CellValue1 == null ? double.PositiveInfinity : Convert.ToDouble(grid.Rows[e.RowIndex1].Cells[e.Column.Index].Tag ?? double.PositiveInfinity, CultureInfo.InvariantCulture);
            double b = e.CellValue2 == null ? double.PositiveInfinity : Convert.ToDouble(grid.Rows[e.RowIndex2].Cells[e.Column.Index].Tag ?? double.PositiveInfinity, CultureInfo.InvariantCulture);
            e.SortResult = a.CompareTo(b);
            e.Handled = true;
        }
    }
}
