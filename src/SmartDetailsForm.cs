/*
 * Shows a window with one grid row per disk's SMART values and, under it, a trend chart for the
 * selected disk. The constructor lays out the controls, fills the grid and draws the first trend;
 * later, changing the row selection redraws the trend. The user's column widths and hidden columns
 * live in the shared AppSettings object. Settings are read when the grid is built, saved through
 * SettingsStore when the user changes them, and width changes are saved after a short pause. Grid
 * and chart can be exported to files or the clipboard, and each export is built from the columns
 * visible at that moment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class SmartDetailsForm : Form
    {
        /// <summary>
        /// Holds only "en" or "de", so the plain comparisons with "de" throughout the class pick
        /// one of exactly two text variants.
        /// </summary>
        private readonly string language;
        private readonly AppSettings settings;
        private readonly Logger logger;
        /// <summary>
        /// Snapshots from the latest check. FillGrid prefers these rows and falls back to history
        /// only when this list is empty.
        /// </summary>
        private readonly List<SmartDeviceSnapshot> current;
        /// <summary>
        /// All stored snapshots of all devices. UpdateTrend filters them per device for the chart.
        /// </summary>
        private readonly List<SmartDeviceSnapshot> history;
        private readonly List<PartitionRecord> partitions;
        private readonly DataGridView grid = new DataGridView();
        private readonly SmartTrendPanel trend = new SmartTrendPanel();
        private readonly Label info = new Label();
        private readonly ToolTip tips = new ToolTip();
        private readonly Timer columnSaveTimer = new Timer();
        private readonly ContextMenuStrip columnMenu = new ContextMenuStrip();
        /// <summary>
        /// Set while ApplyColumnWidths assigns widths, so the ColumnWidthChanged events those
        /// assignments raise do not schedule a save of values that came from settings.
        /// </summary>
        private bool applyingColumnWidths;

        public SmartDetailsForm(List<SmartDeviceSnapshot> current, List<SmartDeviceSnapshot> history, bool smartctlMissing, bool smartAccessDenied, AppSettings settings, Logger logger, IEnumerable<PartitionRecord> partitions)
        {
            this.settings = settings;
            this.logger = logger;
            // Any language other than "en" (compared ignoring case) falls back to German, so "fr"
            // becomes "de".
            this.language = settings.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            this.current = current;
            this.history = history;
            // Copied to a list because DriveLettersFor walks the partitions once per grid row and
            // per lookup pass.
            this.partitions = partitions.ToList();
            Text = I18n.T(language, "SmartDetails");
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(900, 560);
            Size = new Size(1040, 680);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);
            SubWindowStateService.AttachWindow(this, "smart-details", settings, logger, new Size(1040, 680));

            // Three rows: a fixed 70 px strip for the info text and buttons, then the remaining
            // height split 56/44 between the grid and the chart.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(14) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 56));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 44));
            Controls.Add(root);

            Panel infoHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 247, 250) };
            root.Controls.Add(infoHost, 0, 0);
            info.Dock = DockStyle.Fill;
            // Reddish text when SMART data cannot be read at all, grey otherwise.
            info.ForeColor = smartctlMissing || smartAccessDenied ? Color.FromArgb(155, 58, 40) : Color.FromArgb(82, 93, 106);
            info.TextAlign = ContentAlignment.MiddleLeft;
            info.Text = BuildInfoText(smartctlMissing, smartAccessDenied);
            infoHost.Controls.Add(info);

            // Buttons flow right to left, so the first one added ("Save chart") sits at the far
            // right and later ones line up to its left.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 520, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, BackColor = Color.FromArgb(244, 247, 250) };
            infoHost.Controls.Add(actions);
            actions.Controls.Add(BuildActionButton(language == "de" ? "Grafik speichern" : "Save chart", language == "de" ? "Exportiert die aktuell ausgewählte SMART-Verlaufsgrafik als PNG, JPG, BMP oder SVG." : "Exports the selected SMART trend chart as PNG, JPG, BMP or SVG.", delegate { ExportSmartTrend(); }));
            actions.Controls.Add(BuildActionButton(language == "de" ? "Grafik kopieren" : "Copy chart", language == "de" ? "Kopiert die aktuell ausgewählte SMART-Verlaufsgrafik in die Zwischenablage." : "Copies the selected SMART trend chart to the clipboard.", delegate { CopySmartTrend(); }));
            actions.Controls.Add(BuildActionButton(I18n.T(language, "ExportSmartHtml"), I18n.T(language, "ExportSmartHtmlHover"), delegate { ExportSmartDetails(".html"); }));
            actions.Controls.Add(BuildActionButton(I18n.T(language, "ExportSmartCsv"), I18n.T(language, "ExportSmartCsvHover"), delegate { ExportSmartDetails(".csv"); }));
            actions.Controls.Add(BuildActionButton(I18n.T(language, "CopySmartDetails"), I18n.T(language, "CopySmartDetailsHover"), delegate { CopySmartDetails(); }));

            // BuildGrid must run before FillGrid, because FillGrid adds rows by position and sets
            // sort tags on cells by column name.
            BuildGrid();
            root.Controls.Add(grid, 0, 1);

            trend.Dock = DockStyle.Fill;
            trend.BorderStyle = BorderStyle.FixedSingle;
            trend.BackColor = Color.White;
            trend.Language = language;
            trend.Settings = settings;
            root.Controls.Add(trend, 0, 2);

            FillGrid();
            // The handler is attached only after FillGrid has selected the first row, so the
            // explicit UpdateTrend call below draws the first chart.
            grid.SelectionChanged += delegate { UpdateTrend(); };
            UpdateTrend();
            // The 900 ms interval works as a debounce window for ScheduleColumnWidthSave.
            columnSaveTimer.Interval = 900;
            columnSaveTimer.Tick += delegate { SaveColumnWidthsNow(); };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Writes out any width change still waiting on the timer before the timer is disposed,
            // so the last resize is not lost.
            SaveColumnWidthsNow();
            columnSaveTimer.Dispose();
            tips.Dispose();
            base.OnFormClosing(e);
        }

        private Button BuildActionButton(string text, string tip, EventHandler handler)
        {
            // Fixed 118 px width keeps the buttons the same size in both languages; longer
            // captions wrap or clip instead of resizing the button.
            Button b = new Button { Text = text, Width = 118, Height = 28, Margin = new Padding(4, 4, 0, 0), BackColor = Color.FromArgb(232, 238, 244), FlatStyle = FlatStyle.Flat };
            b.FlatAppearance.BorderColor = Color.FromArgb(190, 199, 210);
            b.Click += handler;
            tips.SetToolTip(b, tip);
            return b;
        }

        /// <summary>
        /// The extension argument only chooses the suggested file name and the filter list. The
        /// format actually written follows the extension the user ends up with in the dialog.
        /// </summary>
        private void ExportSmartDetails(string extension)
        {
            // With no rows there is nothing to export, so the user gets a notice instead of a file
            // with only headers.
            if (grid.Rows.Count == 0)
            {
                MessageBox.Show(I18n.T(language, "SmartNoData"), I18n.T(language, "SmartDetails"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = I18n.T(language, "SmartDetails");
                dialog.FileName = string.Format("Festplattenwarner-SMART-{0:yyyyMMdd-HHmmss}{1}", DateTime.Now, extension);
                dialog.Filter = extension.Equals(".html", StringComparison.OrdinalIgnoreCase) ? "HTML (*.html)|*.html|Excel HTML (*.xls)|*.xls" : "CSV (*.csv)|*.csv|Text (*.txt)|*.txt";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                // ".xls" gets the HTML table too, which spreadsheet programs can open. Every other
                // extension gets delimited text: tab for ".txt" and semicolon otherwise, so
                // "x.csv" is semicolon-separated.
                if (ext == ".html" || ext == ".htm" || ext == ".xls") File.WriteAllText(dialog.FileName, BuildGridHtml(), Encoding.UTF8);
                else File.WriteAllText(dialog.FileName, BuildGridDelimited(ext == ".txt" ? "\t" : ";"), Encoding.UTF8);
            }
        }

        private void CopySmartDetails()
        {
            if (grid.Rows.Count == 0) return;
            // Tab-separated text, which pastes into spreadsheet cells column by column.
            Clipboard.SetText(BuildGridDelimited("\t"));
        }

        private void ExportSmartTrend()
        {
            // History here is the chart's current data set from UpdateTrend, not the full history
            // list.
            if (trend.History.Count == 0)
            {
                MessageBox.Show(I18n.T(language, "SmartNoData"), I18n.T(language, "SmartDetails"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = I18n.T(language, "SmartTrend");
                dialog.FileName = string.Format("Festplattenwarner-SMART-Kurve-{0:yyyyMMdd-HHmmss}.png", DateTime.Now);
                dialog.Filter = "PNG (*.png)|*.png|JPG (*.jpg)|*.jpg|BMP (*.bmp)|*.bmp|SVG (*.svg)|*.svg";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                if (ext == ".svg")
                {
                    // Chart exports use a fixed 1100×520 size regardless of the panel's on-screen
                    // size.
                    File.WriteAllText(dialog.FileName, trend.BuildSvg(1100, 520), Encoding.UTF8);
                }
                else
                {
                    using (Bitmap bmp = trend.RenderBitmap(1100, 520))
                    {
                        // Any extension other than jpg, jpeg, bmp or svg is saved as PNG.
                        if (ext == ".jpg" || ext == ".jpeg") bmp.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                        else if (ext == ".bmp") bmp.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Bmp);
                        else bmp.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
            }
        }

        private void CopySmartTrend()
        {
            if (trend.History.Count == 0) return;
            // The using block disposes bmp, so a clone is passed to the clipboard.
            using (Bitmap bmp = trend.RenderBitmap(1100, 520)) Clipboard.SetImage((Image)bmp.Clone());
        }

        /// <summary>
        /// Writes one header line, then one line per grid row, using the displayed cell text in the
        /// visible columns' on-screen order.
        /// </summary>
        private string BuildGridDelimited(string delimiter)
        {
            List<DataGridViewColumn> cols = VisibleColumns();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Join(delimiter, cols.Select(c => CleanExport(c.HeaderText, delimiter))));
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                // Each cell is cleaned so that it cannot break the line or column structure of the
                // output.
                sb.AppendLine(string.Join(delimiter, cols.Select(c => CleanExport(Convert.ToString(row.Cells[c.Index].Value) ?? "", delimiter))));
            }
            return sb.ToString();
        }

        private string BuildGridHtml()
        {
            List<DataGridViewColumn> cols = VisibleColumns();
            StringBuilder sb = new StringBuilder();
            // The "num" class right-aligns cells that are right-aligned in the grid, so numbers
            // line up the same way in the exported table.
            sb.AppendLine("<html><head><meta charset=\"utf-8\"><style>body{font-family:Segoe UI,Arial,sans-serif}table{border-collapse:collapse}th,td{border:1px solid #aeb7c2;padding:3px 6px;vertical-align:top}th{background:#e6ebf1;text-align:left}.num{text-align:right}</style></head><body><table>");
            sb.AppendLine("<colgroup>");
            foreach (DataGridViewColumn c in cols)
                sb.AppendLine(string.Format("<col style=\"width:{0}px\">", Math.Max(c.MinimumWidth, c.Width)));
            sb.AppendLine("</colgroup>");
            sb.AppendLine("<tr>" + string.Join("", cols.Select(c => "<th>" + Html(c.HeaderText) + "</th>")) + "</tr>");
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                sb.AppendLine("<tr>" + string.Join("", cols.Select(c =>
                {
                    string value = Convert.ToString(row.Cells[c.Index].Value) ?? "";
                    // AddColumn gives numeric columns TopRight alignment, so that alignment is how
                    // numeric cells are recognised here; a cell's own style is checked first.
                    bool numeric = row.Cells[c.Index].Style.Alignment == DataGridViewContentAlignment.TopRight || c.DefaultCellStyle.Alignment == DataGridViewContentAlignment.TopRight;
                    return "<td" + (numeric ? " class=\"num\"" : "") + ">" + Html(value) + "</td>";
                })) + "</tr>");
            }
            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        private List<DataGridViewColumn> VisibleColumns()
        {
            // Sorting by DisplayIndex follows any column reordering done by dragging headers, and
            // hidden columns are left out of every export.
            return grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        }

        /// <summary>
        /// Line breaks become spaces and the delimiter becomes a comma. With ";" the value "a;b" is
        /// written as "a,b", so each record stays on one line with a fixed column count.
        /// </summary>
        private static string CleanExport(string value, string delimiter)
        {
            return value.Replace("\r", " ").Replace("\n", " ").Replace(delimiter, ",");
        }

        /// <summary>
        /// Encodes header and cell text so characters such as &lt; and &amp; in device names cannot
        /// break the HTML table.
        /// </summary>
        private static string Html(string value) { return System.Net.WebUtility.HtmlEncode(value); }

        /// <summary>
        /// The checks run in a fixed order: a missing smartctl wins over denied access, which wins
        /// over "no data"; the normal hint shows only when none of them apply.
        /// </summary>
        private string BuildInfoText(bool smartctlMissing, bool smartAccessDenied)
        {
            if (smartctlMissing) return language == "de"
                ? "smartctl.exe wurde nicht gefunden. Gesucht wird im PATH sowie unter Program Files\\smartmontools\\bin. SMART-Werte erscheinen nach Installation von smartmontools."
                : "smartctl.exe was not found. The app checks PATH and Program Files\\smartmontools\\bin. SMART values appear after smartmontools is installed.";
            if (smartAccessDenied) return language == "de"
                ? "smartctl.exe wurde gefunden, aber Windows verweigert SMART-Zugriff ohne Adminrechte. Nutze im Tray 'SMART als Admin prüfen'."
                : "smartctl.exe was found, but Windows denies SMART access without administrator rights. Use 'Check SMART as admin' in the tray.";
            if (current.Count == 0 && history.Count == 0) return I18n.T(language, "SmartNoData");
            return language == "de"
                ? "Aktuelle SMART-Werte und Verlauf. Die Tabellenköpfe sind oben ausgerichtet; Zahlen stehen rechts."
                : "Current SMART values and history. Table headers are aligned to the top; numbers are right-aligned.";
        }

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
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            // No automatic column sizing, so the widths set by AddColumn, stored settings or the
            // user stay as they are.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.ScrollBars = ScrollBars.Both;
            grid.RowHeadersVisible = false;
            grid.EnableHeadersVisualStyles = false;
            // A fixed 44 px header height, together with wrapping, lets long captions such as
            // "Betriebsstunden" use two lines.
            grid.ColumnHeadersHeight = 44;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 235, 241);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(35, 43, 53);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(2, 2, 2, 2);
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(203, 225, 236);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 30, 40);
            grid.RowTemplate.Height = 22;
            // The arguments are name, header, default width, minimum width, numeric flag and
            // tooltip. The column order here must match the value order in FillGrid's Rows.Add
            // call, because rows are added by position.
            AddColumn("SourceId", "ID", 80, 34, false, language == "de" ? "ID der SMART-Quelle, bei HDSentinel meist Drive N." : "SMART source ID, usually Drive N for HDSentinel.");
            AddColumn("Drive", language == "de" ? "Laufwerk" : "Drive", 88, 34, false, language == "de" ? "Laufwerksbuchstaben/Partitionen, die aktuell dieser physischen Platte zugeordnet sind." : "Drive letters/partitions currently mapped to this physical disk.");
            AddColumn("Disk", "Disk #", 66, 30, true, language == "de" ? "Physische Windows-Laufwerksnummer, wenn die Quelle sie meldet." : "Physical Windows drive number when reported by the source.");
            AddColumn("Device", language == "de" ? "Gerät" : "Device", 230, 50, false, language == "de" ? "Physisches Laufwerk oder smartctl-Gerätespezifikation." : "Physical drive or smartctl device specification.");
            AddColumn("Interface", I18n.T(language, "Connection"), 210, 50, false, language == "de" ? "Gemeldeter Anschluss/Bus/Adapter, z.B. SATA, USB, UASP, SCSI, SAS, NVMe oder IDE." : "Reported connection/bus/adapter, for example SATA, USB, UASP, SCSI, SAS, NVMe or IDE.");
            AddColumn("Enclosure", I18n.T(language, "Port"), 150, 42, false, I18n.T(language, "TipPort"));
            AddColumn("Health", "Health", 90, 38, false, language == "de" ? "SMART-Gesundheitsstatus des Laufwerks." : "SMART health status of the drive.");
            AddColumn("Temp", "Temp C", 70, 32, true, language == "de" ? "Aktuelle Laufwerkstemperatur in Celsius." : "Current drive temperature in Celsius.");
            AddColumn("Risk", I18n.T(language, "SmartRisk"), 86, 38, true, I18n.T(language, "TipSmartRisk"));
            AddColumn("Hours", language == "de" ? "Betriebsstunden" : "Power-on hours", 110, 42, true, language == "de" ? "Vom Laufwerk gemeldete Betriebsstunden." : "Power-on hours reported by the drive.");
            AddColumn("Cycles", language == "de" ? "Einschaltungen" : "Power cycles", 100, 42, true, language == "de" ? "Vom Laufwerk gemeldete Einschaltvorgänge." : "Power cycles reported by the drive.");
            AddColumn("Reallocated", "Reallocated", 96, 42, true, language == "de" ? "Neu zugewiesene Sektoren. Schon kleine Werte können relevant sein." : "Reallocated sectors. Even small values can matter.");
            AddColumn("Pending", "Pending", 78, 38, true, language == "de" ? "Schwebende Sektoren, die noch nicht sicher gelesen oder ersetzt wurden." : "Pending sectors not yet read or replaced safely.");
            AddColumn("Uncorrectable", "Uncorrectable", 104, 46, true, language == "de" ? "Nicht korrigierbare Sektoren oder Fehler." : "Uncorrectable sectors or errors.");
            AddColumn("Crc", "CRC", 70, 32, true, language == "de" ? "Uebertragungsfehler, oft Kabel, Controller oder Verbindung." : "Transfer errors, often cable, controller or connection related.");
            AddColumn("Wear", "Wear %", 72, 34, true, language == "de" ? "SSD-Verschleisswert, soweit vom Laufwerk gemeldet." : "SSD wear value if reported by the drive.");
            AddColumn("Spare", "Spare %", 72, 34, true, language == "de" ? "NVMe Available Spare. Niedrige Werte sind kritisch." : "NVMe available spare. Low values are critical.");
            AddColumn("Media", "Media", 72, 34, true, language == "de" ? "NVMe Media/Data-Integrity-Fehler." : "NVMe media/data integrity errors.");
            // Stored widths are applied after every column exists, and the resize handler is
            // attached afterwards, so building the grid never triggers a save.
            ApplyColumnWidths();
            ApplyColumnVisibility();
            grid.ColumnWidthChanged += delegate { ScheduleColumnWidthSave(); };
            grid.SortCompare += OnSortCompare;
            // The menu is rebuilt each time it opens, so its check marks reflect the current
            // visibility.
            columnMenu.Opening += delegate { PopulateColumnMenu(); };
            grid.ContextMenuStrip = columnMenu;
        }

        private void AddColumn(string name, string header, int width, int minimumWidth, bool numeric, string tip)
        {
            // The name is the key used for settings, presets, sort tags and cell lookups; the
            // header is only the display text.
            int index = grid.Columns.Add(name, header);
            DataGridViewColumn c = grid.Columns[index];
            c.Width = width;
            // The default width, for ResetColumns.
            c.Tag = width;
            c.MinimumWidth = minimumWidth;
            c.Resizable = DataGridViewTriState.True;
            // Automatic sort mode makes header clicks sort, with OnSortCompare supplying numeric
            // ordering.
            c.SortMode = DataGridViewColumnSortMode.Automatic;
            c.ToolTipText = tip;
            if (numeric)
            {
                // This right alignment also makes BuildGridHtml mark the column's cells as
                // numeric.
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopRight;
                c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopRight;
            }
            else
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
                c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopLeft;
            }
            c.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
        }

        /// <summary>
        /// Builds one row per device, ordered by device spec ignoring case, and selects the first
        /// row.
        /// </summary>
        private void FillGrid()
        {
            // Without current snapshots, the latest snapshot per device is taken from history.
            // Entries are grouped by DeviceSpec ignoring case, and the one with the greatest
            // CheckedAt wins.
            List<SmartDeviceSnapshot> source = current.Count > 0 ? current : history.GroupBy(h => h.DeviceSpec, StringComparer.OrdinalIgnoreCase).Select(g => g.OrderBy(x => x.CheckedAt).Last()).ToList();
            grid.Rows.Clear();
            foreach (SmartDeviceSnapshot d in source.OrderBy(d => d.DeviceSpec, StringComparer.OrdinalIgnoreCase))
            {
                // The risk is computed from the snapshot and the settings each time the grid is
                // filled; it is not read from stored data.
                SmartRiskInfo risk = SmartRiskService.Evaluate(d, settings);
                // Numbers are shown as formatted text, so a separate numeric value is stored per
                // cell below for sorting.
                int rowIndex = grid.Rows.Add(d.SourceId, DriveLettersFor(d), F(d.PhysicalDriveIndex), d.DeviceSpec, d.Interface, d.Enclosure, d.HealthStatus, F(d.TemperatureC), risk.Text, F(d.PowerOnHours), F(d.PowerCycleCount), F(d.ReallocatedSectors), F(d.PendingSectors), F(d.UncorrectableSectors), F(d.CrcErrors), F(d.WearPercent), F(d.AvailableSparePercent), F(d.MediaErrors));
                DataGridViewRow row = grid.Rows[rowIndex];
                // UpdateTrend reads the snapshot back from the row tag to find the device to
                // chart.
                row.Tag = d;
                SetSortValue(row, "Disk", d.PhysicalDriveIndex);
                SetSortValue(row, "Temp", d.TemperatureC);
                SetSortValue(row, "Risk", risk.Score);
                SetSortValue(row, "Hours", d.PowerOnHours);
                SetSortValue(row, "Cycles", d.PowerCycleCount);
                SetSortValue(row, "Reallocated", d.ReallocatedSectors);
                SetSortValue(row, "Pending", d.PendingSectors);
                SetSortValue(row, "Uncorrectable", d.UncorrectableSectors);
                SetSortValue(row, "Crc", d.CrcErrors);
                SetSortValue(row, "Wear", d.WearPercent);
                SetSortValue(row, "Spare", d.AvailableSparePercent);
                SetSortValue(row, "Media", d.MediaErrors);
            }
            // No selection is made when the list is empty; UpdateTrend then falls back to the
            // first snapshot found, or to an empty spec.
            if (grid.Rows.Count > 0) grid.Rows[0].Selected = true;
        }

        /// <summary>
        /// Partitions are first matched on the physical drive number. Only when that finds nothing
        /// is the source ID searched for the partition's drive with its colon. For example, a
        /// partition "D:" matches a source ID containing "D:" but not "Drive 1". Duplicates are
        /// dropped ignoring case, and an empty string means no match.
        /// </summary>
        private string DriveLettersFor(SmartDeviceSnapshot device)
        {
            List<string> letters = new List<string>();
            if (device.PhysicalDriveIndex.HasValue)
            {
                // Entries from this pass carry the partition label, so drive "C:" with label
                // "System" becomes "C: System".
                letters.AddRange(partitions
                    .Where(p => p.PhysicalDriveIndex.HasValue && p.PhysicalDriveIndex.Value == device.PhysicalDriveIndex.Value)
                    .OrderBy(p => p.Drive, StringComparer.OrdinalIgnoreCase)
                    .Select(p => string.IsNullOrWhiteSpace(p.DisplayLabel) ? p.Drive : p.Drive + " " + p.DisplayLabel));
            }
            if (letters.Count == 0 && !string.IsNullOrWhiteSpace(device.SourceId))
            {
                // The fallback lists bare drives without labels, sorted ignoring case.
                letters.AddRange(partitions
                    .Where(p => device.SourceId.IndexOf(p.Drive, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(p => p.Drive, StringComparer.OrdinalIgnoreCase)
                    .Select(p => p.Drive));
            }
            return string.Join(", ", letters.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A missing value is stored as NaN so that NumericSortValue can tell "no number" apart
        /// from a real 0. A temperature of 41 becomes 41.0.
        /// </summary>
        private static void SetSortValue(DataGridViewRow row, string column, int? value)
        {
            row.Cells[column].Tag = value.HasValue ? (double)value.Value : double.NaN;
        }

        private static void SetSortValue(DataGridViewRow row, string column, long? value)
        {
            row.Cells[column].Tag = value.HasValue ? (double)value.Value : double.NaN;
        }

        /// <summary>
        /// When neither cell gives a number (text columns such as Device), the event is left
        /// unhandled and the grid falls back to its own comparison of the values.
        /// </summary>
        private void OnSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            // The row index passed by the event is used to reach the cell's tag, since the event
            // itself hands over only the displayed values.
            double? left = NumericSortValue(e.CellValue1, grid.Rows[e.RowIndex1].Cells[e.Column.Index].Tag);
            double? right = NumericSortValue(e.CellValue2, grid.Rows[e.RowIndex2].Cells[e.Column.Index].Tag);
            if (left.HasValue || right.HasValue)
            {
                e.SortResult = NullableCompare(left, right);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The stored double is preferred. Otherwise the displayed text is parsed with the current
        /// culture, so "" and "SATA" give null and "41" gives 41.
        /// </summary>
        private static double? NumericSortValue(object value, object tag)
        {
            if (tag is double)
            {
                double tagValue = (double)tag;
                if (!double.IsNaN(tagValue)) return tagValue;
            }
            double parsed;
            return double.TryParse(Convert.ToString(value) ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed) ? parsed : (double?)null;
        }

        /// <summary>
        /// Missing values sort after any number: left null and right 5 gives 1, so the empty cell
        /// comes second. Two missing values compare as equal.
        /// </summary>
        private static int NullableCompare(double? left, double? right)
        {
            if (!left.HasValue && !right.HasValue) return 0;
            if (!left.HasValue) return 1;
            if (!right.HasValue) return -1;
            return left.Value.CompareTo(right.Value);
        }

        private void ApplyColumnWidths()
        {
            applyingColumnWidths = true;
            try
            {
                // Only columns named in the stored text are changed; the others keep the default
                // widths from AddColumn.
                Dictionary<string, int> widths = ParseColumnWidths(settings.SmartDetailsColumnWidthsCsv);
                foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>())
                {
                    int width;
                    if (widths.TryGetValue(column.Name, out width))
                        column.Width = Math.Max(column.MinimumWidth, Math.Min(1400, width));
                }
            }
            finally { applyingColumnWidths = false; }
        }

        private void ApplyColumnVisibility()
        {
            // Hidden names are matched ignoring case; a name that matches no column has no effect.
            List<string> hidden = settings.ParseSmartDetailsHiddenColumns();
            foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>())
                column.Visible = !hidden.Contains(column.Name, StringComparer.OrdinalIgnoreCase);
            // If the stored list hides every column, the first column is shown again so the grid
            // never ends up empty.
            if (!grid.Columns.Cast<DataGridViewColumn>().Any(c => c.Visible) && grid.Columns.Count > 0)
                grid.Columns[0].Visible = true;
        }

        private void PopulateColumnMenu()
        {
            columnMenu.Items.Clear();
            columnMenu.Items.Add(I18n.T(language, "ColumnPresetStandard"), null, delegate { ApplyColumnPreset("standard"); });
            columnMenu.Items.Add(I18n.T(language, "ColumnPresetSmart"), null, delegate { ApplyColumnPreset("smart"); });
            columnMenu.Items.Add(I18n.T(language, "ColumnPresetBackup"), null, delegate { ApplyColumnPreset("backup"); });
            columnMenu.Items.Add(I18n.T(language, "ColumnPresetMinimal"), null, delegate { ApplyColumnPreset("minimal"); });
            columnMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem autoCurrent = new ToolStripMenuItem(I18n.T(language, "AutoSizeThisColumn"), null, delegate {
                DataGridViewColumn col = grid.CurrentCell != null ? grid.Columns[grid.CurrentCell.ColumnIndex] : null;
                // The width is saved at once, not through the debounce timer, because this is a
                // single explicit action.
                SubWindowStateService.AutoSizeColumnToContent(grid, col); SaveColumnWidthsNow(); });
            autoCurrent.ToolTipText = I18n.T(language, "TipAutoSizeThisColumn");
            columnMenu.Items.Add(autoCurrent);
            ToolStripMenuItem autoAll = new ToolStripMenuItem(I18n.T(language, "AutoSizeAllColumns"), null, delegate { SubWindowStateService.AutoSizeAllColumnsToContent(grid); SaveColumnWidthsNow(); });
            autoAll.ToolTipText = I18n.T(language, "TipAutoSizeAllColumns");
            columnMenu.Items.Add(autoAll);
            columnMenu.Items.Add(new ToolStripSeparator());
            foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
            {
                // Each item captures its own column. Clicking passes the current visibility as the
                // "hidden" argument, so a visible column gets hidden and a hidden one gets shown.
                ToolStripMenuItem item = new ToolStripMenuItem(column.HeaderText.Replace("\r\n", " "), null, delegate { SetColumnHidden(column.Name, column.Visible); });
                item.Checked = column.Visible;
                item.Tag = column.Name;
                columnMenu.Items.Add(item);
            }
            columnMenu.Items.Add(new ToolStripSeparator());
            columnMenu.Items.Add(I18n.T(language, "ResetColumns"), null, delegate { ResetColumns(); });
        }

        /// <summary>
        /// The preset replaces the whole hidden list instead of adding to it, and the grid is
        /// updated from the saved settings afterwards.
        /// </summary>
        private void ApplyColumnPreset(string preset)
        {
            settings.SmartDetailsHiddenColumnsCsv = string.Join(",", SmartDetailsPresetHiddenColumns(preset));
            settings.Normalize();
            SettingsStore.Save(settings, logger, "smart-details-column-preset-" + preset);
            ApplyColumnVisibility();
        }

        /// <summary>
        /// "backup" hides the 8 error and wear columns plus nothing else, leaving 10 visible.
        /// "minimal" hides 13 of the 18 columns, leaving Drive, Device, Health, Temp and Risk.
        /// "standard", "smart" and any unknown name hide nothing.
        /// </summary>
        private static IEnumerable<string> SmartDetailsPresetHiddenColumns(string preset)
        {
            switch ((preset ?? "").ToLowerInvariant())
            {
                case "backup": return new[] { "SourceId", "Reallocated", "Pending", "Uncorrectable", "Crc", "Wear", "Spare", "Media" };
                case "minimal": return new[] { "SourceId", "Disk", "Interface", "Enclosure", "Hours", "Cycles", "Reallocated", "Pending", "Uncorrectable", "Crc", "Wear", "Spare", "Media" };
                default: return Array.Empty<string>();
            }
        }

        private void SetColumnHidden(string columnName, bool hidden)
        {
            // Unknown column names are ignored.
            if (!grid.Columns.Contains(columnName)) return;
            // Only hiding is limited by the count; showing a column always goes through.
            int visibleCount = grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible);
            if (hidden && visibleCount <= 1) return; // keep at least one column visible
            settings.SetSmartDetailsColumnHidden(columnName, hidden);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "smart-details-hidden-columns");
            ApplyColumnVisibility();
        }

        /// <summary>
        /// Stored widths are cleared and every column gets its default width back. Display order is
        /// not reset here.
        /// </summary>
        private void ResetColumns()
        {
            // Hidden columns are cleared as well, so every column becomes visible again.
            settings.SmartDetailsColumnWidthsCsv = "";
            settings.SmartDetailsHiddenColumnsCsv = "";
            settings.Normalize();
            SettingsStore.Save(settings, logger, "smart-details-columns-reset");
            foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>())
            {
                column.Visible = true;
                // The Tag holds the int width set by AddColumn. These assignments raise
                // ColumnWidthChanged, so the debounce timer will later store the default widths.
                column.Width = (int)column.Tag;
            }
            ApplyColumnWidths();
        }

        /// <summary>
        /// Parses "Name=width" pairs separated by ";" or line breaks, with names matched ignoring
        /// case. "Temp=70;Hours=110" gives Temp 70 and Hours 110. "=5", "Temp=" and "Temp=abc" are
        /// skipped, and for a repeated name the last pair wins.
        /// </summary>
        internal static Dictionary<string, int> ParseColumnWidths(string text)
        {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in (text ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = item.Trim();
                int split = trimmed.IndexOf('=');
                // A split at 0 means there is no name, and a split at the last character means
                // there is no value; both entries are skipped.
                if (split <= 0 || split == trimmed.Length - 1) continue;
                string name = trimmed.Substring(0, split).Trim();
                string value = trimmed.Substring(split + 1).Trim();
                int width;
                if (name.Length > 0 && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out width))
                    result[name] = width;
            }
            return result;
        }

        /// <summary>
        /// Each width change restarts the timer, so a drag that fires many events leads to a single
        /// save 900 ms after the last change.
        /// </summary>
        private void ScheduleColumnWidthSave()
        {
            if (applyingColumnWidths || grid.Columns.Count == 0) return;
            columnSaveTimer.Stop();
            columnSaveTimer.Start();
        }

        private void SaveColumnWidthsNow()
        {
            // The timer is stopped first so that a call from OnFormClosing or from a menu action
            // cancels any save still pending.
            columnSaveTimer.Stop();
            if (applyingColumnWidths || grid.Columns.Count == 0) return;
            // Widths are written in display order as "Name=width" joined by ";", using invariant
            // digits so that ParseColumnWidths reads them back the same under any culture.
            string text = string.Join(";", grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name + "=" + c.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // If nothing changed, the settings file is left alone.
            if (text.Equals(settings.SmartDetailsColumnWidthsCsv, StringComparison.Ordinal)) return;
            settings.SmartDetailsColumnWidthsCsv = text;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "smart-details-column-widths");
        }

        private void UpdateTrend()
        {
            // The snapshot comes from the row tag set in FillGrid; without a selection, the first
            // current snapshot and then the first history snapshot supply the device spec.
            SmartDeviceSnapshot selected = grid.SelectedRows.Count > 0 ? grid.SelectedRows[0].Tag as SmartDeviceSnapshot : null;
            string deviceSpec = selected?.DeviceSpec ?? current.FirstOrDefault()?.DeviceSpec ?? history.FirstOrDefault()?.DeviceSpec ?? "";
            trend.DeviceSpec = deviceSpec;
            // Device specs are matched ignoring case, and points are sorted oldest first by
            // CheckedAt.
            trend.History = history.Where(h => h.DeviceSpec.Equals(deviceSpec, StringComparison.OrdinalIgnoreCase)).OrderBy(h => h.CheckedAt).ToList();
            // A device without history still gets a one-point chart from its selected snapshot,
            // which also enables the chart export buttons.
            if (trend.History.Count == 0 && selected != null) trend.History = new List<SmartDeviceSnapshot> { selected };
            trend.Invalidate();
        }

        /// <summary>
        /// Thousands separators follow the current culture: 12345 is shown as "12,345" under
        /// English settings or "12.345" under German. Null is shown as an empty cell.
        /// </summary>
        private static string F(int? value) { return value.HasValue ? value.Value.ToString("N0") : ""; }
        private static string F(long? value) { return value.HasValue ? value.Value.ToString("N0") : ""; }
    }
}
