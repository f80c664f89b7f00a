using System;
using System.IO;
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

        private static string CreateHome()
        {
            var home = Path.Combine(Path.GetTempPath(), "fpw-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(home, "machine-registry"));
            return home;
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
