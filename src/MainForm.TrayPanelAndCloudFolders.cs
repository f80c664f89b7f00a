/*
 * Builds the tray panel's command list and keeps the cloud-folder view in step with detection
 * results. BuildTrayMenuSections turns localized texts and the existing tray menu items into
 * sections of commands, and each command runs through RunTrayPanelAction, which closes the tray
 * menu before posting the action. RefreshCloudFolders re-detects folders, replaces their
 * provider-missing warnings in currentResult, rewrites warning state and snapshot files, refills
 * both grids and may offer an unknown-cloud email. Grid context menus edit settings, save them
 * through SettingsStore and call RefreshCloudFolders again. They share currentResult,
 * currentCloudFolders, settings and cloudFolderMenuRecord.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the sections fresh on each call, so warning counts, checked states and enabled
        /// flags reflect the state at that moment. TrayAction's trailing positional flags are
        /// visible, enabled, checked, primary, danger and toggle. For example, Exit sets only the
        /// danger flag, and the two language entries set checked and toggle.
        /// </summary>
        private IReadOnlyList<TrayMenuSection> BuildTrayMenuSections()
        {
            // A missing result counts as zero warnings. The warning entry then stays visible but
            // is disabled, because its enabled flag is currentResult != null.
            int warningCount = currentResult == null ? 0 : currentResult.Warnings.Count;
            // Appends the count only when it is positive. For example, three warnings give the
            // summary text followed by " (3)", while zero leaves the bare summary text.
            string warningText = warningCount > 0 ? string.Format("{0} ({1:N0})", Tr("WarningSummary"), warningCount) : Tr("WarningSummary");
            return new TrayMenuSection[]
            {
                new TrayMenuSection(GroupText("Öffnen", "Open"), new TrayMenuCommand[]
                {
                    TrayAction(Tr("ShowWindow"), Tr("ShowWindow"), ShowMainWindow, true, true, false, true, false, false),
                    TrayAction(warningText, Tr("WarningSummaryHover"), ShowWarningSummary, true, currentResult != null, false, warningCount > 0, false, false),
                    TrayAction(Tr("ShowMiniChart"), Tr("ShowMiniChart"), ShowMiniChart, true, true, false, false, false, false),
                    TrayAction(Tr("CloudFolders"), Tr("CloudFoldersOpenTip"), ShowCloudFolders, true, true, false, false, false, false),
                    TrayAction(Tr("ShowLog"), Tr("ShowLog"), OpenLog, true, true, false, false, false, false)
                }),
                new TrayMenuSection(GroupText("Schalter", "Switches"), new TrayMenuCommand[]
                {
                    TrayToggle(activeTrayItem),
                    TrayToggle(autostartTrayItem),
                    TrayToggle(autoEmptyTrayItem),
                    TrayToggle(quietHoursTrayItem),
                    TrayToggle(monthlyReportTrayItem),
                    TrayToggle(warningsOnlyTrayItem, Tr("TipShowWarningsOnly")),
                    TrayToggle(cloudExcludedTrayItem, Tr("TipExcludeCloudDrives")),
                    TrayToggle(smartWarningsTrayItem),
                    TrayToggle(externalMissingWarningsTrayItem),
                    TrayToggle(externalChangeNotificationsTrayItem)
                }),
                new TrayMenuSection(GroupText("Prüfen und SMART", "Check and SMART"), new TrayMenuCommand[]
                {
                    TrayAction(Tr("CheckNow"), Tr("SmartRecheckHover"), delegate { RunCheckAsync(true); }, true, true, false, true, false, false),
                    TrayItem(smartDetailsTrayItem),
                    TrayItem(smartDiagnosticsTrayItem),
                    TrayItem(smartReportTrayItem),
                    TrayItem(smartThresholdsTrayItem),
                    TrayItem(smartRecheckTrayItem),
                    TrayItem(smartRecheckAdminTrayItem),
                    TrayItem(smartInstallTrayItem),
                    TrayItem(smartUninstallTrayItem),
                    TrayAction(Tr("MonthlyReport"), Tr("MonthlyReport"), delegate { CreateMonthlyReport(true); }, true, true, false, false, false, false)
                }),
                new TrayMenuSection(GroupText("Laufwerke", "Drives"), new TrayMenuCommand[]
                {
                    TrayItem(externalProfilesTrayItem, Tr("ExternalProfilesHover")),
                    TrayItem(externalTopologyTrayItem, Tr("ExternalTopologyHover")),
                    TrayAction(Tr("ClearIgnoredDrives"), Tr("ClearIgnoredDrives"), delegate { ClearIgnoredDrivesAsync(); }, true, true, false, false, false, false),
                    TrayAction(Tr("ClearDriveThresholds"), Tr("ClearDriveThresholds"), delegate { ClearDriveThresholdsAsync(); }, true, true, false, false, false, false)
                }),
                new TrayMenuSection(Tr("Language"), new TrayMenuCommand[]
                {
                    TrayAction(Tr("German"), Tr("German"), delegate { SetLanguage("de"); }, true, true, settings.Language == "de", false, false, true),
                    TrayAction(Tr("English"), Tr("English"), delegate { SetLanguage("en"); }, true, true, settings.Language == "en", false, false, true)
                }),
                new TrayMenuSection(GroupText("Dateien und Hilfe", "Files and help"), new TrayMenuCommand[]
                {
                    TrayAction(Tr("OpenDataFolder"), Tr("OpenDataFolder"), delegate { OpenFolder(RuntimePaths.Root); }, true, true, false, false, false, false),
                    TrayAction(Tr("ExportSettings"), Tr("ExportSettings"), ExportSettings, true, true, false, false, false, false),
                    TrayAction(Tr("ImportSettings"), Tr("ImportSettings"), ImportSettings, true, true, false, false, false, false),
                    TrayAction(Tr("UpdateCheck"), Tr("UpdateCheck"), delegate { CheckForUpdatesAsync(true); }, true, true, false, false, false, false),
                    TrayAction(Tr("ReportIssue"), Tr("ReportIssue"), CreateErrorReport, true, true, false, false, false, false),
                    TrayAction(Tr("Help"), Tr("Help"), delegate { using (var help = new HelpForm(settings.Language)) help.ShowDialog(this); }, true, true, false, false, false, false),
                    TrayAction(Tr("About"), Tr("About"), delegate { using (var about = new AboutForm(settings.Language)) about.ShowDialog(this); }, true, true, false, false, false, false)
                }),
                new TrayMenuSection(GroupText("Programm", "Program"), new TrayMenuCommand[]
                {
                    TrayAction(Tr("Exit"), Tr("Exit"), ExitApplication, true, true, false, false, true, false)
                })
            };
        }

        /// <summary>
        /// Any language value other than "de", compared case-insensitively, selects the English
        /// text. An empty value therefore yields English.
        /// </summary>
        private string GroupText(string de, string en)
        {
            return settings.Language.Equals("de", StringComparison.OrdinalIgnoreCase) ? de : en;
        }

        /// <summary>
        /// Mirrors an existing menu item's text, visibility and enabled state. The click is
        /// forwarded through PerformClick, so the item's own handler does the work. A blank toolTip
        /// argument falls back to the item's own tooltip.
        /// </summary>
        private TrayMenuCommand TrayItem(ToolStripMenuItem item, string toolTip = null)
        {
            return TrayAction(item.Text, string.IsNullOrWhiteSpace(toolTip) ? item.ToolTipText : toolTip, item.PerformClick, item.Available, item.Enabled);
        }

        /// <summary>
        /// Same as TrayItem, but it also carries the item's Checked state and marks the command as
        /// a toggle so the panel can show it as a switch.
        /// </summary>
        private TrayMenuCommand TrayToggle(ToolStripMenuItem item, string toolTip = null)
        {
            return TrayAction(item.Text, string.IsNullOrWhiteSpace(toolTip) ? item.ToolTipText : toolTip, item.PerformClick, item.Available, item.Enabled, item.Checked, false, false, true);
        }

        /// <summary>
        /// Every command built here, including those from TrayItem and TrayToggle, is wrapped so
        /// that clicking it goes through RunTrayPanelAction rather than calling the action
        /// directly.
        /// </summary>
        private TrayMenuCommand TrayAction(string text, string toolTip, Action action, bool visible = true, bool enabled = true, bool isChecked = false, bool isPrimary = false, bool isDanger = false, bool isToggle = false)
        {
            // A blank tooltip falls back to the command text. The constructor takes isToggle
            // before isChecked, isPrimary and isDanger, which is a different order from this
            // method's parameters.
            return new TrayMenuCommand(text, string.IsNullOrWhiteSpace(toolTip) ? text : toolTip, delegate { RunTrayPanelAction(action); }, visible, enabled, isToggle, isChecked, isPrimary, isDanger);
        }

        /// <summary>
        /// Stops the close timer and closes the tray menu first, then posts the action to the
        /// form's message queue. The action therefore runs only after the menu is gone.
        /// </summary>
        private void RunTrayPanelAction(Action action)
        {
            // Stopping the timer keeps an earlier-started interval from ticking after the menu has
            // been closed here.
            trayCloseTimer.Stop();
            trayMenu.Close(ToolStripDropDownCloseReason.ItemClicked);
            // BeginInvoke defers the action until the current click handling returns. Dialogs
            // opened by the action then appear after the tray menu has closed, not on top of it.
            BeginInvoke(new Action(delegate
            {
                // Exceptions from the posted action are logged and shown in a warning box. Without
                // this they would escape the posted callback.
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    logger.Error("tray action failed", ex);
                    MessageBox.Show(ex.Message, "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }));
        }

        /// <summary>
        /// Restarts the close timer only for leaf menu items. Items with drop-down children only
        /// open a submenu, so they leave the timer untouched.
        /// </summary>
        private void OnTrayMenuItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            ToolStripMenuItem item = e.ClickedItem as ToolStripMenuItem;
            if (item != null && !item.HasDropDownItems)
            {
                // Stop followed by Start restarts the timer's full interval rather than continuing
                // a running one.
                trayCloseTimer.Stop();
                trayCloseTimer.Start();
            }
        }

        /// <summary>
        /// Keeps a single mini chart window and reuses it. A new form is created only when none
        /// exists or the previous one was disposed.
        /// </summary>
        private void ShowMiniChart()
        {
            if (miniChart == null || miniChart.IsDisposed)
            {
                MiniChartForm form = new MiniChartForm();
                miniChart = form;
                // The handler is attached once per created form, not on every call, because an
                // existing form is reused without re-subscribing.
                form.ScaleModeChanged += OnChartScaleModeChanged;
                form.FormClosed += delegate
                {
                    // The field is cleared only if it still points to this form. That stops a late
                    // close event from an old form from wiping out a newer one.
                    if (object.ReferenceEquals(miniChart, form))
                    {
                        miniChart = null;
                    }
                };
            }

            miniChart.ShowNearTray(currentResult, settings, currentSmartDevices, smartProviderName);
        }

        /// <summary>
        /// The order matters. Detection fills currentCloudFolders, warnings are derived from it,
        /// warning state and snapshots are written from both, the grids are filled, and last the
        /// unknown-provider offer reads the same list.
        /// </summary>
        private void RefreshCloudFolders()
        {
            try
            {
                // With no check result yet, detection receives null records instead of partition
                // data.
                currentCloudFolders = CloudFolderService.Detect(currentResult == null ? null : currentResult.Records, settings);
                ApplyCloudFolderWarnings();
                UpdateWarningDetailsAndExports();
                UpdateCloudFoldersGrid();
                OfferUnknownCloudReportIfNeeded();
            }
            catch (Exception ex)
            {
                // On failure the list is emptied so the grids show nothing rather than stale rows.
                // Warnings and exports are not rewritten on this path.
                logger.Error("cloud folder detection failed", ex);
                currentCloudFolders = new List<CloudFolderRecord>();
                UpdateCloudFoldersGrid();
            }
        }

        /// <summary>
        /// Replaces, rather than appends, the provider-missing warnings in the current result, so
        /// repeated refreshes do not pile up duplicates.
        /// </summary>
        private void ApplyCloudFolderWarnings()
        {
            if (currentResult == null)
            {
                return;
            }

            string prefix = Tr("CloudProviderMissingWarningPrefix");
            // Every warning starting with the localized prefix is removed, so the prefix text must
            // match the start of the formatted warning text for old entries to be dropped.
            currentResult.Warnings.RemoveAll(w => w.StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase));
            // One warning is produced for each folder on a cloud drive whose provider is not
            // running. It is formatted with the folder path as argument 0 and the provider as
            // argument 1.
            foreach (string warning in currentCloudFolders.Where(f => f.IsCloudDrive && !f.ProviderRunning).Select(f => string.Format(CultureInfo.CurrentCulture, Tr("CloudProviderMissingWarning"), f.Folder, f.Provider)).ToList())
            {
                // The duplicate check ignores case, so two folders producing the same text add
                // only one warning.
                if (!currentResult.Warnings.Contains(warning, StringComparer.OrdinalIgnoreCase))
                {
                    currentResult.Warnings.Add(warning);
                }
            }
        }

        private void WriteTableSnapshots()
        {
            SnapshotExportService.WriteAll(currentResult, currentCloudFolders, currentSmartDevices, logger);
        }

        /// <summary>
        /// Writes the snapshots and, when a result exists, the warning state. It then checks a
        /// fixed list of nine snapshot files and reports every problem found in one message, or a
        /// success message when there are none.
        /// </summary>
        private void RunExportSelfTest()
        {
            try
            {
                WriteTableSnapshots();
                if (currentResult != null)
                {
                    WarningStateService.UpdateAndWrite(currentResult, settings, logger, currentSmartDevices);
                }

                string snapshots = Path.Combine(RuntimePaths.Root, "snapshots");
                string[] names = new[] { "partitionen.json", "partitionen.csv", "cloud-ordner.json", "cloud-ordner.csv", "smart-werte.json", "smart-werte.csv", "warnungen.json", "warnungen.csv", "manifest.json" };
                List<string> problems = new List<string>();
                foreach (string name in names)
                {
                    string path = Path.Combine(snapshots, name);
                    // A missing or empty file records one problem and skips the content checks, so
                    // each file contributes at most one "fehlt" or "leer" entry.
                    if (!File.Exists(path)) { problems.Add(name + ": fehlt"); continue; }
                    FileInfo info = new FileInfo(path);
                    if (info.Length == 0) { problems.Add(name + ": leer"); continue; }
                    string text = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
                    // JSON passes if it starts with either an array or an object bracket. Its
                    // structure is not parsed beyond that first character.
                    if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !text.StartsWith("[", StringComparison.Ordinal) && !text.StartsWith("{", StringComparison.Ordinal)) problems.Add(name + ": JSON-Anfang unplausibel");
                    // CSV is only checked for containing at least one semicolon anywhere in the
                    // text.
                    if (name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) && !text.Contains(';')) problems.Add(name + ": CSV-Trenner fehlt");
                }
                bool ok = problems.Count == 0;
                MessageBox.Show(ok ? Tr("ExportSelfTestOk") : string.Join(Environment.NewLine, problems), Tr("ExportSelfTest"), MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                logger.Error("export self-test failed", ex);
                MessageBox.Show(ex.Message, Tr("ExportSelfTest"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Offers at most once every 30 days, and only while the main window is visible, to open a
        /// prepared email listing up to five folders with an unknown provider.
        /// </summary>
        private void OfferUnknownCloudReportIfNeeded()
        {
            List<CloudFolderRecord> unknown = currentCloudFolders.Where(f => f.IsUnknownProvider).Take(5).ToList();
            if (unknown.Count == 0 || !Visible)
            {
                return;
            }

            DateTime today = DateTime.Today;
            DateTime lastOffer;
            // An empty or unparseable stored date makes TryParse fail, so the offer proceeds. For
            // example, a last offer 10 days ago returns here, while one 30 or more days ago
            // continues.
            if (DateTime.TryParse(settings.UnknownCloudNoticeDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out lastOffer) && (today - lastOffer.Date).TotalDays < 30)
            {
                return;
            }

            // The date is saved before the question is asked, so declining also starts the next
            // 30-day wait. The invariant yyyy-MM-dd form matches the invariant parse above.
            settings.UnknownCloudNoticeDate = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "unknown-cloud-notice");

            string question = settings.Language.Equals("de", StringComparison.OrdinalIgnoreCase)
                ? "Festplattenwarner hat eine noch unbekannte Cloud-Spur gefunden. Soll eine vorbereitete E-Mail an webmaster@software-maker.example geöffnet werden, damit die kostenlose Software die Cloud künftig besser erkennt?\r\n\r\nWenn Sie ablehnen, wird diese Erinnerung alle 30 Tage erneut angezeigt, bis ein Update die Erkennung verbessert."
                : "Festplattenwarner found an unknown cloud trace. Open a prepared email to webmaster@software-maker.example so the free software can improve future detection?\r\n\r\nIf you decline, this reminder is repeated every 30 days until an update improves detection.";
            if (MessageBox.Show(question, Tr("CloudFolders"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // The body gets one block per unknown folder, holding its provider, source, folder
            // path and source detail, followed by a blank line.
            StringBuilder body = new StringBuilder();
            body.AppendLine("Neue Cloud gefunden für Festplattenwarner");
            body.AppendLine();
            foreach (CloudFolderRecord folder in unknown)
            {
                body.AppendLine("Provider: " + folder.Provider);
                body.AppendLine("Quelle: " + folder.Source);
                body.AppendLine("Evidenz/Pfad: " + folder.Folder);
                body.AppendLine("Detail: " + folder.SourceDetail);
                body.AppendLine("Vorschlag: Diese Quelle über " + folder.Source + " und Providertext/Registry-Evidenz künftig allgemein erkennen.");
                body.AppendLine();
            }

            string subject = "neue Cloud gefunden für Festplattenwarner";
            // Subject and body are escaped with Uri.EscapeDataString, so spaces, line breaks and
            // ampersands stay inside their mailto parameters. The shell then opens the default
            // mail handler.
            Process.Start(new ProcessStartInfo("mailto:webmaster@software-maker.example?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body.ToString())) { UseShellExecute = true });
        }

        /// <summary>
        /// Warning state is written only when a result exists, but snapshots are always rewritten,
        /// including the cloud-folder tables on their own.
        /// </summary>
        private void UpdateWarningDetailsAndExports()
        {
            if (currentResult != null)
            {
                WarningStateService.UpdateAndWrite(currentResult, settings, logger, currentSmartDevices);
            }
            WriteTableSnapshots();
        }

        /// <summary>
        /// Refills the compact grid and, if open and not disposed, the full grid. It also refreshes
        /// the legend text and tooltip and restyles the filter buttons so they match the active
        /// filters.
        /// </summary>
        private void UpdateCloudFoldersGrid()
        {
            if (cloudFoldersGrid != null)
            {
                FillCloudFolderGrid(cloudFoldersGrid, true);
            }
            if (cloudFoldersFullGrid != null && !cloudFoldersFullGrid.IsDisposed)
            {
                FillCloudFolderGrid(cloudFoldersFullGrid, false);
            }

            if (cloudFoldersLegend != null)
            {
                cloudFoldersLegend.Text = Tr("CloudFolderLegend");
                tips.SetToolTip(cloudFoldersLegend, Tr("CloudFolderLegend"));
            }
            RefreshCloudFilterButtonStyles();
        }

        /// <summary>
        /// Clears the table and adds one row per cloud folder that passes the active filters. The
        /// compact layout has three columns with a shortened path, and the full layout has twelve.
        /// </summary>
        private void FillCloudFolderGrid(DataGridView table, bool compact)
        {
            if (table == null)
            {
                return;
            }

            table.Rows.Clear();
            foreach (CloudFolderRecord folder in currentCloudFolders.Where(CloudFolderMatchesActiveFilters))
            {
                // The compact path goes through CompactPath with 46. The full layout shows the
                // complete path, yes/no texts for the flags and the check time as HH:mm:ss.
                object[] values = compact
                    ? new object[] { folder.Provider, CompactPath(folder.Folder, 46), folder.Status }
                    : new object[] { folder.Provider, folder.Folder, folder.Status, folder.Source, folder.FolderType, folder.Confidence, YesNo(folder.IsInstalled), YesNo(folder.IsHistorical), YesNo(folder.FolderExists), folder.RunningProcesses, folder.LocalCache, folder.CheckedAt.ToString("HH:mm:ss", CultureInfo.CurrentCulture) };
                int row = table.Rows.Add(values);
                DataGridViewRow dataRow = table.Rows[row];
                // The row Tag holds the record itself, which the right-click handler reads back to
                // open the folder's context menu.
                dataRow.Tag = folder;
                string tip = CloudFolderTooltip(folder);
                // Cells are looked up by column name, so the same loop serves both layouts and
                // skips columns a layout lacks. The Provider, Folder and Status cells also get
                // raw-string Tags, which the sort handler compares.
                if (table.Columns.Contains("Provider"))
                {
                    dataRow.Cells["Provider"].ToolTipText = tip;
                    dataRow.Cells["Provider"].Tag = folder.Provider;
                }
                if (table.Columns.Contains("Folder"))
                {
                    // The Folder tooltip repeats the full path, which matters in the compact grid,
                    // where the cell shows only the shortened form.
                    dataRow.Cells["Folder"].ToolTipText = folder.Folder + Environment.NewLine + tip + Environment.NewLine + Tr("CloudFoldersOpenTip");
                    dataRow.Cells["Folder"].Tag = folder.Folder;
                }
                if (table.Columns.Contains("Status"))
                {
                    dataRow.Cells["Status"].ToolTipText = folder.Status + Environment.NewLine + folder.Confidence;
                    dataRow.Cells["Status"].Tag = folder.Status;
                }
                if (table.Columns.Contains("Source"))
                {
                    dataRow.Cells["Source"].ToolTipText = folder.Source + Environment.NewLine + folder.SourceDetail;
                }
                if (table.Columns.Contains("Type"))
                {
                    dataRow.Cells["Type"].ToolTipText = folder.FolderType;
                }
                if (table.Columns.Contains("Confidence"))
                {
                    dataRow.Cells["Confidence"].ToolTipText = folder.Confidence + Environment.NewLine + folder.SourceDetail;
                }
                if (table.Columns.Contains("Installed"))
                {
                    dataRow.Cells["Installed"].ToolTipText = Tr("TipCloudInstalled");
                }
                if (table.Columns.Contains("Historical"))
                {
                    dataRow.Cells["Historical"].ToolTipText = Tr("TipCloudHistorical");
                }
                if (table.Columns.Contains("Exists"))
                {
                    dataRow.Cells["Exists"].ToolTipText = Tr("TipCloudFolderExists");
                }
                if (table.Columns.Contains("ProviderProcess"))
                {
                    // Falls back to the generic provider-process tip when no process details were
                    // recorded.
                    dataRow.Cells["ProviderProcess"].ToolTipText = string.IsNullOrWhiteSpace(folder.RunningProcessDetails) ? Tr("TipCloudProviderProcess") : folder.RunningProcessDetails;
                }
                if (table.Columns.Contains("LocalCache"))
                {
                    dataRow.Cells["LocalCache"].ToolTipText = CloudLocalCacheTooltip(folder);
                }
                if (table.Columns.Contains("CheckedAt"))
                {
                    dataRow.Cells["CheckedAt"].ToolTipText = Tr("TipCloudLastCheck");
                }
                ApplyCloudFolderRowStyle(table, dataRow, folder);
            }
        }

        /// <summary>
        /// Applies the rules in sequence, so later ones win. A historical or uninstalled folder's
        /// colors replace the cloud-drive or reparse-point color, and a missing folder additionally
        /// gets italic text.
        /// </summary>
        private static void ApplyCloudFolderRowStyle(DataGridView table, DataGridViewRow row, CloudFolderRecord folder)
        {
            if (folder.IsReparsePoint || folder.IsCloudDrive)
            {
                row.DefaultCellStyle.ForeColor = Color.FromArgb(86, 92, 102);
            }

            if (folder.IsHistorical || !folder.IsInstalled)
            {
                row.DefaultCellStyle.ForeColor = Color.FromArgb(126, 134, 143);
                row.DefaultCellStyle.BackColor = Color.FromArgb(244, 246, 248);
            }

            if (!folder.FolderExists)
            {
                // One italic font per table font serves every refresh, so no row makes its own.
                if (!italicFonts.TryGetValue(table.Font, out Font italic)) italicFonts[table.Font] = italic = new Font(table.Font, FontStyle.Italic);
                row.DefaultCellStyle.Font = italic;
            }
        }

        /// <summary>
        /// Sorts by the cell Tags when both are IComparable of the same type. Otherwise Handled
        /// stays false and the grid falls back to its own comparison of the displayed values.
        /// </summary>
        private void OnCloudFolderSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            DataGridView table = sender as DataGridView;
            if (table == null)
            {
                return;
            }

            IComparable left = table.Rows[e.RowIndex1].Cells[e.Column.Index].Tag as IComparable;
            IComparable right = table.Rows[e.RowIndex2].Cells[e.Column.Index].Tag as IComparable;
            if (left != null && right != null && left.GetType() == right.GetType())
            {
                // For the Folder column this compares full paths from the Tag, not the shortened
                // text shown in the compact grid.
                e.SortResult = left.CompareTo(right);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles right clicks only. A click on a header or outside the rows opens the
        /// column-sizing menu, and a click on a data row selects it and opens that folder's menu.
        /// </summary>
        private void OnCloudFolderMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // Falls back to the compact grid when the sender is not a grid.
            DataGridView table = sender as DataGridView ?? cloudFoldersGrid;
            if (e.RowIndex < 0 || e.RowIndex >= table.Rows.Count)
            {
                ShowCloudGridColumnMenu(table, e.ColumnIndex, table.PointToClient(Cursor.Position));
                return;
            }

            table.ClearSelection();
            // The clicked cell is made current and its row selected explicitly, because a right
            // click changes neither in a DataGridView; the column items act on the current cell.
            if (e.ColumnIndex >= 0) table.CurrentCell = table.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // Rows whose Tag holds no record stay selected but open no menu.
            table.Rows[e.RowIndex].Selected = true;
            CloudFolderRecord folder = table.Rows[e.RowIndex].Tag as CloudFolderRecord;
            if (folder != null)
            {
                ShowCloudFolderContextMenu(folder, table.PointToClient(Cursor.Position), table);
            }
        }

        /// <summary>
        /// Builds a throwaway menu with two column auto-size commands for the clicked column or for
        /// all columns.
        /// </summary>
        private void ShowCloudGridColumnMenu(DataGridView table, int columnIndex, Point location)
        {
            ContextMenuStrip menu = new ContextMenuStrip { ShowItemToolTips = true };
            // An out-of-range index, such as -1 for the row header, falls back to the first
            // visible column. That can be null if no column is visible.
            DataGridViewColumn column = columnIndex >= 0 && columnIndex < table.Columns.Count ? table.Columns[columnIndex] : table.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible);
            ToolStripMenuItem oneItem = (ToolStripMenuItem)menu.Items.Add(Tr("AutoSizeThisColumn"), null, delegate { SubWindowStateService.AutoSizeColumnToContent(table, column); });
            oneItem.ToolTipText = Tr("TipAutoSizeThisColumn");
            ToolStripMenuItem allItem = (ToolStripMenuItem)menu.Items.Add(Tr("AutoSizeAllColumns"), null, delegate { SubWindowStateService.AutoSizeAllColumnsToContent(table); });
            allItem.ToolTipText = Tr("TipAutoSizeAllColumns");
            // The menu is disposed once it has closed and its click has run.
            menu.Closed += delegate { table.BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(table, location);
        }

        /// <summary>
        /// Rebuilds the shared cloud folder menu for each right click. The handlers read
        /// cloudFolderMenuRecord when clicked, so they act on the folder from the latest right
        /// click.
        /// </summary>
        private void ShowCloudFolderContextMenu(CloudFolderRecord folder, Point location, DataGridView table)
        {
            cloudFolderMenuRecord = folder;
            cloudFolderMenu.Items.Clear();
            ToolStripMenuItem correct = (ToolStripMenuItem)cloudFolderMenu.Items.Add(Tr("CloudProviderCorrect"), null, delegate { CorrectCloudProvider(cloudFolderMenuRecord); });
            correct.ToolTipText = Tr("TipCloudProviderCorrect");
            ToolStripMenuItem clear = (ToolStripMenuItem)cloudFolderMenu.Items.Add(Tr("CloudProviderOverrideClear"), null, delegate { ClearCloudProviderOverride(cloudFolderMenuRecord); });
            // Clearing an override is possible only when the folder has one. Removing is possible
            // only for folders added manually.
            clear.Enabled = folder.ProviderOverridden;
            cloudFolderMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem measure = (ToolStripMenuItem)cloudFolderMenu.Items.Add(Tr("CloudFolderMeasureCache"), null, async delegate { await MeasureCloudFolderCacheAsync(cloudFolderMenuRecord); });
            measure.ToolTipText = Tr("TipCloudFolderMeasureCache");
            ToolStripMenuItem remove = (ToolStripMenuItem)cloudFolderMenu.Items.Add(Tr("CloudFolderRemoveManual"), null, delegate { RemoveManualCloudFolder(cloudFolderMenuRecord); });
            remove.Enabled = folder.IsManual;
            cloudFolderMenu.Items.Add(new ToolStripSeparator());
            ToolStripMenuItem show = (ToolStripMenuItem)cloudFolderMenu.Items.Add(Tr("CloudFolders"), null, delegate { ShowCloudFolders(); });
            show.ToolTipText = Tr("CloudFoldersOpenTip");
            cloudFolderMenu.Items.Add(new ToolStripSeparator());
            // "This column" uses the current cell that the mouse-down handler set, and passes null
            // when there is no current cell.
            ToolStripMenuItem oneItem = (ToolStripMenuItem)cloudFolderMenu.Items.Add(Tr("AutoSizeThisColumn"), null, delegate { SubWindowStateService.AutoSizeColumnToContent(table, table.CurrentCell == null ? null : table.Columns[table.CurrentCell.ColumnIndex]); });
            oneItem.ToolTipText = Tr("TipAutoSizeThisColumn");
            ToolStripMenuItem allItem = (ToolStripMenuItem)cloudFolderMenu.Items.Add(Tr("AutoSizeAllColumns"), null, delegate { SubWindowStateService.AutoSizeAllColumnsToContent(table); });
            allItem.ToolTipText = Tr("TipAutoSizeAllColumns");
            cloudFolderMenu.Show(table, location);
        }

        /// <summary>
        /// Asks for a folder and then a provider name, prefilled with the guessed provider or
        /// "Cloud" when nothing is guessed. Cancelling either dialog leaves settings unchanged.
        /// </summary>
        private void AddManualCloudFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = Tr("CloudFolderAddTip"), ShowNewFolderButton = false })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                string guess = CloudFolderService.GuessProvider(dialog.SelectedPath);
                using (TextPromptDialog prompt = new TextPromptDialog(Tr("CloudProvider"), Tr("CloudProviderPrompt"), string.IsNullOrWhiteSpace(guess) ? "Cloud" : guess, Tr("Cancel")))
                {
                    if (prompt.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }
                    // After adding, settings are normalized, saved and re-detected, so the new
                    // folder appears in the grids and warnings.
                    settings.AddManualCloudFolder(prompt.Value, dialog.SelectedPath);
                    settings.Normalize();
                    SettingsStore.Save(settings, logger, "cloud-folder-add");
                    RefreshCloudFolders();
                }
            }
        }

        /// <summary>
        /// Stores a provider override keyed by the folder path and not on the record. That way it
        /// survives re-detection, which runs right after saving.
        /// </summary>
        private void CorrectCloudProvider(CloudFolderRecord folder)
        {
            using (TextPromptDialog prompt = new TextPromptDialog(Tr("CloudProvider"), Tr("CloudProviderPrompt"), folder.Provider, Tr("Cancel")))
            {
                if (prompt.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                settings.SetCloudFolderProviderOverride(folder.Folder, prompt.Value);
                settings.Normalize();
                SettingsStore.Save(settings, logger, "cloud-provider-override");
                RefreshCloudFolders();
            }
        }

        /// <summary>
        /// Removes the override for the folder path, saves, and re-detects so the detected provider
        /// shows again.
        /// </summary>
        private void ClearCloudProviderOverride(CloudFolderRecord folder)
        {
            settings.ClearCloudFolderProviderOverride(folder.Folder);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "cloud-provider-override-clear");
            RefreshCloudFolders();
        }

        /// <summary>
        /// Removes the manual entry for this path, saves, and re-detects. The menu only enables
        /// this for manual folders.
        /// </summary>
        private void RemoveManualCloudFolder(CloudFolderRecord folder)
        {
            settings.RemoveManualCloudFolder(folder.Folder);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "cloud-folder-remove");
            RefreshCloudFolders();
        }

        /// <summary>
        /// Measures the folder's local cache after confirmation. The status label shows progress
        /// during the measurement and is restored afterwards, even on failure.
        /// </summary>
        private async Task MeasureCloudFolderCacheAsync(CloudFolderRecord folder)
        {
            if (folder == null || string.IsNullOrWhiteSpace(folder.Folder))
            {
                return;
            }

            if (MessageBox.Show(Tr("CloudFolderMeasureConfirm"), Tr("CloudFolders"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            string oldStatus = statusLabel.Text;
            statusLabel.Text = Tr("CloudFolderMeasureRunning");
            try
            {
                // The scan runs on a worker thread so the window stays responsive. The value
                // 200000 is passed through unchanged to MeasureLocalCache.
                CloudCacheMeasure measure = await Task.Run(() => CloudFolderService.MeasureLocalCache(folder.Folder, 200000));
                // The result is written straight into the shown record as the formatted bytes plus
                // " (N Dateien)", with ", begrenzt" inserted when the measure reports Limited.
                // Settings are not changed.
                folder.LocalCache = FormatBytes(measure.Bytes) + string.Format(" ({0:N0} Dateien", measure.Files) + (measure.Limited ? ", begrenzt" : "") + ")";
                UpdateCloudFoldersGrid();
                WriteTableSnapshots();
            }
            catch (Exception ex)
            {
                // Errors are caught here because the menu's async delegate has no caller that
                // could observe them.
                logger.Error("cloud cache measure failed", ex);
                MessageBox.Show(ex.Message, Tr("CloudFolders"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                statusLabel.Text = oldStatus;
            }
        }
    }    // end class MainForm
}    // end namespace Festplattenwarner
