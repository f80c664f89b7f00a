/*
 * Shows a SMART diagnostics snapshot as one block of monospaced, read-only text, built once in the
 * constructor. Later changes to the snapshot or the settings do not refresh it. The window
 * registers with SubWindowStateService under the key "smart-diagnostics" with its default size. It
 * offers Copy, which puts the whole text on the clipboard, and Close, which Enter also triggers.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// Read-only window with the diagnostics of the last SMART check: source, detail, smartctl,
    /// times, errors and devices, as copyable text.
    /// </summary>
    internal sealed class SmartDiagnosticsForm : Form
    {
        /// <summary>
        /// Kept as a field so the Copy handler reads the text box's current content.
        /// </summary>
        private readonly TextBox textBox = new TextBox();

        public SmartDiagnosticsForm(SmartDiagnosticsSnapshot diagnostics, AppSettings settings, Logger logger)
        {
            // Any setting other than "en", ignoring case, falls back to German.
            var language = settings.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            bool de = language == "de";
            Text = I18n.T(language, "SmartDiagnostics");
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(560, 360);
            Size = new Size(820, 520);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);
            // Called after Size is set, and given the same 820×520 default.
            SubWindowStateService.AttachWindow(this, "smart-diagnostics", settings, logger, new Size(820, 520));

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(10) };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The text row takes all remaining height; the buttons sit in a fixed 42-pixel row.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            Controls.Add(root);

            textBox.Dock = DockStyle.Fill;
            textBox.Multiline = true;
            textBox.ScrollBars = ScrollBars.Both;
            // No wrapping, scroll bars both ways and the Consolas font keep the padded labels and
            // device lines in columns.
            textBox.WordWrap = false;
            textBox.ReadOnly = true;
            textBox.Font = new Font("Consolas", 9F);
            textBox.Text = BuildText(diagnostics, settings, language);
            root.Controls.Add(textBox, 0, 0);

            // With right-to-left flow, the first button added, Close, sits at the right edge and
            // Copy to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            root.Controls.Add(buttons, 0, 1);
            var close = new Button { Text = de ? "Schließen" : "Close", Width = 110, Height = 30 };
            close.Click += (_, __) => Close();
            buttons.Controls.Add(close);
            var copy = new Button { Text = de ? "Kopieren" : "Copy", Width = 110, Height = 30 };
            copy.Click += (_, __) => Clipboard.SetText(textBox.Text);
            buttons.Controls.Add(copy);
            AcceptButton = close;
        }

        /// <summary>
        /// A check that never ran leaves every field empty; then only the no-data line is shown,
        /// since CheckedAt alone cannot tell.
        /// </summary>
        private static string BuildText(SmartDiagnosticsSnapshot d, AppSettings settings, string language)
        {
            bool de = language == "de";
            var sb = new StringBuilder();
            if (d.ProviderName.Length == 0 && d.Devices.Count == 0 && d.LastError.Length == 0 && d.LastSuccess.Length == 0 && !d.SmartctlFound)
            {
                sb.AppendLine(I18n.T(language, "SmartNoData"));
            }
            else
            {
                sb.AppendLine((de ? "Quelle:           " : "Provider:         ") + d.ProviderName);
                sb.AppendLine("Detail:           " + d.ProviderDetail);
                sb.AppendLine((de ? "smartctl gefunden: " : "smartctl found:   ") + (d.SmartctlFound ? (de ? "ja" : "yes") : (de ? "nein" : "no")) + " " + d.SmartctlPath);
                sb.AppendLine((de ? "Geprüft:          " : "Checked at:       ") + d.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                // N0 follows the current culture, not the chosen language: 12345 gives "12,345"
                // under en-US and "12.345" under de-DE.
                sb.AppendLine((de ? "Dauer ms:         " : "Duration ms:      ") + d.ScanDurationMs.ToString("N0"));
                sb.AppendLine((de ? "Letzter Erfolg:   " : "Last success:     ") + d.LastSuccess);
                sb.AppendLine((de ? "Letzter Fehler:   " : "Last error:       ") + d.LastError);
                sb.AppendLine((de ? "Geräte:           " : "Devices:          ") + d.Devices.Count);
                // Each device spec goes on its own line, indented by two spaces.
                foreach (var device in d.Devices) sb.AppendLine("  " + device);
            }
            // The smartctl notice is added after the no-data line as well.
            if (!d.SmartctlFound) sb.AppendLine().AppendLine(I18n.T(language, "SmartctlMissing"));
            if (settings.SmartFailureMonth.Length > 0)
            {
                // Shown only while SmartFailureMonth is non-empty, together with the last provider
                // and failure reason from the settings.
                sb.AppendLine().AppendLine((de ? "SMART pausiert im Monat " : "SMART paused in month ") + settings.SmartFailureMonth + ": " + settings.SmartLastProvider + " " + settings.SmartLastFailureReason);
            }
            return sb.ToString();
        }
    }
}
