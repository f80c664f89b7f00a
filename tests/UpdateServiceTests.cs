/*
 * Tests the update check and setup download against a local update server that a shell script
 * starts once for the whole test class. The fixture starts the server with the version it should
 * serve and stops it on disposal. Each test's constructor then creates a fresh test root. The
 * first test checks the served metadata, downloads the setup into the reports folder, and expects
 * a download with a forged SHA256 to be refused with an IOException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Festplattenwarner.Tests
{
    /// <summary>
    /// Starts the update server stand-in (stubs/update-server) for the test host's HOME, so Mono
    /// trusts its certificate, and stops it afterwards.
    /// </summary>
    public sealed class UpdateServerFixture : IDisposable
    {
        public UpdateServerFixture()
        {
            // A failed start fails every test in the class, and this version argument must match
            // the LatestVersion the test expects.
            Assert.Equal(0, Script("start 2026.12.01.1"));
        }

        public void Dispose()
        {
            // The exit code is ignored, so stopping never throws during disposal.
            Script("stop");
        }

        private static int Script(string arguments)
        {
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(TestData.Stubs, "update-server", "update-server.sh") + "\" " + arguments) { UseShellExecute = false };
            // The script keeps its state under the test HOME.
            info.EnvironmentVariables["FESTPLATTENWARNER_STUB_STATE"] = Path.Combine(TestData.Home, "stub-state");
            using (var process = Process.Start(info))
            {
                // If the script is still running after 120 seconds, reading ExitCode throws
                // InvalidOperationException.
                process.WaitForExit(120000);
                return process.ExitCode;
            }
        }
    }

    public class UpdateServiceTests : IClassFixture<UpdateServerFixture>
    {
        private readonly Logger logger = new Logger();

        public UpdateServiceTests()
        {
            // xUnit builds a new instance for each test, so each test gets its own root.
            TestData.NewRoot();
        }

        [Fact]
        public async Task TheServedVersionIsNewerAndItsSetupIsDownloadedAndChecked()
        {
            var update = await UpdateService.CheckAsync(logger);
            Assert.True(update.Success, update.Message);
            Assert.True(update.UpdateAvailable);
            Assert.Equal("2026.12.01.1", update.LatestVersion);
            Assert.Equal("https://downloads.example/Festplattenwarner/downloads/FestplattenwarnerSetup.exe", update.SetupUrl);
            // 64 hex characters hold a 256-bit digest.
            Assert.Equal(64, update.SetupSha256.Length);

            var setup = await UpdateService.DownloadSetupAsync(update, logger);
            Assert.Equal(Path.Combine(RuntimePaths.Reports, "FestplattenwarnerSetup-2026.12.01.1.exe"), setup);
            Assert.Equal(update.SetupSize, new FileInfo(setup).Length);

            // Only the hash differs from the real result, so the refusal comes from the hash
            // check.
            var forged = new UpdateCheckResult(true, true, update.LatestVersion, update.SetupUrl, new string('0', 64), update.SetupSize, update.InfoUrl, "");
            var refused = await Assert.ThrowsAsync<IOException>(() => UpdateService.DownloadSetupAsync(forged, logger));
            Assert.Contains("SHA256", refused.Message);
        }

        [Fact]
        public void VersionsCompareByTheirNumbers()
        {
            // The last parts are compared as numbers: 40 > 5, although "4" sorts before "5" as
            // text.
            Assert.True(UpdateService.CompareVersions("2026.06.02.40", "2026.06.02.5") > 0);
        }
    }
}
