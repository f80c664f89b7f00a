/*
 * Plain data types for a disk-space checker: read-only records for per-drive thresholds,
 * overrides, learned disk mappings and external-drive profiles, plus mutable records that a scan
 * fills in for partitions, warnings, cloud folders and history. The read-only types take every
 * value through their constructor and expose private setters. The one exception is
 * KnownExternalDrive.LastSeenAt, which can be changed later. The mutable types set their string
 * properties to "" in their constructors, so derived getters such as
 * PartitionRecord.IsExternalPhysical can call string methods on a new instance. ScanResult groups
 * the PartitionRecord and WarningRecord lists of one check.
 */
using System;
using System.Collections.Generic;

namespace Festplattenwarner
{
    /// <summary>
    /// Free-space limits for one drive, in gigabytes and in percent. The values cannot be changed
    /// after construction, and neither value is range-checked here.
    /// </summary>
    internal sealed class DriveThreshold
    {
        public DriveThreshold(string drive, double minFreeGb, double minFreePercent, bool custom)
        {
            Drive = drive;
            MinFreeGB = minFreeGb;
            MinFreePercent = minFreePercent;
            IsCustom = custom;
        }

        public string Drive { get; private set; }
        public double MinFreeGB { get; private set; }
        public double MinFreePercent { get; private set; }
        public bool IsCustom { get; private set; }
    }

    /// <summary>
    /// Pairs a drive with a kind string as given. Neither value is validated or normalized.
    /// </summary>
    internal sealed class DriveTypeOverride
    {
        public DriveTypeOverride(string drive, string kind)
        {
            Drive = drive;
            Kind = kind;
        }

        public string Drive { get; private set; }
        public string Kind { get; private set; }
    }

    /// <summary>
    /// Pairs a drive with a connection string as given. Nothing here checks the text against a
    /// fixed set.
    /// </summary>
    internal sealed class DriveConnectionOverride
    {
        public DriveConnectionOverride(string drive, string connection)
        {
            Drive = drive;
            Connection = connection;
        }

        public string Drive { get; private set; }
        public string Connection { get; private set; }
    }

    /// <summary>
    /// Keyed by provider and folder rather than by drive letter.
    /// </summary>
    internal sealed class CloudFolderOverride
    {
        public CloudFolderOverride(string provider, string folder)
        {
            Provider = provider;
            Folder = folder;
        }

        public string Provider { get; private set; }
        public string Folder { get; private set; }
    }

    /// <summary>
    /// A learned link from a drive to a physical disk, with its source id, device spec, interface,
    /// trust text and the time it was learned. PhysicalDriveIndex may be null.
    /// </summary>
    internal sealed class SmartMappingOverride
    {
        public SmartMappingOverride(string drive, string sourceId, int? physicalDriveIndex, string deviceSpec, string interfaceText, string trust, DateTime learnedAt)
        {
            Drive = drive;
            SourceId = sourceId;
            PhysicalDriveIndex = physicalDriveIndex;
            DeviceSpec = deviceSpec;
            Interface = interfaceText;
            Trust = trust;
            LearnedAt = learnedAt;
        }

        public string Drive { get; private set; }
        public string SourceId { get; private set; }
        public int? PhysicalDriveIndex { get; private set; }
        public string DeviceSpec { get; private set; }
        public string Interface { get; private set; }
        public string Trust { get; private set; }
        public DateTime LearnedAt { get; private set; }
    }

    /// <summary>
    /// Remembered placement of an external drive and when a check last saw it; IdentityKey ties
    /// it to an ExternalDriveProfile, and PhysicalDriveIndex is null when no physical disk was
    /// matched.
    /// </summary>
    internal sealed class KnownExternalDrive
    {
        public KnownExternalDrive(string drive, string identityKey, int? physicalDriveIndex, string physicalDevice, string interfaceText, string port, DateTime lastSeenAt)
        {
            Drive = drive;
            IdentityKey = identityKey;
            PhysicalDriveIndex = physicalDriveIndex;
            PhysicalDevice = physicalDevice;
            Interface = interfaceText;
            Port = port;
            LastSeenAt = lastSeenAt;
        }

        public string Drive { get; private set; }
        public string IdentityKey { get; private set; }
        public int? PhysicalDriveIndex { get; private set; }
        public string PhysicalDevice { get; private set; }
        public string Interface { get; private set; }
        public string Port { get; private set; }
        /// <summary>
        /// This is the only property here with a public setter. A later sighting can update the
        /// timestamp in place while the recorded placement stays fixed.
        /// </summary>
        public DateTime LastSeenAt { get; set; }
    }

    /// <summary>
    /// Per-device settings keyed by IdentityKey: space and temperature limits, flags marking them
    /// as custom, and backup expectations with a missing-days limit.
    /// </summary>
    internal sealed class ExternalDriveProfile
    {
        public ExternalDriveProfile(
            string identityKey,
            string displayName,
            double minFreeGb,
            double minFreePercent,
            int temperatureWarningC,
            bool customSpaceThreshold,
            bool customTemperatureThreshold,
            bool backupExpected,
            int missingWarningDays,
            string backupSchedule,
            DateTime changedAt)
        {
            IdentityKey = identityKey;
            DisplayName = displayName;
            MinFreeGB = minFreeGb;
            MinFreePercent = minFreePercent;
            TemperatureWarningC = temperatureWarningC;
            CustomSpaceThreshold = customSpaceThreshold;
            CustomTemperatureThreshold = customTemperatureThreshold;
            BackupExpected = backupExpected;
            MissingWarningDays = missingWarningDays;
            // Only the schedule is rewritten on the way in, through
            // AppSettings.NormalizeBackupSchedule. The property holds the normalized form, not the
            // raw argument, while every other field is stored exactly as passed.
            BackupSchedule = AppSettings.NormalizeBackupSchedule(backupSchedule);
            ChangedAt = changedAt;
        }

        public string IdentityKey { get; private set; }
        public string DisplayName { get; private set; }
        public double MinFreeGB { get; private set; }
        public double MinFreePercent { get; private set; }
        public int TemperatureWarningC { get; private set; }
        public bool CustomSpaceThreshold { get; private set; }
        public bool CustomTemperatureThreshold { get; private set; }
        public bool BackupExpected { get; private set; }
        public int MissingWarningDays { get; private set; }
        public string BackupSchedule { get; private set; }
        public DateTime ChangedAt { get; private set; }
    }

    /// <summary>
    /// One scanned volume. The byte counts are raw values, and each derived property below
    /// recomputes from them on every read, so changing TotalBytes or FreeBytes updates all the
    /// figures.
    /// </summary>
    internal sealed class PartitionRecord
    {
        public string Drive { get; set; }
        public string VolumeLabel { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public string FileSystem { get; set; }
        public long RecycleBinBytes { get; set; }
        public long RecycleBinItems { get; set; }
        public bool RecycleBinEmptied { get; set; }
        public string ExclusionKind { get; set; }
        public bool IsWarning { get; set; }
        public bool IsMappedNetwork { get; set; }
        public bool IsIgnored { get; set; }
        public string Message { get; set; }
        public int? PhysicalDriveIndex { get; set; }
        public string PhysicalDevice { get; set; }
        public string PhysicalConnection { get; set; }
        public string PhysicalInterface { get; set; }
        public string PhysicalPort { get; set; }
        public string ExternalIdentityKey { get; set; }
        public bool IsCloudDrive { get; set; }
        public string CustomDisplayLabel { get; set; }
        public bool IsCloudExcludedFromCalculations { get; set; }
        public long ScanDurationMs { get; set; }

        /// <summary>
        /// Converts with binary units (1024³) and rounds to one decimal. For example,
        /// 500,000,000,000 bytes gives 465.66, shown as 465.7.
        /// </summary>
        public double TotalGB { get { return Math.Round(TotalBytes / 1024d / 1024d /1024d, 1); } }
        public double FreeGB { get { return Math.Round(FreeBytes / 1024d / 1024d /1024d, 1); } }
        /// <summary>
        /// Computed from the raw byte difference and rounded on its own, so UsedGB + FreeGB can
        /// differ from TotalGB by 0.1.
        /// </summary>
        public double UsedGB { get { return Math.Round((TotalBytes - FreeBytes) / 1024d / 1024d /1024d, 1); } }
        /// <summary>
        /// Rounds to two decimals instead of one, so small recycle bin sizes do not show as 0.0.
        /// </summary>
        public double RecycleBinGB { get { return Math.Round(RecycleBinBytes / 1024d / 1024d /1024d, 2); } }
        /// <summary>
        /// The TB variants divide once more by 1024. For example, 2,000,000,000,000 bytes gives
        /// 1.82, shown as 1.8.
        /// </summary>
        public double TotalTB { get { return Math.Round(TotalBytes / 1024d / 1024d /1024d /1024d, 1); } }
        public double FreeTB { get { return Math.Round(FreeBytes / 1024d / 1024d /1024d /1024d, 1); } }
        public double UsedTB { get { return Math.Round((TotalBytes - FreeBytes) / 1024d / 1024d /1024d /1024d, 1); } }
        /// <summary>
        /// A zero or negative total returns 0 instead of dividing. For example, 25 GB free of 200
        /// GB gives 12.5.
        /// </summary>
        public double FreePercent { get { return TotalBytes > 0 ? Math.Round(FreeBytes * 100d / TotalBytes, 1) : 0; } }
        /// <summary>
        /// Derived from the already rounded FreePercent. A drive with TotalBytes 0 therefore
        /// reports 100 percent used.
        /// </summary>
        public double UsedPercent { get { return Math.Round(100d - FreePercent, 1); } }
        /// <summary>
        /// Any ExclusionKind text that is not whitespace marks the volume as specially excluded.
        /// </summary>
        public bool IsSpecialExcluded { get { return !string.IsNullOrWhiteSpace(ExclusionKind); } }
        /// <summary>
        /// Any one of three independent reasons removes the volume from calculations: a special
        /// exclusion, being ignored, or a cloud exclusion.
        /// </summary>
        public bool IsExcludedFromCalculations { get { return IsSpecialExcluded || IsIgnored || IsCloudExcludedFromCalculations; } }
        /// <summary>
        /// Starts with a space so it can be appended straight after a name. For kind "X" it gives "
        /// (X)".
        /// </summary>
        public string ExclusionSuffix { get { return !IsSpecialExcluded ? "" : " (" + ExclusionKind + ")"; } }
        public string DisplayLabel
        {
            get
            {
                // A custom label that is not whitespace replaces the volume label.
                string name = string.IsNullOrWhiteSpace(CustomDisplayLabel) ? VolumeLabel : CustomDisplayLabel;
                // Without any name, the result is the trimmed suffix, such as "(X)", or "" when
                // the volume is not excluded.
                return !string.IsNullOrWhiteSpace(name) ? name + ExclusionSuffix : ExclusionSuffix.Trim();
            }
        }
        /// <summary>
        /// For example, drive "D:" with label "Daten" gives "D: Daten". A blank label leaves just
        /// "D:".
        /// </summary>
        public string DisplayName { get { return !string.IsNullOrWhiteSpace(DisplayLabel) ? Drive + " " + DisplayLabel : Drive; } }
        public string Status
        {
            get
            {
                // The order sets precedence: ignored beats a special exclusion, which beats the
                // warning flag. The result is "Ignoriert", the exclusion kind itself, "Warnung" or
                // "OK".
                if (IsIgnored) return "Ignoriert";
                if (IsSpecialExcluded) return ExclusionKind;
                return IsWarning ? "Warnung" : "OK";
            }
        }
        public bool IsExternalPhysical
        {
            get
            {
                // A volume counts as external if the connection equals "External" regardless of
                // case, or if the interface contains "USB" or "UASP", or if the port contains
                // "USB". These calls depend on the strings being non-null, which the constructor
                // ensures; assigning null later would throw here.
                return PhysicalConnection.Equals("External", StringComparison.OrdinalIgnoreCase) ||
                    PhysicalInterface.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    PhysicalInterface.IndexOf("UASP", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    PhysicalPort.IndexOf("USB", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Every string property starts as "". The numeric, nullable and boolean properties keep
        /// their defaults, so PhysicalDriveIndex stays null.
        /// </summary>
        public PartitionRecord()
        {
            Drive = "";
            VolumeLabel = "";
            FileSystem = "";
            ExclusionKind = "";
            Message = "";
            PhysicalDevice = "";
            PhysicalConnection = "";
            PhysicalInterface = "";
            PhysicalPort = "";
            ExternalIdentityKey = "";
            CustomDisplayLabel = "";
        }
    }

    /// <summary>
    /// Result of one check. CheckedAt is set to local time when the object is constructed, unless
    /// it is assigned later.
    /// </summary>
    internal sealed class ScanResult
    {
        public List<PartitionRecord> Records { get; set; }
        public List<string> Warnings { get; set; }
        /// <summary>
        /// Warnings holds plain text and WarningDetails holds structured entries. Nothing in this
        /// type keeps the two lists in step.
        /// </summary>
        public List<WarningRecord> WarningDetails { get; set; }
        public long TotalRecycleBinBytes { get; set; }
        public bool RecycleBinWasEmptied { get; set; }
        public DateTime CheckedAt { get; set; }

        public ScanResult()
        {
            Records = new List<PartitionRecord>();
            Warnings = new List<string>();
            WarningDetails = new List<WarningRecord>();
            CheckedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// One warning with its lifecycle times. A new record starts active with all strings set to "".
    /// FirstSeenAt and LastSeenAt stay at DateTime.MinValue until assigned, and the nullable times
    /// stay null until set.
    /// </summary>
    internal sealed class WarningRecord
    {
        public string Key { get; set; }
        public string Text { get; set; }
        public string Category { get; set; }
        public string Severity { get; set; }
        public string Advice { get; set; }
        public string Drive { get; set; }
        public string DriveLabel { get; set; }
        public string DrivePath { get; set; }
        public int Score { get; set; }
        public DateTime FirstSeenAt { get; set; }
        public DateTime LastSeenAt { get; set; }
        public DateTime? ResolvedAt { get; set; }
        public DateTime? AssignmentAt { get; set; }
        public DateTime? AcknowledgedUntil { get; set; }
        public string Trigger { get; set; }
        public string TriggerDetail { get; set; }
        public string PartitionHint { get; set; }
        public string ToolName { get; set; }
        public string ToolPath { get; set; }
        public string HdsentinelPath { get; set; }
        public bool IsActive { get; set; }

        public WarningRecord()
        {
            Key = "";
            Text = "";
            Category = "";
            Severity = "";
            Advice = "";
            Drive = "";
            DriveLabel = "";
            DrivePath = "";
            Trigger = "";
            TriggerDetail = "";
            PartitionHint = "";
            ToolName = "";
            ToolPath = "";
            HdsentinelPath = "";
            IsActive = true;
        }
    }
 
    /// <summary>
    /// Describes one detected cloud folder with its evidence and flags. CheckedAt is set to local
    /// time when the object is created.
    /// </summary>
    internal sealed class CloudFolderRecord
    {
        public string Provider { get; set; }
        public string Folder { get; set; }
        public string Source { get; set; }
        public string SourceDetail { get; set; }
        public string FolderType { get; set; }
        public string Status { get; set; }
        public string LocalCache { get; set; }
        public bool ProviderRunning { get; set; }
        public bool IsReparsePoint { get; set; }
        public bool IsCloudDrive { get; set; }
        public bool IsManual { get; set; }
        public bool ProviderOverridden { get; set; }
        public bool FolderExists { get; set; }
        public bool IsInstalled { get; set; }
        public bool IsHistorical { get; set; }
        public bool IsUnknownProvider { get; set; }
        public bool IsEvidenceOnly { get; set; }
        public DateTime CheckedAt { get; set; }
        public string RunningProcesses { get; set; }
        public string RunningProcessDetails { get; set; }
        public string Confidence { get; set; }
        public string Evidence { get; set; }

        public CloudFolderRecord()
        {
            Provider = "";
            Folder = "";
            Source = "";
            SourceDetail = "";
            FolderType = "";
            Status = "";
            LocalCache = "";
            CheckedAt = DateTime.Now;
            RunningProcesses = "";
            RunningProcessDetails = "";
            Confidence = "";
            Evidence = "";
        }
    }

    /// <summary>
    /// Stores a per-drive snapshot as raw byte counts only, with no derived values. CheckedAt is
    /// not set by the constructor and stays at DateTime.MinValue until assigned.
    /// </summary>
    internal sealed class HistoryEntry
    {
        public DateTime CheckedAt { get; set; }
        public string Drive { get; set; }
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
        public long RecycleBinBytes { get; set; }
        public bool IsWarning { get; set; }
        public bool IsMappedNetwork { get; set; }
        public bool IsIgnored { get; set; }
        public string ExclusionKind { get; set; }

        public HistoryEntry()
        {
            Drive = "";
            ExclusionKind = "";
        }
    }
}
