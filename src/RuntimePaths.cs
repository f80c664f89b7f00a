/*
 * Works out, once per process, the folder that holds settings, history, log, reports and backups,
 * and builds every data file path from it. Root is resolved on first read: a fixed data folder
 * under the project root is used when the executable sits under that root and the folder is
 * writable, otherwise a "data" folder next to the executable. Resolving creates the root folder;
 * Ensure also creates the backup and report subfolders, which the path properties never create.
 */
using System;
using System.IO;

namespace Festplattenwarner
{
    internal static class RuntimePaths
    {
        private const string ProjectRoot = @"E:\codex\Festplattenwarner";
        /// <summary>
        /// Stays null until Root is first read, then caches the resolved folder for every later
        /// call.
        /// </summary>
        private static string root;

        public static string Root
        {
            get { return root ?? (root = ResolveRoot()); }
        }

        public static string Backups { get { return Path.Combine(Root, "backups"); } }
        public static string Reports { get { return Path.Combine(Root, "reports"); } }
        public static string SettingsJson { get { return Path.Combine(Root, "settings.json"); } }
        public static string RegistrySnapshotJson { get { return Path.Combine(Root, "registry-settings.json"); } }
        public static string HistoryJsonl { get { return Path.Combine(Root, "drive-history.jsonl"); } }
        public static string LogFile { get { return Path.Combine(Root, "Festplattenwarner.log"); } }
        public static string RuntimeStatusJson { get { return Path.Combine(Root, "runtime-status.json"); } }
        public static string LegacyPowerShellSettings { get { return Path.Combine(Root, "legacy-config.json"); } }

        public static void Ensure()
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Backups);
            Directory.CreateDirectory(Reports);
        }

        private static string ResolveRoot()
        {
            // When the executable path yields no directory, the application base directory is used
            // instead.
            var exeDir = Path.GetDirectoryName(Compat.ExePath());
            if (string.IsNullOrWhiteSpace(exeDir))
            {
                exeDir = AppDomain.CurrentDomain.BaseDirectory;
            }

            var projectLocal = TryProjectLocalDataRoot(exeDir);
            // The project folder is chosen only when the executable matched the prefix and a probe
            // write succeeds; otherwise the folder next to the executable is used.
            if (!string.IsNullOrEmpty(projectLocal) && CanUse(projectLocal))
            {
                return projectLocal;
            }

            var next = Path.Combine(exeDir, "data");
            // Unlike the probe, this creation is not wrapped in try/catch, so a failure reaches
            // whoever first reads Root.
            Directory.CreateDirectory(next);
            return next;
        }

        private static string TryProjectLocalDataRoot(string exeDir)
        {
            // Trailing separators are stripped and the match is a case-insensitive prefix, so an
            // executable in a bin subfolder below the project root also matches.
            if (!exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).StartsWith(ProjectRoot, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // The data folder is placed under the project root itself, not under the executable's
            // folder.
            return Path.Combine(ProjectRoot, "data");
        }

        /// <summary>
        /// Creates the folder, then writes and deletes a probe file; any exception along the way
        /// makes the folder count as unusable.
        /// </summary>
        private static bool CanUse(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                var test = Path.Combine(path, ".write-test");
                File.WriteAllText(test, DateTime.Now.ToString("o"));
                File.Delete(test);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
