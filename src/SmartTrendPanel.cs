/*
 * Draws one device's SMART history as a four-line chart, on screen and as a bitmap or SVG export.
 * Every output takes the same path: PlotArea fixes the margins, BuildSeries turns History into
 * scaled point lists through Build, and LevelY maps a 0..100 level to a y pixel. Draw serves both
 * OnPaint and RenderBitmap with GDI+, while BuildSvg repeats the same layout as markup text. The
 * caller sets Language, Settings, DeviceSpec and History before painting or exporting. An empty
 * History yields only the title and a no-data message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// Trend chart of one SMART device for SmartDetailsForm: temperature and risk on a fixed 0..100
    /// scale, power-on hours since the first reading and the error-counter sum each on their own
    /// range, like the HTML twin in MainForm. Points are spaced evenly by reading, a single point is
    /// centred and a missing value leaves a gap. The same geometry is painted, rendered to a bitmap
    /// and written as SVG.
    /// </summary>
    internal sealed class SmartTrendPanel : Panel
    {
        /// <summary>
        /// Holds the scaled pixel points for one line, plus its legend label and colour. Points
        /// holds only the readings that had a value.
        /// </summary>
        private sealed class Series
        {
            public string Label;
            public Color Color;
            public List<PointF> Points = new List<PointF>();
        }

        public SmartTrendPanel()
        {
            // The whole layout depends on the control size, so ResizeRedraw repaints everything on
            // resize. Double buffering keeps those repaints from flickering.
            DoubleBuffered = true;
            BackColor = Color.White;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        public string Language { get; set; } = "de";
        public AppSettings Settings { get; set; } = new AppSettings();
        public string DeviceSpec { get; set; } = "";
        /// <summary>
        /// History is read front to back. The index of each reading sets its horizontal position,
        /// and the first and last entries label the two ends of the x axis.
        /// </summary>
        public List<SmartDeviceSnapshot> History { get; set; } = new List<SmartDeviceSnapshot>();

        /// <summary>
        /// The caller owns the returned bitmap and must dispose it; only the Graphics is released
        /// here.
        /// </summary>
        public Bitmap RenderBitmap(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                Draw(g, new Rectangle(0, 0, width, height));
            }
            return bitmap;
        }

        public string BuildSvg(int width, int height)
        {
            var plot = PlotArea(new Rectangle(0, 0, width, height));
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">", width, height));
            sb.AppendLine("<rect width=\"100%\" height=\"100%\" fill=\"#fff\"/>");
            sb.AppendLine(SvgText(12, 22, Title(), "#232b35", 14));
            if (History.Count == 0)
            {
                // plot.Height / 2 is integer division, so the message sits on a whole-pixel row.
                sb.AppendLine(SvgText(plot.Left, plot.Top + plot.Height / 2, I18n.T(Language, "SmartNoData"), "#52606e", 13));
            }
            else
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" fill=\"none\" stroke=\"#aab5c2\"/>", plot.X, plot.Y, plot.Width, plot.Height));
                foreach (var level in new[] { 0, 25, 50, 75, 100 })
                {
                    float y = LevelY(plot, level);
                    // Invariant culture keeps a decimal point in the coordinates; under a
                    // comma-decimal culture such as German, the numbers would not parse as SVG.
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "<line x1=\"{0}\" y1=\"{1:0.#}\" x2=\"{2}\" y2=\"{1:0.#}\" stroke=\"#e1e7ee\"/>", plot.Left, y, plot.Right));
                    sb.AppendLine(SvgText(8, y + 4, level + "%/C", "#667484", 11));
                }
                float warnY = LevelY(plot, Settings.SmartTemperatureWarningC);
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "<line x1=\"{0}\" y1=\"{1:0.#}\" x2=\"{2}\" y2=\"{1:0.#}\" stroke=\"#d44b3c\" stroke-dasharray=\"6 4\"/>", plot.Left, warnY, plot.Right));
                int legendX = plot.Left;
                foreach (var series in BuildSeries(plot))
                {
                    // Builds a #rrggbb string from the colour's RGB bytes, dropping alpha.
                    var color = "#" + series.Color.R.ToString("x2") + series.Color.G.ToString("x2") + series.Color.B.ToString("x2");
                    if (series.Points.Count > 0)
                    {
                        // Only the connecting line is written here; unlike Draw, the SVG gets no
                        // dot markers.
                        sb.AppendLine(string.Format("<polyline points=\"{0}\" fill=\"none\" stroke=\"{1}\" stroke-width=\"2.2\"/>", string.Join(" ", series.Points.Select(p => p.X.ToString("0.##", CultureInfo.InvariantCulture) + "," + p.Y.ToString("0.##", CultureInfo.InvariantCulture))), color));
                    }
                    sb.AppendLine(SvgText(legendX, plot.Top - 8, series.Label, color, 12));
                    // Legend labels are 90 px apart, so all four take about 360 px from the plot's
                    // left edge.
                    legendX += 90;
                }
                sb.AppendLine(SvgText(plot.Left, plot.Bottom + 18, History.First().CheckedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "#667484", 11));
                // A fixed 70 px offset stands in for the width of the date text, which Draw
                // measures instead.
                sb.AppendLine(SvgText(plot.Right - 70, plot.Bottom + 18, History.Last().CheckedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "#667484", 11));
            }
            sb.AppendLine("</svg>");
            return sb.ToString();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Draw(e.Graphics, ClientRectangle);
        }

        private void Draw(Graphics g, Rectangle bounds)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var plot = PlotArea(bounds);
            using (var titleFont = new Font("Segoe UI", 10F, FontStyle.Bold))
            using (var font = new Font("Segoe UI", 8.5F))
            using (var textBrush = new SolidBrush(Color.FromArgb(102, 116, 132)))
            {
                g.DrawString(Title(), titleFont, Brushes.Black, bounds.Left + 10, bounds.Top + 8);
                if (History.Count == 0)
                {
                    g.DrawString(I18n.T(Language, "SmartNoData"), font, textBrush, plot.Left, plot.Top + plot.Height / 2);
                    return;
                }
                using (var border = new Pen(Color.FromArgb(170, 181, 194)))
                using (var gridPen = new Pen(Color.FromArgb(225, 231, 238)))
                using (var warnPen = new Pen(Color.FromArgb(212, 75, 60)) { DashStyle = DashStyle.Dash })
                {
                    foreach (var level in new[] { 0, 25, 50, 75, 100 })
                    {
                        float y = LevelY(plot, level);
                        g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
                        g.DrawString(level + "%/C", font, textBrush, bounds.Left + 4, y - 7);
                    }
                    g.DrawRectangle(border, plot);
                    float warnY = LevelY(plot, Settings.SmartTemperatureWarningC);
                    g.DrawLine(warnPen, plot.Left, warnY, plot.Right, warnY);
                }
                float legendX = plot.Left;
                foreach (var series in BuildSeries(plot))
                {
                    using (var pen = new Pen(series.Color, 2.2F))
                    using (var brush = new SolidBrush(series.Color))
                    {
                        // Graphics.DrawLines needs at least two points, so a lone reading shows
                        // only as its dot.
                        if (series.Points.Count > 1) g.DrawLines(pen, series.Points.ToArray());
                        foreach (var point in series.Points) g.FillEllipse(brush, point.X - 2.5F, point.Y - 2.5F, 5, 5);
                        g.DrawString(series.Label, font, brush, legendX, plot.Top - 20);
                    }
                    legendX += 90;
                }
                g.DrawString(History.First().CheckedAt.ToString("yyyy-MM-dd"), font, textBrush, plot.Left, plot.Bottom + 4);
                var last = History.Last().CheckedAt.ToString("yyyy-MM-dd");
                // The end date is right-aligned by subtracting its measured width from the plot's
                // right edge.
                g.DrawString(last, font, textBrush, plot.Right - g.MeasureString(last, font).Width, plot.Bottom + 4);
            }
        }

        private string Title()
        {
            return I18n.T(Language, "SmartTrend") + (DeviceSpec.Length > 0 ? ": " + DeviceSpec : "");
        }

        private static Rectangle PlotArea(Rectangle bounds)
        {
            // The margins are 56 px left and top, 20 px right and 28 px bottom, with each size
            // kept at 10 px or more. For a 600x300 bounds this gives x 56, y 56, width 524 and
            // height 216, so the bottom is at 272.
            return new Rectangle(bounds.Left + 56, bounds.Top + 56, Math.Max(10, bounds.Width - 76), Math.Max(10, bounds.Height - 84));
        }

        private static float LevelY(Rectangle plot, double level)
        {
            // Level 0 lands on plot.Bottom and level 100 on plot.Top. With the 216-high plot
            // ending at 272, level 25 maps to 272 - 216 * 0.25 = 218.
            return (float)(plot.Bottom - plot.Height * Compat.Clamp(level / 100.0, 0, 1));
        }

        private List<Series> BuildSeries(Rectangle plot)
        {
            // Any language other than "de" gets English labels.
            bool de = Language == "de";
            // DefaultIfEmpty(0) keeps Min from throwing when no reading has hours. In that case
            // every Hours value is null, and Build returns an empty series.
            long minHours = History.Where(p => p.PowerOnHours.HasValue).Select(p => p.PowerOnHours.Value).DefaultIfEmpty(0).Min();
            // Temp and Risk are forced to 0..100, so they line up with the grid labels and the
            // warning line. Hours and Errors are stretched over their own min..max. The error
            // counters treat null as 0, so every reading yields an Errors point.
            return new List<Series>
            {
                Build(plot, "Temp", Color.FromArgb(45, 125, 92), History.Select(p => (double?)p.TemperatureC).ToList(), 0, 100),
                Build(plot, de ? "Stunden" : "Hours", Color.FromArgb(41, 91, 160), History.Select(p => (double?)(p.PowerOnHours - minHours)).ToList(), null, null),
                Build(plot, de ? "Fehler" : "Errors", Color.FromArgb(196, 78, 58), History.Select(p => (double?)((p.ReallocatedSectors ?? 0) + (p.PendingSectors ?? 0) + (p.UncorrectableSectors ?? 0) + (p.CrcErrors ?? 0) + (p.MediaErrors ?? 0))).ToList(), null, null),
                Build(plot, de ? "Risiko" : "Risk", Color.FromArgb(142, 85, 170), History.Select(p => (double?)SmartRiskService.Evaluate(p, Settings).Score).ToList(), 0, 100),
            };
        }

        /// <summary>
        /// A flat series is widened by 1 so it runs along the bottom edge instead of dividing by
        /// zero.
        /// </summary>
        private static Series Build(Rectangle plot, string label, Color color, List<double?> values, double? forcedMin, double? forcedMax)
        {
            var series = new Series { Label = label, Color = color };
            var present = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
            if (present.Count == 0) return series;
            // For example, Hours values 0, 200 and null give min 0 and max 200. The 200 then maps
            // to level 100 at the top edge, and the null reading adds no point.
            double min = forcedMin ?? present.Min();
            double max = forcedMax ?? present.Max();
            if (Math.Abs(max - min) < 0.001) max = min + 1;
            for (int i = 0; i < values.Count; i++)
            {
                if (!values[i].HasValue) continue;
                // The x position comes from the reading's index, not its timestamp. With 5
                // readings, a left edge of 56 and a width of 524, index 2 lands at 56 + 524 * 2 /
                // 4 = 318. A single reading is centred at that same 318.
                float x = values.Count == 1 ? plot.Left + plot.Width / 2F : plot.Left + plot.Width * i / (float)(values.Count - 1);
                series.Points.Add(new PointF(x, LevelY(plot, 100 * (values[i].Value - min) / (max - min))));
            }
            return series;
        }

        private static string SvgText(float x, float y, string text, string color, int size)
        {
            // HtmlEncode escapes characters such as < and & in labels like DeviceSpec, so the
            // markup stays well-formed.
            return string.Format(CultureInfo.InvariantCulture, "<text x=\"{0:0.#}\" y=\"{1:0.#}\" font-family=\"Segoe UI, Arial, sans-serif\" font-size=\"{2}\" fill=\"{3}\">{4}</text>", x, y, size, color, WebUtility.HtmlEncode(text));
        }
    }
}
