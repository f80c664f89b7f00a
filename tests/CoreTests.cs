using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class CoreTests
    {
        private readonly Logger logger = new Logger();

        public CoreTests()
        {
            TestData.NewRoot();
        }

        [Fact]
        public void ScanWarnsOnlyWhenThresholdIsAboveFreeSpace()
        {
            var settings = new AppSettings { MinFreeGB = 0, MinFreePercent = 100 };
            var flagged = new DiskScanner(logger).Scan(settings, null);
            var root = flagged.Records.Single(r => r.Drive == "/");
            Assert.True(root.IsWarning);
            Assert.Contains(flagged.Warnings, w => w.StartsWith("/: "));

            settings = new AppSettings { MinFreeGB = 0, MinFreePercent = 0 };
            var clear = new DiskScanner(logger).Scan(settings, null);
            Assert.False(clear.Records.Single(r => r.Drive == "/").IsWarning);
            Assert.Empty(clear.Warnings);
        }

        [Fact]
        public void SettingsSurviveSaveAndLoadAndCorruptJsonFallsBackToRegistry()
        {
            var settings = new AppSettings { MinFreeGB = 42.5, CheckIntervalMinutes = 120, Language = "de", ShowWarningsOnly = true, SmartLastFailureReason = "a \"quoted\" reason\\", StartWithWindows = false };
            SettingsStore.Save(settings, logger, "test");
            var loaded = SettingsStore.Load(logger);
            Assert.Equal(SimpleJson.Settings(settings), SimpleJson.Settings(loaded));
            Assert.Equal("a \"quoted\" reason\\", loaded.SmartLastFailureReason);

            File.WriteAllText(RuntimePaths.SettingsJson, "{ not json");
            var fallback = SettingsStore.Load(logger);
            Assert.Equal(42.5, fallback.MinFreeGB);
            Assert.Equal(120, fallback.CheckIntervalMinutes);
            Assert.Equal("registry-import", fallback.LastBackupReason);
        }

        [Fact]
        public void HistoryLinesAreReadBackAndABadLineIsSkipped()
        {
            var result = new ScanResult { CheckedAt = new DateTime(2026, 12, 1, 8, 30, 0) };
            result.Records.Add(new PartitionRecord { Drive = "C:", TotalBytes = 1000, FreeBytes = 100, IsWarning = true, ExclusionKind = "" });
            result.Records.Add(new PartitionRecord { Drive = "D:", TotalBytes = 2000, FreeBytes = 1500, ExclusionKind = "Mapped", IsMappedNetwork = true });
            HistoryStore.Append(result);
            File.AppendAllText(RuntimePaths.HistoryJsonl, "{broken\n");
            HistoryStore.Append(result);

            var history = HistoryStore.ReadRecent();
            Assert.Equal(4, history.Count);
            Assert.Equal(result.CheckedAt, history[0].CheckedAt);
            Assert.Equal("C:", history[0].Drive);
            Assert.True(history[0].IsWarning);
            Assert.Equal(1500, history[1].FreeBytes);
            Assert.Equal("Mapped", history[1].ExclusionKind);
        }

        [Fact]
        public void RecycleBinIsMeasuredAndEmptiedInTheUsersTrash()
        {
            var trash = Path.Combine(TestData.Home, ".local", "share", "Trash");
            Directory.CreateDirectory(Path.Combine(trash, "files", "folder"));
            Directory.CreateDirectory(Path.Combine(trash, "info"));
            File.WriteAllBytes(Path.Combine(trash, "files", "a.bin"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(trash, "files", "folder", "b.bin"), new byte[500]);
            File.WriteAllText(Path.Combine(trash, "info", "a.bin.trashinfo"), "[Trash Info]");

            Assert.Equal((1500L, 2L), RecycleBinService.Query("/"));
            Assert.True(RecycleBinService.Empty("/"));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "files")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "info")));
            Assert.Equal((0L, 0L), RecycleBinService.Query("/"));
        }

        [Fact]
        public void WarningStateIsWrittenForAScanWithAWarning()
        {
            var settings = new AppSettings { MinFreeGB = 0, MinFreePercent = 100 };
            var result = new DiskScanner(logger).Scan(settings, null);
            WarningStateService.UpdateAndWrite(result, settings, logger, Enumerable.Empty<SmartDeviceSnapshot>());

            var state = WarningStateService.ReadState();
            var warning = Assert.Single(state, w => w.IsActive);
            Assert.Equal(result.Warnings[0], warning.Text);
            Assert.Equal("Space", warning.Category);
            Assert.True(File.Exists(Path.Combine(RuntimePaths.Root, "warnings-state.json")));
        }

        [Fact]
        public void SingleValuesAreReadFromAnyJsonText()
        {
            const string json = "{\"Text\": \"C:\\\\Daten \\\"neu\\\"\\n\\u00e4\\/x\", \"Score\": 85, \"IsActive\": true, \"Size\": 1.5e3, \"nested\": {\"setup_size\": 123456789012}}";
            Assert.Equal("C:\\Daten \"neu\"\n\u00e4/x", SimpleJson.GetString(json, "Text", ""));
            Assert.Equal(85, SimpleJson.GetInt(json, "Score", 0));
            Assert.True(SimpleJson.GetBool(json, "IsActive", false));
            Assert.Equal("true", SimpleJson.GetString(json, "IsActive", ""));
            Assert.Equal(1500.0, SimpleJson.GetDouble(json, "Size", 0));
            Assert.Equal(123456789012L, SimpleJson.GetLong(json, "setup_size", 0));
            Assert.Equal(7, SimpleJson.GetInt(json, "Missing", 7));
            Assert.Equal(7, SimpleJson.GetInt(json, "Text", 7));
            Assert.Equal("fallback", SimpleJson.GetString("{ broken", "Text", "fallback"));
            Assert.Null(SimpleJson.ReadHistory("[1, 2]"));
        }

        [Fact]
        public void RoundedShapesFitBarsOfAnyWidth()
        {
            using (var bitmap = new System.Drawing.Bitmap(20, 20))
            using (var g = System.Drawing.Graphics.FromImage(bitmap))
            {
                GraphicsExtensions.FillRoundedRectangle(g, System.Drawing.Brushes.Red, new System.Drawing.Rectangle(2, 2, 1, 10), 4);
                GraphicsExtensions.DrawRoundedRectangle(g, System.Drawing.Pens.Blue, new System.Drawing.Rectangle(5, 2, 0, 10), 4);
                GraphicsExtensions.FillRoundedRectangle(g, System.Drawing.Brushes.Red, new System.Drawing.Rectangle(8, 2, 10, 10), 4);
                Assert.Equal(System.Drawing.Color.Red.ToArgb(), bitmap.GetPixel(2, 6).ToArgb());
                Assert.Equal(System.Drawing.Color.Red.ToArgb(), bitmap.GetPixel(13, 7).ToArgb());
                Assert.Equal(0, bitmap.GetPixel(8, 2).A);
            }
        }

        [Fact]
        public void TheDriveTargetIsTheDeviceMountedThere()
        {
            var root = File.ReadAllLines("/proc/self/mounts").Select(l => l.Split(' ')).Last(f => f[1] == "/")[0];
            var queryTarget = typeof(DriveClassifier).GetMethod("QueryTarget", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            Assert.Equal(root, queryTarget.Invoke(null, new object[] { "/" }));
        }
    }
}
