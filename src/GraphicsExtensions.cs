/*
 * Fills and outlines rectangles with rounded corners on a GDI+ Graphics. Both public methods get a
 * path from RoundedPath, dispose it after drawing, and use the plain rectangle when it returns
 * null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Festplattenwarner
{
    internal static class GraphicsExtensions
    {
        public static void FillRoundedRectangle(Graphics g, Brush brush, Rectangle bounds, int radius)
        {
            using (var path = RoundedPath(bounds, radius))
            {
                // A using block accepts a null path, so the plain-rectangle fallback needs no
                // separate disposal.
                if (path == null) g.FillRectangle(brush, bounds);
                else g.FillPath(brush, path);
            }
        }

        public static void DrawRoundedRectangle(Graphics g, Pen pen, Rectangle bounds, int radius)
        {
            using (var path = RoundedPath(bounds, radius))
            {
                if (path == null) g.DrawRectangle(pen, bounds);
                else g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// The radius is clamped to half the shorter side, as RoundedButton does; a bar only 1 px
        /// wide leaves no room for arcs, and null asks for a plain rectangle.
        /// </summary>
        private static GraphicsPath RoundedPath(Rectangle rect, int radius)
        {
            // For a 40x10 bar with radius 8, the shorter side gives 10 / 2 = 5, so the arcs take
            // the bar's full height.
            radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2);
            if (radius <= 0) return null;
            var diameter = radius * 2;
            var path = new GraphicsPath();
            // The four quarter arcs run clockwise from the top-left. GraphicsPath joins each arc
            // to the next with a straight edge, and CloseFigure adds the left side.
            path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
            path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
