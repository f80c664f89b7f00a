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
        public void AScanWithAutoEmptyOnEmptiesTheTrashOfADriveUnderItsLimit()
        {
            var trash = Path.Combine(TestData.Home, ".local", "share", "Trash");
            Directory.CreateDirectory(Path.Combine(trash, "files", "folder"));
            Directory.CreateDirectory(Path.Combine(trash, "info"));
            File.WriteAllBytes(Path.Combine(trash, "files", "a.bin"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(trash, "files", "folder", "b.bin"), new byte[500]);
            File.WriteAllText(Path.Combine(trash, "info", "a.bin.trashinfo"), "[Trash Info]");

            Assert.Equal(1500, new DiskScanner(logger).Scan(new AppSettings { MinFreeGB = 0, MinFreePercent = 0, AutoEmptyRecycleBinOnLowSpace = true }).Records.Single(r => r.Drive == "/").RecycleBinBytes);

            var result = new DiskScanner(logger).Scan(new AppSettings { MinFreeGB = 0, MinFreePercent = 100, AutoEmptyRecycleBinOnLowSpace = true });
            Assert.True(result.RecycleBinWasEmptied);
            Assert.Equal(0, result.Records.Single(r => r.Drive == "/").RecycleBinBytes);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "files")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(trash, "info")));
        }
    }
}
