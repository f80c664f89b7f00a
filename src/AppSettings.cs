/*
 * Holds the program's persisted settings as plain properties, many of them compact text lists that
 * this class both parses and rewrites. Each list follows the same cycle: a Parse method splits the
 * text into records, skips malformed ones and keeps the last record per key. A Set, Clear, Add or
 * Remove method then edits that list, and a Serialize method writes it back in sorted, canonical
 * form. Free-text fields inside records are stored as Base64 of UTF-8 so they cannot clash with
 * the separators. Normalize runs every setting through these round trips and range bounds, so it
 * belongs after loading and before values are relied on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Festplattenwarner;

/// <summary>
/// Nothing is cached. Every Set, Clear, Add and Remove method reparses its text property, edits the
/// resulting list and assigns freshly serialized text. A direct assignment to a Csv property
/// therefore takes effect on the next lookup.
/// </summary>
internal sealed class AppSettings
{
    /// <summary>
    /// Global space limits. GetThreshold falls back to these when a drive has no entry of its own
    /// in DriveThresholdsCsv. Profile parsing also uses them when a stored number cannot be read.
    /// </summary>
    public double MinFreeGB { get; set; } = 10;
    public double MinFreePercent { get; set; } = 2;
    /// <summary>
    /// Both values are minutes, and 1440 is one day. Normalize passes the check interval to
    /// Compat.Clamp with 60 and 43200, and the cooldown with 10 and 43200.
    /// </summary>
    public int CheckIntervalMinutes { get; set; } = 1440;
    public int AlertCooldownMinutes { get; set; } = 1440;
    public bool StartWithWindows { get; set; } = true;
    public bool Active { get; set; } = true;
    /// <summary>
    /// Empty until Normalize runs. Normalize keeps de or en in any case and otherwise asks
    /// I18n.DetectDefaultLanguage, then lowercases the result.
    /// </summary>
    public string Language { get; set; } = "";
    public string LastBackupReason { get; set; } = "";
    /// <summary>
    /// The Csv properties hold serialized lists whose layouts are defined by the matching Parse and
    /// Serialize methods below. Text assigned from outside is only canonicalized by Normalize or by
    /// the next Set call on that list.
    /// </summary>
    public string IgnoredDrivesCsv { get; set; } = "";
    public string ChartScaleMode { get; set; } = "percent";
    public string DriveThresholdsCsv { get; set; } = "";
    public string DriveTypeOverridesCsv { get; set; } = "";
    public string DriveConnectionOverridesCsv { get; set; } = "";
    public string CloudFolderProviderOverridesCsv { get; set; } = "";
    public string ManualCloudFoldersCsv { get; set; } = "";
    /// <summary>
    /// Normalize leaves the two column-width lists as they are. The two hidden-column lists are
    /// rebuilt through ParseColumnList and SerializeColumnList.
    /// </summary>
    public string GridColumnWidthsCsv { get; set; } = "";
    public string GridHiddenColumnsCsv { get; set; } = "";
    public string SmartDetailsColumnWidthsCsv { get; set; } = "";
    public string SmartDetailsHiddenColumnsCsv { get; set; } = "";
    /// <summary>
    /// The three sub-window lists are only trimmed by Normalize, and this class defines no record
    /// layout for them.
    /// </summary>
    public string SubWindowStatesCsv { get; set; } = "";
    public string SubWindowGridColumnWidthsCsv { get; set; } = "";
    public string SubWindowGridHiddenColumnsCsv { get; set; } = "";
    public string SmartMappingOverridesCsv { get; set; } = "";
    public string KnownExternalDrivesCsv { get; set; } = "";
    public string ExternalDriveProfilesCsv { get; set; } = "";
    public string ExternalDriveStateCsv { get; set; } = "";
    /// <summary>
    /// Normalize bounds these with 150..850, 450..880 and 120..820 respectively.
    /// </summary>
    public int MainVerticalSplitPermille { get; set; } = 360;
    public int MainHorizontalSplitPermille { get; set; } = 730;
    public int RightCloudSplitPermille { get; set; } = 280;
    /// <summary>
    /// Normalize bounds the repeat count with 1..10.
    /// </summary>
    public int WarningRepeatCount { get; set; } = 2;
    public bool AutoEmptyRecycleBinOnLowSpace { get; set; }
    public bool SettingsPanelCollapsed { get; set; }
    public bool SmartWarningsEnabled { get; set; } = true;
    public bool SmartmontoolsOfferAsked { get; set; }
    public string SmartmontoolsNoticeShownDate { get; set; } = "";
    public string SmartFailureMonth { get; set; } = "";
    public string SmartLastFailureReason { get; set; } = "";
    public string SmartLastProvider { get; set; } = "";
    /// <summary>
    /// Normalize gives Compat.Clamp 35..90 for the temperature, 1..100 for wear, 0..100 for spare,
    /// and 0..1,000,000 for each counter, so a counter limit of zero is allowed.
    /// </summary>
    public int SmartTemperatureWarningC { get; set; } = 55;
    public int SmartPendingSectorWarning { get; set; } = 1;
    public int SmartUncorrectableWarning { get; set; } = 1;
    public int SmartCrcErrorWarning { get; set; } = 1;
    public int SmartWearWarningPercent { get; set; } = 80;
    public int SmartAvailableSpareWarningPercent { get; set; } = 10;
    public int SmartMediaErrorWarning { get; set; } = 1;
    public int SmartReallocatedWarning { get; set; }
    public bool QuietHoursEnabled { get; set; } = true;
    /// <summary>
    /// Minutes after midnight. 22 * 60 = 1320 and 7 * 60 = 420, a window that crosses midnight,
    /// which IsQuietTime handles. Normalize bounds both with 0..1439.
    /// </summary>
    public int QuietHoursStartMinutes { get; set; } = 22 * 60;
    public int QuietHoursEndMinutes { get; set; } = 7 * 60;
    public bool MonthlyReportEnabled { get; set; } = true;
    public bool ShowWarningsOnly { get; set; }
    public bool ExcludeCloudDrivesFromCalculations { get; set; }
    public bool ExternalDriveChangeNotifications { get; set; } = true;
    public bool ExternalDriveMissingWarnings { get; set; }
    /// <summary>
    /// Days, bounded with 1..365 by Normalize. Profile parsing uses it when an entry has no
    /// readable missing-days field.
    /// </summary>
    public int ExternalBackupMissingDays { get; set; } = 14;
    public int SmartTemperatureTrendWarningCPerDay { get; set; } = 6;
    public int SmartRiskWarningScore { get; set; } = 70;
    /// <summary>
    /// The three date strings in this group are rewritten by Normalize into yyyy-MM-dd form, or
    /// emptied when unreadable.
    /// </summary>
    public string UpdateLastCheckDate { get; set; } = "";
    public string UpdateAvailableVersion { get; set; } = "";
    public string UpdateFirstSeenDate { get; set; } = "";
    public int UpdateGraceDays { get; set; } = 60;
    public string UnknownCloudNoticeDate { get; set; } = "";
    public bool CloudFolderOnlySyncRoots { get; set; }
    /// <summary>
    /// The default enables only the running filter. An empty string parses to an empty filter set.
    /// </summary>
    public string CloudFolderStatusFiltersCsv { get; set; } = "running";

    /// <summary>
    /// Whitelist of cloud-folder status filter keys. Its order is also the order
    /// SerializeCloudStatusFilters writes, regardless of the order in which keys were enabled.
    /// </summary>
    private static readonly string[] CloudFolderStatusFilterKeys =
    {
        "running",
        "installed",
        "historical",
        "missing",
        "drive",
        "unknown"
    };

    /// <summary>
    /// Applies the bounds 60 and 43200 minutes (one hour and 30 days) on every read, so the
    /// interval is bounded even if Normalize has not run.
    /// </summary>
    public TimeSpan CheckInterval => TimeSpan.FromMinutes(Compat.Clamp(CheckIntervalMinutes, 60, 43200));

    /// <summary>
    /// Brings every setting into its range and canonical text form in place. List properties go
    /// through Parse and then Serialize, which drops malformed entries, collapses duplicates to the
    /// last one and sorts. ParseExternalDriveProfiles fills unreadable numbers from MinFreeGB,
    /// MinFreePercent, SmartTemperatureWarningC and ExternalBackupMissingDays. Those are bounded
    /// earlier in this method, so the fallbacks it uses are already in range.
    /// </summary>
    public void Normalize()
    {
        MinFreeGB = Compat.Clamp(MinFreeGB, 0, 100000);
        MinFreePercent = Compat.Clamp(MinFreePercent, 0, 100);
        CheckIntervalMinutes = Compat.Clamp(CheckIntervalMinutes, 60, 43200);
        AlertCooldownMinutes = Compat.Clamp(AlertCooldownMinutes, 10, 43200);
        WarningRepeatCount = Compat.Clamp(WarningRepeatCount, 1, 10);
        SmartTemperatureWarningC = Compat.Clamp(SmartTemperatureWarningC, 35, 90);
        SmartPendingSectorWarning = Compat.Clamp(SmartPendingSectorWarning, 0, 1_000_000);
        SmartUncorrectableWarning = Compat.Clamp(SmartUncorrectableWarning, 0, 1_000_000);
        SmartCrcErrorWarning = Compat.Clamp(SmartCrcErrorWarning, 0, 1_000_000);
        SmartWearWarningPercent = Compat.Clamp(SmartWearWarningPercent, 1, 100);
        SmartAvailableSpareWarningPercent = Compat.Clamp(SmartAvailableSpareWarningPercent, 0, 100);
        SmartMediaErrorWarning = Compat.Clamp(SmartMediaErrorWarning, 0, 1_000_000);
        SmartReallocatedWarning = Compat.Clamp(SmartReallocatedWarning, 0, 1_000_000);
        // Keeps SmartFailureMonth only if it has the yyyy-MM shape; otherwise it becomes empty.
        SmartFailureMonth = NormalizeYearMonth(SmartFailureMonth);
        SmartLastFailureReason = SmartLastFailureReason.Trim();
        SmartLastProvider = SmartLastProvider.Trim();
        QuietHoursStartMinutes = Compat.Clamp(QuietHoursStartMinutes, 0, 23 * 60 + 59);
        QuietHoursEndMinutes = Compat.Clamp(QuietHoursEndMinutes, 0, 23 * 60 + 59);
        // Any value other than storage (case-insensitive) becomes percent, so the stored text and
        // UseStorageScale agree.
        ChartScaleMode = ChartScaleMode.Equals("storage", StringComparison.OrdinalIgnoreCase) ? "storage" : "percent";
        // Rewritten comma-separated, deduplicated and sorted. For example, "d; c:\ D" becomes
        // "C:,D:".
        IgnoredDrivesCsv = string.Join(",", ParseIgnoredDrives().OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
        DriveThresholdsCsv = SerializeThresholds(ParseDriveThresholds());
        DriveTypeOverridesCsv = SerializeTypeOverrides(ParseDriveTypeOverrides());
        DriveConnectionOverridesCsv = SerializeConnectionOverrides(ParseDriveConnectionOverrides());
        CloudFolderProviderOverridesCsv = SerializeCloudFolders(ParseCloudFolderProviderOverrides());
        ManualCloudFoldersCsv = SerializeCloudFolders(ParseManualCloudFolders());
        // The main grid list drops a Drive entry, while the SMART details list keeps one.
        GridHiddenColumnsCsv = SerializeColumnList(ParseColumnList(GridHiddenColumnsCsv, false));
        SmartDetailsHiddenColumnsCsv = SerializeColumnList(ParseColumnList(SmartDetailsHiddenColumnsCsv, true));
        // Only trimmed, with null turned into empty.
        SubWindowStatesCsv = (SubWindowStatesCsv ?? "").Trim();
        SubWindowGridColumnWidthsCsv = (SubWindowGridColumnWidthsCsv ?? "").Trim();
        SubWindowGridHiddenColumnsCsv = (SubWindowGridHiddenColumnsCsv ?? "").Trim();
        SmartMappingOverridesCsv = SerializeSmartMappings(ParseSmartMappingOverrides());
        KnownExternalDrivesCsv = SerializeKnownExternalDrives(ParseKnownExternalDrives());
        ExternalBackupMissingDays = Compat.Clamp(ExternalBackupMissingDays, 1, 365);
        ExternalDriveProfilesCsv = SerializeExternalProfiles(ParseExternalDriveProfiles());
        // External drive state is a plain drive-letter list, not a list of Base64 records.
        ExternalDriveStateCsv = NormalizeDriveStateCsv(ExternalDriveStateCsv);
        SmartTemperatureTrendWarningCPerDay = Compat.Clamp(SmartTemperatureTrendWarningCPerDay, 1, 50);
        SmartRiskWarningScore = Compat.Clamp(SmartRiskWarningScore, 1, 100);
        UpdateLastCheckDate = NormalizeDate(UpdateLastCheckDate);
        UpdateAvailableVersion = (UpdateAvailableVersion ?? "").Trim();
        UpdateFirstSeenDate = NormalizeDate(UpdateFirstSeenDate);
        UpdateGraceDays = Compat.Clamp(UpdateGraceDays, 1, 365);
        UnknownCloudNoticeDate = NormalizeDate(UnknownCloudNoticeDate);
        CloudFolderStatusFiltersCsv = SerializeCloudStatusFilters(ParseCloudFolderStatusFilters());
        MainVerticalSplitPermille = Compat.Clamp(MainVerticalSplitPermille, 150, 850);
        MainHorizontalSplitPermille = Compat.Clamp(MainHorizontalSplitPermille, 450, 880);
        RightCloudSplitPermille = Compat.Clamp(RightCloudSplitPermille, 120, 820);
        // Only de and en survive. Anything else, including empty, is replaced by the detected
        // default before lowercasing.
        if (!Language.Equals("de", StringComparison.OrdinalIgnoreCase) && !Language.Equals("en", StringComparison.OrdinalIgnoreCase))
        {
            Language = I18n.DetectDefaultLanguage();
        }

        Language = Language.ToLowerInvariant();
    }

    public bool UseStorageScale => ChartScaleMode.Equals("storage", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits on comma, semicolon, pipe and line breaks, lowercases each part and drops anything
    /// not in CloudFolderStatusFilterKeys. For example, "Running|foo;MISSING" yields running and
    /// missing. A null property is treated as empty.
    /// </summary>
    public HashSet<string> ParseCloudFolderStatusFilters()
    {
        var allowed = new HashSet<string>(CloudFolderStatusFilterKeys, StringComparer.OrdinalIgnoreCase);
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in (CloudFolderStatusFiltersCsv ?? "").Split(new[] { ',', ';', '|', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string key = part.Trim().ToLowerInvariant();
            if (!allowed.Contains(key)) continue;
            result.Add(key);
        }

        return result;
    }

    /// <summary>
    /// Unknown or empty keys return without touching the stored text. Otherwise the key is added or
    /// removed and the whole set is rewritten in canonical order.
    /// </summary>
    public void SetCloudFolderStatusFilter(string key, bool enabled)
    {
        HashSet<string> filters = ParseCloudFolderStatusFilters();
        key = (key ?? "").Trim().ToLowerInvariant();
        if (!CloudFolderStatusFilterKeys.Contains(key, StringComparer.OrdinalIgnoreCase)) return;
        if (enabled) filters.Add(key);
        else filters.Remove(key);
        CloudFolderStatusFiltersCsv = SerializeCloudStatusFilters(filters);
    }

    /// <summary>
    /// Walks the fixed key order and keeps the keys present in filters, so the set {missing,
    /// running} serializes as running,missing.
    /// </summary>
    private static string SerializeCloudStatusFilters(IEnumerable<string> filters)
    {
        IEnumerable<string> values = CloudFolderStatusFilterKeys.Where(k => filters.Any(f => f.Equals(k, StringComparison.OrdinalIgnoreCase)));
        return string.Join(",", values);
    }

    /// <summary>
    /// Compares now's minutes since midnight with the window; the start is inclusive and the end
    /// exclusive, and seconds are ignored. When start &lt; end the window lies within one day;
    /// otherwise it wraps midnight. With the defaults 1320 and 420, 23:30 gives 1410 &gt;= 1320 and
    /// 06:59 gives 419 &lt; 420, so both are quiet, while 07:00 gives 420 and is not. Equal start
    /// and end means no quiet time at all.
    /// </summary>
    public bool IsQuietTime(DateTime now)
    {
        if (!QuietHoursEnabled) return false;
        int current = now.Hour * 60 + now.Minute;
        if (QuietHoursStartMinutes == QuietHoursEndMinutes) return false;
        if (QuietHoursStartMinutes < QuietHoursEndMinutes)
        {
            return current >= QuietHoursStartMinutes && current < QuietHoursEndMinutes;
        }

        return current >= QuietHoursStartMinutes || current < QuietHoursEndMinutes;
    }

    /// <summary>
    /// Returns the drive's own threshold, which parsing marks custom. Otherwise it builds one from
    /// the global limits with the custom flag false, so the result is never null. The text is
    /// reparsed on every call.
    /// </summary>
    public DriveThreshold GetThreshold(string drive)
    {
        string normalized = NormalizeDrive(drive);
        return ParseDriveThresholds().FirstOrDefault(t => t.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase))
               ?? new DriveThreshold(normalized, MinFreeGB, MinFreePercent, false);
    }

    /// <summary>
    /// Returns the canonical kind name, or empty when the drive has no override.
    /// </summary>
    public string GetDriveTypeOverride(string drive)
    {
        string normalized = NormalizeDrive(drive);
        return ParseDriveTypeOverrides().FirstOrDefault(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase))?.Kind ?? "";
    }

    /// <summary>
    /// Returns the canonical connection name, or empty when the drive has no override.
    /// </summary>
    public string GetDriveConnectionOverride(string drive)
    {
        string normalized = NormalizeDrive(drive);
        return ParseDriveConnectionOverrides().FirstOrDefault(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase))?.Connection ?? "";
    }

    /// <summary>
    /// Returns null when no mapping exists for the normalized drive.
    /// </summary>
    public SmartMappingOverride? GetSmartMappingOverride(string drive)
    {
        string normalized = NormalizeDrive(drive);
        return ParseSmartMappingOverrides().FirstOrDefault(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replaces any mapping for the drive with one built from the device's source id, physical
    /// index, device spec and interface, stamped with the current local time. trust goes through
    /// NormalizeTrust, so an unrecognized value is stored as manual. A drive that normalizes to
    /// empty adds nothing, but the list is still rewritten.
    /// </summary>
    public void SetSmartMappingOverride(string drive, SmartDeviceSnapshot device, string trust = "manual")
    {
        string normalized = NormalizeDrive(drive);
        List<SmartMappingOverride> overrides = ParseSmartMappingOverrides();
        overrides.RemoveAll(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (normalized.Length > 0)
        {
            overrides.Add(new SmartMappingOverride(normalized, device.SourceId, device.PhysicalDriveIndex, device.DeviceSpec, device.Interface, NormalizeTrust(trust), DateTime.Now));
        }

        SmartMappingOverridesCsv = SerializeSmartMappings(overrides);
    }

    /// <summary>
    /// Drops the drive's mapping. For a drive without one, the list only gets re-canonicalized.
    /// </summary>
    public void ClearSmartMappingOverride(string drive)
    {
        string normalized = NormalizeDrive(drive);
        List<SmartMappingOverride> overrides = ParseSmartMappingOverrides();
        overrides.RemoveAll(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        SmartMappingOverridesCsv = SerializeSmartMappings(overrides);
    }

    /// <summary>
    /// Records are separated by semicolons or line breaks, and fields by pipes: drive, source id,
    /// physical index, device spec, interface, trust, learned time. With fewer than seven fields
    /// trust is manual, and a six-field record's last field is read as the learned time. A record
    /// is kept only if its drive is non-empty and it has a source id, an index or a device spec.
    /// For repeated drives the last record wins, and the result is sorted by drive.
    /// </summary>
    public List<SmartMappingOverride> ParseSmartMappingOverrides()
    {
        var result = new List<SmartMappingOverride>();
        foreach (string entry in SmartMappingOverridesCsv.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split('|');
            if (parts.Length < 2) continue;
            string drive = NormalizeDrive(parts[0]);
            string sourceId = DecodePart(parts[1]);
            // The physical index stays null when the field is absent or not an invariant-culture
            // integer.
            int? phys = parts.Length > 2 && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) ? p : null;
            string device = parts.Length > 3 ? DecodePart(parts[3]) : "";
            string iface = parts.Length > 4 ? DecodePart(parts[4]) : "";
            string trust = parts.Length > 6 ? NormalizeTrust(DecodePart(parts[5])) : "manual";
            int learnedIndex = parts.Length > 6 ? 6 : 5;
            // Round-trip parsing matches the "o" format written by SerializeSmartMappings. A
            // missing or unreadable time becomes DateTime.MinValue.
            DateTime learned = parts.Length > learnedIndex && DateTime.TryParse(DecodePart(parts[learnedIndex]), null, DateTimeStyles.RoundtripKind, out DateTime dt) ? dt : DateTime.MinValue;
            if (drive.Length > 0 && (sourceId.Length > 0 || phys.HasValue || device.Length > 0))
            {
                result.Add(new SmartMappingOverride(drive, sourceId, phys, device, iface, trust, learned));
            }
        }

        return result.GroupBy(o => o.Drive, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).OrderBy(o => o.Drive, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Never contains Drive, because allowDrive is false.
    /// </summary>
    public List<string> ParseGridHiddenColumns()
    {
        return ParseColumnList(GridHiddenColumnsCsv, false);
    }

    /// <summary>
    /// Removes the name in any letter case, then re-adds it trimmed only when hiding. Drive can
    /// never be hidden in the main grid, so a request to hide it just removes it.
    /// </summary>
    public void SetGridColumnHidden(string columnName, bool hidden)
    {
        List<string> columns = ParseGridHiddenColumns();
        columns.RemoveAll(c => c.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        if (hidden && !columnName.Equals("Drive", StringComparison.OrdinalIgnoreCase))
        {
            columns.Add(columnName.Trim());
        }

        GridHiddenColumnsCsv = SerializeColumnList(columns);
    }

    public List<string> ParseSmartDetailsHiddenColumns()
    {
        return ParseColumnList(SmartDetailsHiddenColumnsCsv, true);
    }

    /// <summary>
    /// Unlike the main grid, any column here can be hidden, Drive included.
    /// </summary>
    public void SetSmartDetailsColumnHidden(string columnName, bool hidden)
    {
        List<string> columns = ParseSmartDetailsHiddenColumns();
        columns.RemoveAll(c => c.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        if (hidden)
        {
            columns.Add(columnName.Trim());
        }

        SmartDetailsHiddenColumnsCsv = SerializeColumnList(columns);
    }

    /// <summary>
    /// Stores a fresh record for the partition, stamped now. It first removes any record with the
    /// same drive letter, the same identity key or the same stable key, so a disk that moved to
    /// another letter or port leaves a single entry. Both keys are compared because the identity
    /// key prefers the port while the stable key ignores it.
    /// </summary>
    public void RememberExternalDrive(PartitionRecord record)
    {
        List<KnownExternalDrive> drives = ParseKnownExternalDrives();
        string key = ExternalIdentityKey(record);
        string stableKey = ExternalStableKey(record);
        drives.RemoveAll(d => d.Drive.Equals(record.Drive, StringComparison.OrdinalIgnoreCase)
            || (key.Length > 0 && d.IdentityKey.Equals(key, StringComparison.OrdinalIgnoreCase))
            || (stableKey.Length > 0 && ExternalStableKey(d).Equals(stableKey, StringComparison.OrdinalIgnoreCase)));
        drives.Add(new KnownExternalDrive(record.Drive, key, record.PhysicalDriveIndex, record.PhysicalDevice, record.PhysicalInterface, record.PhysicalPort, DateTime.Now));
        KnownExternalDrivesCsv = SerializeKnownExternalDrives(drives);
    }

    /// <summary>
    /// Seven-field records hold drive, identity key, physical index, device, interface, port and
    /// last-seen time. Shorter records have no identity field, so their fields shift left by one
    /// and the identity is recomputed from index, device and port. A blank stored identity is
    /// recomputed as well. Duplicates collapse by identity key, or by drive when no key can be
    /// built, keeping the last; the result is sorted by drive.
    /// </summary>
    public List<KnownExternalDrive> ParseKnownExternalDrives()
    {
        var result = new List<KnownExternalDrive>();
        foreach (string entry in KnownExternalDrivesCsv.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split('|');
            if (parts.Length < 2) continue;
            string drive = NormalizeDrive(parts[0]);
            bool hasIdentity = parts.Length >= 7;
            string identity = hasIdentity ? DecodePart(parts[1]) : "";
            int offset = hasIdentity ? 2 : 1;
            int? phys = parts.Length > offset && int.TryParse(parts[offset], NumberStyles.Integer, CultureInfo.InvariantCulture, out int p) ? p : null;
            string device = parts.Length > offset + 1 ? DecodePart(parts[offset + 1]) : "";
            string iface = parts.Length > offset + 2 ? DecodePart(parts[offset + 2]) : "";
            string port = parts.Length > offset + 3 ? DecodePart(parts[offset + 3]) : "";
            identity = string.IsNullOrWhiteSpace(identity) ? ExternalIdentityKey(phys, device, port) : identity;
            DateTime seen = parts.Length > offset + 4 && DateTime.TryParse(DecodePart(parts[offset + 4]), null, DateTimeStyles.RoundtripKind, out DateTime dt) ? dt : DateTime.MinValue;
            if (drive.Length > 0)
            {
                result.Add(new KnownExternalDrive(drive, identity, phys, device, iface, port, seen));
            }
        }

        return result.GroupBy(d => d.IdentityKey.Length > 0 ? d.IdentityKey : d.Drive, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last())
            .OrderBy(d => d.Drive, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Tries every candidate from ExternalProfileKeys, so a profile saved under either the stable
    /// key or the port-based identity key is found. Returns null when the record yields no key or
    /// no profile matches.
    /// </summary>
    public ExternalDriveProfile? GetExternalProfile(PartitionRecord record)
    {
        List<string> keys = ExternalProfileKeys(record).ToList();
        if (keys.Count == 0) return null;
        return ParseExternalDriveProfiles().FirstOrDefault(p => keys.Any(k => p.IdentityKey.Equals(k, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Same lookup for a remembered drive, with its stored identity key as the second candidate.
    /// </summary>
    public ExternalDriveProfile? GetExternalProfile(KnownExternalDrive drive)
    {
        List<string> keys = ExternalProfileKeys(drive).ToList();
        if (keys.Count == 0) return null;
        return ParseExternalDriveProfiles().FirstOrDefault(p => keys.Any(k => p.IdentityKey.Equals(k, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The profile is written under ExternalProfileKey, which prefers the stable device or index
    /// key over the port-based identity.
    /// </summary>
    public void SetExternalProfile(PartitionRecord record, string displayName, double minFreeGb, double minFreePercent, int temperatureWarningC, bool customSpace, bool customTemperature, bool backupExpected, int missingWarningDays, string backupSchedule = "")
    {
        SetExternalProfile(ExternalProfileKey(record), displayName, minFreeGb, minFreePercent, temperatureWarningC, customSpace, customTemperature, backupExpected, missingWarningDays, backupSchedule);
    }

    public void SetExternalProfile(KnownExternalDrive drive, string displayName, double minFreeGb, double minFreePercent, int temperatureWarningC, bool customSpace, bool customTemperature, bool backupExpected, int missingWarningDays, string backupSchedule = "")
    {
        SetExternalProfile(ExternalProfileKey(drive), displayName, minFreeGb, minFreePercent, temperatureWarningC, customSpace, customTemperature, backupExpected, missingWarningDays, backupSchedule);
    }

    /// <summary>
    /// Returns silently when no key could be built, and replaces any profile with the same key.
    /// Numbers go through Compat.Clamp with 0..100000, 0..100, 35..90 and 1..365. The schedule is
    /// reduced to a known value or empty, and ChangedAt becomes now.
    /// </summary>
    private void SetExternalProfile(string key, string displayName, double minFreeGb, double minFreePercent, int temperatureWarningC, bool customSpace, bool customTemperature, bool backupExpected, int missingWarningDays, string backupSchedule)
    {
        if (key.Length == 0) return;
        List<ExternalDriveProfile> profiles = ParseExternalDriveProfiles();
        profiles.RemoveAll(p => p.IdentityKey.Equals(key, StringComparison.OrdinalIgnoreCase));
        profiles.Add(new ExternalDriveProfile(
            key,
            displayName.Trim(),
            Compat.Clamp(minFreeGb, 0, 100000),
            Compat.Clamp(minFreePercent, 0, 100),
            Compat.Clamp(temperatureWarningC, 35, 90),
            customSpace,
            customTemperature,
            backupExpected,
            Compat.Clamp(missingWarningDays, 1, 365),
            NormalizeBackupSchedule(backupSchedule),
            DateTime.Now));
        ExternalDriveProfilesCsv = SerializeExternalProfiles(profiles);
    }

    /// <summary>
    /// Removes by trimmed key, compared case-insensitively. An empty key does nothing.
    /// </summary>
    public void ClearExternalProfile(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0) return;
        List<ExternalDriveProfile> profiles = ParseExternalDriveProfiles();
        profiles.RemoveAll(p => p.IdentityKey.Equals(key, StringComparison.OrdinalIgnoreCase));
        ExternalDriveProfilesCsv = SerializeExternalProfiles(profiles);
    }

    /// <summary>
    /// Needs at least seven fields: key, name, minimum free space, minimum percent, temperature and
    /// the two custom flags. Backup flag, missing days, schedule and changed time may follow, and
    /// flags accept 1 or true. Unreadable numbers fall back to the current global settings, so the
    /// result depends on those values at call time. Records without a key are dropped and
    /// duplicates keep the last. The list is ordered by display name, whereas
    /// SerializeExternalProfiles orders by key.
    /// </summary>
    public List<ExternalDriveProfile> ParseExternalDriveProfiles()
    {
        var result = new List<ExternalDriveProfile>();
        foreach (string entry in ExternalDriveProfilesCsv.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split('|');
            if (parts.Length < 7) continue;
            string key = DecodePart(parts[0]);
            string name = DecodePart(parts[1]);
            double minFree = double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedMinFree) ? parsedMinFree : MinFreeGB;
            double minPercent = double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedMinPercent) ? parsedMinPercent : MinFreePercent;
            int temperature = int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedTemperature) ? parsedTemperature : SmartTemperatureWarningC;
            bool customSpace = parts[5] == "1" || parts[5].Equals("true", StringComparison.OrdinalIgnoreCase);
            bool customTemperature = parts[6] == "1" || parts[6].Equals("true", StringComparison.OrdinalIgnoreCase);
            bool backup = parts.Length > 7 && (parts[7] == "1" || parts[7].Equals("true", StringComparison.OrdinalIgnoreCase));
            // Missing days are bounded only when parsed; the fallback is the global value as it
            // currently stands.
            int missing = parts.Length > 8 && int.TryParse(parts[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedMissing) ? Compat.Clamp(parsedMissing, 1, 365) : ExternalBackupMissingDays;
            string backupSchedule = parts.Length > 10 ? NormalizeBackupSchedule(DecodePart(parts[9])) : "";
            // In the full eleven-field layout the changed time sits at index 10. A ten-field
            // record has no schedule, and its changed time is at index 9.
            int changedIndex = parts.Length > 10 ? 10 : parts.Length > 9 ? 9 : 7;
            DateTime changed = parts.Length > changedIndex && DateTime.TryParse(DecodePart(parts[changedIndex]), null, DateTimeStyles.RoundtripKind, out DateTime dt) ? dt : DateTime.MinValue;
            if (key.Length > 0)
            {
                result.Add(new ExternalDriveProfile(key, name, minFree, minPercent, temperature, customSpace, customTemperature, backup, missing, backupSchedule, changed));
            }
        }

        return result.GroupBy(p => p.IdentityKey, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// An unrecognized kind normalizes to empty, so the call then only removes the drive's
    /// override, as ClearDriveTypeOverride does.
    /// </summary>
    public void SetDriveTypeOverride(string drive, string kind)
    {
        string normalized = NormalizeDrive(drive);
        List<DriveTypeOverride> overrides = ParseDriveTypeOverrides();
        overrides.RemoveAll(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        kind = NormalizeKind(kind);
        if (normalized.Length > 0 && kind.Length > 0)
        {
            overrides.Add(new DriveTypeOverride(normalized, kind));
        }

        DriveTypeOverridesCsv = SerializeTypeOverrides(overrides);
    }

    public void ClearDriveTypeOverride(string drive)
    {
        string normalized = NormalizeDrive(drive);
        List<DriveTypeOverride> overrides = ParseDriveTypeOverrides();
        overrides.RemoveAll(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        DriveTypeOverridesCsv = SerializeTypeOverrides(overrides);
    }

    /// <summary>
    /// Records are drive|kind. Records whose kind is not recognized are dropped, and the last
    /// record per drive wins.
    /// </summary>
    public List<DriveTypeOverride> ParseDriveTypeOverrides()
    {
        var result = new List<DriveTypeOverride>();
        foreach (string entry in DriveTypeOverridesCsv.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split('|');
            if (parts.Length < 2) continue;
            string drive = NormalizeDrive(parts[0]);
            string kind = NormalizeKind(parts[1]);
            if (drive.Length > 0 && kind.Length > 0)
            {
                result.Add(new DriveTypeOverride(drive, kind));
            }
        }

        return result.GroupBy(o => o.Drive, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).OrderBy(o => o.Drive, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// An unrecognized connection normalizes to empty, so the call then only removes the drive's
    /// override.
    /// </summary>
    public void SetDriveConnectionOverride(string drive, string connection)
    {
        string normalized = NormalizeDrive(drive);
        List<DriveConnectionOverride> overrides = ParseDriveConnectionOverrides();
        overrides.RemoveAll(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        connection = NormalizeConnection(connection);
        if (normalized.Length > 0 && connection.Length > 0)
        {
            overrides.Add(new DriveConnectionOverride(normalized, connection));
        }

        DriveConnectionOverridesCsv = SerializeConnectionOverrides(overrides);
    }

    public void ClearDriveConnectionOverride(string drive)
    {
        string normalized = NormalizeDrive(drive);
        List<DriveConnectionOverride> overrides = ParseDriveConnectionOverrides();
        overrides.RemoveAll(o => o.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        DriveConnectionOverridesCsv = SerializeConnectionOverrides(overrides);
    }

    /// <summary>
    /// Records are drive|connection, filtered and deduplicated the same way as the type overrides.
    /// </summary>
    public List<DriveConnectionOverride> ParseDriveConnectionOverrides()
    {
        var result = new List<DriveConnectionOverride>();
        foreach (string entry in DriveConnectionOverridesCsv.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split('|');
            if (parts.Length < 2) continue;
            string drive = NormalizeDrive(parts[0]);
            string connection = NormalizeConnection(parts[1]);
            if (drive.Length > 0 && connection.Length > 0)
            {
                result.Add(new DriveConnectionOverride(drive, connection));
            }
        }

        return result.GroupBy(o => o.Drive, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).OrderBy(o => o.Drive, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Folders are compared after NormalizeCloudPath, so environment variables, relative segments
    /// and trailing backslashes do not create separate entries.
    /// </summary>
    public string GetCloudFolderProviderOverride(string folder)
    {
        string normalized = NormalizeCloudPath(folder);
        return ParseCloudFolderProviderOverrides().FirstOrDefault(o => o.Folder.Equals(normalized, StringComparison.OrdinalIgnoreCase))?.Provider ?? "";
    }

    /// <summary>
    /// An empty provider removes the folder's override instead of storing one.
    /// </summary>
    public void SetCloudFolderProviderOverride(string folder, string provider)
    {
        string normalized = NormalizeCloudPath(folder);
        List<CloudFolderOverride> overrides = ParseCloudFolderProviderOverrides();
        overrides.RemoveAll(o => o.Folder.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        provider = (provider ?? "").Trim();
        if (normalized.Length > 0 && provider.Length > 0)
        {
            overrides.Add(new CloudFolderOverride(provider, normalized));
        }

        CloudFolderProviderOverridesCsv = SerializeCloudFolders(overrides);
    }

    public void ClearCloudFolderProviderOverride(string folder)
    {
        string normalized = NormalizeCloudPath(folder);
        List<CloudFolderOverride> overrides = ParseCloudFolderProviderOverrides();
        overrides.RemoveAll(o => o.Folder.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        CloudFolderProviderOverridesCsv = SerializeCloudFolders(overrides);
    }

    /// <summary>
    /// Unlike provider overrides, a manual folder is kept even with an empty provider, which is
    /// stored as Cloud.
    /// </summary>
    public void AddManualCloudFolder(string? provider, string folder)
    {
        string normalized = NormalizeCloudPath(folder);
        List<CloudFolderOverride> overrides = ParseManualCloudFolders();
        overrides.RemoveAll(o => o.Folder.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        provider = (provider ?? "").Trim();
        if (normalized.Length > 0)
        {
            overrides.Add(new CloudFolderOverride(provider.Length == 0 ? "Cloud" : provider, normalized));
        }

        ManualCloudFoldersCsv = SerializeCloudFolders(overrides);
    }

    public void RemoveManualCloudFolder(string folder)
    {
        string normalized = NormalizeCloudPath(folder);
        List<CloudFolderOverride> overrides = ParseManualCloudFolders();
        overrides.RemoveAll(o => o.Folder.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        ManualCloudFoldersCsv = SerializeCloudFolders(overrides);
    }

    public List<CloudFolderOverride> ParseManualCloudFolders()
    {
        return ParseCloudFolders(ManualCloudFoldersCsv);
    }

    public List<CloudFolderOverride> ParseCloudFolderProviderOverrides()
    {
        return ParseCloudFolders(CloudFolderProviderOverridesCsv);
    }

    /// <summary>
    /// Shared by both cloud-folder lists. Records are provider|folder, each Base64 with a raw-text
    /// fallback. Empty providers become Cloud, and records whose folder normalizes to empty are
    /// dropped. Duplicate folders keep the last record, and the output is sorted by provider then
    /// folder, matching SerializeCloudFolders.
    /// </summary>
    private static List<CloudFolderOverride> ParseCloudFolders(string text)
    {
        var result = new List<CloudFolderOverride>();
        foreach (string entry in (text ?? "").Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split('|');
            if (parts.Length < 2) continue;
            string provider = DecodePart(parts[0]).Trim();
            string folder = NormalizeCloudPath(DecodePart(parts[1]));
            if (folder.Length > 0)
            {
                result.Add(new CloudFolderOverride(provider.Length == 0 ? "Cloud" : provider, folder));
            }
        }

        return result
            .GroupBy(o => o.Folder, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Last())
            .OrderBy(o => o.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.Folder, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Stores a per-drive override with Compat.Clamp bounds of 0..100000 and 0..100. Reparsing
    /// marks it as custom.
    /// </summary>
    public void SetDriveThreshold(string drive, double minGb, double minPercent)
    {
        string normalized = NormalizeDrive(drive);
        List<DriveThreshold> thresholds = ParseDriveThresholds();
        thresholds.RemoveAll(t => t.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (normalized.Length > 0)
        {
            thresholds.Add(new DriveThreshold(normalized, Compat.Clamp(minGb, 0, 100000), Compat.Clamp(minPercent, 0, 100), true));
        }

        DriveThresholdsCsv = SerializeThresholds(thresholds);
    }

    public void ClearDriveThreshold(string drive)
    {
        string normalized = NormalizeDrive(drive);
        List<DriveThreshold> thresholds = ParseDriveThresholds();
        thresholds.RemoveAll(t => t.Drive.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        DriveThresholdsCsv = SerializeThresholds(thresholds);
    }

    /// <summary>
    /// Records are drive|minimum space|minimum percent, with numbers in the invariant culture, so a
    /// comma decimal such as 10,5 does not parse. A record missing a field or holding an unreadable
    /// number is dropped, not defaulted. The rest are bounded, marked custom, deduplicated by drive
    /// keeping the last, and sorted.
    /// </summary>
    public List<DriveThreshold> ParseDriveThresholds()
    {
        var result = new List<DriveThreshold>();
        foreach (string entry in DriveThresholdsCsv.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split('|');
            if (parts.Length < 3) continue;
            string drive = NormalizeDrive(parts[0]);
            if (drive.Length == 0) continue;
            if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double gb)) continue;
            if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double percent)) continue;
            result.Add(new DriveThreshold(drive, Compat.Clamp(gb, 0, 100000), Compat.Clamp(percent, 0, 100), true));
        }

        return result.GroupBy(t => t.Drive, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).OrderBy(t => t.Drive, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Accepts any drive spelling NormalizeDrive understands, such as c, c: or C:\.
    /// </summary>
    public bool IsDriveIgnored(string drive)
    {
        string normalized = NormalizeDrive(drive);
        return ParseIgnoredDrives().Contains(normalized, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The list is re-sorted on every change, and a drive that normalizes to empty is never added.
    /// </summary>
    public void SetDriveIgnored(string drive, bool ignored)
    {
        string normalized = NormalizeDrive(drive);
        List<string> drives = ParseIgnoredDrives();
        drives.RemoveAll(d => d.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (ignored && normalized.Length > 0)
        {
            drives.Add(normalized);
        }

        IgnoredDrivesCsv = string.Join(",", drives.OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Accepts commas, semicolons, spaces, tabs and line breaks as separators, so hand-edited text
    /// with mixed separators still parses.
    /// </summary>
    public List<string> ParseIgnoredDrives()
    {
        return IgnoredDrivesCsv
            .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeDrive)
            .Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Trims, strips trailing slashes and uppercases, then cuts anything that starts with a letter
    /// and a colon down to those two characters. So d becomes D:, c:\ becomes C: and e:\data
    /// becomes E:. Other text, such as a UNC share, comes back uppercased without trailing slashes.
    /// Every per-drive list compares on this form.
    /// </summary>
    private static string NormalizeDrive(string drive)
    {
        string trimmed = drive.Trim().TrimEnd('\\', '/').ToUpperInvariant();
        if (trimmed.Length == 1 && char.IsLetter(trimmed[0]))
        {
            return trimmed + ":";
        }

        if (trimmed.Length >= 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':')
        {
            return trimmed.Substring(0, 2);
        }

        return trimmed;
    }

    /// <summary>
    /// Only the shape is checked: exactly seven characters, four digits, a dash and two digits.
    /// Anything else becomes empty.
    /// </summary>
    private static string NormalizeYearMonth(string value)
    {
        value = (value ?? "").Trim();
        if (value.Length != 7 || value[4] != '-' || !value.Take(4).All(char.IsDigit) || !value.Skip(5).All(char.IsDigit))
        {
            return "";
        }

        return value;
    }

    /// <summary>
    /// Parses with the invariant culture, assuming local time when no zone is given, and keeps only
    /// the date part in yyyy-MM-dd form. Empty or unreadable text becomes empty, and a value
    /// already in that form comes back unchanged.
    /// </summary>
    private static string NormalizeDate(string value)
    {
        value = (value ?? "").Trim();
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dt)
            ? dt.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>
    /// Numbers use the invariant culture with at most three decimals, so 10.12345 is written as
    /// 10.123 and 5 as 5. The custom flag is not stored, because every parsed threshold is custom.
    /// </summary>
    private static string SerializeThresholds(IEnumerable<DriveThreshold> thresholds)
    {
        return string.Join(";", thresholds
            .Where(t => !string.IsNullOrWhiteSpace(t.Drive))
            .OrderBy(t => t.Drive, StringComparer.OrdinalIgnoreCase)
            .Select(t => string.Join("|", new[]
            {
                NormalizeDrive(t.Drive),
                t.MinFreeGB.ToString("0.###", CultureInfo.InvariantCulture),
                t.MinFreePercent.ToString("0.###", CultureInfo.InvariantCulture)
            })));
    }

    /// <summary>
    /// Kind names come from NormalizeKind and contain no separators, so they are written without
    /// Base64.
    /// </summary>
    private static string SerializeTypeOverrides(IEnumerable<DriveTypeOverride> overrides)
    {
        return string.Join(";", overrides
            .Where(o => !string.IsNullOrWhiteSpace(o.Drive) && !string.IsNullOrWhiteSpace(o.Kind))
            .OrderBy(o => o.Drive, StringComparer.OrdinalIgnoreCase)
            .Select(o => NormalizeDrive(o.Drive) + "|" + NormalizeKind(o.Kind)));
    }

    private static string SerializeConnectionOverrides(IEnumerable<DriveConnectionOverride> overrides)
    {
        return string.Join(";", overrides
            .Where(o => !string.IsNullOrWhiteSpace(o.Drive) && !string.IsNullOrWhiteSpace(o.Connection))
            .OrderBy(o => o.Drive, StringComparer.OrdinalIgnoreCase)
            .Select(o => NormalizeDrive(o.Drive) + "|" + NormalizeConnection(o.Connection)));
    }

    /// <summary>
    /// Both fields are Base64 because folder paths may contain separator characters. Sorting as the
    /// parser does keeps the output stable.
    /// </summary>
    private static string SerializeCloudFolders(IEnumerable<CloudFolderOverride> folders)
    {
        return string.Join(";", folders
            .Where(o => !string.IsNullOrWhiteSpace(o.Folder))
            .OrderBy(o => o.Provider, StringComparer.OrdinalIgnoreCase)
            .ThenBy(o => o.Folder, StringComparer.OrdinalIgnoreCase)
            .Select(o => EncodePart((o.Provider ?? "").Trim()) + "|" + EncodePart(NormalizeCloudPath(o.Folder))));
    }

    /// <summary>
    /// Always writes the seven-field layout. A null index becomes an empty field, and
    /// DateTime.MinValue becomes an empty time, which parses back to MinValue.
    /// </summary>
    private static string SerializeSmartMappings(IEnumerable<SmartMappingOverride> overrides)
    {
        return string.Join(";", overrides
            .Where(o => !string.IsNullOrWhiteSpace(o.Drive))
            .OrderBy(o => o.Drive, StringComparer.OrdinalIgnoreCase)
            .Select(o => string.Join("|", new[]
            {
                NormalizeDrive(o.Drive),
                EncodePart(o.SourceId),
                o.PhysicalDriveIndex?.ToString(CultureInfo.InvariantCulture) ?? "",
                EncodePart(o.DeviceSpec),
                EncodePart(o.Interface),
                EncodePart(o.Trust),
                EncodePart(o.LearnedAt == DateTime.MinValue ? "" : o.LearnedAt.ToString("o"))
            })));
    }

    /// <summary>
    /// Always writes the seven-field layout with the identity field, so ParseKnownExternalDrives
    /// reads the stored identity back instead of recomputing it.
    /// </summary>
    internal static string SerializeKnownExternalDrives(IEnumerable<KnownExternalDrive> drives)
    {
        return string.Join(";", drives
            .Where(d => !string.IsNullOrWhiteSpace(d.Drive))
            .OrderBy(d => d.Drive, StringComparer.OrdinalIgnoreCase)
            .Select(d => string.Join("|", new[]
            {
                NormalizeDrive(d.Drive),
                EncodePart(d.IdentityKey),
                d.PhysicalDriveIndex?.ToString(CultureInfo.InvariantCulture) ?? "",
                EncodePart(d.PhysicalDevice),
                EncodePart(d.Interface),
                EncodePart(d.Port),
                EncodePart(d.LastSeenAt == DateTime.MinValue ? "" : d.LastSeenAt.ToString("o"))
            })));
    }

    /// <summary>
    /// Writes all eleven fields, with flags as 1 or 0 and the schedule normalized again, so the
    /// next parse reads the full layout.
    /// </summary>
    private static string SerializeExternalProfiles(IEnumerable<ExternalDriveProfile> profiles)
    {
        return string.Join(";", profiles
            .Where(p => !string.IsNullOrWhiteSpace(p.IdentityKey))
            .OrderBy(p => p.IdentityKey, StringComparer.OrdinalIgnoreCase)
            .Select(p => string.Join("|", new[]
            {
                EncodePart(p.IdentityKey),
                EncodePart(p.DisplayName),
                p.MinFreeGB.ToString("0.###", CultureInfo.InvariantCulture),
                p.MinFreePercent.ToString("0.###", CultureInfo.InvariantCulture),
                p.TemperatureWarningC.ToString(CultureInfo.InvariantCulture),
                p.CustomSpaceThreshold ? "1" : "0",
                p.CustomTemperatureThreshold ? "1" : "0",
                p.BackupExpected ? "1" : "0",
                p.MissingWarningDays.ToString(CultureInfo.InvariantCulture),
                EncodePart(NormalizeBackupSchedule(p.BackupSchedule)),
                EncodePart(p.ChangedAt == DateTime.MinValue ? "" : p.ChangedAt.ToString("o"))
            })));
    }

    /// <summary>
    /// Reduces a list separated by commas, semicolons or line breaks to unique normalized drives in
    /// sorted order, joined by commas.
    /// </summary>
    private static string NormalizeDriveStateCsv(string text)
    {
        IEnumerable<string> drives = text.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeDrive)
            .Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase);
        return string.Join(",", drives);
    }

    /// <summary>
    /// Base64 output uses only letters, digits, +, / and =, so a value containing | or ; cannot
    /// break the record layout. Null is encoded as empty.
    /// </summary>
    private static string EncodePart(string value)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
    }

    /// <summary>
    /// Text that is not valid Base64 is returned as it is, so plain hand-written fields still load.
    /// </summary>
    private static string DecodePart(string value)
    {
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
        }
        catch
        {
            return value ?? "";
        }
    }

    /// <summary>
    /// Maps accepted spellings to one canonical kind: dvd becomes CD/DVD, RamDisk becomes RAM,
    /// Floppy becomes Diskette and Band becomes Tape. Anything else yields empty, which the callers
    /// treat as no override.
    /// </summary>
    private static string NormalizeKind(string kind)
    {
        string value = kind.Trim();
        if (value.Equals("Local", StringComparison.OrdinalIgnoreCase)) return "Local";
        if (value.Equals("Mapped", StringComparison.OrdinalIgnoreCase)) return "Mapped";
        if (value.Equals("CD/DVD", StringComparison.OrdinalIgnoreCase) || value.Equals("CD", StringComparison.OrdinalIgnoreCase) || value.Equals("DVD", StringComparison.OrdinalIgnoreCase)) return "CD/DVD";
        if (value.Equals("RAM", StringComparison.OrdinalIgnoreCase) || value.Equals("RamDisk", StringComparison.OrdinalIgnoreCase)) return "RAM";
        if (value.Equals("Diskette", StringComparison.OrdinalIgnoreCase) || value.Equals("Floppy", StringComparison.OrdinalIgnoreCase)) return "Diskette";
        if (value.Equals("Tape", StringComparison.OrdinalIgnoreCase) || value.Equals("Band", StringComparison.OrdinalIgnoreCase)) return "Tape";
        return "";
    }

    /// <summary>
    /// Strips surrounding quotes, expands environment variables and makes the path absolute, so
    /// relative text resolves against the current directory. Trailing backslashes are then removed.
    /// If expansion or Path.GetFullPath throws, the trimmed input is used without trailing
    /// backslashes.
    /// </summary>
    private static string NormalizeCloudPath(string path)
    {
        path = (path ?? "").Trim().Trim('"');
        if (path.Length == 0) return "";
        try
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)).TrimEnd('\\');
        }
        catch
        {
            return path.TrimEnd('\\');
        }
    }

    /// <summary>
    /// Folds accepted spellings into canonical names: Lokal and Local become Internal, Extern
    /// becomes External, and Mapped and Netzwerk become Network. Unrecognized text becomes empty,
    /// which SetDriveConnectionOverride treats as removal.
    /// </summary>
    private static string NormalizeConnection(string connection)
    {
        string value = (connection ?? "").Trim();
        if (value.Equals("Cloud", StringComparison.OrdinalIgnoreCase)) return "Cloud";
        if (value.Equals("Local", StringComparison.OrdinalIgnoreCase) || value.Equals("Lokal", StringComparison.OrdinalIgnoreCase) || value.Equals("Internal", StringComparison.OrdinalIgnoreCase)) return "Internal";
        if (value.Equals("External", StringComparison.OrdinalIgnoreCase) || value.Equals("Extern", StringComparison.OrdinalIgnoreCase)) return "External";
        if (value.Equals("USB", StringComparison.OrdinalIgnoreCase)) return "USB";
        if (value.Equals("UASP", StringComparison.OrdinalIgnoreCase)) return "UASP";
        if (value.Equals("SATA", StringComparison.OrdinalIgnoreCase)) return "SATA";
        if (value.Equals("NVMe", StringComparison.OrdinalIgnoreCase) || value.Equals("NVME", StringComparison.OrdinalIgnoreCase)) return "NVMe";
        if (value.Equals("SCSI", StringComparison.OrdinalIgnoreCase)) return "SCSI";
        if (value.Equals("SAS", StringComparison.OrdinalIgnoreCase)) return "SAS";
        if (value.Equals("IDE", StringComparison.OrdinalIgnoreCase)) return "IDE";
        if (value.Equals("Network", StringComparison.OrdinalIgnoreCase) || value.Equals("Netzwerk", StringComparison.OrdinalIgnoreCase) || value.Equals("Mapped", StringComparison.OrdinalIgnoreCase)) return "Network";
        if (value.Equals("Unknown", StringComparison.OrdinalIgnoreCase) || value.Equals("Unbekannt", StringComparison.OrdinalIgnoreCase)) return "Unknown";
        return "";
    }

    /// <summary>
    /// The known trust levels are learned, auto and manual. Anything else, including empty, becomes
    /// manual.
    /// </summary>
    private static string NormalizeTrust(string trust)
    {
        string value = (trust ?? "").Trim();
        if (value.Equals("learned", StringComparison.OrdinalIgnoreCase)) return "learned";
        if (value.Equals("auto", StringComparison.OrdinalIgnoreCase)) return "auto";
        if (value.Equals("manual", StringComparison.OrdinalIgnoreCase)) return "manual";
        return "manual";
    }

    /// <summary>
    /// Accepts daily, weekly, monthly or a weekday name in any case and returns it lowercase. Other
    /// text becomes empty.
    /// </summary>
    public static string NormalizeBackupSchedule(string schedule)
    {
        string value = (schedule ?? "").Trim().ToLowerInvariant();
        if (value is "daily" or "weekly" or "monday" or "tuesday" or "wednesday" or "thursday" or "friday" or "saturday" or "sunday" or "monthly") return value;
        return "";
    }

    public static string ExternalIdentityKey(PartitionRecord record)
    {
        return ExternalIdentityKey(record.PhysicalDriveIndex, record.PhysicalDevice, record.PhysicalPort);
    }

    public static string ExternalStableKey(PartitionRecord record)
    {
        return ExternalStableKey(record.PhysicalDriveIndex, record.PhysicalDevice);
    }

    public static string ExternalStableKey(KnownExternalDrive drive)
    {
        return ExternalStableKey(drive.PhysicalDriveIndex, drive.PhysicalDevice);
    }

    /// <summary>
    /// Prefers the stable key, so the profile key does not change when only the port differs.
    /// Without a device name or an index it falls back to the identity key, which can then only
    /// come from the port.
    /// </summary>
    public static string ExternalProfileKey(PartitionRecord record)
    {
        string stable = ExternalStableKey(record);
        return stable.Length > 0 ? stable : ExternalIdentityKey(record);
    }

    /// <summary>
    /// For a remembered drive the fallback is its stored identity key.
    /// </summary>
    public static string ExternalProfileKey(KnownExternalDrive drive)
    {
        string stable = ExternalStableKey(drive);
        return stable.Length > 0 ? stable : drive.IdentityKey;
    }

    /// <summary>
    /// Yields the profile key and then the identity key, skipping blanks and case-insensitive
    /// duplicates. When a port is known alongside a device name, these are two different keys.
    /// </summary>
    public static IEnumerable<string> ExternalProfileKeys(PartitionRecord record)
    {
        foreach (string key in new[] { ExternalProfileKey(record), ExternalIdentityKey(record) }.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return key;
        }
    }

    public static IEnumerable<string> ExternalProfileKeys(KnownExternalDrive drive)
    {
        foreach (string key in new[] { ExternalProfileKey(drive), drive.IdentityKey }.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            yield return key;
        }
    }

    /// <summary>
    /// Builds the key from the device name when present, otherwise from the index. Index 2 with no
    /// device gives disk:2, which is normalized to DISK_2.
    /// </summary>
    public static string ExternalStableKey(int? physicalDriveIndex, string? physicalDevice)
    {
        string source = !string.IsNullOrWhiteSpace(physicalDevice) ? "device:" + physicalDevice
            : physicalDriveIndex.HasValue ? "disk:" + physicalDriveIndex.Value.ToString(CultureInfo.InvariantCulture) : "";
        return NormalizeExternalKey(source);
    }

    /// <summary>
    /// Like the stable key, but the port takes priority. Port 1-2 gives port:1-2, which normalizes
    /// to PORT_1_2, whatever device or index is known.
    /// </summary>
    public static string ExternalIdentityKey(int? physicalDriveIndex, string? physicalDevice, string? port)
    {
        string source = !string.IsNullOrWhiteSpace(port) ? "port:" + port
            : !string.IsNullOrWhiteSpace(physicalDevice) ? "device:" + physicalDevice
            : physicalDriveIndex.HasValue ? "disk:" + physicalDriveIndex.Value.ToString(CultureInfo.InvariantCulture) : "";
        return NormalizeExternalKey(source);
    }

    /// <summary>
    /// Uppercases letters and digits, turns every other character into an underscore and trims
    /// underscores at both ends. Inner runs are kept, so "disk: 3" becomes DISK__3.
    /// </summary>
    private static string NormalizeExternalKey(string source)
    {
        if (string.IsNullOrWhiteSpace(source)) return "";
        var chars = source.Select(ch => char.IsLetterOrDigit(ch) ? char.ToUpperInvariant(ch) : '_').ToArray();
        return new string(chars).Trim('_');
    }

    /// <summary>
    /// Splits on commas, semicolons, pipes and whitespace, trims, and drops Drive unless allowed.
    /// It then removes case-insensitive duplicates, keeping the first spelling, and sorts.
    /// </summary>
    private static List<string> ParseColumnList(string text, bool allowDrive)
    {
        return (text ?? "")
            .Split(new[] { ',', ';', '|', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .Where(c => allowDrive || !c.Equals("Drive", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Deduplicates and sorts again, so an unsorted list from a caller still serializes
    /// canonically.
    /// </summary>
    private static string SerializeColumnList(IEnumerable<string> columns)
    {
        return string.Join(",", columns
            .Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
    }
}
