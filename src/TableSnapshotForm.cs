/*
 * Shows a fixed list of rows in a read-only, sortable grid. Callers describe the columns with
 * TableSnapshotColumn and the rows with TableSnapshotRow. The constructor builds the columns first
 * through BuildGrid, then adds each row and stores its TableSnapshotRow in the grid row's Tag.
 * Both the double-click handler and the sort comparer read that Tag back. StyleGrid is internal
 * and static, so it can be applied to any DataGridView.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// Describes one grid column. Name becomes the grid column's name and is also the key that rows
    /// use in CellToolTips and SortValues. Width is the starting width and MinimumWidth is the
    /// floor for resizing.
    /// </summary>
    internal sealed class TableSnapshotColumn
    {
        public TableSnapshotColumn(string name, string header, int width, int minimumWidth, bool rightAligned, string toolTip)
        {
            Name = name;
            Header = header;
            Width = width;
            MinimumWidth = minimumWidth;
            RightAligned = rightAligned;
            ToolTip = toolTip;
        }

        public string Name { get; }
        public string Header { get; }
        public int Width { get; }
        public int MinimumWidth { get; }
        public bool RightAligned { get; }
        public string ToolTip { get; }
    }

    /// <summary>
    /// One row of a snapshot table; the values line up index by index with the columns. Empty
    /// colours keep the grid's style.
    /// </summary>
    internal sealed class TableSnapshotRow
    {
        /// <summary>
        /// Copies the values once into a list. A null values sequence throws here, and a null
        /// openPath is stored as an empty string.
        /// </summary>
        public TableSnapshotRow(IEnumerable<string> values, string openPath)
        {
            Values = values.ToList();
            OpenPath = openPath ?? "";
        }

        public IReadOnlyList<string> Values { get; }
        public string OpenPath { get; }
        /// <summary>
        /// Keyed by column name, case-insensitively. A column with no entry leaves its cell without
        /// a tool tip.
        /// </summary>
        public Dictionary<string, string> CellToolTips { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A column with no entry here sorts by its cell text as a string. For example, a double 10
        /// placed here sorts above 9, while the texts "10" and "9" would sort the other way round.
        /// </summary>
        public Dictionary<string, IComparable> SortValues { get; } = new Dictionary<string, IComparable>(StringComparer.OrdinalIgnoreCase);
        public Color ForeColor { get; set; } = Color.Empty;
        public Color BackColor { get; set; } = Color.Empty;
    }

    /// <summary>
    /// Read-only grid window over a table frozen when it opens: columns and rows are read once.
    /// A double-click hands the row's path to openPath.
    /// </summary>
    internal sealed class TableSnapshotForm : Form
    {
        private readonly DataGridView grid = new DataGridView();
        private readonly Action<string> openPath;

        public TableSnapshotForm(string title, IEnumerable<TableSnapshotColumn> columns, IEnumerable<TableSnapshotRow> rows, Action<string> openPath, AppSettings settings, Logger logger, string windowKey)
        {
            this.openPath = openPath;
            // Any language other than "en", in any letter case, falls back to German; for example,
            // "fr" gives "de".
            var language = settings.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(640, 360);
            Size = new Size(1100, 600);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);
            SubWindowStateService.AttachWindow(this, windowKey, settings, logger, new Size(1100, 600));

            // Row 0 takes all the remaining height for the grid, and row 1 is a fixed 44 px strip
            // for the button.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(12) };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            Controls.Add(layout);
            // Must run before rows are added, because each row's values are matched to the columns
            // by position.
            BuildGrid(columns.ToList());
            layout.Controls.Add(grid, 0, 0);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var close = new Button { Text = language == "de" ? "Schließen" : "Close", Width = 100 };
            close.Click += (_, __) => Close();
            buttons.Controls.Add(close);
            layout.Controls.Add(buttons, 0, 1);
            // Enter closes the form.
            AcceptButton = close;

            // The rows sequence is enumerated exactly once here.
            foreach (var row in rows.ToList())
            {
                // Cast turns the strings into the object array that Rows.Add takes. The value at
                // index i lands in the column at index i.
                var index = grid.Rows.Add(row.Values.Cast<object>().ToArray());
                var gridRow = grid.Rows[index];
                // The sort comparer and the double-click handler both cast this Tag back to
                // TableSnapshotRow.
                gridRow.Tag = row;
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    // Tool tips are looked up by the grid column's name, which is the snapshot
                    // column's Name.
                    if (row.CellToolTips.TryGetValue(column.Name, out var tip)) gridRow.Cells[column.Index].ToolTipText = tip;
                }
                if (!row.ForeColor.IsEmpty) gridRow.DefaultCellStyle.ForeColor = row.ForeColor;
                if (!row.BackColor.IsEmpty) gridRow.DefaultCellStyle.BackColor = row.BackColor;
            }
            // Called only after every column and row is in place.
            SubWindowStateService.AttachGrid(this, grid, windowKey, settings, logger);
        }

        private void BuildGrid(List<TableSnapshotColumn> columns)
        {
            grid.Dock = DockStyle.Fill;
            grid.AllowUserToOrderColumns = true;
            grid.MultiSelect = false;
            StyleGrid(grid);
            foreach (var snapshotColumn in columns)
            {
                // Columns.Add returns the new index. The snapshot Name becomes the column name,
                // which the row dictionaries use as their key.
                var column = grid.Columns[grid.Columns.Add(snapshotColumn.Name, snapshotColumn.Header)];
                column.Width = snapshotColumn.Width;
                column.MinimumWidth = snapshotColumn.MinimumWidth;
                column.ToolTipText = snapshotColumn.ToolTip;
                // With Programmatic mode, a header click does not sort on its own. SortBy does the
                // sorting and sets the sort glyphs.
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
                column.DefaultCellStyle.Alignment = snapshotColumn.RightAligned ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            }
            grid.ColumnHeaderMouseClick += (_, e) => SortBy(grid.Columns[e.ColumnIndex]);
            grid.CellDoubleClick += (_, e) =>
            {
                // RowIndex is -1 on the header row, so a double-click there does nothing. A row
                // with no path still passes an empty string, and a null openPath callback is
                // simply skipped.
                if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].Tag is TableSnapshotRow row) openPath?.Invoke(row.OpenPath);
            };
        }

        /// <summary>
        /// The look of the read-only grids: no new-row line or row headers, whole-row selection,
        /// two-line headers 44 px high and the usual colours.
        /// </summary>
        internal static void StyleGrid(DataGridView grid)
        {
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.ReadOnly = true;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.RowHeadersVisible = false;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeight = 44;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 235, 241);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(35, 43, 53);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(203, 225, 236);
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 30, 40);
            grid.RowTemplate.Height = 22;
        }

        /// <summary>
        /// A header click sorts by that column, the same column again reverses the order. Sort
        /// values are compared where the rows have them, the cell text otherwise; a missing value
        /// or NaN goes last in either direction, so it never hides the real values.
        /// </summary>
        private void SortBy(DataGridViewColumn column)
        {
            // Sorts descending only when the column currently shows an ascending glyph. A new
            // column, whose glyph is None, or one that shows descending sorts ascending, so
            // repeated clicks alternate: ascending, descending, ascending.
            bool descending = column.HeaderCell.SortGlyphDirection == SortOrder.Ascending;
            grid.Sort(Comparer<DataGridViewRow>.Create((a, b) =>
            {
                var left = SortValue(a, column);
                var right = SortValue(b, column);
                bool leftMissing = left == null || (left is double l && double.IsNaN(l));
                bool rightMissing = right == null || (right is double r && double.IsNaN(r));
                // This returns before the sign flip below, so missing values stay last in both
                // directions. Two missing values count as equal.
                if (leftMissing || rightMissing) return leftMissing == rightMissing ? 0 : leftMissing ? 1 : -1;
                // Values of the same runtime type use their own CompareTo. Mixed types, such as a
                // double 5.0 and the text "n/a", fall back to their ToString forms, compared in
                // the current culture ignoring case.
                int result = left.GetType() == right.GetType() ? left.CompareTo(right) : string.Compare(left.ToString(), right.ToString(), StringComparison.CurrentCultureIgnoreCase);
                return descending ? -result : result;
            }));
            // Only one column keeps a glyph. A later click on another column therefore starts
            // ascending.
            foreach (DataGridViewColumn other in grid.Columns) other.HeaderCell.SortGlyphDirection = SortOrder.None;
            column.HeaderCell.SortGlyphDirection = descending ? SortOrder.Descending : SortOrder.Ascending;
        }

        /// <summary>
        /// Uses the row's sort value for this column if there is one, and otherwise the cell text.
        /// Convert.ToString turns a null cell into an empty string, so an empty cell is not treated
        /// as missing and sorts first when ascending.
        /// </summary>
        private static IComparable SortValue(DataGridViewRow row, DataGridViewColumn column)
        {
            // Relies on every grid row carrying a TableSnapshotRow Tag, which the constructor sets
            // for each row it adds.
            var snapshot = (TableSnapshotRow)row.Tag;
            return snapshot.SortValues.TryGetValue(column.Name, out var value) ? value : Convert.ToString(row.Cells[column.Index].Value);
        }
    }
}
