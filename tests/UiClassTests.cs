using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class UiClassTests
    {
        public UiClassTests()
        {
            TestData.NewRoot();
        }

        internal static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T match) yield return match;
                foreach (var nested in All<T>(child)) yield return nested;
            }
        }

        [Fact]
        public void TableSnapshotSortsBySortValuesWithNaNLastAndOpensTheRowPath()
        {
            var columns = new[] { new TableSnapshotColumn("Drive", "Drive", 80, 30, false, ""), new TableSnapshotColumn("Free", "Free GB", 80, 30, true, "") };
            var rows = new[] { ("C:", 9.0), ("D:", double.NaN), ("E:", 10.0), ("F:", 100.0) }.Select(v =>
            {
                var row = new TableSnapshotRow(new[] { v.Item1, v.Item2.ToString() }, v.Item1 + "\\");
                row.SortValues["Free"] = v.Item2;
                return row;
            });
            string opened = null;
            using (var form = new TableSnapshotForm("Partitions", columns, rows, path => opened = path, new AppSettings(), new Logger(), "test-table"))
            {
                var grid = All<DataGridView>(form).Single();
                void ClickHeader() => typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(1, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)) });
                ClickHeader();
                Assert.Equal(new[] { "C:", "E:", "F:", "D:" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
                ClickHeader();
                Assert.Equal(new[] { "F:", "E:", "C:", "D:" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));

                typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, 1) });
                Assert.Equal("E:\\", opened);
            }
        }

        [Fact]
        public void TrayMenuPanelShowsVisibleCommandsAndRunsTheClickedOne()
        {
            var ran = new List<string>();
            TrayMenuCommand Command(string text, bool visible, bool enabled = true, bool isToggle = false, bool isChecked = false) =>
                new TrayMenuCommand(text, text + " tip", () => ran.Add(text), visible, enabled, isToggle, isChecked, false, false);
            var sections = new[]
            {
                new TrayMenuSection("Open", new[] { Command("Show", true), Command("Hidden", false) }),
                new TrayMenuSection("Switches", new[] { Command("Active", true, isToggle: true, isChecked: true), Command("Quiet", true, false, true) }),
                new TrayMenuSection("Nothing", new[] { Command("Gone", false) }),
            };
            using (var panel = new TrayMenuPanel(sections, "en"))
            {
                var buttons = All<Button>(panel).ToList();
                Assert.Equal(3, buttons.Count);
                Assert.DoesNotContain(buttons, b => b.Text.Contains("Hidden") || b.Text.Contains("Gone"));
                Assert.DoesNotContain(All<Label>(panel), l => l.Text == "Nothing");
                Assert.False(buttons.Single(b => b.Text.EndsWith("Quiet")).Enabled);
                Assert.NotEqual("Active", buttons.Single(b => b.Text.EndsWith("Active")).Text);
                Assert.True(panel.Width > 0 && panel.Height > 0);

                buttons.Single(b => b.Text.EndsWith("Active")).PerformClick();
                Assert.Equal(new[] { "Active" }, ran);
            }
        }

        [Fact]
        public void SmartTrendDrawsAPolylinePerSeriesAndRendersTheAskedSize()
        {
            var history = Enumerable.Range(0, 3).Select(i => new SmartDeviceSnapshot { DeviceSpec = "/dev/sda", CheckedAt = new DateTime(2026, 11, 1 + i), TemperatureC = 35 + i, PowerOnHours = 1000 + 24 * i, PendingSectors = i, HealthStatus = "PASSED" }).ToList();
            using (var panel = new SmartTrendPanel { Language = "en", DeviceSpec = "/dev/sda", History = history })
            {
                var svg = panel.BuildSvg(1100, 520);
                Assert.Equal(4, svg.Split(new[] { "<polyline" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("SMART trend: /dev/sda", svg);
                Assert.Contains("2026-11-03", svg);
                using (var bitmap = panel.RenderBitmap(1100, 520))
                {
                    Assert.Equal(new Size(1100, 520), bitmap.Size);
                }
                panel.History = new List<SmartDeviceSnapshot>();
                Assert.Contains("No SMART data yet.", panel.BuildSvg(400, 200));
            }
        }

        [Fact]
        public void SmartRawDataShownModelessClosesWithClose()
        {
            using (var owner = new Form())
            {
                var form = new SmartRawDataForm("en", "/", new SmartDeviceSnapshot { DeviceSpec = "/dev/sda", RawAttributes = "197 Current_Pending_Sector 8" });
                form.Show(owner);
                Assert.Contains("197 Current_Pending_Sector 8", All<TextBox>(form).Single().Text);
                All<Button>(form).Single(b => b.Text == "Close").PerformClick();
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void SmartMappingDialogReturnsTheChosenDevice()
        {
            var devices = new List<SmartDeviceSnapshot>
            {
                new SmartDeviceSnapshot { DeviceSpec = "/dev/sdb", PhysicalDriveIndex = 1 },
                new SmartDeviceSnapshot { DeviceSpec = "/dev/sda", PhysicalDriveIndex = 0 },
            };
            var record = new PartitionRecord { Drive = "D:", PhysicalDriveIndex = 1 };
            using (var dialog = new SmartMappingDialog("en", record, devices))
            {
                var list = All<ListBox>(dialog).Single();
                var ok = All<Button>(dialog).Single(b => b.Text == "OK");
                Assert.Equal(new[] { "Disk #0 | /dev/sda", "Disk #1 | /dev/sdb" }, list.Items.Cast<string>());
                Assert.Same(devices[0], dialog.SelectedDevice);
                list.SelectedIndex = 0;
                Assert.Same(devices[1], dialog.SelectedDevice);
                list.SelectedIndex = -1;
                Assert.Null(dialog.SelectedDevice);
                Assert.False(ok.Enabled);
            }
        }

        [Fact]
        public void TrayIconShowsWarningAndOkDifferently()
        {
            var ok = new ScanResult();
            ok.Records.Add(new PartitionRecord { Drive = "C:", TotalBytes = 100, FreeBytes = 50 });
            var warning = new ScanResult();
            warning.Warnings.Add("C: low");
            using (var okIcon = TrayIconFactory.Create(ok, true))
            using (var warningIcon = TrayIconFactory.Create(warning, true))
            using (var okBitmap = okIcon.ToBitmap())
            using (var warningBitmap = warningIcon.ToBitmap())
            {
                Assert.Equal(new Size(32, 32), okBitmap.Size);
                Assert.Equal(Color.FromArgb(45, 125, 92).ToArgb(), okBitmap.GetPixel(4, 16).ToArgb());
                Assert.Equal(Color.FromArgb(212, 75, 60).ToArgb(), warningBitmap.GetPixel(4, 16).ToArgb());
            }
        }
    }
}
