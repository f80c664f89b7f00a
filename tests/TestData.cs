using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Festplattenwarner.Tests
{
    /// <summary>
    /// Gives each test a fresh data folder (RuntimePaths.Root) and the whole run a temporary HOME,
    /// so the emulated registry and the trash are the test's own.
    /// </summary>
    internal static class TestData
    {
        public static readonly string Home = CreateHome();

        /// <summary>
        /// test.runsettings starts the test host with HOME under /tmp/festplattenwarner-tests; it is
        /// emptied once per run.
        /// </summary>
        private static string CreateHome()
        {
            var home = Environment.GetEnvironmentVariable("HOME");
            if (!home.StartsWith("/tmp/festplattenwarner-tests/")) throw new InvalidOperationException("Run the tests with tests/test.runsettings");
            var parent = Path.GetDirectoryName(home);
            if (Directory.Exists(parent)) Directory.Delete(parent, true);
            Directory.CreateDirectory(home);
            return home;
        }

        /// <summary>
        /// The repository's stubs folder, found upwards from the test assembly.
        /// </summary>
        public static string Stubs
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return Path.Combine(dir, "stubs");
            }
        }

        /// <summary>
        /// Puts a fresh copy of the Hard Disk Sentinel stand-in in a temporary folder and registers
        /// it through an uninstall entry in the emulated HKLM; false removes the entry.
        /// </summary>
        public static string RegisterHardDiskSentinel(bool register)
        {
            return Register("Hard Disk Sentinel", "hdsentinel", register);
        }

        /// <summary>
        /// Registers a copy of a stand-in program folder of stubs/ under the display name, as an
        /// installer would; file times are set to now.
        /// </summary>
        public static string Register(string displayName, string stubFolder, bool register = true)
        {
            var key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + displayName;
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            if (!register) return null;
            var folder = CopyStub(stubFolder);
            using (var entry = Registry.LocalMachine.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", displayName);
                entry.SetValue("InstallLocation", folder);
            }
            return folder;
        }

        public static string CopyStub(string stubFolder)
        {
            var folder = Path.Combine(Home, stubFolder + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(Path.Combine(Stubs, stubFolder)))
            {
                var target = Path.Combine(folder, Path.GetFileName(file));
                File.Copy(file, target);
                File.SetLastWriteTime(target, DateTime.Now);
            }
            return folder;
        }

        /// <summary>
        /// PATH with the smartctl stand-in's folder in front, or without it.
        /// </summary>
        public static void UseSmartctl(bool available)
        {
            var folder = Path.Combine(Stubs, "smartctl");
            var path = string.Join(":", (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Where(p => p != folder));
            Environment.SetEnvironmentVariable("PATH", available ? folder + ":" + path : path);
        }

        /// <summary>
        /// Points the smartctl stand-in at a new empty folder for the caller's disk files; the
        /// test's Dispose points it back at its own disks.
        /// </summary>
        public const string DeniedDisk = "{\"type\":\"sat\",\"protocol\":\"ATA\",\"open_error\":\"Permission denied\"}";

        public static string NewSmartctlDisks()
        {
            var disks = Path.Combine(Home, "disks-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(disks);
            Environment.SetEnvironmentVariable("SMARTCTL_STUB_DISKS", disks);
            return disks;
        }

        /// <summary>
        /// Mounts (as root) the image file at the point, or without one bind-mounts the new folder
        /// onto itself, so the scan lists it as a drive beside "/", on which per-drive settings do
        /// not stick. Mono splits the arguments as a shell does, so a backslash stays only quoted.
        /// </summary>
        public static void Mount(string point, string image = null)
        {
            Directory.CreateDirectory(point);
            Run("mount", (image == null ? "--bind '" + point : "-o loop '" + image) + "' '" + point + "'");
        }

        public static void Unmount(string point) => Run("umount", "'" + point + "'");

        public static void Run(string program, string arguments)
        {
            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(30000), program + " did not end");
                Assert.Equal(0, process.ExitCode);
            }
        }

        public static string NewRoot()
        {
            var root = Path.Combine(Home, "data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            typeof(RuntimePaths).GetField("root", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, root);
            return root;
        }
    }
}
