/*
 * Main window of the drive warner: it holds the state shared by the form's partial files, builds
 * the whole layout in code and starts the timers that drive checks, update checks and small UI
 * effects. The constructor builds the controls first, then the tray, fills the cloud folders and
 * pushes the settings into the controls, and only then starts the timers, so no tick meets a
 * half-built form. Layout choices the user makes write straight into the settings object: split
 * positions, column widths and hidden columns, the collapsed settings panel and the cloud filters.
 * Each such write is followed by Normalize and a save through SettingsStore. A close by the user
 * only hides the window; the timers and tray objects are disposed with the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// The main window's state, its construction and the layout that BuildUi rebuilds whole on a
    /// language change: settings panel and buttons on the left, cloud folders above the drive
    /// grid on the right, the chart below. The other partial files hold the behaviour.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Shared with the other partial files; every layout change below writes into this object,
        /// calls Normalize and saves it at once.
        /// </summary>
        private AppSettings settings;
        private readonly Logger logger;
        private readonly bool startMinimized;
        /// <summary>
        /// Created in the constructor from the same logger the form uses.
        /// </summary>
        private readonly DiskScanner scanner;
        private readonly NotifyIcon notifyIcon = new NotifyIcon();
        /// <summary>
        /// No image margin and no padding; the constructor's Opening handler refills it each time
        /// it opens.
        /// </summary>
        private readonly ContextMenuStrip trayMenu = new ContextMenuStrip { ShowImageMargin = false, Padding = Padding.Empty };
        private readonly ContextMenuStrip cloudFolderMenu = new ContextMenuStrip();
        private readonly ToolTip tips = new ToolTip();
        /// <summary>
        /// 30000 ms is 30 s: how often HeartbeatAsync runs after the first run, which the startup
        /// timer triggers.
        /// </summary>
        private readonly System.Windows.Forms.Timer heartbeatTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        /// <summary>
        /// A one-shot: its handler stops it on the first tick, 1.5 s after start.
        /// </summary>
        private readonly System.Windows.Forms.Timer startupTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        /// <summary>
        /// 24 * 60 * 60 * 1000 = 86,400,000 ms, one day, still well inside the range of int.
        /// </summary>
        private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 24 * 60 * 60 * 1000 };
        /// <summary>
        /// Each 600 ms tick calls BlinkSmartInstallNotice.
        /// </summary>
        private readonly System.Windows.Forms.Timer blinkTimer = new System.Windows.Forms.Timer { Interval = 600 };
        /// <summary>
        /// Restarted on every tray menu opening; its first tick closes the menu and stops it.
        /// </summary>
        private readonly System.Windows.Forms.Timer trayCloseTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        /// <summary>
        /// Debounce for column width saves: each width change restarts it, and a save happens 900
        /// ms after the last change.
        /// </summary>
        private readonly System.Windows.Forms.Timer columnSaveTimer = new System.Windows.Forms.Timer { Interval = 900 };
        /// <summary>
        /// Delay before a history preview is hidden once the pointer leaves a grid cell.
        /// </summary>
        private readonly System.Windows.Forms.Timer previewHideTimer = new System.Windows.Forms.Timer { Interval = 300 };
        private readonly Dictionary<string, string> smartChangeByDevice = new Dictionary<string, string>();
        /// <summary>
        /// Filled by AddGridColumn with the width each column was built with; ResetGridColumns
        /// reads it back. Keys ignore case.
        /// </summary>
        private readonly Dictionary<string, int> gridDefaultWidths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Font, Font> italicFonts = new Dictionary<Font, Font>();
        private readonly List<Button> cloudFilterExtraButtons = new List<Button>();
        /// <summary>
        /// BuildCloudPanel removes its previous button from this list before adding the new one, so
        /// a rebuild of the layout does not leave old entries here.
        /// </summary>
        private readonly List<Button> cloudOnlySyncRootButtons = new List<Button>();
        /// <summary>
        /// Replaced with a new list on each BuildCloudPanel call, because the buttons are recreated
        /// with the layout.
        /// </summary>
        private List<Button> cloudFilterButtons = new List<Button>();

        private ToolStripMenuItem activeTrayItem;
        private ToolStripMenuItem autostartTrayItem;
        private ToolStripMenuItem autoEmptyTrayItem;
        private ToolStripMenuItem quietHoursTrayItem;
        private ToolStripMenuItem monthlyReportTrayItem;
        private ToolStripMenuItem externalMissingWarningsTrayItem;
        private ToolStripMenuItem externalChangeNotificationsTrayItem;
        private ToolStripMenuItem externalProfilesTrayItem;
        private ToolStripMenuItem externalTopologyTrayItem;
        private ToolStripMenuItem smartWarningsTrayItem;
        private ToolStripMenuItem smartInstallTrayItem;
        private ToolStripMenuItem smartUninstallTrayItem;
        private ToolStripMenuItem smartRecheckAdminTrayItem;
        private ToolStripMenuItem smartReportTrayItem;
        private ToolStripMenuItem smartDetailsTrayItem;
        private ToolStripMenuItem smartThresholdsTrayItem;
        private ToolStripMenuItem smartRecheckTrayItem;
        private ToolStripMenuItem smartDiagnosticsTrayItem;
        private ToolStripMenuItem warningSummaryTrayItem;
        private ToolStripMenuItem warningsOnlyTrayItem;
        private ToolStripMenuItem cloudExcludedTrayItem;
        private ToolStripMenuItem languageTrayItem;

        private ContextMenuStrip gridMenu;
        private ToolStripMenuItem ignoreDriveItem;
        private ToolStripMenuItem clearIgnoredDrivesItem;
        private ToolStripMenuItem setDriveThresholdItem;
        private ToolStripMenuItem clearDriveThresholdItem;
        private ToolStripMenuItem clearDriveThresholdsItem;
        private ToolStripMenuItem identifyDriveItem;
        private ToolStripMenuItem stopIdentifyDriveItem;
        private ToolStripMenuItem smartMappingItem;
        private ToolStripMenuItem clearSmartMappingItem;
        private ToolStripMenuItem externalProfileItem;
        private ToolStripMenuItem rawSmartDataItem;
        private ToolStripMenuItem columnVisibilityItem;
        private ToolStripMenuItem resetGridColumnsItem;
        private ToolStripMenuItem driveTypeOverrideItem;
        private ToolStripMenuItem connectionOverrideItem;
        private PartitionRecord gridMenuRecord;
        private CloudFolderRecord cloudFolderMenuRecord;

        private DataGridView grid;
        private ChartPanel chart;
        private Panel chartScroll;
        private FlowLayoutPanel chartTools;
        private Label statusLabel;
        private Label summaryLabel;
        private Button warningSummaryButton;
        private Label smartInstallNotice;
        private CheckBox activeBox;
        private CheckBox autostartBox;
        private CheckBox autoEmptyBox;
        private CheckBox warningsOnlyBox;
        private CheckBox cloudExcludedBox;
        private NumericUpDown minGbBox;
        private NumericUpDown minPercentBox;
        private ComboBox intervalCombo;
        private DataGridView cloudFoldersGrid;
        private Label cloudFoldersLegend;
        private DataGridView cloudFoldersFullGrid;
        private Button mainCloudSyncRootsButton;

        /// <summary>
        /// Never assigned by the constructor, so BuildChartArea hands the chart whatever it holds
        /// at build time, null on the first build.
        /// </summary>
        private ScanResult currentResult;
        private List<SmartDeviceSnapshot> currentSmartDevices = new List<SmartDeviceSnapshot>();
        private List<CloudFolderRecord> currentCloudFolders = new List<CloudFolderRecord>();
        private bool smartctlMissing;
        private bool smartAccessDenied;
        private bool smartScanTimedOut;
        private bool smartScanSuppressed;
        private string smartProviderName = "";
        private string smartProviderDetail = "";
        private int smartWarningCount;
        private bool smartBlinkOn;
        private DateTime smartNoticeVisibleUntil;
        private bool checking;
        /// <summary>
        /// Set to the current time in the constructor, so the first check counts as due
        /// immediately.
        /// </summary>
        private DateTime nextCheckAt;
        private bool updateNoticeShowing;
        private bool allowExit;
        private bool trayEventsAttached;
        /// <summary>
        /// True while code sets column widths itself; ScheduleGridColumnWidthSave and
        /// SaveGridColumnWidthsNow then do nothing.
        /// </summary>
        private bool applyingGridColumnWidths;
        /// <summary>
        /// True while AttachSplit sets a splitter position, so the SplitterMoved handler does not
        /// save it back.
        /// </summary>
        private bool applyingSplits;
        private string externalDriveNote = "";
        private string consecutiveWarningKey = "";
        private int consecutiveWarningCount;
        private string lastWarningKey = "";
        private DateTime lastWarningAt;
        private CancellationTokenSource identifyDriveCts;

        private Form cloudFoldersForm;
        private TableSnapshotForm partitionTableForm;
        private TableSnapshotForm externalToolSourcesForm;
        private HtmlReportForm smartChartsForm;
        private SmartDetailsForm smartDetailsForm;
        private ExternalTopologyForm externalTopologyForm;
        private SmartDiagnosticsForm smartDiagnosticsForm;
        private WarningSummaryForm warningSummaryForm;
        private MiniChartForm miniChart;
        private DriveHistoryPreviewForm historyPreview;

        public MainForm(AppSettings settings, Logger logger, bool startMinimized)
        {
            this.settings = settings;
            this.logger = logger;
            this.startMinimized = startMinimized;
            scanner = new DiskScanner(logger);
            // The window title shows the running version from FestplattenwarnerVersion.
            Text = "Festplattenwarner " + FestplattenwarnerVersion.Value;
            StartPosition = FormStartPosition.CenterScreen;
            // The form cannot shrink below 1000 x 640 px; it opens at 1400 x 860.
            MinimumSize = new Size(1000, 640);
            Size = new Size(1400, 860);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);
            // Set before the handle exists; OnLoad then moves the window to the tray.
            if (startMinimized) WindowState = FormWindowState.Minimized;

            // The first check is due at once; the startup timer runs the first heartbeat soon
            // after the message loop starts, the heartbeat timer every later one.
            nextCheckAt = DateTime.Now;
            // The calls after BuildUi run against the control tree it has just created, so it has
            // to come first.
            BuildUi();
            BuildTray();
            RefreshCloudFolders();
            ApplySettingsToControls();
            UpdateStatusText();
            UpdateTrayIcon();

            heartbeatTimer.Tick += async (_, _) => await HeartbeatAsync();
            // Stopping first makes this a single run: one heartbeat, then, after it completes, one
            // update check.
            startupTimer.Tick += async (_, _) =>
            {
                startupTimer.Stop();
                await HeartbeatAsync();
                await CheckForUpdatesAsync(false);
            };
            // Fires once a day after the form starts; the first check is run by the startup timer
            // instead.
            updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(false);
            blinkTimer.Tick += (_, _) => BlinkSmartInstallNotice();
            // Runs only after 900 ms without a further width change; see
            // ScheduleGridColumnWidthSave.
            columnSaveTimer.Tick += (_, _) => SaveGridColumnWidthsNow();
            // After the pointer leaves a drive cell, an unpinned history preview stays while the
            // pointer is on it (it opens 18 px off the pointer, so Pin is reached that way) and
            // hides once the pointer has left both.
            previewHideTimer.Tick += (_, _) =>
            {
                // While the pointer is over the preview, the timer keeps running and checks again
                // every 300 ms.
                if (historyPreview != null && !historyPreview.IsDisposed && historyPreview.Bounds.Contains(Cursor.Position)) return;
                previewHideTimer.Stop();
                HideHistoryPreview();
            };
            // The panel is rebuilt on every opening, so toggles and the warning count are current;
            // a menu left open closes by itself after a minute.
            trayMenu.Opening += (_, _) =>
            {
                RebuildTrayMenuPanel();
                // Stop followed by Start makes the one-minute countdown begin again from this
                // opening.
                trayCloseTimer.Stop();
                trayCloseTimer.Start();
            };
            trayMenu.ItemClicked += OnTrayMenuItemClicked;
            // Single-shot as well: it stops itself and closes the menu whether or not the user is
            // still in it.
            trayCloseTimer.Tick += (_, _) =>
            {
                trayCloseTimer.Stop();
                trayMenu.Close();
            };
            // Heartbeat after 30 s, startup run after 1.5 s, update check after one day, blinking
            // every 600 ms.
            heartbeatTimer.Start();
            startupTimer.Start();
            updateTimer.Start();
            blinkTimer.Start();
        }

        /// <summary>
        /// Looks the key up for the language held in the settings; texts read at build time only
        /// change when BuildUi runs again.
        /// </summary>
        private string Tr(string key)
        {
            return I18n.T(settings, key);
        }

        /// <summary>
        /// A start with --minimized or --autostart opens minimised and goes straight to the tray
        /// once the window exists, so its handle is there for the tray actions that post to it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // BeginInvoke queues the hide until after the load has finished, when the handle
            // exists.
            if (startMinimized) BeginInvoke(new Action(() => HideToTray(false)));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The Visible check stops a minimise of an already hidden window from hiding it again.
            if (WindowState == FormWindowState.Minimized && Visible) HideToTray(false);
        }

        /// <summary>
        /// Closing the window only hides it to the tray; allowExit, set by the Exit command, and
        /// a shutdown let it really close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only CloseReason.UserClosing is cancelled; any other reason, such as a Windows
            // shutdown, closes the form.
            if (!allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray(true);
                return;
            }
            // Saves pending widths at once, since the debounce timer would not tick after the form
            // is gone; the method also stops that timer.
            SaveGridColumnWidthsNow();
            // Removes the icon from the notification area right away, not only when the process
            // ends.
            notifyIcon.Visible = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The timers and the tray icon live outside the control tree, so they end with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // All seven timers are disposed together, so one added above also needs to go into
                // this array.
                foreach (var timer in new[] { heartbeatTimer, startupTimer, updateTimer, blinkTimer, trayCloseTimer, columnSaveTimer, previewHideTimer }) timer.Dispose();
                notifyIcon.Dispose();
                trayMenu.Dispose();
                cloudFolderMenu.Dispose();
                tips.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the whole control tree from scratch; every control field assigned here is
        /// replaced on each call.
        /// </summary>
        private void BuildUi()
        {
            SuspendLayout();
            // Three rows: a 52 px summary row, the main area taking all the remaining height, and
            // a 28 px status row.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            Controls.Add(root);

            var summaryPanel = new Panel { Dock = DockStyle.Fill };
            summaryLabel = new Label { Location = new Point(4, 4), Size = new Size(800, 44), ForeColor = Color.FromArgb(35, 43, 53), Text = Tr("NoCheckYet") };
            // Hidden at first; its horizontal position is not set here.
            warningSummaryButton = BuildButton(Tr("WarningSummary"), Tr("WarningSummaryHover"), (_, _) => ShowWarningSummary());
            warningSummaryButton.Top = 8;
            warningSummaryButton.Visible = false;
            summaryPanel.Controls.Add(summaryLabel);
            summaryPanel.Controls.Add(warningSummaryButton);
            root.Controls.Add(summaryPanel, 0, 0);

            // The horizontal split puts the chart below everything else; its top half holds the
            // vertical split with the left panel and the cloud and grid split on the right.
            var mainHorizontalSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            var mainVerticalSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            var rightCloudSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            mainHorizontalSplit.Panel1.Controls.Add(mainVerticalSplit);
            mainVerticalSplit.Panel2.Controls.Add(rightCloudSplit);
            root.Controls.Add(mainHorizontalSplit, 0, 1);

            var left = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            var buttons = BuildButtonPanel();
            // The Fill button panel is added before the Top settings panel, so the settings panel
            // docks first and takes the top edge; in the other order the buttons would fill the
            // whole panel and sit under it.
            left.Controls.Add(buttons);
            left.Controls.Add(BuildSettingsPanel());
            mainVerticalSplit.Panel1.Controls.Add(left);
            rightCloudSplit.Panel1.Controls.Add(BuildCloudPanel());
            // BuildGrid assigns the grid field, which is then placed below the cloud folders.
            BuildGrid();
            rightCloudSplit.Panel2.Controls.Add(grid);
            mainHorizontalSplit.Panel2.Controls.Add(BuildChartArea());

            var statusRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            statusLabel = new Label { AutoSize = true, Margin = new Padding(0, 6, 16, 0), ForeColor = Color.FromArgb(82, 93, 106), Text = Tr("NoCheckYet") };
            // Hidden at first; a click on it starts the smartmontools install through
            // StartSmartmontoolsInstall(true).
            smartInstallNotice = new Label { AutoSize = true, Visible = false, Cursor = Cursors.Hand, Padding = new Padding(6, 3, 6, 3), Margin = new Padding(0, 2, 0, 0) };
            smartInstallNotice.Click += (_, _) => StartSmartmontoolsInstall(true);
            statusRow.Controls.Add(statusLabel);
            statusRow.Controls.Add(smartInstallNotice);
            root.Controls.Add(statusRow, 0, 2);

            // Attached only after all panels are in place, so the first Apply sees the final
            // nesting of the splits.
            AttachSplit(mainHorizontalSplit, () => settings.MainHorizontalSplitPermille, value => settings.MainHorizontalSplitPermille = value);
            AttachSplit(mainVerticalSplit, () => settings.MainVerticalSplitPermille, value => settings.MainVerticalSplitPermille = value);
            AttachSplit(rightCloudSplit, () => settings.RightCloudSplitPermille, value => settings.RightCloudSplitPermille = value);
            BuildGridMenu();
            // Passing true runs the layout held back since SuspendLayout at once.
            ResumeLayout(true);
        }

        /// <summary>
        /// The settings are stored in thousandths of the available size; the position follows the
        /// stored share whenever the split is resized, and a drag by the user is saved.
        /// </summary>
        private void AttachSplit(SplitContainer split, Func<int> read, Action<int> write)
        {
            void Apply()
            {
                // The size along the split axis: width for a vertical split, height for a
                // horizontal one.
                int size = split.Orientation == Orientation.Vertical ? split.Width : split.Height;
                // Before docking has given the split a real size this does nothing; the
                // SizeChanged handler applies the share later.
                if (size <= split.SplitterWidth + 50) return;
                applyingSplits = true;
                try
                {
                    // Example: width 1200, splitter 4, stored 300 gives 1200 * 300 / 1000 = 360; a
                    // stored 990 gives 1188, which is clamped to 1200 - 4 - 25 = 1171. Each pane
                    // keeps at least 25 px.
                    split.SplitterDistance = Math.Max(25, Math.Min(size - split.SplitterWidth - 25, size * read() / 1000));
                }
                finally
                {
                    // Reset in finally, so an exception from SplitterDistance cannot leave saving
                    // switched off.
                    applyingSplits = false;
                }
            }
            // Each resize puts the splitter back at the stored share, so a window resize keeps the
            // proportions instead of the pixel position.
            split.SizeChanged += (_, _) => Apply();
            split.SplitterMoved += (_, _) =>
            {
                int size = split.Orientation == Orientation.Vertical ? split.Width : split.Height;
                if (applyingSplits || size <= 0) return;
                // Integer thousandths: a distance of 360 in 1200 px gives 300.
                int permille = split.SplitterDistance * 1000 / size;
                // A difference of 2 thousandths or less counts as rounding from Apply, not as a
                // drag, and is not saved.
                if (Math.Abs(permille - read()) <= 2) return;
                write(permille);
                settings.Normalize();
                SettingsStore.Save(settings, logger, "main-split");
            };
            // Applies the stored share once now, in case the split already has a usable size.
            Apply();
        }

        private Control BuildSettingsPanel()
        {
            // 372 px when expanded; ApplyCollapsed shrinks it to 38 px, enough for the title and
            // the toggle.
            var panel = new Panel { Dock = DockStyle.Top, Height = 372, BackColor = Color.White, Padding = new Padding(4) };
            var title = new Label { Text = Tr("Settings"), Location = new Point(8, 8), Size = new Size(150, 22), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(35, 43, 53) };
            var body = new Panel { Location = new Point(0, 32), Size = new Size(300, 340) };
            // The tooltip is the Settings text; the click handler is attached below, after
            // ApplyCollapsed is defined.
            var toggle = BuildButton(Tr(settings.SettingsPanelCollapsed ? "ExpandSettings" : "CollapseSettings"), Tr("Settings"), null);
            toggle.Location = new Point(160, 4);
            panel.Controls.Add(title);
            panel.Controls.Add(toggle);
            panel.Controls.Add(body);

            // Each label sits 20 px above its input: labels at 0, 50 and 100, inputs at 20, 70 and
            // 120.
            AddLabel(body, Tr("WarnGb"), 0);
            // 0 to 100000 with one decimal place, as the NumericUpDown minimum is left at its
            // default of 0.
            minGbBox = new NumericUpDown { Location = new Point(8, 20), Width = 120, Maximum = 100000, DecimalPlaces = 1 };
            body.Controls.Add(minGbBox);
            AddLabel(body, Tr("WarnPct"), 50);
            minPercentBox = new NumericUpDown { Location = new Point(8, 70), Width = 120, Maximum = 100, DecimalPlaces = 1 };
            body.Controls.Add(minPercentBox);
            AddLabel(body, Tr("Interval"), 100);
            // DropDownList allows only items from the list; the items are filled elsewhere.
            intervalCombo = new ComboBox { Location = new Point(8, 120), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            body.Controls.Add(intervalCombo);
            // The check boxes are 24 px apart, from y 154 to 250, with the Save button below them
            // at 284.
            activeBox = AddCheck(body, Tr("Active"), 154, Tr("Active"));
            autostartBox = AddCheck(body, Tr("StartWithWindows"), 178, Tr("StartWithWindows"));
            autoEmptyBox = AddCheck(body, Tr("AutoEmpty"), 202, Tr("AutoEmpty"));
            warningsOnlyBox = AddCheck(body, Tr("ShowWarningsOnly"), 226, Tr("TipShowWarningsOnly"));
            cloudExcludedBox = AddCheck(body, Tr("ExcludeCloudDrives"), 250, Tr("TipExcludeCloudDrives"));
            // The values in this panel reach the settings only through this button; the collapse
            // toggle saves on its own.
            var save = BuildButton(Tr("Save"), Tr("Save"), (_, _) => SaveSettingsFromControls("settings-panel"));
            save.Location = new Point(8, 284);
            body.Controls.Add(save);

            void ApplyCollapsed()
            {
                body.Visible = !settings.SettingsPanelCollapsed;
                panel.Height = settings.SettingsPanelCollapsed ? 38 : 372;
                toggle.Text = Tr(settings.SettingsPanelCollapsed ? "ExpandSettings" : "CollapseSettings");
                // The width is measured again for each text, as the toggle's text changes with
                // state and language; never below 54 px.
                toggle.Width = Math.Max(54, TextRenderer.MeasureText(toggle.Text, Font).Width + 16);
            }
            toggle.Click += (_, _) =>
            {
                // The collapsed state is saved at once, without the Save button.
                settings.SettingsPanelCollapsed = !settings.SettingsPanelCollapsed;
                settings.Normalize();
                SettingsStore.Save(settings, logger, "settings-panel-collapsed");
                ApplyCollapsed();
            };
            ApplyCollapsed();
            return panel;
        }

        private Control BuildButtonPanel()
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(4, 8, 4, 4), AutoScroll = true };
            // The flow break after a caption makes the buttons that follow start on a new line.
            void Caption(string text)
            {
                var label = new Label { Text = text, AutoSize = true, Margin = new Padding(2, 10, 0, 2), Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(82, 93, 106) };
                panel.Controls.Add(label);
                panel.SetFlowBreak(label, true);
            }
            void Add(string key, string tipKey, Action action)
            {
                panel.Controls.Add(BuildButton(Tr(key), Tr(tipKey), (_, _) => action()));
            }
            // The list is built in this order: six actions, then the Export buttons, then the File
            // button.
            Add("CheckNow", "SmartRecheckHover", () => RunCheckAsync(true));
            Add("PartitionTable", "PartitionTable", ShowPartitionTable);
            Add("SmartSources", "SmartSourcesHover", ShowSmartDiagnostics);
            Add("DiskAnalyzerSources", "DiskAnalyzerSourcesHover", ShowDiskAnalyzerSources);
            Add("MiniChart", "MiniChart", ShowMiniChart);
            Add("CloudFolders", "CloudFoldersOpenTip", ShowCloudFolders);
            Caption(Tr("Export"));
            Add("ExportTable", "ExportTable", ExportTable);
            Add("CopyTable", "CopyTable", CopyTable);
            Add("ExportChart", "ExportChart", ExportChart);
            Add("CopyChart", "CopyChart", CopyChart);
            Add("ExportHistory", "ExportHistory", ExportHistory);
            Add("ExportForecastTable", "ExportForecastTable", ExportForecastTable);
            Add("ExportAllSmartCharts", "ExportAllSmartChartsHover", ExportAllSmartChartsHtml);
            Add("ExportSelfTest", "ExportSelfTestHover", RunExportSelfTest);
            Caption(Tr("File"));
            // Opens the root folder given by RuntimePaths.Root.
            Add("DataFolder", "DataFolder", () => OpenFolder(RuntimePaths.Root));
            return panel;
        }

        private Control BuildChartArea()
        {
            // The chart can grow beyond the visible area, so this panel scrolls;
            // UpdateChartBoxSize sets the chart's size.
            chartScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            chart = new ChartPanel { Location = new Point(0, 0) };
            chart.ScaleModeChanged += OnChartScaleModeChanged;
            chart.SetData(currentResult, settings);
            chartTools = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, BackColor = Color.White, Padding = Padding.Empty, Margin = Padding.Empty };
            AddChartToolButton("PNG", "PNG: " + Tr("ExportChart"), () => ExportChartQuick(".png"));
            AddChartToolButton("JPG", "JPG: " + Tr("ExportChart"), () => ExportChartQuick(".jpg"));
            AddChartToolButton("BMP", "BMP: " + Tr("ExportChart"), () => ExportChartQuick(".bmp"));
            AddChartToolButton("SVG", "SVG: " + Tr("ExportChart"), () => ExportChartQuick(".svg"));
            AddChartToolButton("\u2750", Tr("CopyChart"), CopyChart);
            // Added before the chart, the tool strip comes earlier in the z-order and is drawn
            // over the chart.
            chartScroll.Controls.Add(chartTools);
            chartScroll.Controls.Add(chart);
            chartScroll.Resize += (_, _) => UpdateChartBoxSize();
            // After each scroll the tool strip is placed again with PositionChartTools.
            chartScroll.Scroll += (_, _) => PositionChartTools();
            UpdateChartBoxSize();
            return chartScroll;
        }

        private Control BuildCloudPanel()
        {
            // Three rows: toolbar and legend take their own height, and the compact grid takes the
            // rest.
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, BackColor = Color.White };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(2), Margin = Padding.Empty };
            toolbar.Controls.Add(new Label { Text = Tr("CloudFolders"), AutoSize = true, Margin = new Padding(2, 10, 6, 0), Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            toolbar.Controls.Add(BuildButton(Tr("RefreshShort"), Tr("CloudFoldersRefreshTip"), (_, _) => RefreshCloudFolders()));
            toolbar.Controls.Add(BuildButton("+", Tr("CloudFolderAddTip"), (_, _) => AddManualCloudFolder()));
            // Each button's refresh lambda reads the cloudFoldersGrid field when clicked, so it
            // reaches the grid that is created further down.
            cloudFilterButtons = CloudFilterDefinitions().Select(d => BuildCloudFilterButton(d.Item1, d.Item2, d.Item3, () => FillCloudFolderGrid(cloudFoldersGrid, true))).ToList();
            toolbar.Controls.AddRange(cloudFilterButtons.ToArray());
            // Drops the button from the previous build before it is replaced; on the first build
            // the field is null and nothing is removed.
            cloudOnlySyncRootButtons.Remove(mainCloudSyncRootsButton);
            mainCloudSyncRootsButton = BuildCloudOnlySyncRootsButton(() => FillCloudFolderGrid(cloudFoldersGrid, true));
            cloudOnlySyncRootButtons.Add(mainCloudSyncRootsButton);
            toolbar.Controls.Add(mainCloudSyncRootsButton);
            panel.Controls.Add(toolbar, 0, 0);

            cloudFoldersGrid = BuildCloudFoldersGrid(true);
            cloudFoldersGrid.Dock = DockStyle.Fill;
            cloudFoldersGrid.CellDoubleClick += (_, _) => ShowCloudFolders();
            cloudFoldersGrid.CellMouseDown += OnCloudFolderMouseDown;
            tips.SetToolTip(cloudFoldersGrid, Tr("CloudFoldersOpenTip"));
            panel.Controls.Add(cloudFoldersGrid, 0, 1);
            // A maximum width of 600 px with no height limit makes a long legend wrap onto more
            // lines.
            cloudFoldersLegend = new Label { AutoSize = true, MaximumSize = new Size(600, 0), ForeColor = Color.FromArgb(82, 93, 106), Margin = new Padding(4), Text = Tr("CloudFolderLegend") };
            panel.Controls.Add(cloudFoldersLegend, 0, 2);
            // Gives the new buttons the on or off look that matches the stored filters.
            RefreshCloudFilterButtonStyles();
            return panel;
        }

        private void BuildGrid()
        {
            grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToOrderColumns = true, MultiSelect = true };
            TableSnapshotForm.StyleGrid(grid);
            // The order is the value order of UpdateGrid's Rows.Add.
            AddGridColumn("Drive", Tr("Partition"), 74, "TipDrive", false);
            AddGridColumn("Label", "Name", 150, "TipName", false);
            AddGridColumn("Fs", Tr("Type"), 70, "TipType", false);
            AddGridColumn("Total", Tr("TotalGb"), 76, "TipTotal", true);
            AddGridColumn("Free", Tr("FreeGb"), 76, "TipFree", true);
            AddGridColumn("FreePct", Tr("FreePct"), 62, "TipFreePct", true);
            AddGridColumn("Recycle", Tr("RecycleGb"), 70, "TipRecycle", true);
            AddGridColumn("RecycleItems", Tr("Objects"), 70, "TipRecycleItems", true);
            AddGridColumn("Physical", Tr("PhysicalDisk"), 170, "TipPhysicalDisk", false);
            AddGridColumn("Connection", Tr("Connection"), 100, "TipConnection", false);
            AddGridColumn("Port", Tr("Port"), 120, "TipPort", false);
            AddGridColumn("SmartHealth", Tr("SmartHealth"), 90, "TipSmartHealth", true);
            AddGridColumn("SmartTemp", Tr("SmartTemp"), 56, "TipSmartTemp", true);
            AddGridColumn("SmartRisk", Tr("SmartRisk"), 80, "TipSmartRisk", true);
            AddGridColumn("SmartChange", Tr("SmartChange"), 140, "TipSmartChange", false);
            AddGridColumn("SmartMapping", Tr("MappingTrust"), 90, "TipMappingTrust", false);
            AddGridColumn("Status", Tr("Status"), 160, "TipStatus", false);
            AddGridColumn("ScanMs", Tr("ScanMs"), 64, "TipScanMs", true);
            AddGridColumn("Forecast", Tr("Forecast"), 150, "TipForecast", false);
            grid.CellClick += OnGridCellClick;
            grid.CellDoubleClick += OnGridCellDoubleClick;
            grid.CellMouseEnter += OnGridCellMouseEnter;
            // Leaving a cell restarts the 300 ms hide countdown instead of hiding the preview at
            // once.
            grid.CellMouseLeave += (_, _) =>
            {
                grid.Cursor = Cursors.Default;
                previewHideTimer.Stop();
                previewHideTimer.Start();
            };
            grid.CellMouseDown += OnGridCellMouseDown;
            grid.SortCompare += OnGridSortCompare;
            // Attached before the stored widths are applied; the applyingGridColumnWidths flag
            // keeps that step from scheduling a save.
            grid.ColumnWidthChanged += (_, _) => ScheduleGridColumnWidthSave();
            ApplyGridColumnWidths();
            ApplyGridColumnVisibility();
        }

        private void AddGridColumn(string name, string header, int width, string tipKey, bool numeric)
        {
            // Columns.Add returns the index of the new column, which is then used to fetch it.
            var column = grid.Columns[grid.Columns.Add(name, header)];
            column.Width = width;
            column.MinimumWidth = 34;
            column.ToolTipText = Tr(tipKey);
            column.SortMode = DataGridViewColumnSortMode.Automatic;
            column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            // Headers align at the top while cells are vertically centred; numeric columns align
            // right in both.
            var alignment = numeric ? DataGridViewContentAlignment.TopRight : DataGridViewContentAlignment.TopLeft;
            column.DefaultCellStyle.Alignment = numeric ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            column.HeaderCell.Style.Alignment = alignment;
            // A rebuild writes the same defaults again under the same names.
            gridDefaultWidths[name] = width;
        }

        /// <summary>
        /// Hidden columns come from the settings; the Drive column always stays, so the grid never
        /// ends up without a key column.
        /// </summary>
        private void ApplyGridColumnVisibility()
        {
            List<string> hidden = settings.ParseGridHiddenColumns();
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.Visible = column.Name == "Drive" || !hidden.Contains(column.Name, StringComparer.OrdinalIgnoreCase);
            }
        }

        private void SetGridColumnHidden(string columnName, bool hidden)
        {
            if (!grid.Columns.Contains(columnName)) return;
            // Refuses to hide a column when only one column is visible, so the grid never shows
            // none.
            if (hidden && grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible) <= 1) return;
            settings.SetGridColumnHidden(columnName, hidden);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "grid-hidden-columns");
            // Drive stays visible here even if it was stored as hidden.
            ApplyGridColumnVisibility();
        }

        /// <summary>
        /// Shows every column again at the width it was built with and forgets the stored widths
        /// and hidden columns.
        /// </summary>
        private void ResetGridColumns()
        {
            settings.GridColumnWidthsCsv = "";
            settings.GridHiddenColumnsCsv = "";
            settings.Normalize();
            SettingsStore.Save(settings, logger, "grid-columns-reset");
            // Setting widths raises ColumnWidthChanged; the flag keeps that from scheduling a save
            // of the defaults just restored. The order in which the user dragged the columns is
            // kept, since DisplayIndex is not touched.
            applyingGridColumnWidths = true;
            try
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    column.Visible = true;
                    if (gridDefaultWidths.TryGetValue(column.Name, out int width)) column.Width = width;
                }
            }
            finally
            {
                applyingGridColumnWidths = false;
            }
        }

        /// <summary>
        /// The flag keeps applying the stored widths from scheduling a save of the same widths.
        /// </summary>
        private void ApplyGridColumnWidths()
        {
            applyingGridColumnWidths = true;
            try
            {
                // Columns missing from the stored text keep the width they were built with.
                Dictionary<string, int> widths = SmartDetailsForm.ParseColumnWidths(settings.GridColumnWidthsCsv);
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    // Clamped to between the 34 px minimum and 1400 px: a stored 20 becomes 34, a
                    // stored 3000 becomes 1400.
                    if (widths.TryGetValue(column.Name, out int width)) column.Width = Math.Max(column.MinimumWidth, Math.Min(1400, width));
                }
            }
            finally
            {
                applyingGridColumnWidths = false;
            }
        }

        /// <summary>
        /// A drag saves once it has been still for the timer's interval, not on every pixel.
        /// </summary>
        private void ScheduleGridColumnWidthSave()
        {
            // Returns early when nothing is built yet or when the change came from code applying
            // stored widths.
            if (applyingGridColumnWidths || grid.Columns.Count == 0) return;
            // Stop then Start restarts the 900 ms countdown on every change during a drag.
            columnSaveTimer.Stop();
            columnSaveTimer.Start();
        }

        /// <summary>
        /// Writes Name=Width in display order; unchanged widths are not saved again.
        /// </summary>
        private void SaveGridColumnWidthsNow()
        {
            // Stopped first, so a direct call, as from OnFormClosing, also cancels a pending timed
            // save.
            columnSaveTimer.Stop();
            if (applyingGridColumnWidths || grid == null || grid.Columns.Count == 0) return;
            // Example text: "Drive=74;Label=150;Fs=70" with invariant digits; the widths are
            // looked up by name when applied again.
            string text = string.Join(";", grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name + "=" + c.Width.ToString(CultureInfo.InvariantCulture)));
            // An ordinal comparison against the stored text avoids saving the same widths again.
            if (text.Equals(settings.GridColumnWidthsCsv, StringComparison.Ordinal)) return;
            settings.GridColumnWidthsCsv = text;
            settings.Normalize();
            SettingsStore.Save(settings, logger, "grid-column-widths");
        }

        /// <summary>
        /// The status filters in the order of the settings' keys: key, label and tooltip.
        /// </summary>
        private IEnumerable<Tuple<string, string, string>> CloudFilterDefinitions()
        {
            // Only the exact code "de" picks German; any other language gets the English texts
            // here.
            bool de = settings.Language == "de";
            yield return Tuple.Create("running", de ? "Läuft" : "Running", de ? "Ordner, deren Provider-Prozess läuft" : "Folders whose provider process is running");
            yield return Tuple.Create("installed", de ? "Installiert" : "Installed", Tr("TipCloudInstalled"));
            yield return Tuple.Create("historical", de ? "Historisch" : "Historical", Tr("TipCloudHistorical"));
            yield return Tuple.Create("missing", de ? "Fehlt" : "Missing", de ? "Ordner, die nicht (mehr) existieren" : "Folders that do not exist (any more)");
            yield return Tuple.Create("drive", de ? "Laufwerk" : "Drive", de ? "Cloud-Laufwerksbuchstaben" : "Cloud drive letters");
            yield return Tuple.Create("unknown", de ? "Unbekannt" : "Unknown", de ? "Cloud-Spuren ohne bekannten Provider" : "Cloud traces without a known provider");
        }

        private Button BuildCloudFilterButton(string key, string text, string toolTip, Action refresh)
        {
            var button = BuildButton(text, toolTip, (_, _) =>
            {
                // Toggles this key: it is removed when active and added when not.
                settings.SetCloudFolderStatusFilter(key, !settings.ParseCloudFolderStatusFilters().Contains(key));
                settings.Normalize();
                SettingsStore.Save(settings, logger, "cloud-folder-filter");
                refresh();
                RefreshCloudFilterButtonStyles();
            });
            // The tag holds the filter key, which RefreshCloudFilterButtonStyles uses to find the
            // button's state.
            button.Tag = key;
            return button;
        }

        private Button BuildCloudOnlySyncRootsButton(Action refresh)
        {
            return BuildButton(Tr("CloudOnlySyncRoots"), Tr("CloudOnlySyncRootsHover"), (_, _) =>
            {
                // Flips the flag, saves it and refreshes the grid the caller passed in.
                settings.CloudFolderOnlySyncRoots = !settings.CloudFolderOnlySyncRoots;
                settings.Normalize();
                SettingsStore.Save(settings, logger, "cloud-folder-only-sync-roots");
                refresh();
                RefreshCloudFilterButtonStyles();
            });
        }

        /// <summary>
        /// The compact grid shows provider, folder and status; the full one every column. Column
        /// names follow the value order of FillCloudFolderGrid.
        /// </summary>
        private DataGridView BuildCloudFoldersGrid(bool compact)
        {
            var table = new DataGridView { MultiSelect = false };
            TableSnapshotForm.StyleGrid(table);
            // ToDictionary throws on a duplicate name, and the lookup below throws on a name
            // missing from CloudFolderTableColumns, so the two lists must agree.
            var definitions = CloudFolderTableColumns().ToDictionary(c => c.Name);
            var names = compact
                ? new[] { "Provider", "Folder", "Status" }
                : new[] { "Provider", "Folder", "Status", "Source", "Type", "Confidence", "Installed", "Historical", "Exists", "ProviderProcess", "LocalCache", "CheckedAt" };
            foreach (var definition in names.Select(n => definitions[n]))
            {
                var column = table.Columns[table.Columns.Add(definition.Name, definition.Header)];
                // In the compact grid Folder is capped at 220 px and every other column at 110 px:
                // a definition of 300 gives 220 for Folder and 110 for Provider.
                column.Width = compact ? Math.Min(definition.Width, definition.Name == "Folder" ? 220 : 110) : definition.Width;
                column.MinimumWidth = definition.MinimumWidth;
                column.ToolTipText = definition.ToolTip;
                column.SortMode = DataGridViewColumnSortMode.Automatic;
            }
            table.SortCompare += OnCloudFolderSortCompare;
            return table;
        }

        /// <summary>
        /// With no status filter every folder is listed; otherwise a folder passes when any active
        /// filter matches it. "Only sync roots" further hides pure name matches, historical traces
        /// and missing folders, keeping cloud drives.
        /// </summary>
        private bool CloudFolderMatchesActiveFilters(CloudFolderRecord folder)
        {
            // Example: with only sync roots on, a historical folder that is not a cloud drive is
            // dropped here, even when the installed filter would let it pass below.
            if (settings.CloudFolderOnlySyncRoots && !folder.IsCloudDrive && (folder.IsEvidenceOnly || folder.IsHistorical || !folder.FolderExists))
            {
                return false;
            }
            HashSet<string> filters = settings.ParseCloudFolderStatusFilters();
            // The filters combine with OR: a folder that is both installed and historical passes
            // when either filter is on.
            return filters.Count == 0 ||
                   (filters.Contains("running") && folder.ProviderRunning) ||
                   (filters.Contains("installed") && folder.IsInstalled) ||
                   (filters.Contains("historical") && folder.IsHistorical) ||
                   (filters.Contains("missing") && !folder.FolderExists) ||
                   (filters.Contains("drive") && folder.IsCloudDrive) ||
                   (filters.Contains("unknown") && folder.IsUnknownProvider);
        }

        private void RefreshCloudFilterButtonStyles()
        {
            HashSet<string> filters = settings.ParseCloudFolderStatusFilters();
            void Style(Button button, bool on)
            {
                button.BackColor = on ? Color.FromArgb(203, 225, 236) : Color.FromArgb(232, 238, 244);
                button.FlatAppearance.BorderColor = on ? Color.FromArgb(28, 100, 144) : Color.FromArgb(190, 199, 210);
            }
            // Buttons that have already been disposed are skipped.
            foreach (var button in cloudFilterButtons.Concat(cloudFilterExtraButtons).Where(b => !b.IsDisposed))
            {
                // A filter button shows as on when its tag key is among the stored filters.
                Style(button, filters.Contains(button.Tag as string ?? ""));
            }
            // Null entries are skipped as well as disposed buttons; each one shows the single
            // sync-roots setting.
            foreach (var button in cloudOnlySyncRootButtons.Where(b => b != null && !b.IsDisposed))
            {
                Style(button, settings.CloudFolderOnlySyncRoots);
            }
        }
    }
}
