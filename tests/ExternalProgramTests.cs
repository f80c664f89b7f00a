using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class ExternalProgramTests : IDisposable
    {
        private readonly Logger logger = new Logger();

        public ExternalProgramTests()
        {
            TestData.NewRoot();
        }

        public void Dispose()
        {
            TestData.Register("WinDirStat", "windirstat", false);
        }

        private static string WaitForCalls(string path)
        {
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(50);
            return File.ReadAllText(path);
        }

        [Fact]
        public void TheRegisteredAnalyzerIsFoundAndStartedForADrive()
        {
            var folder = TestData.Register("WinDirStat", "windirstat");

            var probe = ExternalToolService.InspectDiskAnalyzers().Single(p => p.Name == "WinDirStat");
            Assert.True(probe.Found);
            Assert.Equal(Path.Combine(folder, "windirstat.exe"), probe.Path);
            Assert.Equal("Registry: WinDirStat", probe.Source);
            Assert.False(ExternalToolService.InspectDiskAnalyzers().Single(p => p.Name == "SpaceSniffer").Found);

            ExternalToolService.StartForDrive(ExternalToolService.FindDiskAnalyzer(), "/");
            Assert.EndsWith(" /\n", WaitForCalls(Path.Combine(folder, "windirstat.calls")));
        }

        [Fact]
        public void SmartmontoolsAreInstalledThroughWinget()
        {
            var winget = TestData.CopyStub("winget");
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", winget + ":" + path);
            try
            {
                Assert.True(SmartmontoolsInstaller.StartInstall(logger, out var message));
                Assert.Equal("winget.exe install -e --id smartmontools.smartmontools --accept-package-agreements --accept-source-agreements", message);
                Assert.Contains("install -e --id smartmontools.smartmontools", WaitForCalls(Path.Combine(winget, "winget.calls")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
