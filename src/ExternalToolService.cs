/*
 * Locates installed disk-space analyzers and a disk health tool on the local machine, and launches
 * them, optionally pointed at one drive. A static table of known analyzers drives the search. Each
 * entry's executable is looked for first in its Program Files folders, then in the install
 * locations of uninstall-registry entries whose display name or location mentions that entry.
 * FindDiskAnalyzers returns every hit, and InspectDiskAnalyzers reports one found-or-missing probe
 * per table entry. StartForDrive puts the drive root into the entry's argument template before
 * starting the process through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Festplattenwarner
{
    internal static class ExternalToolService
    {
        /// <summary>
        /// Each entry holds the name shown to the user, the executable file name, the folders to
        /// search and an argument template whose {drive} placeholder StartForDrive replaces.
        /// Relative folders are tried under both Program Files folders and rooted ones as they
        /// stand. Two entries may share a name with different executables; both are searched, and
        /// both can be reported.
        /// </summary>
        private static readonly (string Name, string Exe, string[] Dirs, string Args)[] DiskAnalyzers =
        {
            ("TreeSize Free", "TreeSizeFree.exe", new[] { @"JAM Software\TreeSize Free", @"JAM Software\TreeSize" }, "\"{drive}\""),
            ("TreeSize", "TreeSize.exe", new[] { @"JAM Software\TreeSize" }, "\"{drive}\""),
            ("WizTree", "WizTree64.exe", new[] { "WizTree" }, "\"{drive}\""),
            ("WizTree", "WizTree.exe", new[] { "WizTree" }, "\"{drive}\""),
            ("WinDirStat", "windirstat.exe", new[] { "WinDirStat" }, "\"{drive}\""),
            ("SpaceSniffer", "SpaceSniffer.exe", new[] { "SpaceSniffer" }, "\"{drive}\""),
            ("MeinPlatz", "MeinPlatz.exe", new[] { "MeinPlatz" }, "\"{drive}\""),
            ("FolderSizes", "FolderSizes.exe", new[] { @"Key Metric Software\FolderSizes", "FolderSizes" }, "\"{drive}\""),
            ("GetFoldersize", "GetFoldersize.exe", new[] { "GetFoldersize" }, "\"{drive}\""),
            ("RidNacs", "RidNacs.exe", new[] { "RidNacs" }, "\"{drive}\""),
            ("DiskSavvy", "disksavvy.exe", new[] { "Disk Savvy", "DiskSavvy" }, "\"{drive}\"")
        };

        /// <summary>
        /// Returns the alphabetically first analyzer found, since FirstOrDefault runs on the sorted
        /// list, or null when none exists on disk.
        /// </summary>
        public static ExternalToolInfo FindDiskAnalyzer()
        {
            return FindDiskAnalyzers().FirstOrDefault();
        }

        public static List<ExternalToolInfo> FindDiskAnalyzers()
        {
            var tools = new List<ExternalToolInfo>();
            // Paths are compared without case, so an executable reached through both passes, or
            // through two folders, is added only once.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in DiskAnalyzers)
            {
                foreach (var candidate in CandidateExePaths(item.Exe, item.Dirs))
                {
                    if (File.Exists(candidate) && known.Add(candidate))
                        tools.Add(new ExternalToolInfo { Name = item.Name, Path = candidate, Arguments = item.Args });
                }
            }

            // This registry pass catches installs outside the standard folders. An entry counts
            // when its display name plus install location contains the table name or the
            // executable's base name, e.g. a location ending in a folder named after the
            // executable. Only that install location is then tried.
            foreach (var app in EnumerateInstalledPrograms())
            {
                string blob = app.DisplayName + " " + app.InstallLocation;
                foreach (var item in DiskAnalyzers)
                {
                    if (blob.IndexOf(item.Name, StringComparison.OrdinalIgnoreCase) < 0 &&
                        blob.IndexOf(Path.GetFileNameWithoutExtension(item.Exe), StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    foreach (var candidate in CandidateExePaths(item.Exe, new[] { app.InstallLocation }))
                    {
                        if (File.Exists(candidate) && known.Add(candidate))
                            tools.Add(new ExternalToolInfo { Name = item.Name, Path = candidate, Arguments = item.Args });
                    }
                }
            }

            // Grouping keeps one tool per name and path pair. OrderBy is stable, so entries with
            // equal names keep table order, and that is the order FindDiskAnalyzer picks from.
            return tools.GroupBy(t => t.Name + "|" + t.Path, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Builds one diagnostic probe per table entry, whether found or not, taking the first
        /// existing executable for each. Found entries are listed first, then all entries by name.
        /// </summary>
        public static List<ExternalToolProbe> InspectDiskAnalyzers()
        {
            var probes = new List<ExternalToolProbe>();
            // Materialized once, because the registry list is scanned again for every entry that
            // the folder search misses.
            var apps = EnumerateInstalledPrograms().ToList();
            // All probes of one call share this single timestamp.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);

            foreach (var item in DiskAnalyzers)
            {
                // Source keeps this default only when nothing is found; a hit overwrites it with
                // the place the executable came from.
                var probe = new ExternalToolProbe
                {
                    Name = item.Name,
                    Executable = item.Exe,
                    Arguments = item.Args,
                    Source = "Program Files / Registry",
                    LastTest = now
                };

                foreach (var candidate in CandidateExePaths(item.Exe, item.Dirs))
                {
                    if (!File.Exists(candidate)) continue;
                    probe.Found = true;
                    probe.Path = candidate;
                    probe.Source = "Program Files";
                    break;
                }

                // The registry is consulted only when the folder search failed, using the same
                // name-or-base-name test as FindDiskAnalyzers.
                if (!probe.Found)
                {
                    foreach (var app in apps)
                    {
                        string blob = app.DisplayName + " " + app.InstallLocation;
                        if (blob.IndexOf(item.Name, StringComparison.OrdinalIgnoreCase) < 0 &&
                            blob.IndexOf(Path.GetFileNameWithoutExtension(item.Exe), StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        foreach (var candidate in CandidateExePaths(item.Exe, new[] { app.InstallLocation }))
                        {
                            if (!File.Exists(candidate)) continue;
                            probe.Found = true;
                            probe.Path = candidate;
                            probe.Source = "Registry: " + app.DisplayName;
                            break;
                        }
                        if (probe.Found) break;
                    }
                }

                probes.Add(probe);
            }

            // Entries with the same name but different executables have different keys and stay
            // separate probes.
            return probes.GroupBy(p => p.Name + "|" + p.Executable, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderByDescending(p => p.Found)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Tries the fixed paths first, then uninstall entries whose display name (not install
        /// location) mentions the tool. Returns the first existing executable with empty arguments,
        /// or null when there is none.
        /// </summary>
        public static ExternalToolInfo FindHardDiskSentinel()
        {
            foreach (string path in new[]
            {
                @"C:\Program Files\Hard Disk Sentinel\HDSentinel.exe",
                @"C:\Program Files (x86)\Hard Disk Sentinel\HDSentinel.exe",
                @"E:\HDSentinel\HDSentinel.exe"
            })
            {
                if (File.Exists(path))
                    return new ExternalToolInfo { Name = "Hard Disk Sentinel", Path = path, Arguments = "" };
            }

            foreach (var app in EnumerateInstalledPrograms())
            {
                if (app.DisplayName.IndexOf("Hard Disk Sentinel", StringComparison.OrdinalIgnoreCase) < 0 &&
                    app.DisplayName.IndexOf("HDSentinel", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                foreach (var candidate in CandidateExePaths("HDSentinel.exe", new[] { app.InstallLocation }))
                {
                    if (File.Exists(candidate))
                        return new ExternalToolInfo { Name = "Hard Disk Sentinel", Path = candidate, Arguments = "" };
                }
            }

            return null;
        }

        public static void StartForDrive(ExternalToolInfo tool, string drive)
        {
            // A missing tool, blank path or vanished executable makes the call return without
            // doing anything.
            if (tool == null || string.IsNullOrWhiteSpace(tool.Path) || !File.Exists(tool.Path)) return;
            // The match evaluator is used instead of a replacement string so that characters in
            // the drive root are never read as substitution tokens. The placeholder stands in
            // quotes, so a trailing backslash is doubled: a single one would escape the quote.
            string args = Regex.Replace(tool.Arguments ?? "", @"\{drive\}", _ => Regex.Replace(DriveRoot(drive), @"\\+$", m => m.Value + m.Value), RegexOptions.IgnoreCase);
            // Worked example: for drive "D:" and the quoted template, DriveRoot yields D: plus one
            // backslash, which is then doubled, so the tool receives the quoted root with two
            // backslashes before the closing quote. The process starts through the shell, with the
            // executable's own folder as working directory.
            var psi = new ProcessStartInfo(tool.Path, args)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(tool.Path) ?? ""
            };
            Process.Start(psi);
        }

        /// <summary>
        /// Starts the tool with no arguments, under the same existence check and working-directory
        /// rule as StartForDrive.
        /// </summary>
        public static void StartPlain(ExternalToolInfo tool)
        {
            if (tool == null || string.IsNullOrWhiteSpace(tool.Path) || !File.Exists(tool.Path)) return;
            var psi = new ProcessStartInfo(tool.Path)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(tool.Path) ?? ""
            };
            Process.Start(psi);
        }

        /// <summary>
        /// Lazily turns each non-blank directory into full executable paths. A rooted directory
        /// yields a single path; a relative one yields one path under each Program Files folder, so
        /// a relative folder gives two candidates. Blank directories, such as a registry entry with
        /// no install location, yield nothing.
        /// </summary>
        private static IEnumerable<string> CandidateExePaths(string exe, IEnumerable<string> directories)
        {
            foreach (var dir in directories.Where(d => !string.IsNullOrWhiteSpace(d)))
            {
                if (Path.IsPathRooted(dir))
                {
                    yield return Path.Combine(dir, exe);
                    continue;
                }

                // When both special folders resolve to the same directory, the same path comes out
                // twice; callers either drop the repeat or stop at the first hit.
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), dir, exe);
                yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), dir, exe);
            }
        }

        /// <summary>
        /// Yields the display name and install location of every uninstall entry with a non-empty
        /// display name, across the machine and user hives and both registry views. A missing
        /// InstallLocation becomes an empty string, and one program may appear more than once.
        /// </summary>
        private static IEnumerable<(string DisplayName, string InstallLocation)> EnumerateInstalledPrograms()
        {
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                foreach (var path in new[]
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                })
                {
                    // A hive lacking one of these paths is skipped. Each opened key is disposed
                    // when its step ends, and nothing is read until the caller enumerates.
                    using (var key = root.OpenSubKey(path))
                    {
                        if (key == null) continue;
                        foreach (var sub in key.GetSubKeyNames())
                        {
                            using (var app = key.OpenSubKey(sub))
                            {
                                string name = app?.GetValue("DisplayName")?.ToString() ?? "";
                                if (name.Length == 0) continue;
                                yield return (name, app?.GetValue("InstallLocation")?.ToString() ?? "");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a bare drive spec into a root: " e: " is trimmed to e: and gets a trailing
        /// backslash. D: with a backslash, or any longer path, is returned unchanged, and null
        /// becomes empty.
        /// </summary>
        private static string DriveRoot(string drive)
        {
            drive = (drive ?? "").Trim();
            if (drive.Length == 2 && drive[1] == ':') return drive + "\\";
            return drive;
        }
    }
}
