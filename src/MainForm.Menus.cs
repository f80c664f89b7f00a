using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed partial class MainForm : Form
    {
        private void BuildGridMenu()
        {
            // The menu is built once with fixed entries. The column and SMART mapping dropdowns
            // are filled separately, because their contents depend on the grid and the detected
            // devices.
            gridMenu = new ContextMenuStrip();
            ignoreDriveItem = new ToolStripMenuItem(Tr("IgnoreDrive"), null, async (_, _) => await ToggleIgnoredDriveAsync());
            clearIgnoredDrivesItem = new ToolStripMenuItem(Tr("ClearIgnoredDrives"), null, async (_, _) => await ClearIgnoredDrivesAsync());
            setDriveThresholdItem = new ToolStripMenuItem(Tr("SetDriveThreshold"), null, async (_, _) => await SetDriveThresholdAsync());
            clearDriveThresholdItem = new ToolStripMenuItem(Tr("ClearDriveThreshold"), null, async (_, _) => await ClearDriveThresholdAsync());
            clearDriveThresholdsItem = new ToolStripMenuItem(Tr("ClearDriveThresholds"), null, async (_, _) => await ClearDriveThresholdsAsync());
            identifyDriveItem = new ToolStripMenuItem(Tr("IdentifyDrive"), null, async (_, _) => await IdentifyDriveAsync());
            stopIdentifyDriveItem = new ToolStripMenuItem(Tr("StopIdentifyDrive"), null, (_, _) => StopIdentifyDrive());
            smartMappingItem = new ToolStripMenuItem(Tr("SmartMapping"));
            clearSmartMappingItem = new ToolStripMenuItem(Tr("ClearSmartMapping"), null, (_, _) => ClearSmartMappingForMenuRecord());
            externalProfileItem = new ToolStripMenuItem(Tr("ExternalProfile"), null, (_, _) => EditExternalProfileForMenuRecord());
            rawSmartDataItem = new ToolStripMenuItem(Tr("RawSmartData"), null, (_, _) => ShowRawSmartDataForMenuRecord());
            columnVisibilityItem = new ToolStripMenuItem(Tr("Columns"));
            resetGridColumnsItem = new ToolStripMenuItem(Tr("ResetColumns"), null, (_, _) => ResetGridColumns());
            var autoSizeThisColumnItem = new ToolStripMenuItem(Tr("AutoSizeThisColumn"), null, (_, _) =>
            {
                // When no cell is selected, null is passed as the column.
                var column = grid.CurrentCell != null ? grid.Columns[grid.CurrentCell.ColumnIndex] : null;
                SubWindowStateService.AutoSizeColumnToContent(grid, column);
                // The widths are saved right away, so an auto-size survives even if the form is
                // never resized again.
                SaveGridColumnWidthsNow();
            }) { ToolTipText = Tr("TipAutoSizeThisColumn") };
            var autoSizeAllColumnsItem = new ToolStripMenuItem(Tr("AutoSizeAllColumns"), null, (_, _) =>
            {
                SubWindowStateService.AutoSizeAllColumnsToContent(grid);
                SaveGridColumnWidthsNow();
            }) { ToolTipText = Tr("TipAutoSizeAllColumns") };
            driveTypeOverrideItem = new ToolStripMenuItem(Tr("DriveTypeOverride"));
            // An empty kind means Auto, which clears the override. The Tag keeps the kind next to
            // each entry.
            AddDriveTypeOverrideItem(Tr("DriveTypeAuto"), "");
            AddDriveTypeOverrideItem(Tr("DriveTypeLocal"), "Local");
            AddDriveTypeOverrideItem(Tr("DriveTypeMapped"), "Mapped");
            AddDriveTypeOverrideItem(Tr("DriveTypeCdDvd"), "CD/DVD");
            AddDriveTypeOverrideItem(Tr("DriveTypeRam"), "RAM");
            AddDriveTypeOverrideItem(Tr("DriveTypeDiskette"), "Diskette");
            AddDriveTypeOverrideItem(Tr("DriveTypeTape"), "Tape");
            connectionOverrideItem = new ToolStripMenuItem(Tr("ConnectionOverride"));
            // An empty connection means Auto. The interface names are fixed labels and are not
            // translated.
            AddConnectionOverrideItem(Tr("ConnectionAuto"), "");
            AddConnectionOverrideItem(Tr("CloudConnection"), "Cloud");
            AddConnectionOverrideItem(Tr("ConnectionLocal"), "Internal");
            AddConnectionOverrideItem(Tr("ExternalConnection"), "External");
            AddConnectionOverrideItem("USB", "USB");
            AddConnectionOverrideItem("UASP", "UASP");
            AddConnectionOverrideItem("SATA", "SATA");
            AddConnectionOverrideItem("NVMe", "NVMe");
            AddConnectionOverrideItem("SCSI", "SCSI");
            AddConnectionOverrideItem("SAS", "SAS");
            AddConnectionOverrideItem("IDE", "IDE");
            AddConnectionOverrideItem(Tr("ConnectionNetwork"), "Network");
            AddConnectionOverrideItem(Tr("UnknownConnection"), "Unknown");
            gridMenu.Items.Add(ignoreDriveItem);
            gridMenu.Items.Add(clearIgnoredDrivesItem);
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(setDriveThresholdItem);
            gridMenu.Items.Add(clearDriveThresholdItem);
            gridMenu.Items.Add(clearDriveThresholdsItem);
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(identifyDriveItem);
            gridMenu.Items.Add(stopIdentifyDriveItem);
            gridMenu.Items.Add(smartMappingItem);
            gridMenu.Items.Add(clearSmartMappingItem);
            gridMenu.Items.Add(rawSmartDataItem);
            gridMenu.Items.Add(externalProfileItem);
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(columnVisibilityItem);
            gridMenu.Items.Add(autoSizeThisColumnItem);
            gridMenu.Items.Add(autoSizeAllColumnsItem);
            gridMenu.Items.Add(resetGridColumnsItem);
            gridMenu.Items.Add(new ToolStripSeparator());
            gridMenu.Items.Add(driveTypeOverrideItem);
            gridMenu.Items.Add(connectionOverrideItem);
        }

        private void PopulateGridColumnMenu()
        {
            // The dropdown is rebuilt from scratch on every call. Without the Clear, presets and
            // columns would pile up as duplicates.
            columnVisibilityItem.DropDownItems.Clear();
            columnVisibilityItem.DropDownItems.Add(Tr("ColumnPresetStandard"), null, (_, _) => ApplyGridColumnPreset("standard"));
            columnVisibilityItem.DropDownItems.Add(Tr("ColumnPresetSmart"), null, (_, _) => ApplyGridColumnPreset("smart"));
            columnVisibilityItem.DropDownItems.Add(Tr("ColumnPresetBackup"), null, (_, _) => ApplyGridColumnPreset("backup"));
            columnVisibilityItem.DropDownItems.Add(Tr("ColumnPresetMinimal"), null, (_, _) => ApplyGridColumnPreset("minimal"));
            columnVisibilityItem.DropDownItems.Add(new ToolStripSeparator());
            // Items follow DisplayIndex rather than collection order, so the menu matches the
            // on-screen order after the user drags columns around.
            foreach (DataGridViewColumn column in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
            {
                // Each item captures its own column. It passes the column's visibility at click
                // time, so a visible column gets hidden and a hidden one gets shown. The Drive
                // column's item is disabled so the key column can never be hidden. Two-line header
                // captions are flattened so they fit on one menu line.
                var item = new ToolStripMenuItem(column.HeaderText.Replace("\r\n", " "), null, (_, _) => SetGridColumnHidden(column.Name, column.Visible))
                {
                    Checked = column.Visible,
                    Enabled = !column.Name.Equals("Drive", StringComparison.OrdinalIgnoreCase),
                    Tag = column.Name
                };
                columnVisibilityItem.DropDownItems.Add(item);
            }
            columnVisibilityItem.DropDownItems.Add(new ToolStripSeparator());
            columnVisibilityItem.DropDownItems.Add(Tr("ResetColumns"), null, (_, _) => ResetGridColumns());
        }

        private void ApplyGridColumnPreset(string preset)
        {
            // A preset is stored only as the list of hidden columns. An unknown preset yields an
            // empty list, which shows every column. Normalize runs before saving so the stored CSV
            // is in the same form as other saves.
            settings.GridHiddenColumnsCsv = string.Join(",", GridPresetHiddenColumns(preset));
            settings.Normalize();
            SettingsStore.Save(settings, logger, "grid-column-preset-" + preset);
            ApplyGridColumnVisibility();
        }

        private static IEnumerable<string> GridPresetHiddenColumns(string preset)
        {
            // A null preset is treated as an empty string, and the match is case-insensitive.
            // Anything unrecognised falls to default and hides nothing.
            switch ((preset ?? "").ToLowerInvariant())
            {
                case "smart":
                    return new[] { "Fs", "Total", "Free", "FreePct", "Recycle", "RecycleItems", "Status", "ScanMs", "Forecast" };
                case "backup":
                    return new[] { "Fs", "Recycle", "RecycleItems", "SmartHealth", "SmartTemp", "SmartChange", "SmartMapping", "ScanMs" };
                case "minimal":
                    return new[] { "Fs", "Total", "Free", "Recycle", "RecycleItems", "Physical", "Connection", "Port", "SmartHealth", "SmartTemp", "SmartChange", "SmartMapping", "ScanMs" };
                default:
                    return Array.Empty<string>();
            }
        }

        private void AddDriveTypeOverrideItem(string label, string kind)
        {
            var item = new ToolStripMenuItem(label, null, async (_, _) => await SetDriveTypeOverrideAsync(kind))
            {
                Tag = kind
            };
            driveTypeOverrideItem.DropDownItems.Add(item);
        }

        private void AddConnectionOverrideItem(string label, string connection)
        {
            var item = new ToolStripMenuItem(label, null, async (_, _) => await SetConnectionOverrideAsync(connection))
            {
                Tag = connection
            };
            connectionOverrideItem.DropDownItems.Add(item);
        }

        private void PopulateSmartMappingMenu(PartitionRecord record)
        {
            smartMappingItem.DropDownItems.Clear();
            // The dropdown is still filled with the Auto entry when no SMART devices exist, but it
            // stays disabled so nothing can be picked.
            smartMappingItem.Enabled = currentSmartDevices.Count > 0;
            SmartMappingOverride current = settings.GetSmartMappingOverride(record.Drive);
            var autoItem = new ToolStripMenuItem(Tr("SmartMappingAuto"), null, (_, _) => ClearSmartMapping(record))
            {
                Checked = current == null
            };
            smartMappingItem.DropDownItems.Add(autoItem);
            smartMappingItem.DropDownItems.Add(new ToolStripSeparator());
            // Devices without a physical drive index sort after all indexed ones. Ties are ordered
            // by device spec, ignoring case, so the order stays stable between openings.
            foreach (SmartDeviceSnapshot device in currentSmartDevices.OrderBy(d => d.PhysicalDriveIndex ?? int.MaxValue).ThenBy(d => d.DeviceSpec, StringComparer.OrdinalIgnoreCase))
            {
                var item = new ToolStripMenuItem(SmartDeviceMenuText(device), null, (_, _) => SaveSmartMapping(record, device, "manual"))
                {
                    Tag = device,
                    Checked = current != null && SmartMappingMatches(current, device)
                };
                smartMappingItem.DropDownItems.Add(item);
            }
        }

        private void SaveSmartMapping(PartitionRecord record, SmartDeviceSnapshot device, string trust)
        {
            settings.SetSmartMappingOverride(record.Drive, device, trust);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "smart-mapping");
            // currentResult is null until the first check has finished. In that case the mapping
            // is saved without refreshing the grid.
            if (currentResult != null)
            {
                UpdateGrid(currentResult);
            }

            MessageBox.Show(string.Format(Tr("SmartMappingSaved"), DriveDisplayName(record), SmartDeviceMenuText(device)), Tr("SmartMapping"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ClearSmartMapping(PartitionRecord record)
        {
            settings.ClearSmartMappingOverride(record.Drive);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "smart-mapping-clear");
            if (currentResult != null)
            {
                UpdateGrid(currentResult);
            }
        }

        private void ClearSmartMappingForMenuRecord()
        {
            if (gridMenuRecord == null) return;
            ClearSmartMapping(gridMenuRecord);
        }

        private void EditExternalProfileForMenuRecord()
        {
            // Profiles apply only to external physical drives. For any other record, or when no
            // row was right-clicked, the item does nothing.
            if (gridMenuRecord == null || !gridMenuRecord.IsExternalPhysical) return;
            using (var dialog = new ExternalDriveProfileDialog(settings, gridMenuRecord))
            {
                // Cancelling the dialog leaves the settings untouched and skips both the save and
                // the recheck.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                settings.SetExternalProfile(gridMenuRecord, dialog.DisplayNameValue, dialog.MinFreeGbValue, dialog.MinFreePercentValue, dialog.TemperatureWarningCValue, dialog.CustomSpaceThreshold, dialog.CustomTemperatureThreshold, dialog.BackupExpected, dialog.MissingWarningDaysValue, dialog.BackupScheduleValue);
                settings.Normalize();
                SettingsStore.Save(settings, logger, "external-profile");
                // A fresh check runs because the new thresholds and backup schedule change which
                // warnings apply. The call is not awaited, so the dialog closes at once.
                RunCheckAsync(true);
            }
        }

        private void ShowRawSmartDataForMenuRecord()
        {
            if (gridMenuRecord == null) return;
            SmartDeviceSnapshot device = FindSmartDevice(gridMenuRecord);
            // Nothing opens when the drive has no SMART device.
            if (device == null) return;
            // The raw-data window is modeless and owned by this form, so it is not wrapped in
            // using. Activate brings it to the front when it is shown.
            var dialog = new SmartRawDataForm(settings.Language, DriveDisplayName(gridMenuRecord), device);
            dialog.Show(this);
            dialog.Activate();
        }

        internal static string SmartDeviceMenuText(SmartDeviceSnapshot device)
        {
            var parts = new List<string>();
            if (device.PhysicalDriveIndex.HasValue)
            {
                parts.Add("Disk #" + device.PhysicalDriveIndex.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrWhiteSpace(device.SourceId))
            {
                parts.Add(device.SourceId);
            }
            // Long texts are cut to 45 characters plus "...". A 60-character spec therefore
            // becomes 48 characters, and no spec ever exceeds 48.
            string spec = device.DeviceSpec.Replace("HDS: ", "").Trim();
            if (spec.Length > 48) spec = spec.Substring(0, 45) + "...";
            parts.Add(spec);
            if (!string.IsNullOrWhiteSpace(device.Interface))
            {
                // The same rule applies here: an interface over 28 characters is cut to 25 plus
                // "...", which is exactly 28.
                parts.Add(device.Interface.Length > 28 ? device.Interface.Substring(0, 25) + "..." : device.Interface);
            }
            // Blank parts are dropped so there are no empty segments between separators, for
            // example when the spec is empty after stripping its prefix.
            return string.Join(" | ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        private void BuildTray()
        {
            trayMenu.Items.Clear();
            // CheckOnClick is off, so a click never flips the check mark by itself. The mark is
            // set only by RefreshTrayChecks.
            activeTrayItem = new ToolStripMenuItem(Tr("Active"), null, (_, _) => ToggleActive()) { CheckOnClick = false };
            autostartTrayItem = new ToolStripMenuItem(Tr("StartWithWindows"), null, (_, _) => ToggleAutostart()) { CheckOnClick = false };
            autoEmptyTrayItem = new ToolStripMenuItem(Tr("AutoEmpty"), null, (_, _) => ToggleAutoEmpty()) { CheckOnClick = false };
            quietHoursTrayItem = new ToolStripMenuItem(Tr("QuietHours"), null, (_, _) => ToggleQuietHours()) { CheckOnClick = false };
            monthlyReportTrayItem = new ToolStripMenuItem(Tr("MonthlyReport"), null, (_, _) => ToggleMonthlyReport()) { CheckOnClick = false };
            externalMissingWarningsTrayItem = new ToolStripMenuItem(Tr("ExternalMissingWarnings"), null, (_, _) => ToggleExternalMissingWarnings()) { CheckOnClick = false };
            externalChangeNotificationsTrayItem = new ToolStripMenuItem(Tr("ExternalChangeNotifications"), null, (_, _) => ToggleExternalChangeNotifications()) { CheckOnClick = false };
            externalProfilesTrayItem = new ToolStripMenuItem(Tr("ExternalProfiles"), null, (_, _) => ShowExternalProfiles());
            externalTopologyTrayItem = new ToolStripMenuItem(Tr("ExternalTopology"), null, (_, _) => ShowExternalTopology());
            smartWarningsTrayItem = new ToolStripMenuItem(Tr("SmartWarnings"), null, (_, _) => ToggleSmartWarnings()) { CheckOnClick = false };
            smartInstallTrayItem = new ToolStripMenuItem(Tr("InstallSmartmontools"), null, (_, _) => StartSmartmontoolsInstall(true));
            smartUninstallTrayItem = new ToolStripMenuItem(Tr("UninstallSmartmontools"), null, (_, _) => StartSmartmontoolsUninstall());
            smartRecheckAdminTrayItem = new ToolStripMenuItem(Tr("SmartRecheckAdmin"), null, (_, _) => StartSmartAdminCheck());
            smartReportTrayItem = new ToolStripMenuItem(Tr("SmartReport"), null, (_, _) => CreateSmartReport());
            smartDetailsTrayItem = new ToolStripMenuItem(Tr("SmartDetails"), null, (_, _) => ShowSmartDetails());
            smartThresholdsTrayItem = new ToolStripMenuItem(Tr("SmartThresholds"), null, (_, _) => ConfigureSmartThresholds());
            smartRecheckTrayItem = new ToolStripMenuItem(Tr("SmartRecheck"), null, async (_, _) => await RunCheckAsync(true));
            smartDiagnosticsTrayItem = new ToolStripMenuItem(Tr("SmartDiagnostics"), null, (_, _) => ShowSmartDiagnostics());
            smartReportTrayItem.ToolTipText = Tr("SmartReportHover");
            smartDetailsTrayItem.ToolTipText = Tr("SmartDetailsHover");
            smartThresholdsTrayItem.ToolTipText = Tr("SmartThresholdsHover");
            smartRecheckTrayItem.ToolTipText = Tr("SmartRecheckHover");
            smartRecheckAdminTrayItem.ToolTipText = Tr("SmartRecheckAdminHover");
            smartDiagnosticsTrayItem.ToolTipText = Tr("SmartDiagnosticsHover");
            warningSummaryTrayItem = new ToolStripMenuItem(Tr("WarningSummary"), null, (_, _) => ShowWarningSummary()) { ToolTipText = Tr("WarningSummaryHover") };
            warningsOnlyTrayItem = new ToolStripMenuItem(Tr("ShowWarningsOnly"), null, (_, _) => ToggleWarningsOnly()) { CheckOnClick = false };
            cloudExcludedTrayItem = new ToolStripMenuItem(Tr("ExcludeCloudDrives"), null, (_, _) => ToggleCloudExcluded()) { CheckOnClick = false };
            languageTrayItem = new ToolStripMenuItem(Tr("Language"));
            languageTrayItem.DropDownItems.Add(new ToolStripMenuItem(Tr("German"), null, (_, _) => SetLanguage("de")) { Checked = settings.Language == "de" });
            languageTrayItem.DropDownItems.Add(new ToolStripMenuItem(Tr("English"), null, (_, _) => SetLanguage("en")) { Checked = settings.Language == "en" });

            notifyIcon.ContextMenuStrip = trayMenu;
            notifyIcon.Text = "Festplattenwarner";
            notifyIcon.Visible = true;

            // BuildTray can run more than once, since it clears and recreates the items. The flag
            // keeps the notify-icon handlers from being attached again, which would open windows
            // twice per click.
            if (!trayEventsAttached)
            {
                trayEventsAttached = true;
                notifyIcon.DoubleClick += (_, _) => ShowMainWindow();
                notifyIcon.MouseClick += (_, e) =>
                {
                    // Only a left click opens the mini chart. A right click is left to the context
                    // menu.
                    if (e.Button == MouseButtons.Left)
                    {
                        ShowMiniChart();
                    }
                };
            }

            RefreshTrayChecks();
            RebuildTrayMenuPanel();
        }

        private void RebuildTrayMenuPanel()
        {
            // This returns early until BuildTray has created the tray items, because the sections
            // are built from them.
            if (activeTrayItem == null) return;
            // Check states are refreshed first so the new panel shows the current toggles.
            RefreshTrayChecks();
            // The whole tray menu is one hosted panel, not a list of menu items. The items created
            // in BuildTray are handed to the panel through the sections instead of being added to
            // trayMenu directly.
            var panel = new TrayMenuPanel(BuildTrayMenuSections(), settings.Language);
            // AutoSize is off and the size is copied from the panel, so the menu is exactly as
            // large as the panel and has no extra margin or padding.
            var host = new ToolStripControlHost(panel)
            {
                AutoSize = false,
                Size = panel.Size,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            // Layout is suspended so the menu does not lay out while it is empty between Clear and
            // Add. The finally block resumes layout even if adding fails.
            trayMenu.SuspendLayout();
            try
            {
                // The previous panel and its host are disposed, so rebuilds leave no handles
                // behind.
                var previous = trayMenu.Items.Cast<ToolStripItem>().ToList();
                trayMenu.Items.Clear();
                trayMenu.Items.Add(host);
                previous.ForEach(item => item.Dispose());
            }
            finally
            {
                trayMenu.ResumeLayout();
            }
        }
    }
}
