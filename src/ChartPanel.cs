/*
 * Draws a drive-usage chart on a WinForms panel and can also export it as a bitmap or an SVG
 * string. The panel has two modes that share one set of fields. SetData switches to an overview of
 * all partitions in a ScanResult. SetHistory switches to a line chart of one drive's used
 * percentage over time. OnPaint and RenderBitmap both go through DrawChart, which picks the
 * drawing routine by historyMode. In history mode a 50 ms timer toggles the vertical scale between
 * 0–100% and a zoomed band every three seconds, easing between them over 700 ms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// Usage is a sequence: call SetData or SetHistory first, and each later paint, export or click
    /// acts on the mode and data that call left behind.
    /// </summary>
    internal sealed class ChartPanel : Panel
    {
        /// <summary>
        /// Runs from construction until Dispose; its ticks only do work while a history with at
        /// least two entries is shown.
        /// </summary>
        private readonly Timer historyAnimationTimer = new Timer();
        /// <summary>
        /// Hit rectangles of the two scale buttons, written during each overview draw and read by
        /// OnMouseClick; both are set to Rectangle.Empty when the buttons are hidden, so clicks
        /// then match nothing.
        /// </summary>
        private Rectangle percentButtonBounds;
        private Rectangle storageButtonBounds;
        /// <summary>
        /// Zoom blend endpoints, where 0 means the full 0–100% scale and 1 means the zoomed band;
        /// HistoryZoomBlend interpolates from one to the other.
        /// </summary>
        private double historyZoomFrom;
        private double historyZoomTo;
        /// <summary>
        /// Time of the last scale toggle; AdvanceHistoryScaleAnimation starts a new toggle once
        /// three seconds have passed since it.
        /// </summary>
        private DateTime historyLastSwitch = DateTime.Now;
        /// <summary>
        /// Start of the current 700 ms eased transition measured by HistoryZoomBlend.
        /// </summary>
        private DateTime historyTransitionStart = DateTime.Now;
        /// <summary>
        /// Overview data; it is null in history mode and before the first SetData, and the overview
        /// code then draws an empty chart.
        /// </summary>
        private ScanResult result;
        private AppSettings settings = new AppSettings();
        /// <summary>
        /// Selects which drawing and SVG routine is used, and blocks the scale-button clicks while
        /// true.
        /// </summary>
        private bool historyMode;
        private string historyDrive = "";
        private string historyLabel = "";
        /// <summary>
        /// Holds only entries for historyDrive with a positive total size, sorted oldest first, as
        /// SetHistory builds it.
        /// </summary>
        private List<HistoryEntry> history = new List<HistoryEntry>();

        public ChartPanel()
        {
            // Double buffering and ResizeRedraw make the whole chart repaint without flicker
            // whenever the panel size changes, because every layout value is derived from the
            // current bounds.
            DoubleBuffered = true;
            BackColor = Color.White;
            ForeColor = Color.FromArgb(35, 43, 53);
            SetStyle(ControlStyles.ResizeRedraw, true);
            // With a 50 ms interval the panel repaints about 20 times per second in history mode,
            // which is enough for the 700 ms easing to look smooth.
            historyAnimationTimer.Interval = 50;
            historyAnimationTimer.Tick += delegate
            {
                AdvanceHistoryScaleAnimation();
            };
            historyAnimationTimer.Start();
        }
        public bool ShowScaleButtons { get; set; } = true;

        /// <summary>
        /// Raised with "percent" or "storage" only when a click actually changes
        /// settings.ChartScaleMode.
        /// </summary>
        public event Action<string> ScaleModeChanged;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                historyAnimationTimer.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Leaves history mode and empties the history list, so the overview no longer depends on
        /// the last drive shown.
        /// </summary>
        public void SetData(ScanResult newResult, AppSettings newSettings)
        {
            result = newResult;
            settings = newSettings;
            historyMode = false;
            history.Clear();
            Invalidate();
        }

        /// <summary>
        /// Starts at zoom 0 with both timestamps set to now, so the chart opens on the full 0–100%
        /// scale and the first zoom-in begins three seconds later.
        /// </summary>
        public void SetHistory(PartitionRecord record, IEnumerable<HistoryEntry> entries, AppSettings newSettings)
        {
            result = null;
            settings = newSettings;
            historyMode = true;
            historyDrive = record.Drive;
            historyLabel = record.DisplayLabel;
            historyZoomFrom = 0;
            historyZoomTo = 0;
            historyLastSwitch = DateTime.Now;
            historyTransitionStart = DateTime.Now;
            // Entries with a zero or negative TotalBytes are dropped so the percentage maths never
            // divides by zero. Sorting by CheckedAt places the oldest point at the left edge and
            // the newest at the right.
            history = entries
                .Where(e => e.Drive.Equals(record.Drive, StringComparison.OrdinalIgnoreCase))
                .Where(e => e.TotalBytes > 0)
                .OrderBy(e => e.CheckedAt)
                .ToList();
            Invalidate();
        }

        /// <summary>
        /// Called on every timer tick; the repaint, not this method, moves the eased transition
        /// forward, because HistoryZoomBlend reads the clock.
        /// </summary>
        private void AdvanceHistoryScaleAnimation()
        {
            // A single point or an empty history has nothing to zoom, so these cases skip the
            // repaint as well.
            if (!historyMode || history.Count < 2)
            {
                return;
            }

            DateTime now = DateTime.Now;
            if ((now - historyLastSwitch).TotalSeconds >= 3)
            {
                // Starting from the current blend rather than from the old target lets a toggle
                // begin smoothly even if the previous transition were still running.
                historyZoomFrom = HistoryZoomBlend();
                // Alternates the target: zoomed (1) after full (0), and full after zoomed.
                historyZoomTo = historyZoomTo < 0.5 ? 1 : 0;
                historyTransitionStart = now;
                historyLastSwitch = now;
            }

            Invalidate();
        }

        /// <summary>
        /// Draws through the same DrawChart as the screen, so the bitmap matches the panel's look
        /// at the requested size; the caller owns the returned Bitmap.
        /// </summary>
        public Bitmap RenderBitmap(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                DrawChart(g, new Rectangle(0, 0, width, height));
                return bitmap;
            }
        }

        /// <summary>
        /// Dispatches to a separate SVG layout per mode; neither SVG routine reuses the GDI+
        /// drawing code.
        /// </summary>
        public string BuildSvg(int width, int height)
        {
            if (!historyMode)
            {
                return BuildOverviewSvg(width, height);
            }

            return BuildHistorySvg(width, height);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // History mode draws no scale buttons, so clicks are ignored there and when the
            // buttons are hidden.
            if (historyMode || !ShowScaleButtons)
            {
                return;
            }

            // Hit-tests against the rectangles stored by the most recent overview draw.
            if (percentButtonBounds.Contains(e.Location))
            {
                SetScaleMode("percent");
            }
            else if (storageButtonBounds.Contains(e.Location))
            {
                SetScaleMode("storage");
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawChart(e.Graphics, ClientRectangle);
        }

        /// <summary>
        /// Takes any input other than "storage" as "percent"; the case-insensitive comparison with
        /// the stored mode avoids a redundant event when only the casing differs.
        /// </summary>
        private void SetScaleMode(string mode)
        {
            mode = mode == "storage" ? "storage" : "percent";
            if (!settings.ChartScaleMode.Equals(mode, StringComparison.OrdinalIgnoreCase))
            {
                settings.ChartScaleMode = mode;
                ScaleModeChanged?.Invoke(mode);
            }
            // Repaints even when the mode did not change, so the header and buttons are redrawn
            // after every click.
            Invalidate();
        }

        /// <summary>
        /// Clears the target area to white first, because a bitmap from RenderBitmap starts
        /// transparent and the overview paints text directly on the background.
        /// </summary>
        private void DrawChart(Graphics g, Rectangle bounds)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush background = new SolidBrush(Color.White))
            {
                g.FillRectangle(background, bounds);
                if (historyMode)
                {
                    DrawDriveHistory(g, bounds);
                }
                else
                {
                    DrawDriveOverview(g, bounds);
                }
            }
        }

        /// <summary>
        /// Lays the overview out top to bottom. The title and scale buttons come first, then a
        /// status line with an optional exclusion legend, then a header row, then one row per
        /// partition, then a sum row and one note line per kind of excluded drive present. All
        /// records are drawn, but only those not excluded from calculations set the storage scale
        /// and the sums.
        /// </summary>
        private void DrawDriveOverview(Graphics g, Rectangle bounds)
        {
            // A null result is drawn as an empty list, which reaches the "no ready drives" message
            // below.
            List<PartitionRecord> records = result?.Records ?? new List<PartitionRecord>();
            // Records outside this list still appear in gray but do not contribute to scaleMax or
            // to the sum row.
            List<PartitionRecord> calculated = records.Where(r => !r.IsExcludedFromCalculations).ToList();
            bool hasMappedNetwork = records.Any(r => r.IsMappedNetwork);
            bool hasSpecial = records.Any(r => r.IsSpecialExcluded && !r.IsMappedNetwork);
            bool hasIgnored = records.Any(r => r.IsIgnored);
            bool hasCloud = records.Any(r => r.IsCloudExcludedFromCalculations);
            using (Font titleFont = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font labelFont = new Font("Segoe UI", 8.2f, FontStyle.Regular))
            using (Font headerFont = new Font("Segoe UI", 8.2f, FontStyle.Bold))
            using (SolidBrush darkText = new SolidBrush(Color.FromArgb(35, 43, 53)))
            using (SolidBrush mutedText = new SolidBrush(Color.FromArgb(99, 110, 123)))
            using (SolidBrush excludedText = new SolidBrush(Color.FromArgb(142, 151, 160)))
            using (StringFormat numberFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoWrap })
            using (StringFormat leftFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Near })
            {
                string title = I18n.T(settings, "UsedChartTitle");
                g.DrawString(title, titleFont, darkText, 14f, 10f);
                // The measured title width sets where the scale buttons are placed, so they follow
                // the title at a 12 px gap.
                int titleEnd = 14 + (int)Math.Ceiling(g.MeasureString(title, titleFont).Width);
                if (ShowScaleButtons)
                {
                    DrawScaleButtons(g, bounds, titleEnd + 12);
                }
                else
                {
                    // Clearing the bounds here keeps clicks from matching buttons that were
                    // painted earlier but are hidden now.
                    percentButtonBounds = Rectangle.Empty;
                    storageButtonBounds = Rectangle.Empty;
                }

                // Only the literal "frei"/"free" word is chosen from settings.Language; the other
                // status-line words come from I18n.T.
                string free = settings.Language == "de" ? "frei" : "free";
                string updated = result == null
                    ? I18n.T(settings, "NoCheckYet")
                    : string.Format("{0} {1:HH:mm:ss}  |  {2} {3:N1} GB / {4:N1}% {5}", I18n.T(settings, "AsOf"), result.CheckedAt, I18n.T(settings, "WarningUnder"), settings.MinFreeGB, settings.MinFreePercent, free);
                List<string> legendKinds = BuildExcludedLegendKinds(records);
                string legend = legendKinds.Count > 0
                    ? I18n.T(settings, "LegendExcluded") + ": " + string.Join(", ", legendKinds)
                    : "";
                int updatedWidth = (int)Math.Ceiling(g.MeasureString(updated, labelFont).Width);
                // With a legend, the status text gets at most 62% of the width, or at least 120
                // px, plus a 20 px gap. Example: width 600 and a 300 px status text give legendX =
                // 14 + min(300, 372) + 20 = 334, which leaves the status text 300 px.
                int legendX = legend.Length == 0
                    ? bounds.Right
                    : 14 + Math.Min(updatedWidth, Math.Max(120, (int)(bounds.Width * 0.62))) + 20;
                // Without a legend the status text spans the full width less the 14 px margins,
                // and otherwise it stops 20 px before the legend; ellipsis trimming handles text
                // that still overflows.
                int updatedWidthAvailable = legend.Length == 0
                    ? Math.Max(120, bounds.Width - 28)
                    : Math.Max(120, legendX - 20 - 14);
                g.DrawString(updated, labelFont, mutedText, new RectangleF(14f, 31f, updatedWidthAvailable, 18f), leftFormat);
                if (legend.Length > 0)
                {
                    g.DrawString(legend, labelFont, mutedText, new RectangleF(legendX, 31f, Math.Max(80, bounds.Right - legendX - 14), 18f), leftFormat);
                }

                // Returns before any row layout, so the records.Max calls further down never run
                // on an empty list.
                if (records.Count == 0)
                {
                    g.DrawString(I18n.T(settings, "NoReadyDrives"), labelFont, mutedText, 14f, 58f);
                    return;
                }

                // Reserves 28 px for the sum row and 17 px for each note line drawn later, so the
                // rows shrink instead of pushing notes off the panel.
                int noteLines = (hasMappedNetwork ? 1 : 0) + (hasSpecial ? 1 : 0) + (hasIgnored ? 1 : 0) + (hasCloud ? 1 : 0);
                int noteAreaHeight = 28 + noteLines * 17;
                int chartTop = 60;
                Rectangle area = new Rectangle(14, chartTop, bounds.Width - 28, Math.Max(80, bounds.Height - chartTop - 12 - noteAreaHeight));
                int headerHeight = 22;
                int rowsHeight = Math.Max(40, area.Height - headerHeight);
                // Row height is the available height split evenly, kept between 14 and 30 px.
                // Example: height 300 with no notes gives an area of 200 px, 178 px for rows, and
                // for five records 35, capped to 30, which yields font 8.8 and bar 13.
                int rowHeight = Math.Max(14, Math.Min(30, rowsHeight / Math.Max(1, records.Count)));
                float fontSize = Math.Max(7f, Math.Min(8.8f, rowHeight - 3));
                int barHeight = Math.Max(5, Math.Min(13, rowHeight - 7));
                Font detailFont = new Font("Segoe UI", fontSize, FontStyle.Regular);
                try
                {
                    // Panels narrower than 460 px use fixed, smaller column widths; wider panels
                    // give the label column a quarter of the area, between 125 and 190 px.
                    int totalWidth = bounds.Width < 460 ? 58 : 72;
                    int percentWidth = bounds.Width < 460 ? 50 : 58;
                    int freeWidth = bounds.Width < 460 ? 62 : 74;
                    int labelWidth = bounds.Width < 460 ? 92 : Math.Min(190, Math.Max(125, area.Width / 4));
                    int gap = 8;
                    // The bar takes what is left after the other columns and four gaps, at least
                    // 45 px. Example: an area of 572 px with a 143 px label gives 572 − 143 − 58 −
                    // 74 − 72 − 32 = 193.
                    int barWidth = Math.Max(45, area.Width - labelWidth - percentWidth - freeWidth - totalWidth - gap * 4);
                    int labelX = area.Left;
                    int totalX = labelX + labelWidth + gap;
                    int barX = totalX + totalWidth + gap;
                    int percentX = barX + barWidth + gap;
                    int freeX = percentX + percentWidth + gap;

                    DrawHeader(g, headerFont, mutedText, leftFormat, numberFormat, labelX, totalX, barX, percentX, freeX, labelWidth, totalWidth, barWidth, percentWidth, freeWidth, area.Top);
                    // The storage scale is the largest total among counted drives, or among all
                    // drives if none are counted, and at least 1 byte, so the divisions below
                    // cannot divide by zero.
                    long scaleMax = calculated.Count == 0 ? records.Max(r => Math.Max(1L, r.TotalBytes)) : calculated.Max(r => Math.Max(1L, r.TotalBytes));

                    for (int i = 0; i < records.Count; i++)
                    {
                        PartitionRecord record = records[i];
                        // Rows start below the 22 px header and are spaced evenly by rowHeight.
                        int y = area.Top + headerHeight + i * rowHeight;
                        // Excluded rows use the lighter text brush throughout, which matches their
                        // gray bar.
                        SolidBrush rowTextBrush = record.IsExcludedFromCalculations ? excludedText : darkText;
                        Rectangle letter = new Rectangle(labelX, y, labelWidth, rowHeight);
                        Rectangle percent = new Rectangle(percentX, y, percentWidth, rowHeight);
                        Rectangle freeRect = new Rectangle(freeX, y, freeWidth, rowHeight);
                        Rectangle totalRect = new Rectangle(totalX, y, totalWidth, rowHeight);
                        // The bar track is centred vertically in the row, with at least 2 px above
                        // it.
                        Rectangle track = new Rectangle(barX, y + Math.Max(2, (rowHeight - barHeight) / 2), barWidth, barHeight);
                        // In storage mode the gray track length is proportional to drive size.
                        // Example: a 500 GB drive next to a 2 TB largest drive gets a
                        // quarter-length track, and its fill is its used bytes over the same 2 TB.
                        // In percent mode every track is full width and the fill is UsedPercent.
                        double scaleFraction = settings.UseStorageScale ? Compat.Clamp((double)record.TotalBytes / scaleMax, 0d, 1d) : 1;
                        double usedFraction = settings.UseStorageScale
                            ? Compat.Clamp((double)(record.TotalBytes - record.FreeBytes) / scaleMax, 0d, 1d)
                            : Compat.Clamp(record.UsedPercent / 100.0, 0d, 1d);
                        // Both widths are at least 1 px, and the fill never exceeds the track, so
                        // an excluded drive larger than scaleMax still draws inside its own track.
                        int scaleWidth = Math.Max(1, (int)Math.Round(track.Width * scaleFraction));
                        int fillWidth = Math.Max(1, Math.Min(scaleWidth, (int)Math.Round(track.Width * usedFraction)));
                        Rectangle scaleBar = new Rectangle(track.X, track.Y, scaleWidth, track.Height);
                        // Gray marks excluded drives whatever their warning state; otherwise red
                        // marks a warning and green a normal drive.
                        Color fill = record.IsExcludedFromCalculations
                            ? Color.FromArgb(165, 172, 180)
                            : record.IsWarning
                                ? Color.FromArgb(212, 75, 60)
                                : Color.FromArgb(45, 125, 92);

                        g.DrawString(DriveDisplayName(record), detailFont, rowTextBrush, letter, leftFormat);
                        g.DrawString(FormatTb(record.TotalBytes), detailFont, rowTextBrush, totalRect, numberFormat);
                        using (SolidBrush scaleTrackBrush = new SolidBrush(record.IsExcludedFromCalculations ? Color.FromArgb(232, 235, 238) : Color.FromArgb(218, 224, 231)))
                        using (SolidBrush fillBrush = new SolidBrush(fill))
                        {
                            GraphicsExtensions.FillRoundedRectangle(g, scaleTrackBrush, scaleBar, 4);
                            GraphicsExtensions.FillRoundedRectangle(g, fillBrush, new Rectangle(track.X, track.Y, fillWidth, track.Height), 4);
                        }
                        // The percent text turns Firebrick on warning rows even when the rest of
                        // the row is gray.
                        g.DrawString(string.Format("{0:N1}%", record.UsedPercent), detailFont, record.IsWarning ? Brushes.Firebrick : rowTextBrush, percent, numberFormat);
                        g.DrawString(FormatTb(record.FreeBytes), detailFont, rowTextBrush, freeRect, numberFormat);
                    }

                    int sumY = area.Top + headerHeight + records.Count * rowHeight + 4;
                    using (Pen separator = new Pen(Color.FromArgb(214, 221, 229)))
                    {
                        g.DrawLine(separator, totalX, sumY - 3, freeX + freeWidth, sumY - 3);
                        // Sums count only the records kept for calculations, so mapped, cloud,
                        // special or ignored drives shown above are not in the totals.
                        long totalBytes = calculated.Sum(r => r.TotalBytes);
                        long freeBytes = calculated.Sum(r => r.FreeBytes);
                        g.DrawString(I18n.T(settings, "Sum"), headerFont, darkText, new Rectangle(labelX, sumY, labelWidth, 20), leftFormat);
                        g.DrawString(FormatTb(totalBytes), headerFont, darkText, new Rectangle(totalX, sumY, totalWidth, 20), numberFormat);
                        g.DrawString(FormatTb(freeBytes), headerFont, darkText, new Rectangle(freeX, sumY, freeWidth, 20), numberFormat);
                        // Notes are stacked 17 px apart in a fixed order, and their count matches
                        // the noteLines value that sized the area.
                        int noteY = sumY + 20;
                        if (hasMappedNetwork)
                        {
                            g.DrawString(I18n.T(settings, "MappedDriveNote"), labelFont, excludedText, new RectangleF(14f, noteY, bounds.Width - 28, 17f), leftFormat);
                            noteY += 17;
                        }
                        if (hasSpecial)
                        {
                            g.DrawString(I18n.T(settings, "SpecialDriveNote"), labelFont, excludedText, new RectangleF(14f, noteY, bounds.Width - 28, 17f), leftFormat);
                            noteY += 17;
                        }
                        if (hasIgnored)
                        {
                            g.DrawString(I18n.T(settings, "IgnoredDriveNote"), labelFont, excludedText, new RectangleF(14f, noteY, bounds.Width - 28, 17f), leftFormat);
                            noteY += 17;
                        }
                        if (hasCloud)
                        {
                            g.DrawString(I18n.T(settings, "CloudDriveNote"), labelFont, excludedText, new RectangleF(14f, noteY, bounds.Width - 28, 17f), leftFormat);
                        }
                    }
                }
                finally
                {
                    detailFont.Dispose();
                }
            }
        }

        /// <summary>
        /// For each excluded record the first matching kind wins: ignored, then mapped network,
        /// then cloud, then the record's own ExclusionKind text. Records matching none of these add
        /// nothing.
        /// </summary>
        private List<string> BuildExcludedLegendKinds(List<PartitionRecord> records)
        {
            List<string> kinds = new List<string>();
            foreach (PartitionRecord record in records.Where(r => r.IsExcludedFromCalculations))
            {
                if (record.IsIgnored)
                {
                    kinds.Add(I18n.T(settings, "IgnoredStatus"));
                }
                else if (record.IsMappedNetwork)
                {
                    kinds.Add(I18n.T(settings, "MappedStatus"));
                }
                else if (record.IsCloudExcludedFromCalculations)
                {
                    kinds.Add(I18n.T(settings, "CloudConnection"));
                }
                else if (!string.IsNullOrWhiteSpace(record.ExclusionKind))
                {
                    kinds.Add(record.ExclusionKind);
                }
            }

            // Drops blank labels, merges labels differing only in case and sorts them
            // alphabetically, so the legend text stays the same from one paint to the next.
            return kinds
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void DrawExcludedLegend(Graphics g, Font font, Brush brush, Rectangle bounds, List<string> kinds)
        {
            int y = 50;
            Rectangle swatch = new Rectangle(14, y + 2, 14, 10);
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(232, 235, 238)))
            using (Pen border = new Pen(Color.FromArgb(165, 172, 180)))
            {
                GraphicsExtensions.FillRoundedRectangle(g, fill, swatch, 3);
                GraphicsExtensions.DrawRoundedRectangle(g, border, swatch, 3);
                string text = I18n.T(settings, "LegendExcluded") + ": " + string.Join(", ", kinds);
                using (StringFormat left = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Near })
                {
                    g.DrawString(text, font, brush, new RectangleF(34f, y - 1, Math.Max(80, bounds.Width - 48), 18f), left);
                }
            }
        }

        /// <summary>
        /// The bar column heading names the active scale mode, and numeric headings are
        /// right-aligned to line up with the numbers beneath them.
        /// </summary>
        private void DrawHeader(Graphics g, Font headerFont, Brush brush, StringFormat textFormat, StringFormat numberFormat, int labelX, int totalX, int barX, int percentX, int freeX, int labelWidth, int totalWidth, int barWidth, int percentWidth, int freeWidth, int y)
        {
            g.DrawString(I18n.T(settings, "Partition"), headerFont, brush, new Rectangle(labelX, y, labelWidth, 18), textFormat);
            g.DrawString(I18n.T(settings, "TotalTbShort"), headerFont, brush, new Rectangle(totalX, y, totalWidth, 18), numberFormat);
            g.DrawString(settings.UseStorageScale ? I18n.T(settings, "StorageMode") : I18n.T(settings, "PercentMode"), headerFont, brush, new Rectangle(barX, y, barWidth, 18), textFormat);
            g.DrawString(I18n.T(settings, "UsedPct"), headerFont, brush, new Rectangle(percentX, y, percentWidth, 18), numberFormat);
            g.DrawString(I18n.T(settings, "FreeTbShort"), headerFont, brush, new Rectangle(freeX, y, freeWidth, 18), numberFormat);
        }

        /// <summary>
        /// Places the two buttons right after the title, pushed left if needed so they end 18 px
        /// before the right edge and never start left of 14 px. Their widths and gap shrink on
        /// narrow panels.
        /// </summary>
        private void DrawScaleButtons(Graphics g, Rectangle bounds, int preferredX)
        {
            int right = bounds.Right - 18;
            int left = 14;
            int gap = bounds.Width < 420 ? 4 : 8;
            int height = 22;
            int maxButtonWidth = bounds.Width < 420 ? 74 : 86;
            int minButtonWidth = bounds.Width < 360 ? 56 : 66;
            // Splits the space to the right of preferredX between two buttons, limited to the min
            // and max widths. Example: width 600 and preferredX 176 give (406 − 8) / 2 = 199,
            // limited to 86, for a 180 px pair starting at x 176.
            int buttonWidth = Compat.Clamp((Math.Max(minButtonWidth * 2 + gap, right - preferredX) - gap) / 2, minButtonWidth, maxButtonWidth);
            int totalWidth = buttonWidth * 2 + gap;
            int x = Math.Max(left, Math.Min(preferredX, right - totalWidth));
            int y = 8;
            // The storage button sits to the right of the percent button, one gap apart, and the
            // rectangles are kept for OnMouseClick.
            storageButtonBounds = new Rectangle(x + buttonWidth + gap, y, buttonWidth, height);
            percentButtonBounds = new Rectangle(x, y, buttonWidth, height);

            DrawScaleButton(g, percentButtonBounds, I18n.T(settings, "PercentMode"), !settings.UseStorageScale);
            DrawScaleButton(g, storageButtonBounds, I18n.T(settings, "StorageMode"), settings.UseStorageScale);
        }

        /// <summary>
        /// The selected button is filled green with white text; the other is light gray with dark
        /// text. Long labels are trimmed with an ellipsis.
        /// </summary>
        private static void DrawScaleButton(Graphics g, Rectangle bounds, string text, bool selected)
        {
            using (SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(45, 125, 92) : Color.FromArgb(238, 242, 246)))
            using (Pen border = new Pen(selected ? Color.FromArgb(35, 100, 72) : Color.FromArgb(184, 194, 205)))
            using (SolidBrush textBrush = new SolidBrush(selected ? Color.White : Color.FromArgb(35, 43, 53)))
            using (Font font = new Font("Segoe UI", 8.2f, FontStyle.Regular))
            using (StringFormat format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter
            })
            {
                GraphicsExtensions.FillRoundedRectangle(g, fill, bounds, 5);
                GraphicsExtensions.DrawRoundedRectangle(g, border, bounds, 5);
                g.DrawString(text, font, textBrush, bounds, format);
            }
        }

        /// <summary>
        /// Draws the line chart for the selected drive. The vertical range is interpolated between
        /// 0–100% and a band around the data and the warning level, using the current zoom blend.
        /// Points are spaced evenly by entry index, not by time, and the dashed warning line
        /// appears only while it lies inside the visible range.
        /// </summary>
        private void DrawDriveHistory(Graphics g, Rectangle bounds)
        {
            using (Font titleFont = new Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font labelFont = new Font("Segoe UI", 8.5f, FontStyle.Regular))
            using (SolidBrush darkText = new SolidBrush(Color.FromArgb(35, 43, 53)))
            using (SolidBrush mutedText = new SolidBrush(Color.FromArgb(99, 110, 123)))
            using (Pen grid = new Pen(Color.FromArgb(222, 228, 235)))
            using (Pen axis = new Pen(Color.FromArgb(158, 170, 184)))
            using (Pen line = new Pen(Color.FromArgb(45, 125, 92), 2.2f))
            using (Pen warningLine = new Pen(Color.FromArgb(212, 75, 60), 2.2f))
            using (Pen thresholdLine = new Pen(Color.FromArgb(212, 75, 60), 1.4f) { DashStyle = DashStyle.Dash })
            using (SolidBrush greenDot = new SolidBrush(Color.FromArgb(45, 125, 92)))
            using (SolidBrush redDot = new SolidBrush(Color.FromArgb(212, 75, 60)))
            {
                string name = DriveDisplayName(historyDrive, historyLabel);
                g.DrawString(I18n.T(settings, "DriveHistoryTitle") + ": " + name, titleFont, darkText, 14f, 10f);
                // Read once per paint so the axis range and the caption describe the same blend;
                // the caption switches at the halfway point.
                double zoomBlend = HistoryZoomBlend();
                string zoomLabel = zoomBlend < 0.5
                    ? I18n.T(settings, "HistoryScaleFull")
                    : I18n.T(settings, "HistoryScaleWarning");
                g.DrawString(I18n.T(settings, "UsedSpaceLine") + " (%) | " + zoomLabel + " | " + I18n.T(settings, "OpenDriveInExplorer"), labelFont, mutedText, 14f, 31f);

                if (history.Count == 0)
                {
                    g.DrawString(I18n.T(settings, "NoHistoryData"), labelFont, mutedText, 14f, 62f);
                    return;
                }

                // The plot leaves 58 px on the left for tick labels, and room at the bottom for
                // the date labels and the summary line.
                Rectangle plot = new Rectangle(58, 62, Math.Max(80, bounds.Width - 96), Math.Max(80, bounds.Height - 112));
                List<double> values = history.Select(UsedPercent).ToList();
                double dataMin = values.Min();
                double dataMax = values.Max();
                // The warning level comes from the newest entry's size, because a free-GB
                // threshold maps to a different percentage on a different total size.
                double warningPercent = WarningUsedPercent(history.Last());
                double fullMin = 0;
                double fullMax = 100;
                // The zoomed band includes both the data and the warning level with a 1 point
                // margin, rounded outward to multiples of 5. Example: values of 62–64 with a
                // warning at 90 give a band of 60 to 95.
                double zoomMin = NiceFloor(Math.Min(dataMin, warningPercent) - 1.0);
                double zoomMax = NiceCeil(Math.Max(dataMax, warningPercent) + 1.0);
                if (zoomMax - zoomMin < 5)
                {
                    zoomMin = NiceFloor(zoomMin - 2.0);
                    zoomMax = NiceCeil(zoomMax + 2.0);
                }
                // At blend 0.5 on the example band the axis runs from 30 to 97.5; at blend 1 it
                // runs from 60 to 95.
                double scaleMin = Lerp(fullMin, zoomMin, zoomBlend);
                double scaleMax = Lerp(fullMax, zoomMax, zoomBlend);
                if (scaleMax - scaleMin < 1)
                {
                    scaleMax = scaleMin + 1;
                }

                // Gridlines and percent labels come from BuildTicks, and each label is centred on
                // its line by moving it 8 px up.
                foreach (double tick in BuildTicks(scaleMin, scaleMax))
                {
                    float ty = YFor(tick, plot, scaleMin, scaleMax);
                    g.DrawLine(grid, plot.Left, ty, plot.Right, ty);
                    g.DrawString(string.Format("{0:N0}%", tick), labelFont, mutedText, 8f, ty - 8f);
                }
                g.DrawRectangle(axis, plot);

                // The threshold line and its label are skipped while the zoom puts the warning
                // level outside the axis range.
                if (warningPercent >= scaleMin && warningPercent <= scaleMax)
                {
                    float warningY = YFor(warningPercent, plot, scaleMin, scaleMax);
                    g.DrawLine(thresholdLine, plot.Left, warningY, plot.Right, warningY);
                    using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far })
                    {
                        g.DrawString(I18n.T(settings, "WarningLine"), labelFont, Brushes.Firebrick, new RectangleF(plot.Right - 120, warningY + 2, 118, 18), right);
                    }
                }

                List<PointF> points = new List<PointF>();
                for (int i = 0; i < history.Count; i++)
                {
                    double value = UsedPercent(history[i]);
                    // A single entry is placed at the horizontal centre. Otherwise entry i sits at
                    // i/(n−1) of the width, so the first entry touches the left edge and the last
                    // touches the right edge.
                    float x = history.Count == 1 ? plot.Left + plot.Width / 2f : plot.Left + (float)((double)plot.Width * i / (history.Count - 1));
                    float y = YFor(value, plot, scaleMin, scaleMax);
                    points.Add(new PointF(x, y));
                }

                if (points.Count > 1)
                {
                    // The whole line takes the colour of the newest entry's warning state, while
                    // each dot below keeps its own entry's state.
                    g.DrawLines(history.Last().IsWarning ? warningLine : line, points.ToArray());
                }

                for (int i = 0; i < points.Count; i++)
                {
                    SolidBrush dotBrush = history[i].IsWarning ? redDot : greenDot;
                    g.FillEllipse(dotBrush, points[i].X - 3, points[i].Y - 3, 6, 6);
                }

                HistoryEntry first = history.First();
                HistoryEntry last = history.Last();
                // Date labels show only day, month and time of the first and last entries; the
                // year is omitted.
                g.DrawString(first.CheckedAt.ToString("dd.MM. HH:mm"), labelFont, mutedText, plot.Left, plot.Bottom + 8);
                using (StringFormat right = new StringFormat { Alignment = StringAlignment.Far })
                {
                    g.DrawString(last.CheckedAt.ToString("dd.MM. HH:mm"), labelFont, mutedText, new RectangleF(plot.Right - 120, plot.Bottom + 8, 120, 18), right);
                }

                // The summary line describes the newest entry and turns Firebrick when that entry
                // is a warning.
                string summary = string.Format("{0:N1}% {1} | {2:N1} GB {3}", UsedPercent(last), I18n.T(settings, "UsedPct"), FreeGb(last), I18n.T(settings, "FreeGb"));
                g.DrawString(summary, labelFont, last.IsWarning ? Brushes.Firebrick : darkText, 14f, bounds.Bottom - 24);
            }
        }

        /// <summary>
        /// Builds a simpler overview than the on-screen one: label, total, one bar and a
        /// percent/free text per record, with no header, buttons, sums or notes. Numbers are
        /// written with the invariant culture so the SVG attributes stay valid in any locale.
        /// </summary>
        private string BuildOverviewSvg(int width, int height)
        {
            List<PartitionRecord> records = result?.Records ?? new List<PartitionRecord>();
            List<PartitionRecord> calculated = records.Where(r => !r.IsExcludedFromCalculations).ToList();
            // DefaultIfEmpty keeps Max from failing when there are no records; the division below
            // still guards against a zero or negative scale with Math.Max(1L, …).
            long scaleMax = calculated.Count == 0 ? records.Select(r => r.TotalBytes).DefaultIfEmpty(1L).Max() : calculated.Max(r => r.TotalBytes);
            StringBuilder svg = new StringBuilder();
            svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {2} {3}\">", width, height, width, height));
            svg.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"#ffffff\"/>");
            svg.AppendLine("<text x=\"18\" y=\"26\" font-family=\"Segoe UI, Arial\" font-size=\"16\" font-weight=\"600\" fill=\"#232b35\">" + Escape(I18n.T(settings, "UsedChartTitle")) + "</text>");
            int top = 56;
            // Row height is 0 for no records, which only skips the loop; otherwise it is the
            // remaining height per record, between 18 and 30 px.
            int rowHeight = records.Count == 0 ? 0 : Math.Max(18, Math.Min(30, (height - 90) / records.Count));
            int barHeight = Math.Max(6, Math.Min(14, rowHeight - 7));
            int fontSize = Math.Max(8, Math.Min(12, rowHeight - 3));
            // Layout example at width 600: total text right-aligned at x 210, bar from x 294 with
            // a width of 600 − 190 − 70 − 160 = 180, and percent text at x 484.
            int letterX = width < 430 ? 120 : 190;
            int percentX = 70;
            for (int i = 0; i < records.Count; i++)
            {
                PartitionRecord record = records[i];
                int y = top + i * rowHeight;
                int barX = letterX + percentX + 34;
                int barWidth = Math.Max(40, width - letterX - percentX - 160);
                // In storage mode the bar fill is used bytes over the largest counted total, with
                // no separate size track as on screen; in percent mode it is UsedPercent over 100.
                double scaleFraction = settings.UseStorageScale ? (double)(record.TotalBytes - record.FreeBytes) / Math.Max(1L, scaleMax) : record.UsedPercent / 100.0;
                int fillWidth = Math.Max(1, (int)Math.Round(barWidth * Compat.Clamp(scaleFraction, 0d, 1d)));
                string fill = record.IsExcludedFromCalculations ? "#a5acb4" : record.IsWarning ? "#d64b3c" : "#2d7d5c";
                svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<text x=\"18\" y=\"{0}\" font-family=\"Segoe UI, Arial\" font-size=\"{1}\" fill=\"#232b35\">{2}</text>", y + fontSize + 5, fontSize, Escape(DriveDisplayName(record))));
                svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<text x=\"{0}\" y=\"{1}\" font-family=\"Segoe UI, Arial\" font-size=\"{2}\" fill=\"#232b35\" text-anchor=\"end\">{3}</text>", letterX + 20, y + fontSize + 5, fontSize, Escape(FormatTb(record.TotalBytes))));
                svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" rx=\"3\" fill=\"#d6dde5\"/>", barX, y + 4, barWidth, barHeight));
                svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" rx=\"3\" fill=\"{4}\"/>", barX, y + 4, fillWidth, barHeight, fill));
                svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<text x=\"{0}\" y=\"{1}\" font-family=\"Segoe UI, Arial\" font-size=\"{2}\" fill=\"#232b35\">{3}% {4}</text>", barX + barWidth + 10, y + fontSize + 5, fontSize, record.UsedPercent.ToString("N1", CultureInfo.InvariantCulture), Escape(FormatTb(record.FreeBytes))));
            }
            svg.AppendLine("</svg>");
            return svg.ToString();
        }

        /// <summary>
        /// Always plots on the fixed 0–100% scale as one green polyline, without the zoom
        /// animation, gridlines, dots or warning line of the on-screen chart.
        /// </summary>
        private string BuildHistorySvg(int width, int height)
        {
            StringBuilder svg = new StringBuilder();
            svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {2} {3}\">", width, height, width, height));
            svg.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"#ffffff\"/>");
            svg.AppendLine("<text x=\"18\" y=\"26\" font-family=\"Segoe UI, Arial\" font-size=\"16\" font-weight=\"600\" fill=\"#232b35\">" + Escape(I18n.T(settings, "DriveHistoryTitle")) + ": " + Escape(DriveDisplayName(historyDrive, historyLabel)) + "</text>");
            if (history.Count == 0)
            {
                svg.AppendLine("<text x=\"18\" y=\"60\" font-family=\"Segoe UI, Arial\" font-size=\"12\" fill=\"#636e7b\">" + Escape(I18n.T(settings, "NoHistoryData")) + "</text>");
                svg.AppendLine("</svg>");
                return svg.ToString();
            }
            int left = 56;
            int top = 54;
            // Plot size is the canvas less fixed margins, with a minimum of 80 px in each
            // direction.
            int plotW = Math.Max(80, width - 95);
            int plotH = Math.Max(80, height - 105);
            List<string> pts = new List<string>();
            for (int i = 0; i < history.Count; i++)
            {
                double value = UsedPercent(history[i]);
                // Uses the same index-based spacing as the on-screen chart, with a lone entry
                // centred.
                double x = history.Count == 1 ? left + plotW / 2.0 : left + (double)plotW * i / (history.Count - 1);
                // Maps 0% to the plot bottom and 100% to its top. Example: 75% in a 200 px plot
                // starting at y 54 gives 54 + 200 − 150 = 104.
                double y = top + plotH - plotH * Compat.Clamp(value, 0d, 100d) / 100.0;
                pts.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1}", x.ToString("0.##", CultureInfo.InvariantCulture), y.ToString("0.##", CultureInfo.InvariantCulture)));
            }
            svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" fill=\"none\" stroke=\"#9eabb8\"/>", left, top, plotW, plotH));
            svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<polyline points=\"{0}\" fill=\"none\" stroke=\"#2d7d5c\" stroke-width=\"2.4\"/>", string.Join(" ", pts)));
            svg.AppendLine(string.Format(CultureInfo.InvariantCulture, "<text x=\"18\" y=\"{0}\" font-family=\"Segoe UI, Arial\" font-size=\"12\" fill=\"#232b35\">{1}% {2}</text>", height - 20, UsedPercent(history.Last()).ToString("N1", CultureInfo.InvariantCulture), Escape(I18n.T(settings, "UsedPct"))));
            svg.AppendLine("</svg>");
            return svg.ToString();
        }


        private static string DriveDisplayName(PartitionRecord record)
        {
            return record.DisplayName;
        }

        /// <summary>
        /// Appends the label only when it contains visible text, giving just the drive for a blank
        /// label.
        /// </summary>
        private static string DriveDisplayName(string drive, string label)
        {
            return string.IsNullOrWhiteSpace(label) ? drive : drive + " " + label;
        }

        /// <summary>
        /// Divides by 1024⁴, so the "TB" shown is binary terabytes. Values below 10 keep one
        /// decimal (about 0.49 becomes 0.5) and larger ones are rounded to whole numbers, using the
        /// current culture's separators.
        /// </summary>
        private static string FormatTb(long bytes)
        {
            double value = bytes / 1024.0 / 1024.0 / 1024.0 / 1024.0;
            return value.ToString(value < 10 ? "N1" : "N0") + " TB";
        }

        /// <summary>
        /// Computed from the bytes and rounded to one decimal. Example: 250 free of 1000 total
        /// gives 75.0; a non-positive total gives 0.
        /// </summary>
        private static double UsedPercent(HistoryEntry entry)
        {
            return entry.TotalBytes <= 0 ? 0 : Math.Round(100 - entry.FreeBytes * 100.0 / entry.TotalBytes, 1);
        }

        /// <summary>
        /// Combines the drive's percent threshold and free-GB threshold and returns the lower used
        /// percentage, which is the one reached first. Example: 10% gives 90, and 50 GB on a 250 GB
        /// drive gives 80, so 80 is returned.
        /// </summary>
        private double WarningUsedPercent(HistoryEntry entry)
        {
            DriveThreshold threshold = settings.GetThreshold(historyDrive);
            double byPercent = 100.0 - threshold.MinFreePercent;
            double totalGb = entry.TotalBytes / 1024.0 / 1024.0 / 1024.0;
            // A zero size yields 100, so the percent threshold alone then decides.
            double byFreeGb = totalGb <= 0 ? 100 : 100.0 - (threshold.MinFreeGB * 100.0 / totalGb);
            return Compat.Clamp(Math.Min(byPercent, byFreeGb), 0d, 100d);
        }

        /// <summary>
        /// Returns the current zoom position between historyZoomFrom and historyZoomTo, eased over
        /// 700 ms from historyTransitionStart.
        /// </summary>
        private double HistoryZoomBlend()
        {
            double t = Compat.Clamp((DateTime.Now - historyTransitionStart).TotalMilliseconds / 700.0, 0d, 1d);
            // Smoothstep easing: the change starts and ends slowly. Example: t 0.25 becomes 0.156,
            // and t 0.5 stays 0.5.
            t = t * t * (3 - 2 * t);
            return Lerp(historyZoomFrom, historyZoomTo, t);
        }

        /// <summary>
        /// Maps a percentage to a pixel row, with scaleMin at the plot bottom and scaleMax at its
        /// top. The 0.01 floor on the span avoids dividing by zero. Example: 75 on 60–90 in a 200
        /// px plot ending at 262 gives 162.
        /// </summary>
        private static float YFor(double value, Rectangle plot, double scaleMin, double scaleMax)
        {
            double fraction = Compat.Clamp((value - scaleMin) / Math.Max(0.01, scaleMax - scaleMin), 0d, 1d);
            return plot.Bottom - (float)(plot.Height * fraction);
        }

        /// <summary>
        /// The blend amount is passed through Compat.Clamp with bounds 0 and 1 before
        /// interpolating.
        /// </summary>
        private static double Lerp(double from, double to, double amount)
        {
            return from + (to - from) * Compat.Clamp(amount, 0d, 1d);
        }

        /// <summary>
        /// The step grows with the span: 2 up to 10 points, 5 up to 25, 10 up to 50, and 25 beyond
        /// that. Ticks are multiples of the step that fall inside the range. Example: 60–95 gives
        /// 60, 70, 80 and 90.
        /// </summary>
        private static IEnumerable<double> BuildTicks(double min, double max)
        {
            double span = Math.Max(1, max - min);
            double step = span <= 10 ? 2 : span <= 25 ? 5 : span <= 50 ? 10 : 25;
            double first = Math.Ceiling(min / step) * step;
            double last = Math.Floor(max / step) * step;
            List<double> ticks = new List<double>();
            // The 0.001 tolerance keeps the last tick when repeated floating-point additions land
            // just above it.
            for (double value = first; value <= last + 0.001; value += step)
            {
                ticks.Add(value);
            }
            // A narrow range can hold no multiple of the step (61.2–61.9 with step 2), so one tick
            // at the rounded midpoint, 62, is used instead.
            if (ticks.Count == 0)
            {
                ticks.Add(Math.Round((min + max) / 2));
            }
            return ticks;
        }

        /// <summary>
        /// Rounds down to a multiple of 5; NiceCeil below rounds up, so a band built from the pair
        /// always contains its inputs.
        /// </summary>
        private static double NiceFloor(double value)
        {
            return Math.Floor(value / 5.0) * 5.0;
        }

        private static double NiceCeil(double value)
        {
            return Math.Ceiling(value / 5.0) * 5.0;
        }

        /// <summary>
        /// Binary gigabytes rounded to one decimal, which is the unit the history summary line
        /// shows.
        /// </summary>
        private static double FreeGb(HistoryEntry entry)
        {
            return Math.Round(entry.FreeBytes / 1024.0 / 1024.0 / 1024.0, 1);
        }

        /// <summary>
        /// The ampersand is replaced first, so the ampersands in the entities added afterwards are
        /// not escaped a second time.
        /// </summary>
        private static string Escape(string value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
