using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class SmartReportServiceTests : IDisposable
    {
        /// <summary>
        /// One logger is shared by every CheckHealth, settings and report call in a test.
        /// </summary>
        private readonly Logger logger = new Logger();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own data root and
        /// history starts empty.
        /// </summary>
        public SmartReportServiceTests()
        {
            TestData.NewRoot();
            // Without this, an uninstall entry left by an earlier test would make CheckHealth use
            // Hard Disk Sentinel instead of smartctl.
            TestData.RegisterHardDiskSentinel(false);
            TestData.UseSmartctl(true);
        }

        public void Dispose()
        {
            TestData.RegisterHardDiskSentinel(false);
            TestData.UseSmartctl(false);
            Environment.SetEnvironmentVariable("SMARTCTL_STUB_DISKS", null);
        }

        [Fact]
        public void SmartctlGivesBothDisksAndThePendingWarningAtItsThreshold()
        {
            // A threshold of 8 against 8 pending sectors on /dev/sda shows the warning fires when
            // the count equals the threshold.
            var result = SmartReportService.CheckHealth(logger, new AppSettings { SmartPendingSectorWarning = 8 });

            Assert.True(result.SmartctlFound);
            Assert.Equal("smartctl", result.ProviderName);
            Assert.Equal(new[] { "/dev/sda", "/dev/sdb" }, result.Devices.Select(d => d.DeviceSpec));
            var sata = result.Devices[0];
            Assert.Equal(0, sata.PhysicalDriveIndex);
            Assert.Equal(8, sata.PendingSectors);
            Assert.Equal(38, sata.TemperatureC);
            Assert.Contains("Current_Pending_Sector", sata.RawAttributes);
            var nvme = result.Devices[1];
            Assert.Equal(1, nvme.PhysicalDriveIndex);
            Assert.Equal(3, nvme.WearPercent);
            Assert.Equal(100, nvme.AvailableSparePercent);
            Assert.Equal(0, nvme.MediaErrors);
            Assert.Equal(new[] { "SMART /dev/sda: Pending sectors 8 (threshold 8)." }, result.Warnings);

            // With 9 the count of 8 stays below the threshold, and with 0 no pending warning is
            // given at all.
            Assert.Empty(SmartReportService.CheckHealth(logger, new AppSettings { SmartPendingSectorWarning = 9 }).Warnings);
            Assert.Empty(SmartReportService.CheckHealth(logger, new AppSettings { SmartPendingSectorWarning = 0 }).Warnings);
            // The spare limit of 100 meets /dev/sdb's 100%, and the pending limit of 0 leaves that
            // as the only warning, worded in German.
            var german = SmartReportService.CheckHealth(logger, new AppSettings { Language = "de", SmartAvailableSpareWarningPercent = 100, SmartPendingSectorWarning = 0 }).Warnings;
            Assert.Equal(new[] { "SMART /dev/sdb: Verfuegbare Reserve % 100 (Grenzwert 100)." }, german);
        }

        [Fact]
        public void ADiskThatCannotBeOpenedReportsAccessDenied()
        {
            // The new folder holds only this disk, which fails to open.
            File.WriteAllText(Path.Combine(TestData.NewSmartctlDisks(), "sda.json"), TestData.DeniedDisk);
            var result = SmartReportService.CheckHealth(logger, new AppSettings());
            Assert.True(result.AccessDenied);
            Assert.Empty(result.Devices);
            Assert.Contains("Permission denied", result.LastError);
        }

        [Fact]
        public void AHardDiskSentinelStatusFileGivesTheTemperatureOfItsFirstField()
        {
            var folder = TestData.RegisterHardDiskSentinel(true);
            File.Delete(Path.Combine(folder, "HDSentinel.xml"));
            // Temperature, two other fields, health and performance.
            File.WriteAllText(Path.Combine(folder, "HDSentinel.sta"), "[Sta_Disk_0]\n" + (int)DateTime.Now.ToOADate() + "=38,0,0,87,100\n");

            // Single shows that only the Hard Disk Sentinel disk is reported, even though smartctl
            // is still on PATH.
            var device = SmartReportService.CheckHealth(logger, new AppSettings()).Devices.Single();
            Assert.Equal("Hard Disk Sentinel Health 87%", device.HealthStatus);
            Assert.Equal(38, device.TemperatureC);
        }

        [Fact]
        public void HistoryDiagnosticsAndReportAreStoredAndReadBack()
        {
            Assert.Empty(SmartReportService.ReadHistory());
            Assert.Empty(SmartReportService.ReadDiagnostics().Devices);

            var first = SmartReportService.CheckHealth(logger, new AppSettings());
            SmartReportService.CheckHealth(logger, new AppSettings());
            var history = SmartReportService.ReadHistory();
            // Two checks of two disks each give four entries, and the first is /dev/sda from the
            // first check.
            Assert.Equal(4, history.Count);
            Assert.Equal(first.Devices[0].CheckedAt, history[0].CheckedAt);
            Assert.Equal(8, history[0].PendingSectors);
            // /dev/sda is the SATA disk, so it stores no wear value.
            Assert.Null(history[0].WearPercent);
            // Each read returns a new list rather than a cached one.
            Assert.NotSame(history, SmartReportService.ReadHistory());

            var diagnostics = SmartReportService.ReadDiagnostics();
            Assert.True(diagnostics.SmartctlFound);
            Assert.EndsWith("smartctl.exe", diagnostics.SmartctlPath);
            Assert.Equal("smartctl", diagnostics.ProviderName);
            Assert.Equal(new[] { "/dev/sda", "/dev/sdb" }, diagnostics.Devices);
            Assert.Contains("smartctl", diagnostics.LastSuccess);

            // The report takes its language from the saved settings, and English is needed for the
            // "Pending sectors" text to match.
            SettingsStore.Save(new AppSettings { Language = "en" }, logger, "test");
            var report = File.ReadAllText(SmartReportService.CreateReport(logger));
            Assert.Contains("/dev/sda", report);
            Assert.Contains("/dev/sdb", report);
            Assert.Contains("Pending sectors 8", report);
        }

        [Fact]
        public void WithoutSmartctlThereIsNoDevice()
        {
            TestData.UseSmartctl(false);
            var result = SmartReportService.CheckHealth(logger, new AppSettings());
            Assert.False(result.SmartctlFound);
            Assert.Empty(result.Devices);
        }
    }
}
