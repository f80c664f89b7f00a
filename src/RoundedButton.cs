/*
 * A button whose clickable and painted area is clipped to a rounded rectangle that is rebuilt at
 * every resize. A new CornerRadius takes effect at the next resize, since only OnResize applies
 * the shape.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class RoundedButton : Button
    {
        public int CornerRadius { get; set; } = 7;

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ApplyRoundedRegion();
        }

        private void ApplyRoundedRegion()
        {
            if (Width <= 0 || Height <= 0)
            {
                return;
            }
            // The radius is capped at half the shorter side and kept at least 2, e.g. a 100x20
            // button keeps 7, while a 30x6 button gets min(7, 3) = 3.
            var radius = Math.Max(2, Math.Min(CornerRadius, Math.Min(Width, Height) / 2));
            using (var path = new GraphicsPath())
            {
                // The rectangle ends one pixel short so the right and bottom arcs fall inside the
                // control instead of on its outer edge.
                var rect = new Rectangle(0, 0, Width - 1, Height - 1);
                var diameter = radius * 2;
                // The four corner arcs run clockwise from the top-left; AddArc and CloseFigure
                // join them with straight edges into a closed outline.
                path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
                path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
                path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
                Region = new Region(path);
            }
        }
    }
}
