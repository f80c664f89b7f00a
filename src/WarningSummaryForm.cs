/*
 * Shows disk warnings in a sortable, filterable grid and lets the user acknowledge them or start
 * follow-up tools. The constructor picks the language, restores the window state, builds the
 * controls in BuildUi and fills the grid through FillRows. Every change to the search box or the
 * expired checkbox calls FillRows again, which reads AllRows, narrows it in FilterRows and
 * rebuilds every grid row. Each row keeps its WarningRecord in its Tag and each cell keeps a typed
 * sort key in its Tag, which OnSortCompare reads. The acknowledge buttons change the selected
 * record, store the change through WarningStateService and refill the grid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// Modal-style window over one scan result; the grid and the summary label are rebuilt from the
    /// data on every filter change, so no row state survives a refill.
    /// </summary>
    internal sealed class WarningSummaryForm : Form
    {
        private readonly AppSettings settings;
        private readonly Logger logger;
        private readonly ScanResult result;
        /// <summary>
        /// Only "en" or "de"; every text switch in the class tests for "de", so any other setting
        /// value ends up German.
        /// </summary>
        private readonly string language;
        private readonly Action openExternalProfiles;
        private readonly Action openExternalTopology;
        /// <summary>
        /// Rows carry their WarningRecord in Tag, and cells carry the IComparable sort key set by
        /// SetCell.
        /// </summary>
        private readonly DataGridView grid = new DataGridView();
        private readonly TextBox search = new TextBox();
        private readonly CheckBox showExpired = new CheckBox();
        private readonly Label summary = new Label();
        /// <summary>
        /// Shared by the search box, the buttons and the grid headers; it is disposed in
        /// OnFormClosing.
        /// </summary>
        private readonly ToolTip tips = new ToolTip();

        public WarningSummaryForm(ScanResult result, AppSettings settings, Logger logger, Action openExternalProfiles, Action openExternalTopology)
        {
            this.result = result;
            this.settings = settings;
            this.logger = logger;
            this.openExternalProfiles = openExternalProfiles;
            this.openExternalTopology = openExternalTopology;
            // Any value other than "en" (case-insensitive) becomes "de", so language holds one of
            // two values from here on.
            language = settings.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            Text = I18n.T(language, "WarningSummary");
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(900, 560);
            Size = new Size(1180, 760);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);
            // The default size passed here matches the Size set above; the window key must stay
            // stable for saved placement to be found again.
            SubWindowStateService.AttachWindow(this, "warning-summary", settings, logger, new Size(1180, 760));
            BuildUi();
            // FillRows needs the columns created in BuildUi, so this order cannot be swapped.
            FillRows();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Uses the same key as AttachGrid in BuildUi; if the two keys differ, the column
            // layout is saved but never restored.
            SubWindowStateService.SaveGridState(grid, "warning-summary-grid", settings, logger);
            tips.Dispose();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Three stacked rows: a 70 px filter area, the grid taking the remaining height, and a 42
        /// px button bar.
        /// </summary>
        private void BuildUi()
        {
            TableLayoutPanel main = new TableLayoutPanel();
            main.Dock = DockStyle.Fill;
            main.RowCount = 3;
            main.ColumnCount = 1;
            main.Padding = new Padding(12);
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 70F));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            Controls.Add(main);

            TableLayoutPanel controls = new TableLayoutPanel();
            controls.Dock = DockStyle.Fill;
            // Four columns are declared, but row 0 only uses the first two (search and checkbox);
            // the summary label spans all four in row 1.
            controls.ColumnCount = 4;
            controls.RowCount = 2;
            controls.BackColor = Color.FromArgb(244, 247, 250);
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320F));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            main.Controls.Add(controls, 0, 0);

            search.Dock = DockStyle.Fill;
            search.Margin = new Padding(0, 2, 10, 4);
            // Every keystroke rebuilds the whole grid, including a fresh read of AllRows.
            search.TextChanged += delegate { FillRows(); };
            tips.SetToolTip(search, language == "de" ? "Warnungen nach Laufwerk, Auslöser, Bewertung, Todo oder Text filtern." : "Filter warnings by drive, trigger, assessment, todo or text.");
            controls.Controls.Add(search, 0, 0);

            showExpired.Text = language == "de" ? "Abgelaufene anzeigen" : "Show expired";
            showExpired.AutoSize = true;
            showExpired.Margin = new Padding(0, 6, 12, 0);
            showExpired.CheckedChanged += delegate { FillRows(); };
            controls.Controls.Add(showExpired, 1, 0);

            summary.Dock = DockStyle.Fill;
            summary.TextAlign = ContentAlignment.MiddleLeft;
            summary.ForeColor = Color.FromArgb(88, 99, 112);
            summary.AutoEllipsis = true;
            controls.SetColumnSpan(summary, 4);
            controls.Controls.Add(summary, 0, 1);

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToOrderColumns = true;
            grid.AllowUserToResizeColumns = true;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            // Column widths are fixed by AddColumn and by any restored grid state, not auto-sized,
            // so long texts are clipped rather than widening the grid.
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            grid.ScrollBars = ScrollBars.Both;
            grid.RowHeadersVisible = false;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 42;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 235, 241);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(203, 225, 236);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 30, 40);
            grid.RowTemplate.Height = 23;
            // Sorting goes through the cell Tags instead of the displayed strings; see
            // OnSortCompare.
            grid.SortCompare += OnSortCompare;
            grid.CellContentClick += OnCellContentClick;
            main.Controls.Add(grid, 0, 1);
            BuildColumns();
            // Called after BuildColumns so the full column set exists when the stored grid state
            // is attached.
            SubWindowStateService.AttachGrid(this, grid, "warning-summary-grid", settings, logger);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // Right-to-left flow puts the first button added (Close) at the far right; the buttons
            // appear in the reverse of the order they are added.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;
            main.Controls.Add(buttons, 0, 2);

            buttons.Controls.Add(BuildButton(language == "de" ? "Schließen" : "Close", I18n.T(language, "TipWarningClose"), delegate { Close(); }));
            buttons.Controls.Add(BuildButton(language == "de" ? "Kopieren" : "Copy", I18n.T(language, "TipWarningCopy"), delegate
            {
                // PlainText re-runs FilterRows, so the copy follows the filter order, not any sort
                // the user clicked in the grid; an empty result leaves the clipboard untouched.
                string text = PlainText();
                if (!string.IsNullOrEmpty(text))
                {
                    Clipboard.SetText(text);
                }
            }));
            // Passing null removes the acknowledgement, both on the record and in stored state.
            buttons.Controls.Add(BuildButton(language == "de" ? "Anerkennung löschen" : "Clear ack", I18n.T(language, "TipWarningAckClear"), delegate { AcknowledgeSelected(null); }));
            // The deadline is local time 30 days from the click; FillRows compares it against
            // DateTime.Now.
            buttons.Controls.Add(BuildButton(language == "de" ? "30 Tage anerkennen" : "Ack 30 days", I18n.T(language, "TipWarningAck30"), delegate { AcknowledgeSelected(DateTime.Now.AddDays(30)); }));
        }

        /// <summary>
        /// Width is the larger of 112 px and the measured text plus 18 px; for example, a label
        /// measuring 130 px gives a 148 px button.
        /// </summary>
        private Button BuildButton(string text, string tip, EventHandler handler)
        {
            Button button = new Button();
            button.Text = text;
            button.Width = Math.Max(112, TextRenderer.MeasureText(text, Font).Width + 18);
            button.Height = 29;
            button.Margin = new Padding(6, 6, 0, 0);
            button.BackColor = Color.FromArgb(232, 238, 244);
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Color.FromArgb(190, 199, 210);
            button.Click += handler;
            tips.SetToolTip(button, tip);
            return button;
        }

        /// <summary>
        /// Column Names are the keys used by SetCell, OnCellContentClick and the saved grid state,
        /// so they must stay unchanged; only the headers are localized. Clear lets this run again
        /// without duplicating columns.
        /// </summary>
        private void BuildColumns()
        {
            grid.Columns.Clear();
            AddColumn("Status", "Status", 92, 60, false, language == "de" ? "Aktiv, abgelaufen oder bis Datum anerkannt." : "Active, expired or acknowledged until a date.");
            AddColumn("Category", I18n.T(language, "Category"), 110, 70, false, language == "de" ? "Warnungsthema, z.B. Speicherplatz, SMART, Cloud oder Extern/Backup." : "Warning topic such as space, SMART, cloud or external/backup.");
            AddColumn("Severity", I18n.T(language, "Assessment"), 92, 60, false, language == "de" ? "Bewertung der Dringlichkeit." : "Urgency assessment.");
            AddColumn("Score", "Score", 64, 50, true, language == "de" ? "Risikoscore 0-100; höher bedeutet dringender." : "Risk score 0-100; higher means more urgent.");
            AddLinkColumn("Drive", I18n.T(language, "Partition"), 130, 70, language == "de" ? "Klick öffnet das Laufwerk im Explorer." : "Click opens the drive in Explorer.");
            AddColumn("Trigger", language == "de" ? "Auslöser" : "Trigger", 170, 80, false, language == "de" ? "Rot markiert ist der Wert, der die Warnung auslöst." : "Red marks the value that triggers the warning.");
            AddColumn("Recommended", I18n.T(language, "RecommendedAction"), 160, 80, false, language == "de" ? "Kurzer nächster sinnvoller Schritt." : "Short next useful step.");
            AddLinkColumn("Todo", I18n.T(language, "Todo"), 210, 80, I18n.T(language, "TipTodo"));
            AddColumn("Text", I18n.T(language, "WarningStatus"), 300, 120, false, language == "de" ? "Originale Warnungsmeldung." : "Original warning message.");
            AddColumn("Advice", I18n.T(language, "Advice"), 340, 120, false, language == "de" ? "Kurze Bewertung und nächster sinnvoller Schritt." : "Short assessment and next useful step.");
            AddColumn("FirstSeen", language == "de" ? "Erstmalig" : "First seen", 130, 80, false, language == "de" ? "Erstes Auftreten dieser Warnung." : "First time this warning was seen.");
            AddColumn("LastSeen", language == "de" ? "Zuletzt" : "Last seen", 130, 80, false, language == "de" ? "Letztes Auftreten dieser Warnung." : "Last time this warning was seen.");
            AddColumn("Resolved", language == "de" ? "Nicht mehr seit" : "Resolved since", 130, 80, false, language == "de" ? "Seit wann die Warnung nicht mehr aktiv ist." : "Since when this warning stopped being active.");
            AddColumn("Assignment", language == "de" ? "Zuweisung" : "Assignment", 130, 80, false, language == "de" ? "Datum der gespeicherten Laufwerks-/Portzuweisung, falls relevant." : "Date of the stored drive/port assignment, if relevant.");
            AddColumn("AckUntil", language == "de" ? "Anerkannt bis" : "Ack until", 130, 80, false, language == "de" ? "Bis zu diesem Datum wurde die Warnung anerkannt." : "The warning has been acknowledged until this date.");
        }

        /// <summary>
        /// Numeric columns are right-aligned in both cells and header; only Score is created as
        /// numeric.
        /// </summary>
        private void AddColumn(string name, string header, int width, int minWidth, bool numeric, string tip)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.Width = width;
            column.MinimumWidth = minWidth;
            column.SortMode = DataGridViewColumnSortMode.Automatic;
            column.Resizable = DataGridViewTriState.True;
            column.DefaultCellStyle.Alignment = numeric ? DataGridViewContentAlignment.TopRight : DataGridViewContentAlignment.TopLeft;
            column.HeaderCell.Style.Alignment = numeric ? DataGridViewContentAlignment.TopRight : DataGridViewContentAlignment.TopLeft;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            column.ToolTipText = tip;
            column.HeaderCell.ToolTipText = tip;
            grid.Columns.Add(column);
        }

        private void AddLinkColumn(string name, string header, int width, int minWidth, string tip)
        {
            DataGridViewLinkColumn column = new DataGridViewLinkColumn();
            column.Name = name;
            column.HeaderText = header;
            column.Width = width;
            column.MinimumWidth = minWidth;
            column.SortMode = DataGridViewColumnSortMode.Automatic;
            column.Resizable = DataGridViewTriState.True;
            // The column is in the grid before LinkBehavior and TrackVisitedState are set; Mono's
            // setters reach the grid.
            grid.Columns.Add(column);
            column.LinkBehavior = LinkBehavior.HoverUnderline;
            column.TrackVisitedState = false;
            column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.TopLeft;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            column.ToolTipText = tip;
            column.HeaderCell.ToolTipText = tip;
        }

        private void FillRows()
        {
            // Active records come first, then higher Score, then Category A–Z ignoring case; this
            // is the order on every refill until the user clicks a header.
            List<WarningRecord> rows = FilterRows().OrderByDescending(r => r.IsActive).ThenByDescending(r => r.Score).ThenBy(r => r.Category, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Clearing drops the selection and any header sort the user applied, so acknowledging
            // a row also resets the view.
            grid.Rows.Clear();
            foreach (WarningRecord warning in rows)
            {
                int index = grid.Rows.Add();
                DataGridViewRow row = grid.Rows[index];
                row.Tag = warning;
                // A record counts as acknowledged only while its deadline is now or later; once
                // the date passes, it shows as active or expired again without any stored change.
                bool ack = warning.AcknowledgedUntil.HasValue && warning.AcknowledgedUntil.Value >= DateTime.Now;
                // The text has three states, but the sort key has two: 2 for active (acknowledged
                // or not) and 1 for inactive, so acknowledged rows sort together with active ones.
                SetCell(row, "Status", ack ? (language == "de" ? "anerkannt" : "ack") : (warning.IsActive ? (language == "de" ? "aktiv" : "active") : (language == "de" ? "abgelaufen" : "expired")), warning.IsActive ? 2 : 1);
                SetCell(row, "Category", warning.Category, warning.Category);
                // Assessment sorts by the numeric Score rather than by the severity wording.
                SetCell(row, "Severity", warning.Severity, warning.Score);
                SetCell(row, "Score", warning.Score.ToString("N0", CultureInfo.CurrentCulture), warning.Score);
                SetCell(row, "Drive", DriveLabel(warning), DriveLabel(warning));
                // Shows TriggerDetail when Trigger is blank but sorts by Trigger; a null Trigger
                // leaves the cell without a sort Tag.
                SetCell(row, "Trigger", string.IsNullOrWhiteSpace(warning.Trigger) ? warning.TriggerDetail : warning.Trigger, warning.Trigger);
                SetCell(row, "Recommended", RecommendedAction(warning), RecommendedAction(warning));
                SetCell(row, "Todo", TodoLabel(warning), TodoLabel(warning));
                SetCell(row, "Text", warning.Text, warning.Text);
                SetCell(row, "Advice", warning.Advice, warning.Advice);
                SetCell(row, "FirstSeen", Date(warning.FirstSeenAt), warning.FirstSeenAt);
                SetCell(row, "LastSeen", Date(warning.LastSeenAt), warning.LastSeenAt);
                // A missing date becomes DateTime.MinValue so every cell in the column holds a
                // DateTime and compares by type in OnSortCompare; Date renders MinValue as an
                // empty string.
                SetCell(row, "Resolved", warning.ResolvedAt.HasValue ? Date(warning.ResolvedAt.Value) : "", warning.ResolvedAt ?? DateTime.MinValue);
                SetCell(row, "Assignment", warning.AssignmentAt.HasValue ? Date(warning.AssignmentAt.Value) : "", warning.AssignmentAt ?? DateTime.MinValue);
                SetCell(row, "AckUntil", warning.AcknowledgedUntil.HasValue ? Date(warning.AcknowledgedUntil.Value) : "", warning.AcknowledgedUntil ?? DateTime.MinValue);
                // Red marks the triggering value only while the warning is active; inactive
                // triggers are grey.
                row.Cells["Trigger"].Style.ForeColor = warning.IsActive ? Color.FromArgb(176, 0, 32) : Color.FromArgb(96, 106, 118);
                row.Cells["Trigger"].ToolTipText = TriggerTooltip(warning);
                row.Cells["Drive"].ToolTipText = string.IsNullOrWhiteSpace(warning.DrivePath) ? warning.PartitionHint : warning.DrivePath;
                row.Cells["Recommended"].ToolTipText = warning.Advice;
                row.Cells["Todo"].ToolTipText = TodoTooltip(warning);
                // The inactive styling wins over acknowledgement, so an expired row that still has
                // a future acknowledgement date is grey, not green.
                if (!warning.IsActive)
                {
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(105, 115, 126);
                    row.DefaultCellStyle.BackColor = Color.FromArgb(244, 246, 248);
                }
                else if (ack)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(238, 244, 239);
                }
            }
            // The count and the advice use all records, not the filtered ones, so the summary does
            // not change with the search text or the checkbox.
            int active = AllRows().Count(r => r.IsActive);
            // The summary joins the advice from BuildOverallAdvice and the active count, formatted
            // with the WarningCountValue text.
            summary.Text = BuildOverallAdvice(AllRows().Where(r => r.IsActive).ToList(), language == "de") + "  |  " + String.Format(CultureInfo.CurrentCulture, I18n.T(language, "WarningCountValue"), active);
        }

        /// <summary>
        /// A null value displays as empty text; the Tag is set only when the sort value is
        /// IComparable, so a null sort value leaves the cell without a key.
        /// </summary>
        private void SetCell(DataGridViewRow row, string name, string value, object sortValue)
        {
            row.Cells[name].Value = value ?? "";
            IComparable comparable = sortValue as IComparable;
            if (comparable != null)
            {
                row.Cells[name].Tag = comparable;
            }
        }

        /// <summary>
        /// Compares the typed Tags when both cells have one of the same type; otherwise e.Handled
        /// stays false and the grid falls back to its default comparison. For example, Score tags
        /// 1234 and 987 compare as numbers, whereas the displayed texts "1,234" and "987" would
        /// compare as strings.
        /// </summary>
        private void OnSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            IComparable a = grid.Rows[e.RowIndex1].Cells[e.Column.Index].Tag as IComparable;
            IComparable b = grid.Rows[e.RowIndex2].Cells[e.Column.Index].Tag as IComparable;
            if (a != null && b != null && a.GetType() == b.GetType())
            {
                e.SortResult = a.CompareTo(b);
                e.Handled = true;
            }
        }

        private void OnCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // A negative index means a header click, which has no row.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            WarningRecord warning = grid.Rows[e.RowIndex].Tag as WarningRecord;
            if (warning == null)
            {
                return;
            }
            string column = grid.Columns[e.ColumnIndex].Name;
            // Failures from opening the folder or building the menu are logged and shown to the
            // user instead of escaping the grid event.
            try
            {
                if (column == "Drive")
                {
                    OpenFolder(warning.DrivePath);
                }
                else if (column == "Todo")
                {
                    // The menu opens under the clicked cell at its bottom-left corner, in grid
                    // coordinates.
                    Rectangle cell = grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);
                    ShowTodoMenu(warning, new Point(cell.Left, cell.Bottom));
                }
            }
            catch (Exception ex)
            {
                logger.Error("warning table action failed", ex);
                MessageBox.Show(ex.Message, I18n.T(language, "WarningSummary"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The menu is built fresh on each click: disk analyzers only for space warnings,
        /// HDSentinel when a path is stored, and the two external entries for external/backup
        /// warnings. When nothing applies, nothing is shown.
        /// </summary>
        private void ShowTodoMenu(WarningRecord warning, Point location)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.ShowItemToolTips = true;
            foreach (ExternalToolInfo tool in IsSpaceWarning(warning) ? ExternalToolService.FindDiskAnalyzers() : new List<ExternalToolInfo>())
            {
                // A per-iteration copy of the loop variable is captured by the click delegate.
                ExternalToolInfo localTool = tool;
                menu.Items.Add((language == "de" ? "Speicheranalyse: " : "Space analysis: ") + tool.Name, null, delegate { ExternalToolService.StartForDrive(localTool, warning.DrivePath); }).ToolTipText = tool.Path;
            }
            if (!string.IsNullOrWhiteSpace(warning.HdsentinelPath))
            {
                menu.Items.Add("HDSentinel", null, delegate { ExternalToolService.StartPlain(new ExternalToolInfo { Name = "Hard Disk Sentinel", Path = warning.HdsentinelPath }); }).ToolTipText = warning.HdsentinelPath;
            }
            if (ShouldShowExternalLink(warning))
            {
                menu.Items.Add(I18n.T(language, "ExternalProfiles"), null, delegate { openExternalProfiles(); }).ToolTipText = I18n.T(language, "ExternalProfilesHover");
                menu.Items.Add(I18n.T(language, "ExternalTopology"), null, delegate { openExternalTopology(); }).ToolTipText = I18n.T(language, "ExternalTopologyHover");
            }
            if (menu.Items.Count == 0)
            {
                return;
            }
            // The menu is disposed once it has closed and its click has run.
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(grid, location);
        }

        /// <summary>
        /// Acts on the grid's current row only. The in-memory record is changed first, so the
        /// refill shows the new state at once when rows come from the scan result; the stored state
        /// is updated through WarningStateService with the same key.
        /// </summary>
        private void AcknowledgeSelected(DateTime? until)
        {
            WarningRecord warning = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as WarningRecord;
            if (warning == null)
            {
                return;
            }
            warning.AcknowledgedUntil = until;
            WarningStateService.SetAcknowledgedUntil(warning.Key, until, logger);
            FillRows();
        }

        /// <summary>
        /// Applies three filters in order: inactive records appear only when the checkbox is on; an
        /// inactive record is dropped when an active one shares its TopicKey; and the search text
        /// must occur in RowText, ignoring case. For example, an active "Speicherplatz" warning on
        /// "c:" and an expired "Space" warning on "C:" both map to "SPACE|C:", so the expired one
        /// stays hidden even with the checkbox on.
        /// </summary>
        private IEnumerable<WarningRecord> FilterRows()
        {
            List<WarningRecord> all = AllRows().ToList();
            // The keys ignore case when matched, even though TopicKey already upper-cases the
            // drive part.
            HashSet<string> activeTopics = new HashSet<string>(all.Where(r => r.IsActive).Select(TopicKey), StringComparer.OrdinalIgnoreCase);
            string query = (search.Text ?? "").Trim();
            // The result is lazy; callers enumerate it once, either through ToList in FillRows or
            // through the loop in PlainText.
            return all
                .Where(r => showExpired.Checked || r.IsActive)
                .Where(r => r.IsActive || !activeTopics.Contains(TopicKey(r)))
                .Where(r => query.Length == 0 || RowText(r).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        /// <summary>
        /// Uses the scan's warning details when it has any; otherwise (no result, or an empty list)
        /// it reads the stored warning state.
        /// </summary>
        private IEnumerable<WarningRecord> AllRows()
        {
            if (result != null && result.WarningDetails.Count > 0)
            {
                return result.WarningDetails;
            }
            return WarningStateService.ReadState();
        }

        /// <summary>
        /// One line per record with its advice on the next line. The status words are German
        /// whatever the language setting, and {2:N0} formats with the current culture.
        /// </summary>
        private string PlainText()
        {
            StringBuilder sb = new StringBuilder();
            foreach (WarningRecord row in FilterRows())
            {
                sb.AppendLine(String.Format("{0} | {1} | {2:N0} | {3} | {4} | {5} | {6}", row.Category, row.Severity, row.Score, row.IsActive ? "aktiv" : "abgelaufen", RecommendedAction(row), TodoLabel(row), row.Text));
                sb.AppendLine(row.Advice);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the text the search box matches against. It includes analyzer names, so typing a
        /// tool name finds space warnings; this looks up the disk analyzers once per space-warning
        /// row on each search.
        /// </summary>
        private static string RowText(WarningRecord row)
        {
            return String.Join(" ", new string[] { row.Category, row.Severity, row.Text, row.Drive, row.DriveLabel, row.Trigger, row.TriggerDetail, row.PartitionHint, row.Advice, row.ToolName, row.ToolPath, row.HdsentinelPath, AnalyzerLabel(row) });
        }

        /// <summary>
        /// Falls back to PartitionHint when there is no drive letter; the label is appended only
        /// when the drive is set.
        /// </summary>
        private string DriveLabel(WarningRecord row)
        {
            if (String.IsNullOrWhiteSpace(row.Drive))
            {
                return row.PartitionHint;
            }
            if (!String.IsNullOrWhiteSpace(row.DriveLabel))
            {
                return row.Drive + " " + row.DriveLabel;
            }
            return row.Drive;
        }

        /// <summary>
        /// The first matching rule wins, in the order SMART, space, cloud, recycle bin,
        /// external/backup, general; for example, a category containing both "SMART" and "space"
        /// gets the SMART action.
        /// </summary>
        private string RecommendedAction(WarningRecord warning)
        {
            if (warning.Category.IndexOf("SMART", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return I18n.T(language, "WarningActionSmart");
            }
            if (IsSpaceWarning(warning))
            {
                return I18n.T(language, "WarningActionSpace");
            }
            if (warning.Category.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return I18n.T(language, "WarningActionCloud");
            }
            if (warning.Category.IndexOf("papier", StringComparison.OrdinalIgnoreCase) >= 0 || warning.Category.IndexOf("recycle", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return I18n.T(language, "WarningActionRecycle");
            }
            if (ShouldShowExternalLink(warning))
            {
                return I18n.T(language, "WarningActionExternal");
            }
            return I18n.T(language, "WarningActionGeneral");
        }

        /// <summary>
        /// Lists the same kinds of action that ShowTodoMenu offers, joined by " | " with duplicates
        /// removed. An empty result means the link cell is blank, and clicking it opens no menu.
        /// </summary>
        private string TodoLabel(WarningRecord warning)
        {
            List<string> links = new List<string>();
            if (!String.IsNullOrWhiteSpace(AnalyzerLabel(warning))) links.Add(language == "de" ? "Analyse" : "Analysis");
            if (!String.IsNullOrWhiteSpace(warning.HdsentinelPath)) links.Add("HDSentinel");
            if (ShouldShowExternalLink(warning)) { links.Add(I18n.T(language, "ExternalProfiles")); links.Add(I18n.T(language, "ExternalTopology")); }
            return String.Join(" | ", links.Distinct(StringComparer.CurrentCultureIgnoreCase));
        }

        private string TodoTooltip(WarningRecord warning)
        {
            List<string> lines = new List<string> { I18n.T(language, "TipTodo") };
            string analyzer = AnalyzerTooltip(warning);
            if (!String.IsNullOrWhiteSpace(analyzer)) lines.Add(analyzer);
            if (!String.IsNullOrWhiteSpace(warning.HdsentinelPath)) lines.Add("HDSentinel: " + warning.HdsentinelPath);
            if (ShouldShowExternalLink(warning)) { lines.Add(I18n.T(language, "ExternalProfilesHover")); lines.Add(I18n.T(language, "ExternalTopologyHover")); }
            return String.Join(Environment.NewLine, lines.Where(line => !String.IsNullOrWhiteSpace(line)));
        }

        /// <summary>
        /// Matches substrings of Category or Text, ignoring case; both must be non-null, because
        /// IndexOf on null throws.
        /// </summary>
        private static bool ShouldShowExternalLink(WarningRecord row)
        {
            return row.Category.IndexOf("extern", StringComparison.OrdinalIgnoreCase) >= 0 || row.Category.IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0 || row.Text.IndexOf("Topologie", StringComparison.OrdinalIgnoreCase) >= 0 || row.Text.IndexOf("Profile", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Matches German or English wording of the category, ignoring case.
        /// </summary>
        private static bool IsSpaceWarning(WarningRecord warning)
        {
            return warning.Category.IndexOf("speicher", StringComparison.OrdinalIgnoreCase) >= 0 || warning.Category.IndexOf("space", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Groups categories into SPACE, SMART, CLOUD or EXTERNAL (other categories are kept as
        /// they are) and joins the result with the upper-cased drive. For example, "Speicherplatz"
        /// on "c: " gives "SPACE|C:". The drive falls back to PartitionHint, which must then be
        /// non-null for Trim to work.
        /// </summary>
        private static string TopicKey(WarningRecord row)
        {
            string category = row.Category.IndexOf("speicher", StringComparison.OrdinalIgnoreCase) >= 0 || row.Category.IndexOf("space", StringComparison.OrdinalIgnoreCase) >= 0
                ? "SPACE"
                : row.Category.IndexOf("smart", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "SMART"
                    : row.Category.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "CLOUD"
                        : row.Category.IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0 || row.Category.IndexOf("extern", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "EXTERNAL"
                            : row.Category;
            string drive = String.IsNullOrWhiteSpace(row.Drive) ? row.PartitionHint : row.Drive;
            return category + "|" + drive.Trim().ToUpperInvariant();
        }

        private static void OpenFolder(string path)
        {
            // A blank path or a folder that does not exist is ignored silently, so clicking a
            // drive without a folder does nothing.
            if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return;
            }
            // Shell execution hands the folder path to the default handler, which opens it in
            // Explorer.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns an empty string for non-space warnings; otherwise the distinct analyzer names
        /// joined by commas, which may also be empty when no analyzer is found.
        /// </summary>
        private static string AnalyzerLabel(WarningRecord warning)
        {
            if (!IsSpaceWarning(warning))
            {
                return "";
            }
            return String.Join(", ", ExternalToolService.FindDiskAnalyzers().Select(t => t.Name).Distinct(StringComparer.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Looks up the analyzers before checking the category; the result is one "Name: Path" line
        /// per tool, or empty.
        /// </summary>
        private static string AnalyzerTooltip(WarningRecord warning)
        {
            List<ExternalToolInfo> tools = ExternalToolService.FindDiskAnalyzers();
            if (!IsSpaceWarning(warning) || tools.Count == 0)
            {
                return "";
            }
            return String.Join(Environment.NewLine, tools.Select(t => t.Name + ": " + t.Path));
        }

        /// <summary>
        /// Prefers TriggerDetail and falls back to Trigger, which is the reverse of the preference
        /// used for the cell text in FillRows.
        /// </summary>
        private string TriggerTooltip(WarningRecord warning)
        {
            return (language == "de" ? "Auslöser: " : "Trigger: ") + (String.IsNullOrWhiteSpace(warning.TriggerDetail) ? warning.Trigger : warning.TriggerDetail);
        }

        /// <summary>
        /// With no active warnings it returns a fixed sentence. If any active category contains
        /// "SMART", the SMART advice replaces the score hint. Otherwise it names the highest score:
        /// for example, Cloud at 40 and Space at 75 gives "highest current score: 75 (Space)".
        /// </summary>
        private static string BuildOverallAdvice(List<WarningRecord> active, bool de)
        {
            if (active.Count == 0)
            {
                return de ? "Keine aktive Warnung." : "No active warning.";
            }
            WarningRecord top = active.OrderByDescending(r => r.Score).First();
            if (active.Any(r => r.Category.IndexOf("SMART", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return de ? "SMART-Warnungen zuerst prüfen, danach Speicher- und Backup-Hinweise." : "Check SMART warnings first, then space and backup notices.";
            }
            return de ? "Von oben nach unten abarbeiten; höchster aktueller Score: " + top.Score.ToString("N0", CultureInfo.CurrentCulture) + " (" + top.Category + ")." : "Work from top to bottom; highest current score: " + top.Score.ToString("N0", CultureInfo.CurrentCulture) + " (" + top.Category + ").";
        }

        private static string Date(DateTime value)
        {
            // MinValue, used for missing dates, prints as empty. In the pattern, ':' is replaced
            // by the current culture's time separator, while '-' is printed literally.
            return value == DateTime.MinValue ? "" : value.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
        }
    }
}
