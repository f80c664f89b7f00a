/*
 * Shows a modal prompt with a label, a text box prefilled with initialValue, and OK and cancel
 * buttons. Each button carries a DialogResult, so a click closes the dialog when it is opened with
 * ShowDialog. Enter triggers OK and Escape triggers cancel through AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// Asks for one line of text. The caller reads Value after OK and saves it itself.
    /// </summary>
    internal sealed class TextPromptDialog : Form
    {
        private readonly TextBox box = new TextBox();

        public TextPromptDialog(string title, string prompt, string initialValue, string cancelText)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 132);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.FromArgb(244, 247, 250);

            Controls.Add(new Label { Text = prompt, Location = new Point(16, 14), Size = new Size(388, 22), ForeColor = Color.FromArgb(35, 43, 53) });
            box.Location = new Point(16, 40);
            box.Size = new Size(388, 24);
            // A null initial value shows an empty box.
            box.Text = initialValue ?? "";
            Controls.Add(box);

            var ok = DialogButton("OK", DialogResult.OK, new Point(216, 88));
            var cancel = DialogButton(cancelText, DialogResult.Cancel, new Point(312, 88));
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The trimmed text; blank input gives an empty string.
        /// </summary>
        public string Value => box.Text.Trim();

        /// <summary>
        /// Adds the button to Controls itself and returns it, so the constructor can assign
        /// AcceptButton and CancelButton.
        /// </summary>
        private Button DialogButton(string text, DialogResult result, Point location)
        {
            var button = new Button { Text = text, DialogResult = result, Location = location, Size = new Size(92, 30), BackColor = Color.FromArgb(232, 238, 244), FlatStyle = FlatStyle.Flat };
            button.FlatAppearance.BorderColor = Color.FromArgb(190, 199, 210);
            Controls.Add(button);
            return button;
        }
    }
}
