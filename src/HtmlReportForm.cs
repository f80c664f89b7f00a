/*
 * Shows an HTML report in a resizable window filled by a WebBrowser control, with script errors
 * suppressed and drag-and-drop turned off.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal sealed class HtmlReportForm : Form
    {
        private readonly WebBrowser browser = new WebBrowser();

        public HtmlReportForm(string title, string html, AppSettings settings, Logger logger, string windowKey)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1100, 760);
            MinimumSize = new Size(760, 480);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);
            // Window size and position are tracked by SubWindowStateService under windowKey, with
            // 1100x760 passed as the default size.
            SubWindowStateService.AttachWindow(this, windowKey, settings, logger, new Size(1100, 760));
            browser.Dock = DockStyle.Fill;
            browser.AllowWebBrowserDrop = false;
            browser.ScriptErrorsSuppressed = true;
            browser.DocumentText = html;
            Controls.Add(browser);
        }
    }
}
