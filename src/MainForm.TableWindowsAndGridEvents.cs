/*
 * Builds the secondary table windows for cloud folders, disk analyzer sources and a snapshot of
 * the drive grid, and handles the main drive grid's clicks, hover, context menu, sorting and drive
 * identification. Each window is held in a field, reused through ActivateExisting while it is open
 * and set back to null in its FormClosed handler, so at most one copy of each window is open at a
 * time. Grid sorting reads double values that SetNumericSortValue stores in cell Tags, and the
 * partition snapshot copies the same Tags as sort keys. The field identifyDriveCts marks a running
 * identification and is shared by the context menu, IdentifyDriveAsync and StopIdentifyDrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed partial class MainForm : Form
    {
        private void ShowCloudFolders()
        {
            // When ActivateExisting reports an open cloud folders window, that window is reused
            // and nothing below is built.
            if (ActivateExisting(cloudFoldersForm)) return;
            RefreshCloudFolders();
            // Buttons left over from a closed window are pruned from the shared lists before new
            // ones are added, so the lists only hold live buttons.
            cloudFilterExtraButtons.RemoveAll(button => button.IsDisposed);
            cloudOnlySyncRootButtons.RemoveAll(button => button.IsDisposed);
            var form = new Form
            {
                Text = Tr("CloudFolders"),
                StartPosition = FormStartPosition.CenterParent,
                MinimumSize = new Size(760, 420),
                Size = new Size(1180, 720),
                Font = new Font("Segoe UI", 9F),
                BackColor = Color.FromArgb(244, 247, 250)
            };
            // Registers the window under the key "cloud-folders" with settings and logger, passing
            // the same 1180x720 size the form starts with.
            SubWindowStateService.AttachWindow(form, "cloud-folders", settings, logger, new Size(1180, 720));
            // Two rows: a fixed 32-pixel toolbar row and a grid row that takes all remaining
            // height.
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(10) };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            form.Controls.Add(panel);
            // WrapContents is off, so the filter buttons stay on a single line instead of pushing
            // the grid down.
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0), Margin = new Padding(0) };
            panel.Controls.Add(toolbar, 0, 0);
            // The grid is kept in a field so the close handler below can release it.
            cloudFoldersFullGrid = BuildCloudFoldersGrid(false);
            cloudFoldersFullGrid.Dock = DockStyle.Fill;
            cloudFoldersFullGrid.CellDoubleClick += (_, e) =>
            {
                // RowIndex is -1 for the header row, so header double-clicks are ignored.
                if (e.RowIndex >= 0)
                {
                    // Only rows whose Tag holds a CloudFolderRecord open a folder; other rows do
                    // nothing.
                    var item = cloudFoldersFullGrid.Rows[e.RowIndex].Tag as CloudFolderRecord;
                    if (item != null) OpenExistingFolder(item.Folder);
                }
            };
            cloudFoldersFullGrid.CellMouseDown += OnCloudFolderMouseDown;
            // Each definition's three items go to BuildCloudFilterButton, and every button refills
            // this grid when used; the buttons are also recorded in cloudFilterExtraButtons.
            foreach (var filterDefinition in CloudFilterDefinitions())
            {
                var filterButton = BuildCloudFilterButton(filterDefinition.Item1, filterDefinition.Item2, filterDefinition.Item3, () => FillCloudFolderGrid(cloudFoldersFullGrid, false));
                cloudFilterExtraButtons.Add(filterButton);
                toolbar.Controls.Add(filterButton);
            }
            var roots = BuildCloudOnlySyncRootsButton(() => FillCloudFolderGrid(cloudFoldersFullGrid, false));
            cloudOnlySyncRootButtons.Add(roots);
            toolbar.Controls.Add(roots);
            // Styles are refreshed only after every new button is in the shared lists.
            RefreshCloudFilterButtonStyles();
            panel.Controls.Add(cloudFoldersFullGrid, 0, 1);
            // The grid is filled once it is in the layout, before its column state is attached
            // below.
            FillCloudFolderGrid(cloudFoldersFullGrid, false);
            SubWindowStateService.AttachGrid(form, cloudFoldersFullGrid, "cloud-folders", settings, logger);
            // Clearing the fields lets the next ShowCloudFolders call build a fresh window;
            // buttons disposed with this form are dropped from the shared lists.
            form.FormClosed += (_, _) =>
            {
                cloudFoldersForm = null;
                cloudFoldersFullGrid = null;
                cloudFilterExtraButtons.RemoveAll(button => button.IsDisposed);
                cloudOnlySyncRootButtons.RemoveAll(button => button.IsDisposed);
            };
            // The field is set only after the window is fully built; Show(this) makes the main
            // form its owner.
            cloudFoldersForm = form;
            form.Show(this);
        }

        /// <summary>
        /// Arguments per column are key, header, width, minimum width, right-align flag and
        /// tooltip, in the same order PartitionTableColumns passes them; the Confidence header and
        /// tip are chosen inline for "de" and English otherwise.
        /// </summary>
        private IEnumerable<TableSnapshotColumn> CloudFolderTableColumns()
        {
            yield return new TableSnapshotColumn("Provider", Tr("CloudProvider"), 130, 60, false, Tr("TipCloudProvider"));
            yield return new TableSnapshotColumn("Folder", Tr("CloudFolder"), 420, 120, false, Tr("TipCloudFolder"));
            yield return new TableSnapshotColumn("Source", Tr("CloudSource"), 170, 70, false, Tr("TipCloudSource"));
            yield return new TableSnapshotColumn("Type", Tr("Type"), 140, 70, false, Tr("TipCloudType"));
            yield return new TableSnapshotColumn("Status", Tr("Status"), 170, 70, false, Tr("TipCloudFolderStatus"));
            yield return new TableSnapshotColumn("Confidence", settings.Language == "de" ? "Sicherheit" : "Confidence", 170, 80, false, settings.Language == "de" ? "Wie stark die Quelle diesen Cloud-Ordner belegt." : "How strongly the source supports this cloud folder.");
            yield return new TableSnapshotColumn("Installed", Tr("Installed"), 90, 50, false, Tr("TipCloudInstalled"));
            yield return new TableSnapshotColumn("Historical", Tr("Historical"), 90, 50, false, Tr("TipCloudHistorical"));
            yield return new TableSnapshotColumn("Exists", Tr("CloudFolder"), 90, 50, false, Tr("TipCloudFolderExists"));
            yield return new TableSnapshotColumn("ProviderProcess", Tr("CloudProviderProcess"), 260, 90, false, Tr("TipCloudProviderProcess"));
            yield return new TableSnapshotColumn("LocalCache", Tr("LocalCache"), 140, 80, false, Tr("TipLocalCache"));
            yield return new TableSnapshotColumn("CheckedAt", Tr("LastCheck"), 130, 80, false, Tr("TipCloudLastCheck"));
        }

        /// <summary>
        /// Rows are built lazily from currentCloudFolders; the value array order must match the key
        /// order of CloudFolderTableColumns, and the second argument carries the folder path.
        /// </summary>
        private IEnumerable<TableSnapshotRow> CloudFolderTableRows()
        {
            foreach (var folder in currentCloudFolders)
            {
                // CheckedAt is shown as time of day only (HH:mm:ss), so checks on different days
                // look alike.
                var row = new TableSnapshotRow(
                    new[] { folder.Provider, folder.Folder, folder.Source, folder.FolderType, folder.Status, folder.Confidence, YesNo(folder.IsInstalled), YesNo(folder.IsHistorical), YesNo(folder.FolderExists), folder.RunningProcesses, folder.LocalCache, folder.CheckedAt.ToString("HH:mm:ss") },
                    folder.Folder);
                // The detailed tooltip is built once and shared by the Provider and Folder cells;
                // the Folder cell adds the open hint.
                var detailedTooltip = CloudFolderTooltip(folder);
                row.CellToolTips["Provider"] = detailedTooltip;
                row.CellToolTips["Folder"] = detailedTooltip + Environment.NewLine + Tr("CloudFoldersOpenTip");
                row.CellToolTips["Source"] = folder.Source + Environment.NewLine + folder.SourceDetail;
                row.CellToolTips["Type"] = folder.FolderType;
                row.CellToolTips["Status"] = folder.Status + Environment.NewLine + folder.Confidence;
                row.CellToolTips["Confidence"] = folder.Confidence + Environment.NewLine + folder.SourceDetail;
                row.CellToolTips["Installed"] = Tr("TipCloudInstalled");
                row.CellToolTips["Historical"] = Tr("TipCloudHistorical");
                row.CellToolTips["Exists"] = Tr("TipCloudFolderExists");
                // Falls back to the generic column tip when no process details were collected.
                row.CellToolTips["ProviderProcess"] = string.IsNullOrWhiteSpace(folder.RunningProcessDetails) ? Tr("TipCloudProviderProcess") : folder.RunningProcessDetails;
                row.CellToolTips["LocalCache"] = CloudLocalCacheTooltip(folder);
                row.CellToolTips["CheckedAt"] = Tr("TipCloudLastCheck");
                yield return row;
            }
        }

        /// <summary>
        /// Reuses an open window; otherwise builds a table of the disk analyzer tools that
        /// ExternalToolService.InspectDiskAnalyzers reports.
        /// </summary>
        private void ShowDiskAnalyzerSources()
        {
            if (ActivateExisting(externalToolSourcesForm)) return;
            externalToolSourcesForm = new TableSnapshotForm(
                Tr("DiskAnalyzerSources"),
                DiskAnalyzerSourceColumns(),
                DiskAnalyzerSourceRows(),
                path =>
                {
                    // A path naming an existing file opens its containing directory;
                    // GetDirectoryName yields null for a root path, and then the path itself is
                    // used. Any other path is handled as a folder.
                    if (File.Exists(path))
                        Process.Start(new ProcessStartInfo(Path.GetDirectoryName(path) ?? path) { UseShellExecute = true });
                    else
                        OpenExistingFolder(path);
                },
                settings,
                logger,
                "disk-analyzer-sources");
            externalToolSourcesForm.FormClosed += (_, _) => externalToolSourcesForm = null;
            externalToolSourcesForm.Show(this);
        }

        private IEnumerable<TableSnapshotColumn> DiskAnalyzerSourceColumns()
        {
            yield return new TableSnapshotColumn("Name", "Name", 150, 60, false, Tr("DiskAnalyzerSourcesHover"));
            yield return new TableSnapshotColumn("Found", Tr("Found"), 90, 50, false, Tr("DiskAnalyzerSourcesHover"));
            yield return new TableSnapshotColumn("Executable", Tr("Executable"), 150, 70, false, Tr("DiskAnalyzerSourcesHover"));
            yield return new TableSnapshotColumn("Path", "Pfad", 420, 120, false, Tr("DiskAnalyzerSourcesHover"));
            yield return new TableSnapshotColumn("Source", Tr("Source"), 180, 80, false, Tr("DiskAnalyzerSourcesHover"));
            yield return new TableSnapshotColumn("Arguments", Tr("Arguments"), 120, 60, false, Tr("DiskAnalyzerSourcesHover"));
            yield return new TableSnapshotColumn("LastTest", Tr("LastTest"), 140, 80, false, Tr("DiskAnalyzerSourcesHover"));
        }

        /// <summary>
        /// InspectDiskAnalyzers runs when the rows are enumerated, not when this method is called.
        /// </summary>
        private IEnumerable<TableSnapshotRow> DiskAnalyzerSourceRows()
        {
            foreach (var tool in ExternalToolService.InspectDiskAnalyzers())
            {
                var row = new TableSnapshotRow(
                    new[] { tool.Name, tool.Found ? Tr("Yes") : Tr("No"), tool.Executable, tool.Path, tool.Source, tool.Arguments, tool.LastTest },
                    tool.Path);
                // Tools that were not found are shown in grey text on a lighter background.
                if (!tool.Found)
                {
                    row.ForeColor = Color.FromArgb(126, 134, 143);
                    row.BackColor = Color.FromArgb(244, 246, 248);
                }
                // The Found column sorts on 1 or 0 instead of the localized yes/no text.
                row.SortValues["Found"] = tool.Found ? 1 : 0;
                row.CellToolTips["Path"] = tool.Path;
                row.CellToolTips["Source"] = tool.Source;
                yield return row;
            }
        }

        /// <summary>
        /// Builds a multi-line tooltip in German when settings.Language is "de" and in English
        /// otherwise.
        /// </summary>
        private string CloudFolderTooltip(CloudFolderRecord folder)
        {
            var de = settings.Language == "de";
            // A "Known folder" source (any case) gets a note that the running process is
            // provider-wide and does not prove this folder is synced.
            var providerWideKnownFolder = folder.Source.Equals("Known folder", StringComparison.OrdinalIgnoreCase);
            var processScope = providerWideKnownFolder ? (de ? " (anbieterweit; kein Beweis, dass genau dieser Ordner aktiv synchronisiert wird)" : " (provider-wide; not proof that exactly this folder is actively synced)") : "";
            var processLine = folder.ProviderRunning ? (de ? "Provider-Prozess läuft: " : "Provider process running: ") + folder.RunningProcesses + processScope : (de ? "Provider-Prozess nicht gefunden" : "Provider process not found");
            var sourceLine = (de ? "Quelle: " : "Source: ") + folder.Source;
            var overrideLine = folder.ProviderOverridden ? (de ? "Provider manuell korrigiert" : "Provider manually corrected") : "";
            var manualLine = folder.IsManual ? (de ? "Manuell hinzugefügt" : "Manually added") : "";
            // Flags that are false give empty strings, and blank fields such as an empty
            // SourceDetail are dropped by the filter, so the tooltip holds no blank lines; a
            // folder that is neither manual nor overridden shows neither line.
            return string.Join(Environment.NewLine, new[]
            {
                (de ? "Provider: " : "Provider: ") + folder.Provider,
                folder.Folder,
                sourceLine,
                folder.SourceDetail,
                folder.FolderType,
                folder.Status,
                folder.Confidence,
                processLine,
                overrideLine,
                manualLine,
                folder.IsReparsePoint ? "Reparse/Junction" : "",
                folder.IsCloudDrive ? (de ? "Cloud-Laufwerksbuchstabe" : "Cloud drive letter") : ""
            }.Where(line => !string.IsNullOrWhiteSpace(line)));
        }

        private string CloudLocalCacheTooltip(CloudFolderRecord folder)
        {
            var de = settings.Language == "de";
            var path = folder.Folder;
            // Decides whether the cache was measured by comparing LocalCache, case-insensitively,
            // with the "not measured" text of the current language; any other value counts as
            // measured.
            var measured = !folder.LocalCache.Equals(de ? "nicht gemessen" : "not measured", StringComparison.OrdinalIgnoreCase);
            if (!measured)
            {
                return de
                    ? "Noch nicht gemessen. Rechtsklick auf den Eintrag und 'Lokalen Cache messen' liest rekursiv die Dateigrößen in: " + path + ". Das passiert nicht automatisch."
                    : "Not measured yet. Right-click the entry and choose 'measure local cache' to recursively read file sizes in: " + path + ". This does not happen automatically.";
            }
            return de
                ? "Lokaler Cache wurde direkt in diesem Ordner gemessen: " + path + ". Doppelklick öffnet den Ordner; die Messung liest rekursiv Dateigrößen und wird nur manuell gestartet."
                : "Local cache was measured directly in this folder: " + path + ". Double-click opens the folder; measurement reads file sizes recursively and is only started manually.";
        }

        /// <summary>
        /// English gives lower-case "yes"/"no", German gives "Ja"/"Nein".
        /// </summary>
        private string YesNo(bool value) => value ? (settings.Language == "de" ? "Ja" : "yes") : (settings.Language == "de" ? "Nein" : "no");

        private void ShowPartitionTable()
        {
            // Nothing opens until the main drive grid exists and has columns, since the snapshot
            // copies them.
            if (grid == null || grid.Columns.Count == 0) return;
            if (ActivateExisting(partitionTableForm)) return;
            partitionTableForm = new TableSnapshotForm(
                Tr("PartitionTable"),
                PartitionTableColumns(),
                PartitionTableRows(),
                path =>
                {
                    // Only existing directories are opened; rows without a PartitionRecord carry
                    // an empty path, which fails this check.
                    if (Directory.Exists(path))
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                },
                settings,
                logger,
                "partition-table");
            partitionTableForm.FormClosed += (_, _) => partitionTableForm = null;
            partitionTableForm.Show(this);
        }

        /// <summary>
        /// Copies only visible columns, in on-screen DisplayIndex order, and widens narrow ones to
        /// at least 72 pixels wide and 34 minimum.
        /// </summary>
        private IEnumerable<TableSnapshotColumn> PartitionTableColumns()
        {
            foreach (var column in grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex))
            {
                // Only TopRight alignment on the cell or header style counts as right-aligned;
                // other right alignments do not.
                var rightAligned = column.DefaultCellStyle.Alignment == DataGridViewContentAlignment.TopRight
                    || column.HeaderCell.Style.Alignment == DataGridViewContentAlignment.TopRight;
                yield return new TableSnapshotColumn(
                    column.Name,
                    column.HeaderText,
                    Math.Max(column.Width, 72),
                    Math.Max(column.MinimumWidth, 34),
                    rightAligned,
                    column.ToolTipText);
            }
        }

        private IEnumerable<TableSnapshotRow> PartitionTableRows()
        {
            // The column list is built once so each row's values and sort keys follow the same
            // order as PartitionTableColumns.
            var visibleColumns = grid.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            // The grid's placeholder new row is skipped.
            foreach (var sourceRow in grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow))
            {
                var values = visibleColumns
                    .Select(c => Convert.ToString(sourceRow.Cells[c.Name].Value, CultureInfo.CurrentCulture) ?? "")
                    .ToArray();
                // The path is the record's Drive plus a backslash, for example a Drive of "C:"
                // gives "C:\"; rows without a PartitionRecord get an empty path.
                var tablePath = sourceRow.Tag as PartitionRecord is { } record
                    ? record.Drive + "\\"
                    : "";
                var snapshotRow = new TableSnapshotRow(values, tablePath);
                foreach (var column in visibleColumns)
                {
                    // Cell Tags that are IComparable, such as the doubles stored by
                    // SetNumericSortValue, become sort keys so the snapshot sorts numbers by
                    // value.
                    if (sourceRow.Cells[column.Name].Tag is IComparable comparable)
                        snapshotRow.SortValues[column.Name] = comparable;
                }
                yield return snapshotRow;
            }
        }

        private void OnChartScaleModeChanged(string mode)
        {
            // Any mode other than "storage" is stored as "percent", and the setting is saved at
            // once.
            settings.ChartScaleMode = mode == "storage" ? "storage" : "percent";
            SettingsStore.Save(settings, logger, "chart-scale-mode");
            // The chart is redrawn only when a scan result exists; otherwise only the setting
            // changes.
            if (currentResult != null)
            {
                chart.SetData(currentResult, settings);
                UpdateChartBoxSize();
            }
        }

        /// <summary>
        /// Sizes the chart to at least the scroll viewport; height is 118 plus 24 per record, with
        /// 8 rows assumed before any result. With 10 records the height is 358, unless the viewport
        /// minus 4 is larger, for example 496 for a 500-pixel viewport; width is at least 900.
        /// </summary>
        private void UpdateChartBoxSize()
        {
            if (chartScroll == null || chart == null) return;
            var rows = currentResult?.Records.Count ?? 8;
            var neededHeight = Math.Max(chartScroll.ClientSize.Height - 4, 118 + rows * 24);
            var neededWidth = Math.Max(chartScroll.ClientSize.Width - 4, 900);
            chart.Size = new Size(Math.Max(300, neededWidth), Math.Max(220, neededHeight));
            // The tool strip position depends on the viewport width, so it is recomputed after
            // every resize.
            PositionChartTools();
        }

        /// <summary>
        /// Tool buttons are small 32x22 flat buttons added to chartTools in call order, each with a
        /// tooltip from the shared tips component.
        /// </summary>
        private void AddChartToolButton(string text, string tip, Action action)
        {
            var button = new Button
            {
                Text = text,
                Width = 32,
                Height = 22,
                Margin = new Padding(1, 0, 1, 0),
                BackColor = Color.FromArgb(238, 242, 246),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 7.5F)
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(184, 194, 205);
            button.Click += (_, _) => action();
            tips.SetToolTip(button, tip);
            chartTools.Controls.Add(button);
        }

        private void PositionChartTools()
        {
            if (chartScroll == null || chartTools == null) return;
            // Pins the tool strip 22 pixels from the right edge of the visible area and 6 from the
            // top, never left of x = 4; BringToFront keeps it above the chart.
            chartTools.Location = new Point(Math.Max(4, chartScroll.ClientSize.Width - chartTools.Width - 22), 6);
            chartTools.BringToFront();
        }

        private void OnGridCellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Only clicks on the Drive or Label cell of a row with a record show its history.
            if (TryGetInteractiveDriveRecord(e.RowIndex, e.ColumnIndex, out var record))
                ShowDriveHistory(record);
        }

        private void OnGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Double-clicking Drive or Label opens the drive; a double-click on any other data
            // cell or on the header row opens the partition table.
            if (TryGetInteractiveDriveRecord(e.RowIndex, e.ColumnIndex, out var record))
                OpenDriveInExplorer(record);
            else if (e.RowIndex >= 0 || e.RowIndex == -1)
                ShowPartitionTable();
        }

        private void OnGridCellMouseEnter(object? sender, DataGridViewCellEventArgs e)
        {
            // Hovering Drive or Label shows the hand cursor and the history preview; this handler
            // does not reset the cursor.
            if (TryGetInteractiveDriveRecord(e.RowIndex, e.ColumnIndex, out var record))
            {
                grid.Cursor = Cursors.Hand;
                ShowHistoryPreview(record);
            }
        }

        private void OnGridCellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
        {
            // Only right-clicks on rows whose Tag holds a PartitionRecord open the menu.
            if (e.Button != MouseButtons.Right || !TryGetRowRecord(e.RowIndex, out var record))
                return;
            grid.ClearSelection();
            grid.Rows[e.RowIndex].Selected = true;
            // The clicked record is stored for the menu's actions, including IdentifyDriveAsync.
            gridMenuRecord = record;
            ignoreDriveItem.Text = record.IsIgnored ? Tr("IncludeDrive") : Tr("IgnoreDrive");
            clearIgnoredDrivesItem.Enabled = settings.ParseIgnoredDrives().Count > 0;
            clearDriveThresholdItem.Enabled = settings.GetThreshold(record.Drive).IsCustom;
            clearDriveThresholdsItem.Enabled = settings.ParseDriveThresholds().Count > 0;
            // Identification is offered only when the drive qualifies and no run is active; Stop
            // is enabled only during a run.
            identifyDriveItem.Enabled = CanIdentifyDrive(record) && identifyDriveCts == null;
            stopIdentifyDriveItem.Enabled = identifyDriveCts != null;
            PopulateSmartMappingMenu(record);
            clearSmartMappingItem.Enabled = settings.GetSmartMappingOverride(record.Drive) != null;
            var smart = FindSmartDevice(record);
            rawSmartDataItem.Enabled = smart != null && (!string.IsNullOrWhiteSpace(smart.RawHealth) || !string.IsNullOrWhiteSpace(smart.RawAttributes));
            externalProfileItem.Enabled = record.IsExternalPhysical && !string.IsNullOrWhiteSpace(AppSettings.ExternalProfileKey(record));
            var currentType = settings.GetDriveTypeOverride(record.Drive);
            // Menu items are checked when their Tag string matches the stored override, ignoring
            // case; items without a string Tag compare as empty.
            foreach (var item in driveTypeOverrideItem.DropDownItems.OfType<ToolStripMenuItem>())
            {
                var value = item.Tag as string ?? "";
                item.Checked = value.Equals(currentType, StringComparison.OrdinalIgnoreCase);
            }
            var currentConnection = settings.GetDriveConnectionOverride(record.Drive);
            foreach (var item in connectionOverrideItem.DropDownItems.OfType<ToolStripMenuItem>())
            {
                var value = item.Tag as string ?? "";
                item.Checked = value.Equals(currentConnection, StringComparison.OrdinalIgnoreCase);
            }
            PopulateGridColumnMenu();
            // The menu opens at the mouse position converted to grid coordinates.
            gridMenu.Show(grid, grid.PointToClient(Cursor.Position));
        }

        private void OnGridSortCompare(object? sender, DataGridViewSortCompareEventArgs e)
        {
            if (e.Column.Name == "Forecast")
            {
                // Forecast sorts by the double in its cell Tag; rows without one count as positive
                // infinity and land after all real forecasts in ascending order.
                e.SortResult = ForecastSortValue(e.RowIndex1).CompareTo(ForecastSortValue(e.RowIndex2));
                e.Handled = true;
                return;
            }
            var left = GridNumericSortValue(e.RowIndex1, e.Column.Name);
            var right = GridNumericSortValue(e.RowIndex2, e.Column.Name);
            // When neither row has a numeric Tag, Handled stays false and the grid keeps its
            // default comparison.
            if (left.HasValue || right.HasValue)
            {
                e.SortResult = NullableCompare(left, right);
                e.Handled = true;
            }
        }

        private double ForecastSortValue(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count) return double.PositiveInfinity;
            // Out-of-range rows and Tags that are not doubles give positive infinity.
            return grid.Rows[rowIndex].Cells["Forecast"].Tag is double value ? value : double.PositiveInfinity;
        }

        /// <summary>
        /// All overloads store a double in the Tag; a missing int? is stored as NaN, which
        /// GridNumericSortValue treats as no value.
        /// </summary>
        private static void SetNumericSortValue(DataGridViewRow row, string column, double value) => row.Cells[column].Tag = value;
        private static void SetNumericSortValue(DataGridViewRow row, string column, long value) => row.Cells[column].Tag = (double)value;
        private static void SetNumericSortValue(DataGridViewRow row, string column, int? value) => row.Cells[column].Tag = value.HasValue ? (double)value.Value : double.NaN;

        /// <summary>
        /// Returns null for out-of-range rows, Tags that are not doubles and NaN, so these rows
        /// count as having no value.
        /// </summary>
        private double? GridNumericSortValue(int rowIndex, string columnName)
        {
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return null;
            var tag = grid.Rows[rowIndex].Cells[columnName].Tag;
            if (tag is double value)
                return double.IsNaN(value) ? (double?)null : value;
            return null;
        }

        /// <summary>
        /// Missing values order after present ones: comparing null with 5 returns 1, and two nulls
        /// are equal.
        /// </summary>
        private static int NullableCompare(double? left, double? right)
        {
            if (!left.HasValue && !right.HasValue) return 0;
            if (!left.HasValue) return 1;
            if (!right.HasValue) return -1;
            return left.Value.CompareTo(right.Value);
        }

        private bool TryGetInteractiveDriveRecord(int rowIndex, int columnIndex, out PartitionRecord? record)
        {
            record = null;
            // A negative column index (the row header) is never interactive.
            if (!TryGetRowRecord(rowIndex, out record) || columnIndex < 0)
                return false;
            var column = grid.Columns[columnIndex].Name;
            // Only the Drive and Label columns act as links.
            return column == "Drive" || column == "Label";
        }

        private bool TryGetRowRecord(int rowIndex, out PartitionRecord? record)
        {
            record = null;
            // Negative indexes (header) and indexes past the last row return false with a null
            // record.
            if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
                return false;
            record = grid.Rows[rowIndex].Tag as PartitionRecord;
            return record != null;
        }

        private void ShowDriveHistory(PartitionRecord record)
        {
            // Loads history with HistoryStore.ReadRecent(10000) on each call and hands it to the
            // chart along with the record.
            var history = HistoryStore.ReadRecent(10000);
            chart.SetHistory(record, history, settings);
            statusLabel.Text = I18n.T(settings, "DriveHistoryTitle") + ": " + DriveDisplayName(record);
        }

        private void ShowHistoryPreview(PartitionRecord record)
        {
            // The pending hide timer is stopped first, so a hide scheduled earlier cannot close
            // the preview being shown.
            previewHideTimer.Stop();
            // A pinned preview is left untouched on hover.
            if (historyPreview != null && !historyPreview.IsDisposed && historyPreview.IsPinned)
                return;
            if (historyPreview == null || historyPreview.IsDisposed)
            {
                var preview = new DriveHistoryPreviewForm();
                historyPreview = preview;
                // The field is cleared only if it still points at this preview, so closing an
                // older preview does not drop a newer one.
                preview.FormClosed += (_, _) =>
                {
                    if (ReferenceEquals(historyPreview, preview))
                        historyPreview = null;
                };
            }
            // Shows near the mouse and reloads history each time.
            historyPreview.ShowNear(Cursor.Position, record, HistoryStore.ReadRecent(10000), settings);
        }

        private void HideHistoryPreview()
        {
            // Unpinned previews are hidden rather than closed, so the same form is reused on the
            // next hover.
            if (historyPreview != null && !historyPreview.IsDisposed && !historyPreview.IsPinned)
                historyPreview.Hide();
        }

        private void OpenDriveInExplorer(PartitionRecord record)
        {
            // Adds a trailing backslash when missing so the path names the drive root.
            var root = record.Drive.EndsWith("\\", StringComparison.Ordinal) ? record.Drive : record.Drive + "\\";
            try
            {
                // A root that does not exist gets an information box showing the path, and
                // Explorer is not started.
                if (!Directory.Exists(root))
                {
                    MessageBox.Show(root, "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Process.Start(new ProcessStartInfo(root) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                logger.Error("open drive failed", ex);
                MessageBox.Show(root, "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private bool CanIdentifyDrive(PartitionRecord record)
        {
            // Mapped network and specially excluded drives cannot be identified, nor can drives
            // whose root does not exist.
            if (record.IsMappedNetwork || record.IsSpecialExcluded)
                return false;
            var root = record.Drive.EndsWith("\\", StringComparison.Ordinal) ? record.Drive : record.Drive + "\\";
            return Directory.Exists(root);
        }

        private async Task IdentifyDriveAsync()
        {
            // A non-null identifyDriveCts means a run is active, so a second start returns without
            // effect.
            if (gridMenuRecord == null || !CanIdentifyDrive(gridMenuRecord) || identifyDriveCts != null)
                return;
            // The record is copied so a later right-click that changes gridMenuRecord does not
            // affect this run.
            var record = gridMenuRecord;
            identifyDriveCts = new CancellationTokenSource();
            var token = identifyDriveCts.Token;
            statusLabel.Text = string.Format(Tr("IdentifyDriveStarted"), DriveDisplayName(record));
            notifyIcon.ShowBalloonTip(4000, "Festplattenwarner", statusLabel.Text, ToolTipIcon.Info);
            try
            {
                // The blink pattern runs on a thread pool task with the token and returns a pass
                // count; StopIdentifyDrive cancels it through the same token.
                var passes = await Task.Run(async () => await DriveAccessBlinker.BlinkAsync(record.Drive, token), token);
                statusLabel.Text = string.Format(Tr("IdentifyDriveFinished"), DriveDisplayName(record), passes);
                // Learning a SMART mapping is offered only when at least one pass completed.
                if (passes > 0) OfferLearnSmartMapping(record);
            }
            catch (OperationCanceledException)
            {
                statusLabel.Text = Tr("IdentifyDriveStopped");
            }
            catch (Exception ex)
            {
                logger.Error("drive identify pattern failed", ex);
                MessageBox.Show(Tr("IdentifyDriveFailed"), Tr("IdentifyDrive"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // Disposing and clearing the token source re-enables Identify and disables Stop
                // for the next menu opening.
                identifyDriveCts?.Dispose();
                identifyDriveCts = null;
            }
        }

        private void StopIdentifyDrive()
        {
            // Cancel only signals; cleanup happens in the finally block of IdentifyDriveAsync, and
            // with no active run this does nothing.
            identifyDriveCts?.Cancel();
        }
    }
}
