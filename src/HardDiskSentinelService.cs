/*
 * Gathers per-disk health snapshots from Hard Disk Sentinel, trying its WMI class first and then
 * status files on disk. ReadSnapshots is the entry point. If WMI yields no devices, it builds a
 * ranked list of XML and STA candidate files and returns the devices from the first fresh file
 * that parses to at least one. The files come from the E:\HDSentinel folder, registry uninstall
 * entries and the Program Files paths, plus any XMLFile= entries in HDSentinel.ini. The source and
 * detail out-parameters tell the caller which path won, or list all candidate paths when none did.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Festplattenwarner
{
    internal static class HardDiskSentinelService
    {
        /// <summary>
        /// Maximum age in hours of a status file's last write time for IsFresh to accept it; a file
        /// written 49 hours ago is skipped.
        /// </summary>
        private const int FreshHours = 48;

        /// <summary>
        /// Pairs a status file path with its format, "XML" or "STA", which picks the reader in
        /// ReadSnapshots, and with the label returned as source.
        /// </summary>
        private sealed class StatusCandidate
        {
            public StatusCandidate(string path, string kind, string sourceName)
            {
                Path = path;
                Kind = kind;
                SourceName = sourceName;
            }

            public string Path { get; private set; }
            public string Kind { get; private set; }
            public string SourceName { get; private set; }
        }

        /// <summary>
        /// True when any candidate folder holds HDSentinel.exe, a default XML or STA status file,
        /// or an XML file named in its ini; unlike ReadSnapshots, no freshness check is made here.
        /// </summary>
        public static bool IsAvailable()
        {
            return CandidateFolders().Any(folder =>
                IsInstallFolder(folder) ||
                File.Exists(Path.Combine(folder, "HDSentinel.xml")) ||
                File.Exists(Path.Combine(folder, "HDSentinel.sta")) ||
                ConfiguredXmlFiles(folder).Any(File.Exists));
        }

        /// <summary>
        /// Registry folders are checked before the two fixed Program Files paths; the first folder
        /// containing HDSentinel.exe wins, and an empty string means none was found.
        /// </summary>
        public static string FindInstallFolder()
        {
            foreach (string folder in RegistryInstallFolders())
            {
                if (IsInstallFolder(folder))
                {
                    return folder;
                }
            }

            string[] pf32 = { "C:\\Program Files (x86)\\Hard Disk Sentinel", "C:\\Program Files\\Hard Disk Sentinel" };
            foreach (string folder in pf32)
            {
                if (IsInstallFolder(folder))
                {
                    return folder;
                }
            }

            return "";
        }

        /// <summary>
        /// Tries WMI, then each fresh XML candidate, then each fresh STA candidate, in the order
        /// BuildStatusCandidates sorted them. A candidate that throws is logged and skipped, and
        /// one that parses to zero devices falls through to the next. An empty list with a
        /// non-empty detail means candidates existed but none produced data.
        /// </summary>
        public static List<SmartDeviceSnapshot> ReadSnapshots(Logger logger, out string source, out string detail)
        {
            // Both out-parameters must be set on every path; on the early return when no
            // candidates exist they stay empty.
            source = "";
            detail = "";
            string wmiDetail;
            List<SmartDeviceSnapshot> wmi = ReadWmi(logger, out wmiDetail);
            if (wmi.Count > 0)
            {
                source = "Hard Disk Sentinel WMI";
                detail = wmiDetail;
                return wmi;
            }

            List<StatusCandidate> candidates = BuildStatusCandidates();
            if (candidates.Count == 0)
            {
                return new List<SmartDeviceSnapshot>();
            }

            // Every XML candidate is tried before any STA candidate, so an older XML file beats a
            // newer STA file as long as both are within the freshness window.
            foreach (StatusCandidate candidate in candidates.Where(c => c.Kind == "XML"))
            {
                if (!File.Exists(candidate.Path) || !IsFresh(candidate.Path))
                {
                    continue;
                }

                try
                {
                    List<SmartDeviceSnapshot> devices = ReadXml(candidate.Path);
                    if (devices.Count > 0)
                    {
                        source = candidate.SourceName;
                        detail = candidate.Path;
                        return devices;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Hard Disk Sentinel XML read failed: " + candidate.Path, ex);
                }
            }

            foreach (StatusCandidate candidate in candidates.Where(c => c.Kind == "STA"))
            {
                if (!File.Exists(candidate.Path) || !IsFresh(candidate.Path))
                {
                    continue;
                }

                try
                {
                    List<SmartDeviceSnapshot> devices = ReadSta(candidate.Path);
                    if (devices.Count > 0)
                    {
                        source = candidate.SourceName;
                        detail = candidate.Path;
                        return devices;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Hard Disk Sentinel STA read failed: " + candidate.Path, ex);
                }
            }

            // AddStatusCandidate de-duplicates only within one kind, so the same path may occur
            // under both kinds; Distinct lists it once.
            detail = string.Join("; ", candidates.Select(c => c.Path).Distinct(StringComparer.OrdinalIgnoreCase));
            return new List<SmartDeviceSnapshot>();
        }

        /// <summary>
        /// Each element whose local name starts with Physical_Disk_Information_Disk_ and that has a
        /// Hard_Disk_Summary child becomes one snapshot, matched case-insensitively. All devices
        /// get the file's last write time as check time.
        /// </summary>
        private static List<SmartDeviceSnapshot> ReadXml(string path)
        {
            XDocument doc = XDocument.Load(path);
            List<SmartDeviceSnapshot> result = new List<SmartDeviceSnapshot>();
            foreach (XElement node in doc.Descendants().Where(e => e.Name.LocalName.StartsWith(
                "Physical_Disk_Information_Disk_", StringComparison.OrdinalIgnoreCase)))
            {
                XElement summary = node.Elements().FirstOrDefault(
                    e => e.Name.LocalName.Equals("Hard_Disk_Summary", StringComparison.OrdinalIgnoreCase));
                if (summary == null)
                {
                    continue;
                }

                string model = Text(summary, "Hard_Disk_Model_ID");
                string serial = Text(summary, "Hard_Disk_Serial_Number");
                // The disk number is the first integer in the element name, e.g.
                // Physical_Disk_Information_Disk_2 gives "Disk 2"; without a number, the count of
                // disks already added is used, so a first such element becomes "Disk 0".
                string sourceId = "Disk " + (ParseFirstInt(node.Name.LocalName) ?? result.Count)
                    .ToString(CultureInfo.InvariantCulture);
                // Model and serial are joined with a space, skipping blank ones; when both are
                // blank, the element name serves as the label.
                string spec = string.Join(" ", new[] { model, serial }
                    .Where(v => !string.IsNullOrWhiteSpace(v))).Trim();
                if (spec.Length == 0)
                {
                    spec = node.Name.LocalName;
                }

                // Several fields try alternative element names in turn, taking the first with text
                // or a number; CleanPercent turns a health text like "95 %" into "95%".
                result.Add(new SmartDeviceSnapshot
                {
                    CheckedAt = File.GetLastWriteTime(path),
                    DeviceSpec = "HDS: " + spec,
                    SourceId = sourceId,
                    PhysicalDriveIndex = ParseFirstInt(sourceId),
                    Interface = FirstNonEmpty(Text(summary, "Interface"), Text(summary, "Hard_Disk_Interface"), Text(summary, "Disk_Interface")),
                    Enclosure = FirstNonEmpty(Text(summary, "Enclosure"), Text(summary, "Controller"), Text(summary, "Port"), Text(summary, "Device_Path")),
                    HealthStatus = "Hard Disk Sentinel Health " + CleanPercent(Text(summary, "Health")),
                    TemperatureC = ParseFirstInt(Text(summary, "Current_Temperature")),
                    PowerOnHours = ParsePowerOnHours(Text(summary, "Power_On_Time")),
                    PowerCycleCount = ParseFirstLong(Text(summary, "Start_Stop_Count"), Text(summary, "Power_Cycle_Count")),
                    RawHealth = "Hard Disk Sentinel XML: " + path,
                    RawAttributes = summary.ToString(SaveOptions.DisableFormatting),
                });
            }

            return result;
        }

        /// <summary>
        /// Queries the HDSentinel class in root\wmi on the local machine with a five-second
        /// timeout; each instance becomes one snapshot stamped with the current time. An unknown
        /// class or namespace only changes detail, while other failures are also logged. In both
        /// cases, devices collected before the exception are still returned.
        /// </summary>
        private static List<SmartDeviceSnapshot> ReadWmi(Logger logger, out string detail)
        {
            detail = "root\\wmi:HDSentinel";
            List<SmartDeviceSnapshot> result = new List<SmartDeviceSnapshot>();
            try
            {
                ManagementScope scope = new ManagementScope("\\\\.\\root\\wmi");
                scope.Connect();
                EnumerationOptions options = new EnumerationOptions
                {
                    ReturnImmediately = true,
                    Timeout = TimeSpan.FromSeconds(5),
                };
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM HDSentinel"), options))
                using (ManagementObjectCollection items = searcher.Get())
                {
                    foreach (ManagementObject item in items)
                    {
                        // Each ManagementObject is disposed after use, separately from the
                        // collection that yielded it.
                        using (item)
                        {
                            string model = WmiString(item, "ModelID");
                            string serial = WmiString(item, "SerialNumber");
                            string id = WmiString(item, "ID");
                            string iface = WmiString(item, "Interface");
                            string enclosure = FirstNonEmpty(
                                WmiString(item, "Enclosure"),
                                WmiString(item, "Controller"),
                                WmiString(item, "Port"),
                                WmiString(item, "DevicePath"),
                                WmiString(item, "DeviceID"));
                            string spec = string.Join(" ", new[] { model, serial }
                                .Where(v => !string.IsNullOrWhiteSpace(v))).Trim();
                            if (spec.Length == 0)
                            {
                                spec = id;
                            }

                            long? health = WmiLong(item, "Health");
                            string smart = WmiString(item, "SMART");
                            string rawDump = DumpWmiProperties(item);
                            // If ModelID, SerialNumber and ID are all blank, the label falls back
                            // to "HDSentinel WMI". Sector and CRC counts prefer the dedicated WMI
                            // properties and otherwise take the matching raw value from the SMART
                            // property text.
                            result.Add(new SmartDeviceSnapshot
                            {
                                CheckedAt = DateTime.Now,
                                DeviceSpec = "HDS: " + (spec.Length == 0 ? "HDSentinel WMI" : spec),
                                SourceId = id,
                                PhysicalDriveIndex = ParseFirstInt(id),
                                Interface = iface,
                                Enclosure = enclosure,
                                HealthStatus = health.HasValue
                                    ? string.Format("Hard Disk Sentinel Health {0}%", health.Value)
                                    : "Hard Disk Sentinel",
                                TemperatureC = WmiInt(item, "TemperatureC"),
                                PowerOnHours = WmiLong(item, "PowerOnHours", "PowerOnTime"),
                                PowerCycleCount = WmiLong(item, "StartStopCount"),
                                ReallocatedSectors = WmiLong(item, "BadSectorCount")
                                    ?? ExtractWmiSmartRaw(smart, "Reallocated Sectors Count", "Reallocation Event Count"),
                                PendingSectors = WmiLong(item, "WeakSectorCount")
                                    ?? ExtractWmiSmartRaw(smart, "Current Pending Sector Count"),
                                UncorrectableSectors = ExtractWmiSmartRaw(
                                    smart, "Off-Line Uncorrectable Sector Count", "Reported Uncorrectable Errors"),
                                CrcErrors = WmiLong(item, "CommunicationIssueCount")
                                    ?? ExtractWmiSmartRaw(smart, "Ultra ATA CRC Error Count"),
                                RawHealth = WmiString(item, "Report"),
                                RawAttributes = rawDump + Environment.NewLine + Environment.NewLine + "SMART=" + smart,
                            });
                        }
                    }
                }
            }
            catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.InvalidClass || ex.ErrorCode == ManagementStatus.InvalidNamespace)
            {
                // These two error codes count as the class being absent and are not logged.
                detail = "root\\wmi:HDSentinel nicht vorhanden";
            }
            catch (Exception ex)
            {
                detail = "root\\wmi:HDSentinel Fehler";
                logger.Error("Hard Disk Sentinel WMI read failed", ex);
            }

            return result;
        }

        /// <summary>
        /// Reads an INI-style file where each [Sta_&lt;name&gt;] header opens a device section and
        /// lines of the form &lt;digits&gt;=&lt;values&gt; hold readings. Only the last such line
        /// in a section is kept. Each section is passed to AddStaDevice when the next header
        /// appears, and the final one after the loop ends.
        /// </summary>
        private static List<SmartDeviceSnapshot> ReadSta(string path)
        {
            List<SmartDeviceSnapshot> result = new List<SmartDeviceSnapshot>();
            string section = "";
            string line = null;
            foreach (string raw in File.ReadLines(path))
            {
                string trimmed = raw.Trim();
                if (trimmed.StartsWith("[Sta_", StringComparison.OrdinalIgnoreCase) &&
                    trimmed.EndsWith("]", StringComparison.Ordinal))
                {
                    AddStaDevice(result, section, line, path);
                    // Drops the five-character "[Sta_" prefix and the closing bracket, e.g.
                    // "[Sta_Disk_0]" becomes "Disk_0".
                    section = trimmed.Substring(5, trimmed.Length - 6);
                    line = null;
                }
                else if (section.Length > 0 && Regex.IsMatch(trimmed, @"^\d+="))
                {
                    // Data lines before the first header are ignored because section is still
                    // empty.
                    line = trimmed;
                }
            }

            AddStaDevice(result, section, line, path);
            return result;
        }

        /// <summary>
        /// Turns one section's last data line into a snapshot; the key is a day number converted by
        /// FromOaDay, and readings older than seven calendar days are dropped.
        /// </summary>
        private static void AddStaDevice(List<SmartDeviceSnapshot> result, string section, string line, string path)
        {
            if (section.Length == 0 || string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            // A line with more than one '=' is rejected, as is a key that is not an integer.
            string[] keyValue = line.Split('=');
            if (keyValue.Length != 2 || !int.TryParse(keyValue[0], out int day))
            {
                return;
            }

            DateTime measured = FromOaDay(day, path);
            // Only dates are compared, so a reading exactly seven days old is kept while one from
            // eight days ago is dropped.
            if (DateTime.Now.Date - measured.Date > TimeSpan.FromDays(7))
            {
                return;
            }

            string[] fields = keyValue[1].Split(',');
            // At least five comma-separated values must be present before any is read.
            if (fields.Length < 5)
            {
                return;
            }

            // The first field is the temperature; the fifth is the performance percentage.
            int? temp = ParseIntInvariant(fields[0]);
            // A value that does not parse as a whole integer gives null, which yields the status
            // text without a percentage.
            int? health = ParseIntInvariant(fields[3]);

            // The section name serves as source id and enclosure, and with underscores turned into
            // spaces as the label; the drive index is its first integer.
            result.Add(new SmartDeviceSnapshot
            {
                CheckedAt = measured,
                DeviceSpec = "HDS: " + FriendlyDeviceName(section),
                SourceId = section,
                PhysicalDriveIndex = ParseFirstInt(section),
                Enclosure = section,
                HealthStatus = health.HasValue ? string.Format("Hard Disk Sentinel Health {0}%", health.Value) : "Hard Disk Sentinel",
                TemperatureC = temp,
                RawHealth = "Hard Disk Sentinel STA: " + path,
                RawAttributes = line,
            });
        }

        /// <summary>
        /// Lazily yields folders from HKLM uninstall entries, native and WOW6432Node, whose
        /// DisplayName contains Hard Disk Sentinel. Each match can yield two folders: its
        /// InstallLocation, and the directory of DisplayIcon. Folders are not checked for existence
        /// here.
        /// </summary>
        private static IEnumerable<string> RegistryInstallFolders()
        {
            string[] keys =
            {
                "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
            };
            foreach (string keyPath in keys)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (key == null)
                    {
                        continue;
                    }

                    foreach (string name in key.GetSubKeyNames())
                    {
                        using (RegistryKey sub = key.OpenSubKey(name))
                        {
                            string display = sub?.GetValue("DisplayName")?.ToString() ?? "";
                            if (display.IndexOf("Hard Disk Sentinel", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }

                            string location = sub?.GetValue("InstallLocation")?.ToString() ?? "";
                            if (!string.IsNullOrWhiteSpace(location))
                            {
                                yield return location.Trim();
                            }

                            // Cuts off an icon index after the first comma and surrounding quotes
                            // before taking the directory.
                            string iconPath = (sub?.GetValue("DisplayIcon")?.ToString() ?? "")
                                .Split(',')[0].Trim().Trim('"');
                            if (iconPath.Length > 0)
                            {
                                yield return Path.GetDirectoryName(iconPath) ?? "";
                            }
                        }
                    }
                }
            }
        }

        private static bool IsInstallFolder(string folder)
        {
            return !string.IsNullOrWhiteSpace(folder) && File.Exists(Path.Combine(folder.Trim(), "HDSentinel.exe"));
        }

        /// <summary>
        /// The order is fixed: E:\HDSentinel, then registry folders, then the two Program Files
        /// paths. Each call reads the registry again.
        /// </summary>
        private static List<string> CandidateFolders()
        {
            List<string> result = new List<string>();
            AddFolder(result, "E:\\HDSentinel");
            foreach (string folder in RegistryInstallFolders())
            {
                AddFolder(result, folder);
            }

            AddFolder(result, "C:\\Program Files (x86)\\Hard Disk Sentinel");
            AddFolder(result, "C:\\Program Files\\Hard Disk Sentinel");
            return result;
        }

        /// <summary>
        /// Normalizes to a full path and skips blank, unparsable or non-existent folders; a folder
        /// is added only if not already present, compared case-insensitively.
        /// </summary>
        private static void AddFolder(List<string> folders, string folder)
        {
            folder = (folder ?? "").Trim().Trim('"');
            if (folder.Length == 0)
            {
                return;
            }

            try
            {
                folder = Path.GetFullPath(folder);
            }
            catch
            {
                return;
            }

            if (!Directory.Exists(folder) && !IsInstallFolder(folder))
            {
                return;
            }

            if (!folders.Any(existing => existing.Equals(folder, StringComparison.OrdinalIgnoreCase)))
            {
                folders.Add(folder);
            }
        }

        /// <summary>
        /// Per folder, ini-listed XML files come before the default HDSentinel.xml; STA files
        /// follow in a second pass. Existing files under E:\HDSentinel sort first, then newer write
        /// times, with missing files last. The LINQ sort is stable, so ties keep insertion order.
        /// </summary>
        private static List<StatusCandidate> BuildStatusCandidates()
        {
            List<StatusCandidate> result = new List<StatusCandidate>();
            foreach (string folder in CandidateFolders())
            {
                foreach (string xml in ConfiguredXmlFiles(folder))
                {
                    AddStatusCandidate(result, xml, "XML");
                }

                AddStatusCandidate(result, Path.Combine(folder, "HDSentinel.xml"), "XML");
            }

            foreach (string folder in CandidateFolders())
            {
                AddStatusCandidate(result, Path.Combine(folder, "HDSentinel.sta"), "STA");
            }

            return result
                .OrderByDescending(c => File.Exists(c.Path) && c.Path.StartsWith("E:\\HDSentinel", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(c => File.Exists(c.Path) ? File.GetLastWriteTime(c.Path) : DateTime.MinValue)
                .ToList();
        }

        /// <summary>
        /// Paths are normalized to full paths before the duplicate check, so the first occurrence
        /// of a path within a kind keeps its place.
        /// </summary>
        private static void AddStatusCandidate(List<StatusCandidate> result, string path, string kind)
        {
            path = (path ?? "").Trim().Trim('"');
            if (path.Length == 0)
            {
                return;
            }

            try
            {
                path = Path.GetFullPath(path);
            }
            catch
            {
                return;
            }

            if (result.Any(existing => existing.Kind == kind && existing.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            result.Add(new StatusCandidate(path, kind, SourceName(kind, path)));
        }

        /// <summary>
        /// Yields every XMLFile= value from the folder's HDSentinel.ini, resolving relative values
        /// against the folder; without an ini it yields nothing.
        /// </summary>
        private static IEnumerable<string> ConfiguredXmlFiles(string folder)
        {
            string ini = Path.Combine(folder, "HDSentinel.ini");
            if (!File.Exists(ini))
            {
                yield break;
            }

            foreach (string raw in File.ReadLines(ini))
            {
                string line = raw.Trim();
                if (!line.StartsWith("XMLFile=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value = line.Substring("XMLFile=".Length).Trim().Trim('"');
                if (value.Length == 0)
                {
                    continue;
                }

                yield return Path.IsPathRooted(value) ? value : Path.Combine(folder, value);
            }
        }

        /// <summary>
        /// Paths under E:\HDSentinel get that folder in the label; folders whose name contains Hard
        /// Disk Sentinel get the plain label, and other folders appear in brackets.
        /// </summary>
        private static string SourceName(string kind, string path)
        {
            string folder = Path.GetDirectoryName(path) ?? "";
            if (path.StartsWith("E:\\HDSentinel", StringComparison.OrdinalIgnoreCase))
            {
                return "Hard Disk Sentinel " + kind + " (E:\\HDSentinel)";
            }

            if (folder.IndexOf("Hard Disk Sentinel", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Hard Disk Sentinel " + kind;
            }

            return folder.Length == 0
                ? "Hard Disk Sentinel " + kind
                : "Hard Disk Sentinel " + kind + " (" + folder + ")";
        }

        /// <summary>
        /// Compares against local time, matching the local write time returned by
        /// File.GetLastWriteTime.
        /// </summary>
        private static bool IsFresh(string path)
        {
            return DateTime.Now - File.GetLastWriteTime(path) <= TimeSpan.FromHours(FreshHours);
        }

        /// <summary>
        /// Returns the trimmed value of the first direct child with the given local name, matched
        /// case-insensitively, or an empty string.
        /// </summary>
        private static string Text(XElement root, string name)
        {
            return root.Elements().FirstOrDefault(
                e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim() ?? "";
        }

        private static string FriendlyDeviceName(string value)
        {
            // Only one pass collapses double spaces, so "A__B" becomes "A B".
            return value.Replace("_", " ").Replace("  ", " ").Trim();
        }

        /// <summary>
        /// Text without digits is kept as is, and an empty value becomes "-".
        /// </summary>
        private static string CleanPercent(string value)
        {
            int? n = ParseFirstInt(value);
            return n.HasValue ? n.Value.ToString() + "%" : (value.Length > 0 ? value : "-");
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";
        }

        /// <summary>
        /// Values above int.MaxValue are clamped to it rather than wrapped.
        /// </summary>
        private static int? ParseFirstInt(params string[] values)
        {
            long? n = ParseFirstLong(values);
            return n.HasValue ? (int?)(n.Value > int.MaxValue ? int.MaxValue : (int)n.Value) : null;
        }

        /// <summary>
        /// Returns the first integer found in the first value that contains one, e.g. "Temp: 41 C"
        /// gives 41 and "-5" gives -5; a number too long for long fails TryParse and the next value
        /// is tried.
        /// </summary>
        private static long? ParseFirstLong(params string[] values)
        {
            foreach (string value in values)
            {
                Match m = Regex.Match(value ?? "", @"-?\d+");
                if (m.Success && long.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n))
                {
                    return n;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds days times 24 to hours, with English or German unit words, e.g. "12 days, 5 hours"
        /// gives 288 + 5 = 293. Without either unit, it falls back to the first integer in the
        /// text.
        /// </summary>
        private static long? ParsePowerOnHours(string value)
        {
            Match days = Regex.Match(value ?? "", @"(\d+)\s*(day|Tag)", RegexOptions.IgnoreCase);
            Match hours = Regex.Match(value ?? "", @"(\d+)\s*(hour|Stunde)", RegexOptions.IgnoreCase);
            long total = 0;
            bool any = false;
            if (days.Success && long.TryParse(days.Groups[1].Value, out long d))
            {
                total += d * 24;
                any = true;
            }

            if (hours.Success && long.TryParse(hours.Groups[1].Value, out long h))
            {
                total += h;
                any = true;
            }

            return any ? total : ParseFirstLong(value);
        }

        /// <summary>
        /// Unlike ParseFirstInt, the whole trimmed text must be an integer, so "41C" gives null.
        /// </summary>
        private static int? ParseIntInvariant(string value)
        {
            return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? (int?)n : null;
        }

        /// <summary>
        /// Any exception while reading the property gives an empty string, so unreadable properties
        /// look blank to every caller.
        /// </summary>
        private static string WmiString(ManagementBaseObject item, string name)
        {
            try
            {
                return item.Properties[name]?.Value?.ToString()?.Trim() ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static int? WmiInt(ManagementBaseObject item, string name)
        {
            long? n = WmiLong(item, name);
            return n.HasValue ? (int?)(n.Value > int.MaxValue ? int.MaxValue : (int)n.Value) : null;
        }

        /// <summary>
        /// Tries each property name in turn and returns the first integer found in its text.
        /// </summary>
        private static long? WmiLong(ManagementBaseObject item, params string[] names)
        {
            foreach (string name in names)
            {
                long? value = ParseFirstLong(WmiString(item, name));
                if (value.HasValue)
                {
                    return value.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Lists every property as Name=value, sorted by name case-insensitively; a value that
        /// throws while formatting is left blank.
        /// </summary>
        private static string DumpWmiProperties(ManagementBaseObject item)
        {
            List<string> lines = new List<string>();
            foreach (PropertyData p in item.Properties.Cast<PropertyData>().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                string value;
                try
                {
                    value = FormatWmiValue(p.Value);
                }
                catch
                {
                    value = "";
                }

                lines.Add(p.Name + "=" + value);
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static string FormatWmiValue(object value)
        {
            if (value == null)
            {
                return "";
            }

            Array arr = value as Array;
            if (arr != null)
            {
                return string.Join(", ", arr.Cast<object>().Select(v => v?.ToString() ?? ""));
            }

            return value.ToString() ?? "";
        }

        /// <summary>
        /// Treats the SMART text as comma-separated records of seven fields, with the attribute
        /// name second and the raw value seventh. The first record whose name contains any given
        /// name decides the result, even when its raw value cannot be parsed. An incomplete
        /// trailing record is ignored.
        /// </summary>
        private static long? ExtractWmiSmartRaw(string smart, params string[] names)
        {
            if (string.IsNullOrWhiteSpace(smart))
            {
                return null;
            }

            string[] fields = smart.Split(',');
            for (int i = 0; i + 6 < fields.Length; i += 7)
            {
                string attributeName = fields[i + 1].Trim();
                if (!names.Any(name => attributeName.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    continue;
                }

                long? raw = ParseSmartRaw(fields[i + 6]);
                // The raw field is read as hexadecimal first, e.g. "000000000012" yields 18; the
                // first decimal integer is used only when that fails.
                return raw ?? ParseFirstLong(fields[i + 6]);
            }

            return null;
        }

        private static long? ParseSmartRaw(string value)
        {
            value = Regex.Replace(value ?? "", "[^0-9A-Fa-f]", "");
            // Fifteen hex digits always fit in a long, so longer values are refused instead of
            // overflowing.
            if (value.Length == 0 || value.Length > 15)
            {
                return null;
            }

            try
            {
                return Convert.ToInt64(value, 16);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the day as an OLE Automation date; if conversion throws, the file's write time, or
        /// failing that the current time, is used.
        /// </summary>
        private static DateTime FromOaDay(int day, string fallbackPath)
        {
            try
            {
                return DateTime.FromOADate(day);
            }
            catch
            {
                return File.Exists(fallbackPath) ? File.GetLastWriteTime(fallbackPath) : DateTime.Now;
            }
        }
    }
}
