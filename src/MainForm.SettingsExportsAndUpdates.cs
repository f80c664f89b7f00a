/*
 * Connects the main window's controls, its tray menu and the stored settings, and runs the export,
 * clipboard, log and update actions. Settings changes take one of two paths. The auto-start,
 * active and auto-empty toggles go through the checkboxes and SaveSettingsFromControls, which
 * confirms, saves, reschedules and redraws. The other toggles change the settings object directly,
 * normalize it, save it and refresh the tray. Exports read the current result or the grid and
 * write the chosen file format. The update check records what it has seen in the settings and can
 * hand over to a silent installer, after which the form closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Festplattenwarner
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Copies the settings into the form's controls. It is called again after every UI rebuild,
        /// because the rebuilt controls start empty.
        /// </summary>
        private void ApplySettingsToControls()
        {
            minGbBox.Value = (decimal)settings.MinFreeGB;
            minPercentBox.Value = (decimal)settings.MinFreePercent;
            activeBox.Checked = settings.Active;
            autostartBox.Checked = settings.StartWithWindows;
            autoEmptyBox.Checked = settings.AutoEmptyRecycleBinOnLowSpace;
            warningsOnlyBox.Checked = settings.ShowWarningsOnly;
            cloudExcludedBox.Checked = settings.ExcludeCloudDrivesFromCalculations;
            // The combo is filled here on first use. If the combo already has a selection, that
            // selection wins over the stored minutes, because ResolveIntervalOption checks
            // SelectedItem first.
            intervalCombo.SelectedItem = ResolveIntervalOption(settings.CheckIntervalMinutes);
        }

        /// <summary>
        /// Writes every control value back into the settings and then brings the schedule, tray,
        /// chart, grid and status up to date. The reason string is passed to the save call along
        /// with the settings.
        /// </summary>
        private void SaveSettingsFromControls(string reason)
        {
            bool newAutoEmpty = autoEmptyBox.Checked;
            // Compared before the settings are overwritten below, because afterwards the stored
            // value and the checkbox always match.
            bool cloudExcludedChanged = settings.ExcludeCloudDrivesFromCalculations != cloudExcludedBox.Checked;
            // Only a change from off to on asks for confirmation. Turning auto-empty off, or
            // leaving it on, saves without a prompt.
            if (newAutoEmpty && !settings.AutoEmptyRecycleBinOnLowSpace)
            {
                if (MessageBox.Show(Tr("ConfirmAutoEmpty"), "Festplattenwarner",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    // Declining undoes the tick in the checkbox too, so the control and the saved
                    // setting stay in agreement.
                    autoEmptyBox.Checked = false;
                    newAutoEmpty = false;
                }
            }
            settings.MinFreeGB = (double)minGbBox.Value;
            settings.MinFreePercent = (double)minPercentBox.Value;
            // Takes the combo's current selection. The stored minutes are used only when nothing
            // is selected, and the one-day option when neither matches.
            IntervalOption selectedInterval = ResolveIntervalOption(settings.CheckIntervalMinutes);
            intervalCombo.SelectedItem = selectedInterval;
            settings.CheckIntervalMinutes = selectedInterval.Minutes;
            settings.Active = activeBox.Checked;
            settings.StartWithWindows = autostartBox.Checked;
            settings.AutoEmptyRecycleBinOnLowSpace = newAutoEmpty;
            settings.ShowWarningsOnly = warningsOnlyBox.Checked;
            settings.ExcludeCloudDrivesFromCalculations = cloudExcludedBox.Checked;
            // Normalize runs before the save, so the settings are written and used in their
            // normalized form.
            settings.Normalize();
            SettingsStore.Save(settings, logger, reason);
            // The next check is counted from now using the saved interval. Any earlier scheduled
            // time is replaced.
            ScheduleNextCheck(settings.CheckInterval);
            RefreshTrayChecks();
            // The cloud exclusion is applied to the existing result before the chart and grid read
            // it, so both show the new choice straight away.
            ApplyCloudExclusionToCurrentResult();
            chart.SetData(currentResult, settings);
            UpdateChartBoxSize();
            if (currentResult != null)
            {
                UpdateGrid(currentResult);
            }
            UpdateTrayIcon();
            UpdateStatusText();
            // Only a change to the cloud exclusion, with a result already present, starts a fresh
            // check. Other settings are shown again from the result already held.
            if (cloudExcludedChanged && currentResult != null)
            {
                RunCheckAsync(true);
            }
        }

        /// <summary>
        /// Returns the interval entry to use. In order, it takes the combo's selection, then the
        /// entry whose Minutes equals the argument, then the 1440-minute entry, then a newly made
        /// one-day entry. For example, with no selection and no 30-minute entry, an argument of 30
        /// returns the 1440 entry.
        /// </summary>
        private IntervalOption ResolveIntervalOption(int minutes)
        {
            // Fills the combo from IntervalOptions the first time it is found empty. This is why
            // callers may use it before the combo is populated.
            if (intervalCombo.Items.Count == 0)
            {
                foreach (IntervalOption option in IntervalOptions())
                {
                    intervalCombo.Items.Add(option);
                }
            }
            return intervalCombo.SelectedItem as IntervalOption
                ?? intervalCombo.Items.Cast<IntervalOption>().FirstOrDefault(o => o.Minutes == minutes)
                ?? intervalCombo.Items.Cast<IntervalOption>().FirstOrDefault(o => o.Minutes == 1440)
                ?? new IntervalOption("1 Tag", 1440);
        }

        /// <summary>
        /// Sets the time of the next check and shows it at once. The delay is added to local time.
        /// </summary>
        private void ScheduleNextCheck(TimeSpan delay)
        {
            nextCheckAt = DateTime.Now + delay;
            UpdateStatusText();
        }

        /// <summary>
        /// While monitoring is active, the status shows the next check time as year-month-day
        /// hours:minutes, the interval label and a SMART source suffix. Otherwise it shows the
        /// paused text.
        /// </summary>
        private void UpdateStatusText()
        {
            statusLabel.Text = settings.Active
                ? string.Format("{0}: {1:yyyy-MM-dd HH:mm} | {2} {3}{4}", Tr("NextCheck"), nextCheckAt, Tr("Interval"), SelectedIntervalLabel(), StatusSmartSourceSuffix())
                : Tr("Paused");
        }

        /// <summary>
        /// Mirrors the settings and the SMART state into the tray menu's check marks and visible
        /// items.
        /// </summary>
        private void RefreshTrayChecks()
        {
            // The tray menu may not exist yet, for example during start-up. Checking the first
            // item is used as the sign that the whole menu has been built.
            if (activeTrayItem == null)
            {
                return;
            }
            activeTrayItem.Checked = settings.Active;
            autostartTrayItem.Checked = settings.StartWithWindows;
            autoEmptyTrayItem.Checked = settings.AutoEmptyRecycleBinOnLowSpace;
            quietHoursTrayItem.Checked = settings.QuietHoursEnabled;
            monthlyReportTrayItem.Checked = settings.MonthlyReportEnabled;
            externalMissingWarningsTrayItem.Checked = settings.ExternalDriveMissingWarnings;
            externalChangeNotificationsTrayItem.Checked = settings.ExternalDriveChangeNotifications;
            smartWarningsTrayItem.Checked = settings.SmartWarningsEnabled;
            bool smartFailureActive = SmartFailureActive();
            // SMART counts as available when the current scan found devices, or when the stored
            // diagnostics list any.
            bool smartAvailable = currentSmartDevices.Count > 0 || SmartReportService.ReadDiagnostics().Devices.Count > 0;
            smartWarningsTrayItem.Visible = true;
            // During a SMART failure, the report, threshold, install and uninstall entries are
            // hidden, and the recheck entries are offered instead.
            smartReportTrayItem.Visible = !smartFailureActive && smartAvailable;
            smartDetailsTrayItem.Visible = smartAvailable;
            smartDiagnosticsTrayItem.Visible = true;
            smartThresholdsTrayItem.Visible = !smartFailureActive && smartAvailable;
            smartRecheckTrayItem.Visible = smartFailureActive;
            // The install entry appears only when smartctl was found missing. The uninstall entry
            // appears only when smartctl is available, so at most one of the two is shown.
            smartInstallTrayItem.Visible = !smartFailureActive && smartctlMissing;
            smartUninstallTrayItem.Visible = !smartFailureActive && SmartReportService.IsSmartctlAvailable();
            smartRecheckAdminTrayItem.Visible = smartFailureActive && SmartReportService.IsSmartctlAvailable();
            int warningCount = currentResult == null ? 0 : currentResult.Warnings.Count;
            warningSummaryTrayItem.Visible = currentResult != null;
            // The count is added only when there are warnings, formatted with thousands
            // separators. With zero warnings the plain label is used.
            warningSummaryTrayItem.Text = warningCount > 0 ? string.Format("{0} ({1:N0})", Tr("WarningSummary"), warningCount) : Tr("WarningSummary");
            warningsOnlyTrayItem.Checked = settings.ShowWarningsOnly;
            cloudExcludedTrayItem.Checked = settings.ExcludeCloudDrivesFromCalculations;
            if (languageTrayItem != null)
            {
                foreach (ToolStripMenuItem item in languageTrayItem.DropDownItems.OfType<ToolStripMenuItem>())
                {
                    // An item whose text is the German label is checked for "de". Every other item
                    // is checked for "en".
                    item.Checked = item.Text == Tr("German") ? settings.Language == "de" : settings.Language == "en";
                }
            }
        }

        /// <summary>
        /// True when the SMART scan is suppressed, was denied access, timed out, or is to be
        /// skipped this month.
        /// </summary>
        private bool SmartFailureActive()
        {
            return smartScanSuppressed || smartAccessDenied || smartScanTimedOut || ShouldSkipSmartScanThisMonth();
        }

        /// <summary>
        /// Does nothing when the language is unchanged, which avoids a full UI rebuild. Otherwise
        /// the language is saved before the rebuild, so the rebuilt texts use the new value.
        /// </summary>
        private void SetLanguage(string language)
        {
            if (settings.Language == language)
            {
                return;
            }
            settings.Language = language;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "language-change");
            RebuildUiForLanguage();
        }

        private void RebuildUiForLanguage()
        {
            // The whole UI is rebuilt so that every translated text is recreated. Controls, tray
            // and settings must be reapplied in this order, and the result data is redrawn only if
            // a check already exists.
            // The old controls are disposed, so a rebuild leaves no handles behind.
            var oldControls = this.Controls.Cast<Control>().ToList();
            this.Controls.Clear();
            oldControls.ForEach(control => control.Dispose());
            BuildUi();
            BuildTray();
            // The cloud folder list is refreshed before the settings are applied to the new
            // controls.
            RefreshCloudFolders();
            ApplySettingsToControls();
            if (currentResult != null)
            {
                UpdateGrid(currentResult);
                chart.SetData(currentResult, settings);
                UpdateChartBoxSize();
                UpdateSummary(currentResult);
            }
            UpdateStatusText();
            UpdateTrayIcon();
        }

        /// <summary>
        /// The tick is flipped from the saved setting, not from the current checkbox, and then
        /// saved through the same path as a form edit. The active, auto-start and auto-empty
        /// toggles therefore also reschedule and redraw.
        /// </summary>
        private void ToggleActive()
        {
            activeBox.Checked = !settings.Active;
            SaveSettingsFromControls("toggle-active");
        }

        private void ToggleAutostart()
        {
            autostartBox.Checked = !settings.StartWithWindows;
            SaveSettingsFromControls("toggle-autostart");
        }

        private void ToggleAutoEmpty()
        {
            // Switching auto-empty on from the tray still shows the confirmation, because
            // SaveSettingsFromControls asks for it.
            autoEmptyBox.Checked = !settings.AutoEmptyRecycleBinOnLowSpace;
            SaveSettingsFromControls("toggle-autoempty");
        }

        /// <summary>
        /// Changes the setting directly and refreshes only the tray check marks. There is no
        /// rescheduling or redraw.
        /// </summary>
        private void ToggleQuietHours()
        {
            settings.QuietHoursEnabled = !settings.QuietHoursEnabled;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-quiet-hours");
            RefreshTrayChecks();
        }

        private void ToggleMonthlyReport()
        {
            settings.MonthlyReportEnabled = !settings.MonthlyReportEnabled;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-monthly-report");
            RefreshTrayChecks();
            // Passes the new state, so the report call runs on both enabling and disabling.
            CreateMonthlyReport(settings.MonthlyReportEnabled);
        }

        private void ToggleExternalMissingWarnings()
        {
            settings.ExternalDriveMissingWarnings = !settings.ExternalDriveMissingWarnings;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-external-missing-warnings");
            RefreshTrayChecks();
            // Re-runs a check only when an earlier result exists. Before the first check there is
            // nothing to update.
            if (currentResult != null)
            {
                RunCheckAsync(true);
            }
        }

        private void ToggleExternalChangeNotifications()
        {
            settings.ExternalDriveChangeNotifications = !settings.ExternalDriveChangeNotifications;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-external-change-notifications");
            RefreshTrayChecks();
        }

        private void ToggleSmartWarnings()
        {
            settings.SmartWarningsEnabled = !settings.SmartWarningsEnabled;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-smart-warnings");
            RefreshTrayChecks();
        }

        /// <summary>
        /// The checkbox may not exist yet, so it is updated only when present. The grid is refilled
        /// because this setting changes which rows it shows.
        /// </summary>
        private void ToggleWarningsOnly()
        {
            settings.ShowWarningsOnly = !settings.ShowWarningsOnly;
            if (warningsOnlyBox != null)
            {
                warningsOnlyBox.Checked = settings.ShowWarningsOnly;
            }
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-warnings-only");
            if (currentResult != null)
            {
                UpdateGrid(currentResult);
            }
            RefreshTrayChecks();
        }

        /// <summary>
        /// Keeps the checkbox in step if it exists. When a result is present, a new check is run
        /// instead of just redrawing.
        /// </summary>
        private void ToggleCloudExcluded()
        {
            settings.ExcludeCloudDrivesFromCalculations = !settings.ExcludeCloudDrivesFromCalculations;
            if (cloudExcludedBox != null)
            {
                cloudExcludedBox.Checked = settings.ExcludeCloudDrivesFromCalculations;
            }
            settings.Normalize();
            SettingsStore.Save(settings, logger, "toggle-cloud-excluded");
            RefreshTrayChecks();
            if (currentResult != null)
            {
                RunCheckAsync(true);
            }
        }

        /// <summary>
        /// Restores the window from the tray or from minimized, brings it to the front, shows the
        /// SMART install notice if one is due today, and records the visible state in the runtime
        /// status.
        /// </summary>
        private void ShowMainWindow()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            ShowSmartInstallNoticeForTodayIfVisible();
            SettingsStore.WriteRuntimeStatus(true, true, "main-visible");
        }

        private void HideToTray(bool showBalloon)
        {
            // The history preview is closed before the form hides, so it does not stay open on its
            // own.
            HideHistoryPreview();
            Hide();
            SettingsStore.WriteRuntimeStatus(true, false, "hidden-to-tray");
            if (showBalloon)
            {
                // The balloon is shown for 1800 milliseconds.
                notifyIcon.ShowBalloonTip(1800, "Festplattenwarner", I18n.T(settings, "RunningInTray"), ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Sets allowExit before closing, so the close is treated as a real exit.
        /// </summary>
        private void ExitApplication()
        {
            logger.Info("exit requested");
            allowExit = true;
            // With a window handle, the close is queued on the UI message loop by BeginInvoke, so
            // it runs after the current handler returns. Without a handle, the form is closed
            // directly.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(Close));
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Needs a completed check. Without one it shows a notice and opens no dialog. The chosen
        /// file name, and so its extension, is passed to ExportService.SaveTable.
        /// </summary>
        private void ExportTable()
        {
            if (currentResult == null)
            {
                MessageBox.Show(Tr("NoTableData"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Tabelle exportieren";
                dialog.FileName = string.Format("Festplattenwarner-{0:yyyyMMdd-HHmmss}.csv", DateTime.Now);
                dialog.Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt|JSON (*.json)|*.json|XML (*.xml)|*.xml|Excel HTML (*.xls)|*.xls|OpenDocument (*.ods)|*.ods";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ExportService.SaveTable(currentResult, dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Normalizes the settings before writing them, so the exported JSON holds the same values
        /// the program uses. The file is written as UTF-8.
        /// </summary>
        private void ExportSettings()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Tr("ExportSettings");
                dialog.FileName = string.Format("Festplattenwarner-Einstellungen-{0:yyyyMMdd-HHmmss}.json", DateTime.Now);
                dialog.Filter = "JSON (*.json)|*.json|Text (*.txt)|*.txt";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                settings.Normalize();
                File.WriteAllText(dialog.FileName, SimpleJson.Settings(settings), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Asks for confirmation after the file is picked and before anything is read. Cancelling
        /// either step leaves everything as it is.
        /// </summary>
        private void ImportSettings()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = Tr("ImportSettings");
                dialog.Filter = "JSON (*.json)|*.json|Text (*.txt)|*.txt|Alle Dateien (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                if (MessageBox.Show(Tr("ConfirmImportSettings"), Tr("ImportSettings"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // Parsing and normalizing happen before the assignment, so a failure at either
                    // step leaves the current settings in place. The catch below then logs the
                    // failure and shows its message.
                    AppSettings loaded = SimpleJson.ReadSettings(File.ReadAllText(dialog.FileName));
                    loaded.Normalize();
                    settings = loaded;
                    SettingsStore.Save(settings, logger, "import-settings");
                    // A full rebuild is used because an imported file can change the language as
                    // well as every control value.
                    RebuildUiForLanguage();
                    MessageBox.Show(Tr("SettingsImported"), Tr("ImportSettings"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    logger.Error("settings import failed", ex);
                    MessageBox.Show(ex.Message, Tr("ImportSettings"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Builds the forecast file from the rows shown in the grid, not from the result object.
        /// What is written therefore follows the grid's current filter and sort.
        /// </summary>
        private void ExportForecastTable()
        {
            if (currentResult == null)
            {
                MessageBox.Show(Tr("NoTableData"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Tr("ExportForecastTable");
                dialog.FileName = string.Format("Festplattenwarner-Prognose-{0:yyyyMMdd-HHmmss}.csv", DateTime.Now);
                dialog.Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // A .txt file, in any letter case, gets tab-separated columns. Every other name
                // gets semicolons.
                string delimiter = Path.GetExtension(dialog.FileName).Equals(".txt", StringComparison.OrdinalIgnoreCase) ? "\t" : ";";
                StringBuilder report = new StringBuilder();
                report.AppendLine(string.Join(delimiter, new[] { Tr("Partition"), "Name", Tr("Status"), Tr("Forecast"), Tr("ForecastSortDays") }));
                // The grid's new-row placeholder is skipped, so only data rows are written.
                foreach (DataGridViewRow row in grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow))
                {
                    string[] values = new[]
                    {
                        ExportCell(row, "Drive"),
                        ExportCell(row, "Label"),
                        ExportCell(row, "Status"),
                        ExportCell(row, "Forecast"),
                        FormatForecastSort(row.Cells["Forecast"].Tag)
                    };
                    report.AppendLine(string.Join(delimiter, values.Select(v => CleanExport(v, delimiter))));
                }
                File.WriteAllText(dialog.FileName, report.ToString(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// A null cell value becomes an empty string, so CleanExport never receives null.
        /// </summary>
        private static string ExportCell(DataGridViewRow row, string name)
        {
            return Convert.ToString(row.Cells[name].Value) ?? "";
        }

        /// <summary>
        /// Only finite double values are written, in invariant culture with up to three decimals.
        /// For example, 12.34567 becomes "12.346". A missing tag, a value of another type, infinity
        /// and NaN all give an empty field.
        /// </summary>
        private static string FormatForecastSort(object value)
        {
            if (!(value is double days) || double.IsInfinity(days) || double.IsNaN(days))
            {
                return "";
            }
            return days.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns line breaks into spaces and the active delimiter into commas, so each value stays
        /// in one field of one line. For example, with ";" as the delimiter, "a;b" becomes "a,b".
        /// </summary>
        private static string CleanExport(string value, string delimiter)
        {
            return value.Replace("\r", " ").Replace("\n", " ").Replace(delimiter, ",");
        }

        private void ExportHistory()
        {
            // Reads up to 200000 recent entries. With none, the user gets a notice and no save
            // dialog.
            List<HistoryEntry> entries = HistoryStore.ReadRecent(200000);
            if (entries.Count == 0)
            {
                MessageBox.Show(Tr("NoHistoryDataAny"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Tr("ExportHistory");
                dialog.FileName = string.Format("Festplattenwarner-Verlauf-{0:yyyyMMdd-HHmmss}.csv", DateTime.Now);
                dialog.Filter = "CSV (*.csv)|*.csv|Text (*.txt)|*.txt|HTML (*.html)|*.html|Excel HTML (*.xls)|*.xls";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    ExportService.SaveHistory(entries, dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Copies the selected rows, or all rows when none are selected. Rows without a
        /// PartitionRecord in their Tag are skipped.
        /// </summary>
        private void CopyTable()
        {
            if (currentResult == null)
            {
                return;
            }
            List<PartitionRecord> records = new List<PartitionRecord>();
            if (grid.SelectedRows.Count > 0)
            {
                foreach (DataGridViewRow row in grid.SelectedRows)
                {
                    if (row.Tag is PartitionRecord record)
                    {
                        records.Add(record);
                    }
                }
                // Selected rows are put into drive order, so the copied text does not depend on
                // selection order.
                records = records.OrderBy(r => r.Drive).ToList();
            }
            else
            {
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.Tag is PartitionRecord record)
                    {
                        records.Add(record);
                    }
                }
            }
            Clipboard.SetText(ExportService.ToClipboardText(records));
        }

        /// <summary>
        /// Renders the chart at 900×520. The SVG file is written as text. Any extension other than
        /// .jpg, .jpeg, .bmp or .svg is saved as PNG.
        /// </summary>
        private void ExportChart()
        {
            if (currentResult == null)
            {
                MessageBox.Show(Tr("NoChartData"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = Tr("ExportChart");
                dialog.FileName = string.Format("Festplattenwarner-Grafik-{0:yyyyMMdd-HHmmss}.png", DateTime.Now);
                dialog.Filter = "PNG (*.png)|*.png|JPG (*.jpg)|*.jpg|BMP (*.bmp)|*.bmp|SVG (*.svg)|*.svg";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                if (ext == ".svg")
                {
                    File.WriteAllText(dialog.FileName, chart.BuildSvg(900, 520));
                    return;
                }
                using (Bitmap bitmap = chart.RenderBitmap(900, 520))
                {
                    if (ext == ".jpg" || ext == ".jpeg")
                    {
                        bitmap.Save(dialog.FileName, ImageFormat.Jpeg);
                    }
                    else if (ext == ".bmp")
                    {
                        bitmap.Save(dialog.FileName, ImageFormat.Bmp);
                    }
                    else
                    {
                        bitmap.Save(dialog.FileName, ImageFormat.Png);
                    }
                }
            }
        }

        /// <summary>
        /// Saves without a dialog into the reports folder, at the larger size of 1100×620, under a
        /// timestamped name. Extension matching ignores letter case.
        /// </summary>
        private void ExportChartQuick(string extension)
        {
            if (currentResult == null)
            {
                MessageBox.Show(Tr("NoChartData"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // The reports folder is created first, so the save does not fail on a fresh setup.
                Directory.CreateDirectory(RuntimePaths.Reports);
                string path = Path.Combine(RuntimePaths.Reports, string.Format("Festplattenwarner-Grafik-{0:yyyyMMdd-HHmmss}{1}", DateTime.Now, extension));
                if (extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
                {
                    File.WriteAllText(path, chart.BuildSvg(1100, 620), Encoding.UTF8);
                }
                else
                {
                    using (Bitmap bitmap = chart.RenderBitmap(1100, 620))
                    {
                        if (extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
                        {
                            bitmap.Save(path, ImageFormat.Jpeg);
                        }
                        else if (extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase))
                        {
                            bitmap.Save(path, ImageFormat.Bmp);
                        }
                        else
                        {
                            bitmap.Save(path, ImageFormat.Png);
                        }
                    }
                }
                // The saved path is shown in the status bar, since no dialog names it.
                statusLabel.Text = path;
            }
            catch (Exception ex)
            {
                logger.Error("quick chart export failed", ex);
                MessageBox.Show(ex.Message, Tr("ExportChart"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A clone is handed to the clipboard, while the rendered bitmap is disposed when the using
        /// block ends. Unlike the exports, this does not check for a current result.
        /// </summary>
        private void CopyChart()
        {
            using (Bitmap bitmap = chart.RenderBitmap(900, 520))
            {
                Clipboard.SetImage((Bitmap)bitmap.Clone());
            }
        }

        private void OpenLog()
        {
            // Creates the runtime folders and an empty log file when needed, so opening the log
            // always has a file to open.
            RuntimePaths.Ensure();
            if (!File.Exists(RuntimePaths.LogFile))
            {
                File.WriteAllText(RuntimePaths.LogFile, "");
            }
            OpenFile(RuntimePaths.LogFile);
        }

        /// <summary>
        /// Checks for a newer version. The updateNoticeShowing flag keeps two checks or notices
        /// from running at once, and the finally block always clears it. Automatic checks run at
        /// most once a day unless an update has already been recorded. In that case each automatic
        /// call checks again, so the reminder returns.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool manual)
        {
            if (updateNoticeShowing)
            {
                return;
            }
            string today = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // For example, an automatic call on a day already stored as UpdateLastCheckDate, with
            // no recorded version, returns at once. A manual call never returns here.
            if (!manual && string.Equals(settings.UpdateLastCheckDate, today, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(settings.UpdateAvailableVersion))
            {
                return;
            }
            updateNoticeShowing = true;
            try
            {
                if (manual)
                {
                    statusLabel.Text = Tr("UpdateChecking");
                }
                UpdateCheckResult result = await UpdateService.CheckAsync(logger);
                // The date is recorded before the result is checked, so a failed check also counts
                // as today's automatic check.
                settings.UpdateLastCheckDate = today;
                if (!result.Success)
                {
                    SettingsStore.Save(settings, logger, "update-check-failed");
                    if (manual)
                    {
                        MessageBox.Show(string.Format(Tr("UpdateCheckFailed"), result.Message), Tr("UpdateCheck"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }
                // When the installed version is current, the recorded version and first-seen date
                // are cleared. The next update that turns up then starts its grace period afresh.
                if (!result.UpdateAvailable)
                {
                    settings.UpdateAvailableVersion = "";
                    settings.UpdateFirstSeenDate = "";
                    SettingsStore.Save(settings, logger, "update-current");
                    if (manual)
                    {
                        MessageBox.Show(string.Format(Tr("UpdateCurrent"), "2026.06.02.40"), Tr("UpdateCheck"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }
                RememberSeenUpdate(result.LatestVersion);
                SettingsStore.Save(settings, logger, "update-available");
                DateTime firstSeen;
                // The first-seen date is parsed in invariant culture. If it cannot be read, today
                // is used, which makes the age 0.
                DateTime firstSeenDate = DateTime.TryParse(settings.UpdateFirstSeenDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out firstSeen) ? firstSeen.Date : DateTime.Today;
                // The age is clamped at 0, so a first-seen date in the future cannot give a
                // negative age. For example, first seen 10 days ago with 7 grace days gives an age
                // of 10, which is mandatory.
                int ageDays = Math.Max(0, (DateTime.Today - firstSeenDate).Days);
                bool mandatory = ageDays >= settings.UpdateGraceDays;
                // Within the grace period, an automatic check only shows a five-second tray
                // balloon. A manual check, or an overdue update, asks with a Yes/No dialog
                // instead.
                if (!manual && !mandatory)
                {
                    notifyIcon.ShowBalloonTip(5000, "Festplattenwarner", string.Format(Tr("UpdateAvailable"), result.LatestVersion, "2026.06.02.40", settings.UpdateGraceDays), ToolTipIcon.Info);
                    return;
                }
                string message = mandatory
                    ? string.Format(Tr("UpdateMandatory"), result.LatestVersion, ageDays) + "\r\n\r\n" + Tr("UpdateInstallManually")
                    : string.Format(Tr("UpdateAvailable"), result.LatestVersion, "2026.06.02.40", settings.UpdateGraceDays);
                if (MessageBox.Show(message, Tr("UpdateCheck"), MessageBoxButtons.YesNo, mandatory ? MessageBoxIcon.Warning : MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // Install starts only when the user answers Yes. Answering No keeps the
                    // recorded first-seen date, so the age keeps growing.
                    await InstallUpdateAsync(result);
                }
            }
            finally
            {
                updateNoticeShowing = false;
                UpdateStatusText();
            }
        }

        /// <summary>
        /// Starts the grace period on the first day a version is seen. A different version resets
        /// the first-seen date to today. The same version keeps its date, unless that date is
        /// empty, in which case today is filled in.
        /// </summary>
        private void RememberSeenUpdate(string latestVersion)
        {
            if (!settings.UpdateAvailableVersion.Equals(latestVersion, StringComparison.OrdinalIgnoreCase))
            {
                settings.UpdateAvailableVersion = latestVersion;
                settings.UpdateFirstSeenDate = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (string.IsNullOrWhiteSpace(settings.UpdateFirstSeenDate))
            {
                settings.UpdateFirstSeenDate = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Downloads the setup, starts it with silent, no-restart switches pointed at the current
        /// install folder, then closes this form. Errors at any step are logged and reported, and
        /// the form stays open.
        /// </summary>
        private async Task InstallUpdateAsync(UpdateCheckResult result)
        {
            try
            {
                statusLabel.Text = Tr("UpdateDownloadStarted");
                string setupPath = await UpdateService.DownloadSetupAsync(result, logger);
                // The installer log goes to the reports folder with a timestamped name.
                string logPath = Path.Combine(RuntimePaths.Reports, string.Format("Festplattenwarner-Update-{0:yyyyMMdd-HHmmss}.log", DateTime.Now));
                string installDir = CurrentInstallDir();
                string args = string.Join(" ", new[]
                {
                    "/VERYSILENT",
                    "/SUPPRESSMSGBOXES",
                    "/NORESTART",
                    "/SP-",
                    "/TASKS=autostart",
                    "/DIR=" + QuoteArgument(installDir),
                    "/GROUP=" + QuoteArgument("SolvoLix\\Festplattenwarner"),
                    "/LOG=" + QuoteArgument(logPath)
                });
                // UseShellExecute is set to true. The working directory is the setup's own folder,
                // or the reports folder when no folder can be taken from the path.
                ProcessStartInfo info = new ProcessStartInfo(setupPath, args)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(setupPath) ?? RuntimePaths.Reports
                };
                Process.Start(info);
                logger.Info("update installer started path=" + setupPath + " args=" + args);
                MessageBox.Show(Tr("UpdateInstallerStarted") + "\r\n\r\n" + Tr("UpdateInstallManually"), Tr("UpdateCheck"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Sets allowExit, the same flag ExitApplication sets, before closing the form.
                allowExit = true;
                Close();
            }
            catch (Exception ex)
            {
                logger.Error("update install failed", ex);
                MessageBox.Show(string.Format(Tr("UpdateInstallFailed"), ex.Message) + "\r\n\r\n" + Tr("UpdateInstallManually"), Tr("UpdateCheck"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the InstallDir value from the per-user registry key when it is present and not
        /// blank. Registry errors are ignored. Otherwise it falls back to the running executable's
        /// folder, then to the application base directory.
        /// </summary>
        private static string CurrentInstallDir()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\SolvoLix\Festplattenwarner"))
                {
                    string value = key?.GetValue("InstallDir") as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
            }
            return Path.GetDirectoryName(Compat.ExePath()) ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Wraps the value in double quotes and puts a backslash before each quote inside it. For
        /// example, C:\Apps becomes "C:\Apps".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
