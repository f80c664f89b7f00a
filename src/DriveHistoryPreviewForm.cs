/*
 * An always-on-top popup that shows a partition's history chart next to a screen point. ShowNear
 * stores the settings, refreshes the pin button caption, passes the record and entries to the
 * chart panel, and places the window inside the screen's working area. While unpinned, the window
 * hides itself when it loses focus. The pin button toggles IsPinned, and a user close only hides
 * the window and clears the pin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class DriveHistoryPreviewForm : Form
    {
        public bool IsPinned { get; private set; }

        private readonly ChartPanel chart = new ChartPanel();
        private readonly Button pinButton = new Button();
        private AppSettings settings = new AppSettings();

        public DriveHistoryPreviewForm()
        {
            Text = "Festplattenwarner Verlauf";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Size = new Size(520, 310);
            BackColor = Color.White;
            chart.Dock = DockStyle.Fill;
            Controls.Add(chart);
            pinButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            pinButton.Size = new Size(104, 28);
            // Placed using the initial ClientSize; the right anchor then keeps the button 10
            // pixels from the right edge if the client area changes.
            pinButton.Location = new Point(ClientSize.Width - pinButton.Width - 10, 8);
            pinButton.FlatStyle = FlatStyle.Flat;
            pinButton.BackColor = Color.FromArgb(238, 242, 246);
            pinButton.FlatAppearance.BorderColor = Color.FromArgb(184, 194, 205);
            pinButton.Click += (_, __) => TogglePinned();
            Controls.Add(pinButton);
            // Brought in front of the chart, which was added first and docked to fill the whole
            // client area.
            pinButton.BringToFront();
            Deactivate += (_, __) =>
            {
                if (!IsPinned)
                    Hide();
            };
        }

        /// <summary>
        /// Returning true lets Show display the popup without taking focus from the window the user
        /// is working in.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return true; }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling turns a user close into a hide, so the same instance can be shown
                // again. Other close reasons fall through to normal closing.
                e.Cancel = true;
                IsPinned = false;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        public void ShowNear(Point screenPoint, PartitionRecord record, IEnumerable<HistoryEntry> entries, AppSettings settings)
        {
            this.settings = settings;
            UpdatePinButton();
            chart.SetHistory(record, entries, settings);
            var bounds = Screen.FromPoint(screenPoint).WorkingArea;
            int x = screenPoint.X + 18;
            int y = screenPoint.Y + 18;
            // Flips to the other side of the point when the 18-pixel offset would overflow. For
            // example, with a right edge of 1920, a point X of 1600 and a width of 520, the window
            // would end at 2158, so x becomes 1600 - 520 - 18 = 1062.
            if (x + Width > bounds.Right)
                x = screenPoint.X - Width - 18;
            if (y + Height > bounds.Bottom)
                y = screenPoint.Y - Height - 18;
            // Keeps the window at least 4 pixels inside the top-left corner of the working area
            // when flipping pushes it past the left or top edge.
            Location = new Point(Math.Max(bounds.Left + 4, x), Math.Max(bounds.Top + 4, y));
            Show();
        }

        public void Unpin()
        {
            IsPinned = false;
            UpdatePinButton();
        }

        private void TogglePinned()
        {
            IsPinned = !IsPinned;
            UpdatePinButton();
        }

        private void UpdatePinButton()
        {
            // Chooses the caption key from the current pin state and looks it up with the stored
            // settings. This is why ShowNear assigns the settings before calling this method.
            pinButton.Text = IsPinned ? I18n.T(settings, "TipUnpinnedPreview") : I18n.T(settings, "TipPinnedPreview");
        }
    }
}
