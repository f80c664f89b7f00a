/*
 * Remembers the size, position and maximized flag of secondary windows, and the column widths and
 * hidden columns of their grids, in three string settings that are keyed by a caller-chosen window
 * key. AttachWindow and AttachGrid apply any stored state at once and hook FormClosing, so the
 * current state is written back, normalized and saved through SettingsStore. The grid's context
 * menu also saves after every change it makes. Each setting holds semicolon-separated entries
 * whose pipe-separated fields are Base64 text or invariant-culture integers. A save parses the
 * whole string, removes the entries for its key, appends fresh ones and reserializes, so other
 * windows' entries survive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal static class SubWindowStateService
    {
        /// <summary>
        /// Call this before the form is shown, because StartPosition, which ApplyWindowState may
        /// set to Manual, only takes effect at first show. Each call adds another closing handler,
        /// so attaching the same form twice saves twice.
        /// </summary>
        public static void AttachWindow(Form form, string key, AppSettings settings, Logger logger, Size defaultSize)
        {
            ApplyWindowState(form, key, settings, defaultSize);
            form.FormClosing += delegate
            {
                SaveWindowState(form, key, settings);
                settings.Normalize();
                SettingsStore.Save(settings, logger, "subwindow-state-" + key);
            };
        }

        /// <summary>
        /// Any ContextMenuStrip the grid already has is replaced by the column menu.
        /// </summary>
        public static void AttachGrid(Form form, DataGridView grid, string key, AppSettings settings, Logger logger)
        {
            ApplyGridState(grid, key, settings);
            grid.ContextMenuStrip = BuildColumnMenu(grid, key, settings, logger);
            // With AttachWindow on the same form, the window handler and this grid handler each
            // call SettingsStore.Save on their own.
            form.FormClosing += delegate { SaveGridState(grid, key, settings, logger); };
        }

        /// <summary>
        /// Public so menu actions can persist at once. Both strings are rewritten in settings
        /// before Normalize and the single save.
        /// </summary>
        public static void SaveGridState(DataGridView grid, string key, AppSettings settings, Logger logger)
        {
            SaveGridWidths(grid, key, settings);
            SaveGridHidden(grid, key, settings);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "subwindow-grid-" + key);
        }

        public static void AutoSizeColumnToContent(DataGridView grid, DataGridViewColumn column)
        {
            if (grid == null || column == null)
            {
                return;
            }

            // A style without its own font falls back to the grid font.
            var headerFont = grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
            var cellFont = grid.DefaultCellStyle.Font ?? grid.Font;
            var flags = TextFormatFlags.NoClipping | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // The starting width is the header text, with line breaks turned into spaces, plus 18
            // px. A header measuring 60 px starts max at 78, and each cell adds 12 px to its own
            // text width instead.
            var max = TextRenderer.MeasureText((column.HeaderText ?? column.Name ?? "").Replace("\r\n", " ").Trim(), headerFont, Size.Empty, flags).Width + 18;
            foreach (DataGridViewRow row in grid.Rows)
            {
                // The placeholder new row and hidden rows do not count toward the width.
                if (row.IsNewRow || !row.Visible)
                {
                    continue;
                }

                var font = row.DefaultCellStyle.Font ?? cellFont;
                // FormattedValue is measured so the width fits the displayed text, not the raw
                // value. A null result becomes empty.
                var value = Convert.ToString(row.Cells[column.Index].FormattedValue, CultureInfo.CurrentCulture) ?? "";
                max = Math.Max(max, TextRenderer.MeasureText(value.Trim(), font, Size.Empty, flags).Width + 12);
            }

            // The column is switched to manual sizing before the width is assigned. The result is
            // clamped to MinimumWidth..1600, so a max of 2000 gives 1600, and 30 with a minimum of
            // 50 gives 50.
            column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            column.Width = Math.Max(column.MinimumWidth, Math.Min(1600, max));
        }

        public static void AutoSizeAllColumnsToContent(DataGridView grid)
        {
            if (grid == null)
            {
                return;
            }

            // Only visible columns are sized, in on-screen order.
            foreach (var column in grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex))
            {
                AutoSizeColumnToContent(grid, column);
            }
        }

        private static void ApplyWindowState(Form form, string key, AppSettings settings, Size defaultSize)
        {
            // The default size is set first so that a missing or unusable record still leaves the
            // form at defaultSize.
            form.Size = defaultSize;
            // The key match ignores case. If duplicates exist, the first parsed entry wins.
            var state = ParseWindowStates(settings.SubWindowStatesCsv).FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (state == null)
            {
                return;
            }

            // The stored size is raised to the form's MinimumSize in each dimension.
            var bounds = new Rectangle(state.X, state.Y, Math.Max(form.MinimumSize.Width, state.Width), Math.Max(form.MinimumSize.Height, state.Height));
            // If the saved rectangle overlaps no screen's working area, for example after a
            // monitor was removed, only the size is restored and placement is left to the form.
            if (!IsOnAnyScreen(bounds))
            {
                form.Size = new Size(bounds.Width, bounds.Height);
                return;
            }

            form.StartPosition = FormStartPosition.Manual;
            // Bounds are set before maximizing, so restoring the window returns to the saved
            // normal rectangle.
            form.Bounds = bounds;
            if (state.Maximized)
            {
                form.WindowState = FormWindowState.Maximized;
            }
        }

        private static void SaveWindowState(Form form, string key, AppSettings settings)
        {
            var states = ParseWindowStates(settings.SubWindowStatesCsv);
            states.RemoveAll(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // When the form is maximized or minimized, RestoreBounds supplies its normal-state
            // rectangle, so the stored size is the one to restore to.
            var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            // With an empty rectangle no entry is added, so any earlier entry for this key is
            // simply removed.
            if (bounds.Width > 0 && bounds.Height > 0)
            {
                // A minimized window is stored as not maximized.
                states.Add(new WindowStateRecord(key, bounds.X, bounds.Y, bounds.Width, bounds.Height, form.WindowState == FormWindowState.Maximized));
            }
            settings.SubWindowStatesCsv = SerializeWindowStates(states);
        }

        private static void ApplyGridState(DataGridView grid, string key, AppSettings settings)
        {
            // Widths are applied only to columns that still exist under the stored Name, clamped
            // to MinimumWidth..1600.
            foreach (var width in ParseGridWidths(settings.SubWindowGridColumnWidthsCsv).Where(w => w.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                if (grid.Columns.Contains(width.Column))
                {
                    var column = grid.Columns[width.Column];
                    column.Width = Math.Max(column.MinimumWidth, Math.Min(1600, width.Width));
                }
            }

            // Every column not listed as hidden is made visible, so columns added after the last
            // save show up.
            var hidden = new HashSet<string>(ParseGridHidden(settings.SubWindowGridHiddenColumnsCsv).Where(h => h.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Select(h => h.Column), StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.Visible = !hidden.Contains(column.Name);
            }
            // If the stored list hid every column, column 0 is shown again.
            EnsureOneColumnVisible(grid);
        }

        private static void SaveGridWidths(DataGridView grid, string key, AppSettings settings)
        {
            var records = ParseGridWidths(settings.SubWindowGridColumnWidthsCsv);
            records.RemoveAll(w => w.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // Every column is recorded, hidden ones included, so a hidden column keeps its width.
            // Serialization sorts the entries, so this order is not kept.
            foreach (var column in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
            {
                records.Add(new GridWidthRecord(key, column.Name, column.Width));
            }
            settings.SubWindowGridColumnWidthsCsv = SerializeGridWidths(records);
        }

        private static void SaveGridHidden(DataGridView grid, string key, AppSettings settings)
        {
            var records = ParseGridHidden(settings.SubWindowGridHiddenColumnsCsv);
            records.RemoveAll(h => h.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            // Only hidden columns are stored. A column that became visible drops out because all
            // of this key's entries were removed first.
            foreach (var column in grid.Columns.Cast<DataGridViewColumn>().Where(c => !c.Visible))
            {
                records.Add(new GridHiddenRecord(key, column.Name));
            }
            settings.SubWindowGridHiddenColumnsCsv = SerializeGridHidden(records);
        }

        private static ContextMenuStrip BuildColumnMenu(DataGridView grid, string key, AppSettings settings, Logger logger)
        {
            var menu = new ContextMenuStrip { ShowItemToolTips = true };
            // The items are rebuilt on each opening, so checkmarks, translated texts and the
            // target column match the grid at that moment.
            menu.Opening += delegate
            {
                menu.Items.Clear();
                var showAll = new ToolStripMenuItem(I18n.T(settings, "ShowAllColumns"), null, delegate
                {
                    foreach (DataGridViewColumn column in grid.Columns)
                    {
                        column.Visible = true;
                    }
                    SaveGridState(grid, key, settings, logger);
                });
                showAll.ToolTipText = I18n.T(settings, "TipShowAllColumns");
                menu.Items.Add(showAll);

                // The auto-size target is captured at opening: the current cell's column, or else
                // the first visible column. When neither exists, the item below is disabled.
                var selectedColumnOnOpen = grid.CurrentCell == null ? grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(p => p.Visible) : grid.Columns[grid.CurrentCell.ColumnIndex];
                var autoSizeColumn = new ToolStripMenuItem(I18n.T(settings, "AutoSizeThisColumn"), null, delegate
                {
                    AutoSizeColumnToContent(grid, selectedColumnOnOpen);
                    SaveGridState(grid, key, settings, logger);
                });
                autoSizeColumn.Enabled = selectedColumnOnOpen != null;
                autoSizeColumn.ToolTipText = I18n.T(settings, "TipAutoSizeThisColumn");
                var autoSizeAll = new ToolStripMenuItem(I18n.T(settings, "AutoSizeAllColumns"), null, delegate
                {
                    AutoSizeAllColumnsToContent(grid);
                    SaveGridState(grid, key, settings, logger);
                });
                autoSizeAll.ToolTipText = I18n.T(settings, "TipAutoSizeAllColumns");
                menu.Items.Add(autoSizeColumn);
                menu.Items.Add(autoSizeAll);
                menu.Items.Add(new ToolStripSeparator());

                foreach (var column in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
                {
                    var item = new ToolStripMenuItem(column.HeaderText.Replace("\r\n", " "), null, delegate
                    {
                        var visibleCount = grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible);
                        // Hiding the last visible column is refused, so the grid always keeps at
                        // least one column on screen.
                        if (column.Visible && visibleCount <= 1)
                        {
                            return;
                        }
                        column.Visible = !column.Visible;
                        SaveGridState(grid, key, settings, logger);
                    });
                    item.Checked = column.Visible;
                    item.ToolTipText = column.ToolTipText;
                    menu.Items.Add(item);
                }
            };
            return menu;
        }

        /// <summary>
        /// A grid with no columns is left alone.
        /// </summary>
        private static void EnsureOneColumnVisible(DataGridView grid)
        {
            if (grid.Columns.Count > 0 && !grid.Columns.Cast<DataGridViewColumn>().Any(c => c.Visible))
            {
                grid.Columns[0].Visible = true;
            }
        }

        private static bool IsOnAnyScreen(Rectangle bounds)
        {
            // Any overlap with a working area counts, even a thin strip at the edge.
            return Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds));
        }

        private static List<WindowStateRecord> ParseWindowStates(string text)
        {
            var list = new List<WindowStateRecord>();
            foreach (var entry in SplitEntries(text))
            {
                var parts = entry.Split('|');
                int x, y, w, h;
                // An entry needs at least six fields with four valid integers; otherwise it is
                // skipped. Maximized is true only when the sixth field is exactly "1".
                if (parts.Length >= 6 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out x) && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out y) && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out w) && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out h))
                {
                    list.Add(new WindowStateRecord(Decode(parts[0]), x, y, w, h, parts[5] == "1"));
                }
            }
            return list;
        }

        private static string SerializeWindowStates(IEnumerable<WindowStateRecord> list)
        {
            // Entries with blank keys, including ones whose key failed to decode, are dropped. The
            // rest are sorted by key, ignoring case.
            return string.Join(";", list.Where(s => !string.IsNullOrWhiteSpace(s.Key)).OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase).Select(s => string.Join("|", Encode(s.Key), s.X.ToString(CultureInfo.InvariantCulture), s.Y.ToString(CultureInfo.InvariantCulture), s.Width.ToString(CultureInfo.InvariantCulture), s.Height.ToString(CultureInfo.InvariantCulture), s.Maximized ? "1" : "0")));
        }

        private static List<GridWidthRecord> ParseGridWidths(string text)
        {
            var list = new List<GridWidthRecord>();
            foreach (var entry in SplitEntries(text))
            {
                var parts = entry.Split('|');
                int width;
                // A width entry needs three fields and an integer width. A malformed entry is
                // skipped.
                if (parts.Length >= 3 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out width))
                {
                    list.Add(new GridWidthRecord(Decode(parts[0]), Decode(parts[1]), width));
                }
            }
            return list;
        }

        private static string SerializeGridWidths(IEnumerable<GridWidthRecord> list)
        {
            return string.Join(";", list.Where(w => !string.IsNullOrWhiteSpace(w.Key) && !string.IsNullOrWhiteSpace(w.Column)).OrderBy(w => w.Key, StringComparer.OrdinalIgnoreCase).ThenBy(w => w.Column, StringComparer.OrdinalIgnoreCase).Select(w => string.Join("|", Encode(w.Key), Encode(w.Column), w.Width.ToString(CultureInfo.InvariantCulture))));
        }

        private static List<GridHiddenRecord> ParseGridHidden(string text)
        {
            var list = new List<GridHiddenRecord>();
            foreach (var entry in SplitEntries(text))
            {
                var parts = entry.Split('|');
                // A hidden-column entry needs only two fields. Fields that fail to decode become
                // empty and are dropped at the next serialize.
                if (parts.Length >= 2)
                {
                    list.Add(new GridHiddenRecord(Decode(parts[0]), Decode(parts[1])));
                }
            }
            return list;
        }

        private static string SerializeGridHidden(IEnumerable<GridHiddenRecord> list)
        {
            return string.Join(";", list.Where(h => !string.IsNullOrWhiteSpace(h.Key) && !string.IsNullOrWhiteSpace(h.Column)).OrderBy(h => h.Key, StringComparer.OrdinalIgnoreCase).ThenBy(h => h.Column, StringComparer.OrdinalIgnoreCase).Select(h => string.Join("|", Encode(h.Key), Encode(h.Column))));
        }

        private static IEnumerable<string> SplitEntries(string text)
        {
            // Semicolons and line breaks all separate entries. Null text yields no entries, and
            // entries that are blank after trimming are discarded.
            return (text ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).Where(e => e.Length > 0);
        }

        private static string Encode(string value)
        {
            // The Base64 alphabet contains neither ';' nor '|', so encoded keys and column names
            // never break the entry format.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        }

        private static string Decode(string value)
        {
            try
            {
                // Invalid Base64 yields an empty string instead of throwing, so one corrupt field
                // cannot stop the whole settings string from parsing.
                return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// An immutable parsed window entry. Width and height are the normal-state size, even when
        /// Maximized is set.
        /// </summary>
        private sealed class WindowStateRecord
        {
            public WindowStateRecord(string key, int x, int y, int width, int height, bool maximized)
            {
                Key = key; X = x; Y = y; Width = width; Height = height; Maximized = maximized;
            }
            public string Key { get; }
            public int X { get; }
            public int Y { get; }
            public int Width { get; }
            public int Height { get; }
            public bool Maximized { get; }
        }

        /// <summary>
        /// An immutable width entry for one column, matched to a window by Key and to a grid column
        /// by Name.
        /// </summary>
        private sealed class GridWidthRecord
        {
            public GridWidthRecord(string key, string column, int width) { Key = key; Column = column; Width = width; }
            public string Key { get; }
            public string Column { get; }
            public int Width { get; }
        }

        /// <summary>
        /// An immutable entry marking one column, by Name, as hidden in the window given by Key.
        /// </summary>
        private sealed class GridHiddenRecord
        {
            public GridHiddenRecord(string key, string column) { Key = key; Column = column; }
            public string Key { get; }
            public string Column { get; }
        }
    }
}
