using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Festplattenwarner
{
    /// <summary>
    /// One entry of the tray menu, built from the tray items and actions of MainForm; the action is
    /// already wrapped so that it closes the menu and catches its own errors.
    /// </summary>
    internal sealed class TrayMenuCommand
    {
        public TrayMenuCommand(string text, string toolTip, Action action, bool visible, bool enabled, bool isToggle, bool isChecked, bool isPrimary, bool isDanger)
        {
            Text = text;
            ToolTip = toolTip;
            Action = action;
            Visible = visible;
            Enabled = enabled;
            IsToggle = isToggle;
            IsChecked = isChecked;
            IsPrimary = isPrimary;
            IsDanger = isDanger;
        }

        public string Text { get; }
        public string ToolTip { get; }
        public Action Action { get; }
        public bool Visible { get; }
        public bool Enabled { get; }
        public bool IsToggle { get; }
        public bool IsChecked { get; }
        public bool IsPrimary { get; }
        public bool IsDanger { get; }
    }

    internal sealed class TrayMenuSection
    {
        public TrayMenuSection(string title, IEnumerable<TrayMenuCommand> commands)
        {
            Title = title;
            Commands = commands.ToList();
        }

        public string Title { get; }
        public IReadOnlyList<TrayMenuCommand> Commands { get; }
    }

    /// <summary>
    /// The whole tray menu as one control: the sections in two columns, each with a heading and
    /// one button per visible command. Sections fill the shorter column, so the columns stay about
    /// even. The size is final when the constructor returns, because the hosting menu copies it.
    /// </summary>
    internal sealed class TrayMenuPanel : Control
    {
        private const int ColumnWidth = 250;
        private const int ButtonHeight = 26;
        private readonly ToolTip tips = new ToolTip();

        public TrayMenuPanel(IEnumerable<TrayMenuSection> sections, string language)
        {
            bool de = (language ?? "").Equals("de", StringComparison.OrdinalIgnoreCase);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(244, 247, 250);
            var heights = new[] { 8, 8 };
            foreach (var section in sections)
            {
                var commands = section.Commands.Where(c => c.Visible).ToList();
                if (commands.Count == 0) continue;
                int column = heights[0] <= heights[1] ? 0 : 1;
                int x = 8 + column * (ColumnWidth + 8);
                Controls.Add(new Label
                {
                    Text = section.Title,
                    Location = new Point(x, heights[column]),
                    Size = new Size(ColumnWidth, 20),
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                    ForeColor = Color.FromArgb(82, 93, 106),
                });
                heights[column] += 22;
                foreach (var command in commands)
                {
                    Controls.Add(BuildButton(command, new Rectangle(x, heights[column], ColumnWidth, ButtonHeight), de));
                    heights[column] += ButtonHeight + 3;
                }
                heights[column] += 8;
            }
            Size = new Size(8 + 2 * (ColumnWidth + 8), Math.Max(heights[0], heights[1]) + 4);
        }

        private Button BuildButton(TrayMenuCommand command, Rectangle bounds, bool de)
        {
            // A toggle shows its state in front of its text, so the menu reads like check items.
            string prefix = command.IsToggle ? (command.IsChecked ? "\u2611 " : "\u2610 ") : "";
            var button = new Button
            {
                Text = prefix + command.Text,
                Bounds = bounds,
                Enabled = command.Enabled,
                TextAlign = ContentAlignment.MiddleLeft,
                FlatStyle = FlatStyle.Flat,
                BackColor = command.IsPrimary ? Color.FromArgb(214, 230, 242) : Color.FromArgb(232, 238, 244),
                ForeColor = command.IsDanger ? Color.FromArgb(212, 75, 60) : command.Enabled ? Color.FromArgb(35, 43, 53) : Color.FromArgb(150, 158, 167),
                Font = new Font("Segoe UI", 9F, command.IsPrimary || command.IsDanger ? FontStyle.Bold : FontStyle.Regular),
                AccessibleDescription = command.IsToggle ? (command.IsChecked ? (de ? "an" : "on") : (de ? "aus" : "off")) : "",
            };
            button.FlatAppearance.BorderColor = command.IsDanger ? Color.FromArgb(212, 75, 60) : Color.FromArgb(190, 199, 210);
            button.FlatAppearance.BorderSize = 1;
            button.Click += (_, __) => command.Action();
            tips.SetToolTip(button, command.ToolTip);
            return button;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) tips.Dispose();
            base.Dispose(disposing);
        }
    }
}
