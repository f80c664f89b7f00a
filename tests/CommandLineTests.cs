using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Festplattenwarner.Tests
{
    /// <summary>
    /// Runs the built program through stubs/start.sh, as the README starts it, from a copy in a
    /// temporary folder (its data folder lies beside it) with a temporary HOME and machine registry.
    /// </summary>
    public class CommandLineTests
    {
        private readonly string folder = Path.Combine(TestData.Home, "cli-" + Guid.NewGuid().ToString("N"));

        public CommandLineTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "home"));
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            foreach (var name in new[] { "Festplattenwarner.exe", "Festplattenwarner.exe.config", "libfestplattenwarner-winapi.so" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            }
            Directory.CreateDirectory(Path.Combine(folder, "wmi"));
            foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi")))
            {
                File.Copy(file, Path.Combine(folder, "wmi", Path.GetFileName(file)));
            }
        }

        private (int exitCode, string output) Run(string arguments, string language = "C.UTF-8")
        {
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(TestData.Stubs, "start.sh") + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["HOME"] = Path.Combine(folder, "home");
            info.EnvironmentVariables["LANG"] = language;
            info.EnvironmentVariables["LC_ALL"] = language;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "machine-registry");
            info.EnvironmentVariables["FESTPLATTENWARNER_STUB_STATE"] = Path.Combine(folder, "stub-state");
            info.EnvironmentVariables["FESTPLATTENWARNER_EXE"] = Path.Combine(folder, "Festplattenwarner.exe");
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                Assert.True(process.WaitForExit(120000), "the program did not end");
                return (process.ExitCode, output.Result + error.Result);
            }
        }

        private void WriteSettings(AppSettings settings)
        {
            File.WriteAllText(Path.Combine(folder, "data", "settings.json"), SimpleJson.Settings(settings));
        }

        private string Data(string name) => Path.Combine(folder, "data", name);

        [Fact]
        public void HelpIsPrintedInTheSystemLanguage()
        {
            var english = Run("--help");
            Assert.Equal(0, english.exitCode);
            Assert.Contains("Run without parameters:", english.output);
            var german = Run("/?", "de_DE.UTF-8");
            Assert.Equal(0, german.exitCode);
            Assert.Contains("Aufruf ohne Parameter:", german.output);
        }

        [Fact]
        public void CheckOnceWritesItsFilesAndExitsTwoOnlyWithAWarning()
        {
            WriteSettings(new AppSettings { Language = "en", MinFreeGB = 0, MinFreePercent = 0, StartWithWindows = false });
            var clear = Run("--check-once");
            Assert.Equal(0, clear.exitCode);
            Assert.Contains("No warning.", clear.output);
            Assert.Matches(@"\n/\s+[\d.,]+\s+[\d.,]+", clear.output);

            WriteSettings(new AppSettings { Language = "en", MinFreeGB = 0, MinFreePercent = 100, StartWithWindows = false });
            var warning = Run("--check-once");
            Assert.Equal(2, warning.exitCode);
            Assert.Contains("- /: Only", warning.output);
            Assert.Equal(2, File.ReadAllLines(Data("drive-history.jsonl")).Count(l => SimpleJson.ReadHistory(l)?.Drive == "/"));
            Assert.Contains("cli-check", string.Join(" ", Directory.GetDirectories(Data("backups"))));
            Assert.Contains("/: Only", File.ReadAllText(Data("warnings-state.json")));
            Assert.Contains("\"Drive\": \"/\"", File.ReadAllText(Path.Combine(Data("snapshots"), "partitionen.json")));
            Assert.Contains("EXHDD-2T-0001", File.ReadAllText(Path.Combine(Data("snapshots"), "smart-werte.csv")));
        }

        [Fact]
        public void CheckOnceTakesPhysicalDiskConnectionAndPortFromWmi()
        {
            WriteSettings(new AppSettings { Language = "en", MinFreeGB = 0, MinFreePercent = 0, StartWithWindows = false });
            var disks = Path.Combine(folder, "disks.json");
            File.WriteAllText(disks, @"[{ ""Volume"": ""/"", ""Model"": ""Test USB Disk"", ""SerialNumber"": ""TUSB-1"", ""Index"": 3,
                ""InterfaceType"": ""USB"", ""MediaType"": ""Removable Media"", ""PNPDeviceID"": ""USBSTOR\\DISK&VEN_TEST\\TUSB1&0"" }]");
            Environment.SetEnvironmentVariable("WMI_STUB_DISKS", disks);
            try
            {
                Assert.Equal(0, Run("--check-once").exitCode);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_STUB_DISKS", null);
            }
            var snapshot = File.ReadAllText(Path.Combine(Data("snapshots"), "partitionen.json"));
            Assert.Contains("\"PhysicalDevice\": \"Test USB Disk TUSB-1\"", snapshot);
            Assert.Contains("\"Connection\": \"USB USBSTOR\"", snapshot);
            Assert.Contains("\"Port\": \"USBSTOR TUSB1&0 TUSB-1\"", snapshot);
        }

        [Fact]
        public void SmartCheckOnceReportsTheDevicesAndExitsTwoOnlyWithASmartWarning()
        {
            WriteSettings(new AppSettings { Language = "en", SmartTemperatureWarningC = 55, StartWithWindows = false });
            var warning = Run("--smart-check-once");
            Assert.Equal(2, warning.exitCode);
            Assert.Contains("Geraete: 2", warning.output);
            Assert.Contains("smartctl gefunden: True", warning.output);
            Assert.Contains("HDS: Example SATA HDD 2TB EXHDD-2T-0001; Hard Disk Sentinel Health 87%; Temp=38; Stunden=21450", warning.output);
            Assert.Contains("WARNUNG: SMART HDS: Example NVMe SSD 1TB EXNVME-1T-0002: Temperature C 58", warning.output);

            WriteSettings(new AppSettings { Language = "en", SmartTemperatureWarningC = 60, StartWithWindows = false });
            var clear = Run("--smart-check-once");
            Assert.Equal(0, clear.exitCode);
            Assert.DoesNotContain("WARNUNG", clear.output);
        }

        [Fact]
        public void AutostartIsInstalledAndRemovedInTheUserRegistry()
        {
            WriteSettings(new AppSettings { Language = "en", StartWithWindows = false });
            var runKey = Path.Combine(folder, "home", ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");

            Assert.Equal(0, Run("--install-autostart").exitCode);
            Assert.Contains(Path.Combine(folder, "Festplattenwarner.exe"), File.ReadAllText(runKey));
            Assert.Contains("--autostart", File.ReadAllText(runKey));
            Assert.True(SimpleJson.ReadSettings(File.ReadAllText(Data("settings.json"))).StartWithWindows);

            Assert.Equal(0, Run("--remove-autostart").exitCode);
            Assert.DoesNotContain("--autostart", File.ReadAllText(runKey));
            Assert.False(SimpleJson.ReadSettings(File.ReadAllText(Data("settings.json"))).StartWithWindows);
        }
    }
}
