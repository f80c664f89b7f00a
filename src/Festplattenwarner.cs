/*
 * Measures free space on every ready drive, classifies each drive and checks it against the
 * configured thresholds. DiskScanner drives the work: it lists drives, asks DriveClassifier
 * whether a drive is mapped, special or cloud-backed, and builds a WMI map from drive letters to
 * physical disks. It then applies user overrides and external-drive profiles from AppSettings and
 * returns a ScanResult of PartitionRecords plus warning texts. If recycle-bin cleanup is enabled
 * and any bin on a warning drive is emptied, the scan runs a second time. DriveAccessBlinker
 * issues timed bursts of small file reads on one drive, and Compat holds clamping and
 * process-identity helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Management;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace Festplattenwarner {
/// <summary>
/// Holds byte, file, directory and entry counts plus a Limited flag, all as plain settable
/// properties.
/// </summary>
internal sealed class CloudCacheMeasure
{
    public long Bytes { get; set; }
    public long Files { get; set; }
    public long Directories { get; set; }
    public long Entries { get; set; }
    public bool Limited { get; set; }
}

/// <summary>
/// Small helpers used instead of framework equivalents.
/// </summary>
internal static class Compat
{
    /// <summary>
    /// The min test runs first, so an inverted range still gives a result: Clamp(5, 10, 3) returns
    /// 10 and Clamp(12, 10, 3) returns 3. Both overloads behave the same way.
    /// </summary>
    public static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        return value > max ? max : value;
    }

    public static double Clamp(double value, double min, double max)
    {
        if (value < min) return min;
        return value > max ? max : value;
    }

    /// <summary>
    /// Prefers the WinForms executable path and falls back to the process main module when that
    /// call throws.
    /// </summary>
    public static string ExePath()
    {
        try
        {
            return Application.ExecutablePath;
        }
        catch
        {
            // MainModule can be null, in which case the result is the empty string rather than
            // null.
            return Process.GetCurrentProcess().MainModule?.FileName ?? "";
        }
    }

    public static int ProcessId()
    {
        return Process.GetCurrentProcess().Id;
    }
}

/// <summary>
/// Produces ScanResults for all ready drives and owns the optional recycle-bin cleanup and the
/// logging for that cleanup.
/// </summary>
internal sealed class DiskScanner
{
    private readonly Logger logger;

    public DiskScanner(Logger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// When cleanup is on and at least one bin is emptied, progress is reported twice per drive,
    /// once for each scan pass. Recycle bins are touched only on drives already flagged as
    /// warnings.
    /// </summary>
    public ScanResult Scan(AppSettings settings, Action<string, int, int>? progress = null)
    {
        // Normalizes the settings before any threshold or override is read, so both scan passes
        // see the same values.
        settings.Normalize();
        ScanResult result = ScanWithoutCleanup(settings, progress);

        // Materialized as a list so the recycle-bin loop below iterates a snapshot while the
        // result can be replaced later.
        var warningDrives = result.Records.Where(r => r.IsWarning).ToList();
        if (settings.AutoEmptyRecycleBinOnLowSpace && warningDrives.Count > 0)
        {
            bool cleaned = false;
            foreach (var record in warningDrives.Where(r => r.RecycleBinBytes > 0))
            {
                // Takes the drive root with a trailing backslash, for example "D:\".
                bool emptied = RecycleBinService.Empty(record.Drive + "\\");
                if (emptied)
                {
                    logger.Warn($"recycle bin emptied drive={record.Drive} bytes={record.RecycleBinBytes}");
                    cleaned = true;
                }
                else
                {
                    logger.Warn("recycle bin empty failed drive=" + record.Drive);
                }
            }

            // Rescans only after a successful empty, so the returned records, warnings and recycle
            // totals reflect the space just freed. The rescan does not attempt cleanup again, so
            // there is no loop.
            if (cleaned)
            {
                result = ScanWithoutCleanup(settings, progress);
                result.RecycleBinWasEmptied = true;
            }
        }

        logger.Info($"scan completed warnings={result.Warnings.Count} recycleBytes={result.TotalRecycleBinBytes}");
        return result;
    }

    /// <summary>
    /// Builds one PartitionRecord per ready drive in name order. Classification runs first, then
    /// physical mapping, cloud detection and the connection override, which is applied last so the
    /// user's choice wins. Exclusion flags, thresholds, the warning decision and the message
    /// follow.
    /// </summary>
    private static ScanResult ScanWithoutCleanup(AppSettings settings, Action<string, int, int>? progress)
    {
        // CheckedAt uses local time.
        ScanResult result = new ScanResult { CheckedAt = DateTime.Now };
        // Built once per pass. Keys are WMI logical-disk ids such as "C:", which match the
        // backslash-trimmed letters used below.
        var physicalMap = BuildPhysicalDriveMap();
        // Drives that are not ready are skipped entirely and never appear in Records.
        var drives = DriveInfo.GetDrives()
            .Where(d => d.IsReady)
            .OrderBy(d => d.Name)
            .ToList();

        for (int i = 0; i < drives.Count; i++)
        {
            var drive = drives[i];
            // Turns "C:\" into "C:", the key form used for settings, the physical map and the
            // messages.
            string letter = drive.Name.TrimEnd('\\');
            progress?.Invoke(letter, i + 1, drives.Count);
            var sw = Stopwatch.StartNew();

            (long recycleBytes, long recycleItems) = RecycleBinService.Query(drive.Name);
            string typeOverride = settings.GetDriveTypeOverride(letter);
            // A "Local" override forces an empty exclusion kind, so the drive counts as a normal
            // disk even if the classifier would exclude it. Any other non-empty override, such as
            // "Mapped", is used as the kind directly. With no override, the classifier decides.
            string exclusionKind = typeOverride.Equals("Local", StringComparison.OrdinalIgnoreCase)
                ? ""
                : typeOverride.Length > 0 ? typeOverride : DriveClassifier.ExclusionKind(drive);
            string cloudProvider = DriveClassifier.CloudProvider(drive);
            // When an exclusion kind exists, it is shown in place of the file system format, so a
            // CD drive reports "CD/DVD" rather than its format.
            PartitionRecord record = new PartitionRecord
            {
                Drive = letter,
                VolumeLabel = SafeGet(() => drive.VolumeLabel),
                FileSystem = string.IsNullOrWhiteSpace(exclusionKind) ? SafeGet(() => drive.DriveFormat) : exclusionKind,
                TotalBytes = drive.TotalSize,
                FreeBytes = drive.AvailableFreeSpace,
                RecycleBinBytes = recycleBytes,
                RecycleBinItems = recycleItems,
                IsMappedNetwork = exclusionKind.Equals("Mapped", StringComparison.OrdinalIgnoreCase),
                ExclusionKind = exclusionKind
            };
            // The external identity key is computed only for drives with a WMI physical match. A
            // cloud or override step below may clear it again.
            if (physicalMap.TryGetValue(record.Drive, out var physical))
            {
                record.PhysicalDevice = physical.Label;
                record.PhysicalDriveIndex = physical.Index;
                record.PhysicalConnection = physical.Connection;
                record.PhysicalInterface = physical.InterfaceText;
                record.PhysicalPort = physical.PortHint;
                record.ExternalIdentityKey = AppSettings.ExternalIdentityKey(record);
            }
            ApplyCloudConnection(record, cloudProvider);
            ApplyConnectionOverride(record, settings.GetDriveConnectionOverride(record.Drive));
            // Must come after both connection steps, because those steps can set or clear
            // IsCloudDrive.
            record.IsCloudExcludedFromCalculations = settings.ExcludeCloudDrivesFromCalculations && record.IsCloudDrive;

            record.IsIgnored = settings.IsDriveIgnored(record.Drive);

            // Profiles are looked up only for drives the record treats as external physical, so
            // cloud drives with a cleared identity key do not pick up a profile.
            ExternalDriveProfile? externalProfile = record.IsExternalPhysical ? settings.GetExternalProfile(record) : null;
            if (externalProfile != null && !string.IsNullOrWhiteSpace(externalProfile.DisplayName))
            {
                record.CustomDisplayLabel = externalProfile.DisplayName;
            }

            DriveThreshold threshold = settings.GetThreshold(record.Drive);
            // A per-drive custom threshold wins. The profile's threshold applies only when the
            // drive has no custom entry of its own.
            if (externalProfile != null && externalProfile.CustomSpaceThreshold && !threshold.IsCustom)
            {
                threshold = new DriveThreshold(record.Drive, externalProfile.MinFreeGB, externalProfile.MinFreePercent, true);
            }
            // The drive warns if either limit is broken. Example: a 500 GB volume with 20 GB free
            // is at 4%, so with a threshold of 10 GB / 5% the percentage test triggers the
            // warning.
            record.IsWarning = !record.IsExcludedFromCalculations && (record.FreeGB < threshold.MinFreeGB || record.FreePercent < threshold.MinFreePercent);
            if (record.IsWarning)
            {
                // Any Language value other than exactly "de" gives English text.
                record.Message = settings.Language == "de"
                    ? $"Nur {record.FreeGB:N1} GB frei ({record.FreePercent:N1}%), Schwelle {threshold.MinFreeGB:N1} GB / {threshold.MinFreePercent:N1}%"
                    : $"Only {record.FreeGB:N1} GB free ({record.FreePercent:N1}%), threshold {threshold.MinFreeGB:N1} GB / {threshold.MinFreePercent:N1}%";
                result.Warnings.Add(record.Drive + ": " + record.Message);
            }
            else if (record.IsMappedNetwork)
            {
                // Only the first matching branch sets a message: a warning first, then mapped,
                // special, ignored, and finally cloud-excluded.
                record.Message = settings.Language == "de" ? "Gemapptes Laufwerk; grau dargestellt und nicht in Summen, Warnungen oder Prognosen beruecksichtigt." : "Mapped drive; shown in gray and excluded from totals, warnings and forecasts.";
            }
            else if (record.IsSpecialExcluded)
            {
                record.Message = settings.Language == "de"
                    ? record.ExclusionKind + "-Laufwerk; grau dargestellt und nicht in Summen, Warnungen oder Prognosen beruecksichtigt."
                    : record.ExclusionKind + " drive; shown in gray and excluded from totals, warnings and forecasts.";
            }
            else if (record.IsIgnored)
            {
                record.Message = settings.Language == "de" ? "Ignoriertes Laufwerk; nicht in Summen, Warnungen oder Prognosen beruecksichtigt." : "Ignored drive; excluded from totals, warnings and forecasts.";
            }
            else if (record.IsCloudExcludedFromCalculations)
            {
                record.Message = settings.Language == "de" ? "Cloud-Laufwerk; grau dargestellt und nicht in Summen, Warnungen oder Prognosen beruecksichtigt." : "Cloud drive; shown in gray and excluded from totals, warnings and forecasts.";
            }

            // Recycle bin bytes of excluded drives are left out of the total, matching how
            // excluded drives are kept out of the other sums.
            if (!record.IsExcludedFromCalculations)
            {
                result.TotalRecycleBinBytes += record.RecycleBinBytes;
            }

            sw.Stop();
            // The timing covers the recycle-bin query, classification and settings lookups for
            // this drive only. The WMI map is built once per pass and is not included.
            record.ScanDurationMs = sw.ElapsedMilliseconds;
            result.Records.Add(record);
        }

        return result;
    }

    /// <summary>
    /// Marks the record as a cloud drive and replaces any physical data. The index and external
    /// identity key are cleared so the drive is not treated as a physical disk.
    /// </summary>
    private static void ApplyCloudConnection(PartitionRecord record, string cloudProvider)
    {
        cloudProvider = (cloudProvider ?? "").Trim();
        if (cloudProvider.Length == 0) return;

        record.PhysicalConnection = "Cloud";
        record.PhysicalInterface = "Cloud";
        record.IsCloudDrive = true;
        // The generic "Cloud" result leaves the port empty. A named provider such as "OneDrive"
        // becomes both the port text and, when no device name is set yet, the device name.
        record.PhysicalPort = cloudProvider.Equals("Cloud", StringComparison.OrdinalIgnoreCase)
            ? ""
            : cloudProvider;
        if (string.IsNullOrWhiteSpace(record.PhysicalDevice))
        {
            record.PhysicalDevice = cloudProvider;
        }
        record.PhysicalDriveIndex = null;
        record.ExternalIdentityKey = "";
    }

    /// <summary>
    /// Empty or whitespace overrides change nothing. Any other value replaces both the connection
    /// and the interface text.
    /// </summary>
    private static void ApplyConnectionOverride(PartitionRecord record, string connection)
    {
        connection = (connection ?? "").Trim();
        if (connection.Length == 0) return;
        record.PhysicalConnection = connection;
        record.PhysicalInterface = connection;
        // "Cloud" behaves like ApplyCloudConnection, except the device falls back to the literal
        // "Cloud".
        if (connection.Equals("Cloud", StringComparison.OrdinalIgnoreCase))
        {
            record.IsCloudDrive = true;
            if (string.IsNullOrWhiteSpace(record.PhysicalDevice))
            {
                record.PhysicalDevice = "Cloud";
            }
            record.PhysicalDriveIndex = null;
            record.ExternalIdentityKey = "";
        }
        else if (connection.Equals("Internal", StringComparison.OrdinalIgnoreCase) ||
                 connection.Equals("SATA", StringComparison.OrdinalIgnoreCase) ||
                 connection.Equals("NVMe", StringComparison.OrdinalIgnoreCase) ||
                 connection.Equals("IDE", StringComparison.OrdinalIgnoreCase) ||
                 connection.Equals("SCSI", StringComparison.OrdinalIgnoreCase) ||
                 connection.Equals("SAS", StringComparison.OrdinalIgnoreCase))
        {
            // The internal bus names clear the cloud flag. Other values, for example "External",
            // keep whatever cloud flag the record already has.
            record.IsCloudDrive = false;
        }
    }

    /// <summary>
    /// Any exception from the getter becomes "", so an unreadable label or format does not abort
    /// the scan.
    /// </summary>
    private static string SafeGet(Func<string> getter)
    {
        try { return getter(); } catch { return ""; }
    }

    /// <summary>
    /// Walks the WMI associations logical disk, then partition, then disk drive, and keeps the
    /// first disk found for each drive letter. Any exception ends the walk, and the map is returned
    /// with whatever was collected up to that point.
    /// </summary>
    private static Dictionary<string, PhysicalDriveInfo> BuildPhysicalDriveMap()
    {
        // Case-insensitive so that "c:" and "C:" hit the same entry.
        var result = new Dictionary<string, PhysicalDriveInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var logical = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_LogicalDisk");
            using var logicalDisks = logical.Get();
            foreach (ManagementObject logicalDisk in logicalDisks)
            {
                // Each ManagementObject is disposed as soon as its iteration ends, which releases
                // the underlying COM objects inside the nested loops.
                using (logicalDisk)
                {
                    string deviceId = logicalDisk["DeviceID"]?.ToString() ?? "";
                    if (deviceId.Length == 0) continue;
                    using var partitions = logicalDisk.GetRelated("Win32_DiskPartition");
                    foreach (ManagementObject partition in partitions)
                    {
                        using (partition)
                        {
                            using var drives = partition.GetRelated("Win32_DiskDrive");
                            foreach (ManagementObject drive in drives)
                            {
                                using (drive)
                                {
                                    string model = drive["Model"]?.ToString()?.Trim() ?? "";
                                    string serial = drive["SerialNumber"]?.ToString()?.Trim() ?? "";
                                    string deviceDrive = drive["DeviceID"]?.ToString()?.Trim() ?? "";
                                    string interfaceType = drive["InterfaceType"]?.ToString()?.Trim() ?? "";
                                    string mediaType = drive["MediaType"]?.ToString()?.Trim() ?? "";
                                    string pnpDeviceId = drive["PNPDeviceID"]?.ToString()?.Trim() ?? "";
                                    // Uses the first available source: the Index property, then a
                                    // "\\.\PHYSICALDRIVE2" style device id giving 2, then a
                                    // partition id like "Disk #1, Partition #0" giving 1.
                                    int? index = ParseNullableInt(drive["Index"]?.ToString())
                                        ?? ParsePhysicalDriveIndex(deviceDrive)
                                        ?? ParsePartitionDiskIndex(partition["DeviceID"]?.ToString() ?? "");
                                    // Model and serial are joined with a space, skipping blanks.
                                    // The device id is used only when both are empty.
                                    string label = string.Join(" ", new[] { model, serial }.Where(v => !string.IsNullOrWhiteSpace(v))).Trim();
                                    if (label.Length == 0) label = deviceDrive;
                                    // A drive with no usable label is skipped. A letter spanning
                                    // several disks keeps only the first one found.
                                    if (label.Length > 0 && !result.ContainsKey(deviceId))
                                    {
                                        result[deviceId] = new PhysicalDriveInfo(
                                            label,
                                            index,
                                            ClassifyConnection(interfaceType, mediaType, pnpDeviceId, model),
                                            BuildInterfaceText(interfaceType, mediaType, pnpDeviceId),
                                            BuildPortHint(pnpDeviceId, serial, deviceDrive),
                                            mediaType,
                                            pnpDeviceId,
                                            deviceDrive);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch
        {
        }
        return result;
    }

    /// <summary>
    /// USB markers are checked first and across all fields. So an interface "SCSI" combined with a
    /// "USBSTOR\..." PNP id gives "External", not "Internal".
    /// </summary>
    private static string ClassifyConnection(string interfaceType, string mediaType, string pnpDeviceId, string model)
    {
        string haystack = string.Join(" ", new[] { interfaceType, mediaType, pnpDeviceId, model });
        if (ContainsAny(haystack, "USB", "USBSTOR", "UASP", "External"))
        {
            return "External";
        }
        // Bus names are matched only in the interface type, so a model string that happens to
        // contain "PCI" does not make a drive internal.
        if (ContainsAny(interfaceType, "IDE", "SCSI", "SATA", "NVME", "NVMe", "PCI"))
        {
            return "Internal";
        }
        // Catches media types containing "Fixed" when the interface type says nothing useful.
        if (ContainsAny(mediaType, "Fixed"))
        {
            return "Internal";
        }
        return "Unknown";
    }

    /// <summary>
    /// Example: interface "USB" with a PNP id containing "USBSTOR" gives "USB USBSTOR". Duplicates,
    /// ignoring case, are dropped by AddPart.
    /// </summary>
    private static string BuildInterfaceText(string interfaceType, string mediaType, string pnpDeviceId)
    {
        var parts = new List<string>();
        AddPart(parts, interfaceType);
        if (mediaType.IndexOf("External", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            AddPart(parts, "External");
        }
        if (pnpDeviceId.IndexOf("USBSTOR", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            AddPart(parts, "USBSTOR");
        }
        if (pnpDeviceId.IndexOf("NVME", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            AddPart(parts, "NVMe");
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Builds a short text to tell devices apart. It combines the bus marker, a shortened last
    /// segment of the PNP id and a shortened serial, and falls back to the raw device id only when
    /// all of these are empty.
    /// </summary>
    private static string BuildPortHint(string pnpDeviceId, string serial, string deviceId)
    {
        var parts = new List<string>();
        if (pnpDeviceId.IndexOf("USBSTOR", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            AddPart(parts, "USBSTOR");
        }
        else if (pnpDeviceId.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            AddPart(parts, "USB");
        }
        if (pnpDeviceId.IndexOf("NVME", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            AddPart(parts, "NVMe");
        }
        // Example: "USBSTOR\DISK&VEN_X\ABC123" yields the tail "ABC123", so the hint becomes
        // "USBSTOR ABC123" plus the serial token if one exists.
        string pnpTail = PnpTail(pnpDeviceId);
        if (pnpTail.Length > 0)
        {
            AddPart(parts, ShortToken(pnpTail));
        }
        if (!string.IsNullOrWhiteSpace(serial))
        {
            AddPart(parts, ShortToken(serial));
        }
        // Reached only when the PNP id is empty or has no markers and the serial is blank.
        if (parts.Count == 0)
        {
            AddPart(parts, deviceId);
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Returns the text after the last backslash, ignoring empty segments. Null, empty or
    /// separator-only input gives "".
    /// </summary>
    private static string PnpTail(string value)
    {
        value = (value ?? "").Trim();
        var segments = value.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        return segments.Length == 0 ? "" : segments[segments.Length - 1].Trim();
    }

    /// <summary>
    /// Removes all whitespace and trims '&amp;', '\', '/' and '#' from both ends before measuring
    /// the length.
    /// </summary>
    private static string ShortToken(string value)
    {
        value = Regex.Replace((value ?? "").Trim(), @"\s+", "");
        value = value.Trim('&', '\\', '/', '#');
        // Strings longer than 18 characters become 8 leading, "..." and 6 trailing characters, for
        // 17 in total. Example: "ABCDEFGHIJKLMNOPQRST" becomes "ABCDEFGH...OPQRST".
        return value.Length <= 18 ? value : value.Substring(0, 8) + "..." + value.Substring(value.Length - 6);
    }

    /// <summary>
    /// Trims the value and skips empty strings and case-insensitive duplicates, so the joined
    /// output never repeats a token.
    /// </summary>
    private static void AddPart(List<string> parts, string value)
    {
        value = (value ?? "").Trim();
        if (value.Length > 0 && !parts.Any(p => p.Equals(value, StringComparison.OrdinalIgnoreCase)))
        {
            parts.Add(value);
        }
    }

    /// <summary>
    /// Case-insensitive substring search. The value must not be null, and every caller here passes
    /// strings already defaulted to "".
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        return needles.Any(needle => value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Immutable snapshot of one WMI disk drive as matched to a drive letter.
    /// </summary>
    private sealed class PhysicalDriveInfo
    {
        public PhysicalDriveInfo(string label, int? index, string connection, string interfaceText, string portHint, string mediaType, string pnpDeviceId, string deviceId)
        {
            Label = label;
            Index = index;
            Connection = connection;
            InterfaceText = interfaceText;
            PortHint = portHint;
            MediaType = mediaType;
            PnpDeviceId = pnpDeviceId;
            DeviceId = deviceId;
        }

        public string Label { get; }
        public int? Index { get; }
        public string Connection { get; }
        public string InterfaceText { get; }
        public string PortHint { get; }
        public string MediaType { get; }
        public string PnpDeviceId { get; }
        public string DeviceId { get; }
    }

    /// <summary>
    /// Returns null instead of throwing for null, blank or non-numeric input, which lets the index
    /// fallbacks chain with ??.
    /// </summary>
    private static int? ParseNullableInt(string value)
    {
        return int.TryParse((value ?? "").Trim(), out int parsed) ? parsed : (int?)null;
    }

    /// <summary>
    /// Spaces between the prefix and the digits are allowed, and matching ignores case.
    /// </summary>
    private static int? ParsePhysicalDriveIndex(string value)
    {
        var match = Regex.Match(value ?? "", @"PHYSICALDRIVE\s*(\d+)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out int parsed) ? parsed : (int?)null;
    }

    /// <summary>
    /// Reads the disk number from a partition id such as "Disk #0, Partition #1".
    /// </summary>
    private static int? ParsePartitionDiskIndex(string value)
    {
        var match = Regex.Match(value ?? "", @"Disk\s*#\s*(\d+)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out int parsed) ? parsed : (int?)null;
    }

}

/// <summary>
/// Generates visible read activity on one drive by opening and reading the start of existing files
/// in timed bursts.
/// </summary>
internal static class DriveAccessBlinker
{
    /// <summary>
    /// Runs 8 cycles of 3 pulses. Each pulse reads from the first file that succeeds, then waits
    /// 160 ms, and each cycle ends with a 900 ms pause, so roughly 11 seconds pass before
    /// returning. The result counts successful reads, at most 24. Cancellation surfaces from the
    /// token checks or from Task.Delay as an OperationCanceledException.
    /// </summary>
    public static async Task<int> BlinkAsync(string drive, CancellationToken token)
    {
        // Appends the backslash so "E:" becomes the root "E:\" and not the current directory on E.
        string root = drive.EndsWith(@"\", StringComparison.Ordinal) ? drive : drive + @"\";
        // Take stops the lazy search after 12 candidates, so at most a few directories are listed
        // on large drives.
        var files = FindReadableFiles(root).Take(12).ToList();
        if (files.Count == 0)
        {
            throw new InvalidOperationException("No readable files found on " + drive);
        }

        int reads = 0;
        for (int cycle = 0; cycle < 8; cycle++)
        {
            token.ThrowIfCancellationRequested();
            for (int pulse = 0; pulse < 3; pulse++)
            {
                token.ThrowIfCancellationRequested();
                foreach (var file in files)
                {
                    // The break means one successful read per pulse. Later files are tried only
                    // when earlier ones fail.
                    if (TryReadSmallBlock(file, token))
                    {
                        reads++;
                        break;
                    }
                }
                await Task.Delay(160, token).ConfigureAwait(false);
            }
            await Task.Delay(900, token).ConfigureAwait(false);
        }

        return reads;
    }

    /// <summary>
    /// Yields root files first, then up to 8 files from each of the first 80 subdirectories in name
    /// order. Nothing here checks readability, which is left to TryReadSmallBlock.
    /// </summary>
    private static IEnumerable<string> FindReadableFiles(string root)
    {
        foreach (var file in EnumerateFiles(root))
        {
            yield return file;
        }

        foreach (var directory in EnumerateDirectories(root).Take(80))
        {
            foreach (var file in EnumerateFiles(directory).Take(8))
            {
                yield return file;
            }
        }
    }

    private static IEnumerable<string> EnumerateFiles(string folder)
    {
        try
        {
            // ToList runs inside the try, so access errors raised during the lazy enumeration are
            // caught here and produce an empty list.
            return Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly)
                .Where(path => !LooksLikeSystemOnlyPath(path))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> EnumerateDirectories(string folder)
    {
        try
        {
            return Directory.EnumerateDirectories(folder, "*", SearchOption.TopDirectoryOnly)
                .Where(path => !LooksLikeSystemOnlyPath(path))
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Skips the recycle bin and the volume-information folder at any level where they appear,
    /// matching on the final path segment only.
    /// </summary>
    private static bool LooksLikeSystemOnlyPath(string path)
    {
        var name = Path.GetFileName(path);
        return name.Equals("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any failure, such as a locked file or denied access, returns false so the caller moves on to
    /// the next candidate.
    /// </summary>
    private static bool TryReadSmallBlock(string path, CancellationToken token)
    {
        try
        {
            // A cancellation thrown here is caught below and returned as false. The caller's next
            // token check or delay then observes the cancellation.
            token.ThrowIfCancellationRequested();
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                128 * 1024,
                FileOptions.SequentialScan);
            if (stream.Length <= 0) return false;

            // The buffer is capped at 128 KiB before the cast to int, so large files cannot
            // overflow. A 5,000-byte file gets a 5,000-byte buffer, and a 1 GB file gets 131,072
            // bytes.
            byte[] buffer = new byte[Math.Min(128 * 1024, (int)Math.Min(stream.Length, 128 * 1024))];
            int read = stream.Read(buffer, 0, buffer.Length);
            return read > 0;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Classifies drives from their DriveType, the DOS device target and the volume label.
/// </summary>
internal static class DriveClassifier
{
    /// <summary>
    /// The order of checks decides conflicts: network or redirector targets win first, then tape,
    /// RAM, optical and floppy. An empty result means an ordinary drive.
    /// </summary>
    public static string ExclusionKind(DriveInfo drive)
    {
        string target = QueryTarget(drive.Name).ToLowerInvariant();
        string label = SafeVolumeLabel(drive).ToLowerInvariant();
        string drivePath = drive.Name.TrimEnd('\\');

        // Matches the lowercased device target, so a drive reported as fixed still counts as
        // mapped when its target names the redirector.
        if (drive.DriveType == DriveType.Network ||
            target.Contains("lanmanredirector") || target.Contains("mup"))
        {
            return "Mapped";
        }

        if (target.Contains("tape"))
        {
            return "Tape";
        }

        // RAM disks are found either by DriveType or by "ramdisk" or "ram disk" appearing in the
        // target or label.
        if (drive.DriveType == DriveType.Ram ||
            target.Contains("ramdisk") || target.Contains("ram disk") ||
            label.Contains("ramdisk") || label.Contains("ram disk"))
        {
            return "RAM";
        }

        if (drive.DriveType == DriveType.CDRom || target.Contains("cdrom"))
        {
            return "CD/DVD";
        }

        // The floppy guess applies only to removable drives A: or B:. Removable drives under other
        // letters fall through and return "".
        if (target.Contains("floppy") || IsLikelyFloppy(drivePath, drive.DriveType))
        {
            return "Diskette";
        }

        return "";
    }

    /// <summary>
    /// Falls back to the enum name, such as "Fixed" or "Removable", when the drive is not special.
    /// </summary>
    public static string TypeForDisplay(DriveInfo drive)
    {
        string special = ExclusionKind(drive);
        return string.IsNullOrWhiteSpace(special) ? drive.DriveType.ToString() : special;
    }

    /// <summary>
    /// Searches the device target, volume label and drive name together as one string.
    /// </summary>
    public static string CloudProvider(DriveInfo drive)
    {
        string target = QueryTarget(drive.Name);
        string label = SafeVolumeLabel(drive);
        return CloudProviderFromText(string.Join(" ", new[] { target, label, drive.Name }));
    }

    private static bool IsLikelyFloppy(string drive, DriveType type)
    {
        if (type != DriveType.Removable) return false;
        return drive.Equals("A:", StringComparison.OrdinalIgnoreCase) ||
               drive.Equals("B:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// First match wins, so specific names come before broad ones. "HiDrive" is tested before
    /// "IDrive" because it contains that substring, and "iCloud Drive" comes before the generic
    /// "Cloud Drive". "MEGA" and "Cloud Drive" are the last checks.
    /// </summary>
    internal static string CloudProviderFromText(string value)
    {
        value = (value ?? "").Trim();
        if (value.Length == 0) return "";

        if (ContainsAny(value, "Google Drive", "GoogleDrive", "DriveFS", "GoogleDriveFS")) return "Google Drive";
        if (ContainsAny(value, "pCloud", "p-cloud")) return "pCloud";
        if (ContainsAny(value, "OneDrive")) return "OneDrive";
        if (ContainsAny(value, "Dropbox")) return "Dropbox";
        if (ContainsAny(value, "Box Drive", "Box Sync")) return "Box";
        if (ContainsAny(value, "iCloud Drive", "iCloudDrive")) return "iCloud Drive";
        if (ContainsAny(value, "Nextcloud")) return "Nextcloud";
        if (ContainsAny(value, "ownCloud")) return "ownCloud";
        if (ContainsAny(value, "Synology Drive", "SynologyDrive")) return "Synology Drive";
        if (ContainsAny(value, "Seafile")) return "Seafile";
        if (ContainsAny(value, "Proton Drive", "ProtonDrive")) return "Proton Drive";
        if (ContainsAny(value, "Tresorit")) return "Tresorit";
        if (ContainsAny(value, "Koofr")) return "Koofr";
        if (ContainsAny(value, "Yandex Disk", "YandexDisk", "Яндекс.Диск")) return "Yandex Disk";
        if (ContainsAny(value, "Creative Cloud Files", "Adobe Creative Cloud")) return "Adobe Creative Cloud";
        if (ContainsAny(value, "Amazon Drive")) return "Amazon Drive";
        if (ContainsAny(value, "MediaFire")) return "MediaFire";
        if (ContainsAny(value, "Internxt")) return "Internxt";
        if (ContainsAny(value, "Sync.com")) return "Sync.com";
        if (ContainsAny(value, "kDrive", "Infomaniak")) return "kDrive";
        if (ContainsAny(value, "HiDrive", "Strato HiDrive")) return "HiDrive";
        if (ContainsAny(value, "MagentaCLOUD")) return "MagentaCLOUD";
        if (ContainsAny(value, "Icedrive")) return "Icedrive";
        if (ContainsAny(value, "Jottacloud")) return "Jottacloud";
        if (ContainsAny(value, "SugarSync")) return "SugarSync";
        if (ContainsAny(value, "IDrive")) return "IDrive";
        if (ContainsAny(value, "Egnyte")) return "Egnyte";
        if (ContainsAny(value, "MEGAsync", "MEGA")) return "MEGA";
        if (ContainsAny(value, "Cloud Drive")) return "Cloud";
        return "";
    }

    /// <summary>
    /// QueryDosDevice expects "X" plus ":" without the backslash, so only the backslash is
    /// trimmed. A return value of 0 (failure) gives "".
    /// Trailing NULs from the multi-string result are removed.
    /// </summary>
    private static string QueryTarget(string driveName)
    {
        try
        {
            string drive = driveName.TrimEnd('\\');
            var buffer = new char[1024];
            // Trimming only trailing NULs keeps any NUL separators between multiple targets, so
            // later substring checks scan all of them.
            uint result = NativeMethods.QueryDosDevice(drive, buffer, buffer.Length);
            if (result == 0) return "";
            return new string(buffer, 0, (int)result).TrimEnd('\0');
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Same case-insensitive substring test as in DiskScanner. Callers pass non-null text.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
    {
        return needles.Any(needle => value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Any exception while reading the label, as well as a null label, yields "".
    /// </summary>
    private static string SafeVolumeLabel(DriveInfo drive)
    {
        try { return drive.VolumeLabel ?? ""; } catch { return ""; }
    }
}
}
