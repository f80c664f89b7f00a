/*
 * Keeps the application's settings in a JSON file under the runtime folder and mirrors them into a
 * per-user registry key. It also keeps timestamped backup folders and the per-user Run entry in
 * step. Load takes the first source that yields settings, in this order: the JSON file, the
 * registry key, the legacy PowerShell settings file, then built-in defaults. Any source other than
 * the JSON file is saved right away, so later starts read the JSON. Save is the only write path:
 * it normalizes, backs up the current files, writes JSON, mirrors to the registry, refreshes the
 * registry snapshot and updates autostart. Registry, snapshot and autostart failures are only
 * logged, but file errors from the JSON write or the backup folder reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Festplattenwarner {
internal static class SettingsStore {
    /// <summary>
    /// Settings read from the JSON file are only mirrored to the registry, not saved. A normal
    /// start therefore writes no backup folder and leaves the JSON file and the Run entry
    /// untouched. Each fallback branch goes through Save, which writes the JSON file, so the next
    /// start takes the first branch.
    /// </summary>
    public static AppSettings Load(Logger logger) {
        RuntimePaths.Ensure();
        var settings = TryLoadJson(RuntimePaths.SettingsJson);
        if (settings != null) {
            settings.Normalize();
            TryMirrorToRegistry(settings, logger);
            return settings;
        }

        // Reached when the JSON file is missing or could not be read or parsed, because
        // TryLoadJson turns any exception into null. An existing registry key then wins even if a
        // damaged JSON file is still on disk; Save copies that file into the backup folder before
        // overwriting it.
        settings = TryLoadRegistry();
        if (settings != null) {
            settings.Normalize();
            Save(settings, logger, "registry-import");
            return settings;
        }

        // Tried only when the registry key does not exist or could not be read. The reason string
        // passed to Save ends up in the backup folder name and in LastBackupReason.
        settings = TryLoadLegacyPowerShellSettings();
        if (settings != null) {
            settings.Normalize();
            Save(settings, logger, "legacy-powershell-import");
            return settings;
        }

        // With no source found, defaults are saved with reason initial-defaults, which also sets
        // or removes the Run entry according to the default StartWithWindows.
        settings = new AppSettings();
        settings.Normalize();
        Save(settings, logger, "initial-defaults");
        return settings;
    }

    /// <summary>
    /// BackupNow runs first, so the backup holds the previous settings.json and registry snapshot.
    /// LastBackupReason is set afterwards, so the JSON written here carries this save's reason
    /// while the backed-up copy keeps the old one. The snapshot is refreshed after the mirror, so
    /// registry-settings.json matches the values just written.
    /// </summary>
    public static void Save(AppSettings settings, Logger logger, string reason) {
        RuntimePaths.Ensure();
        settings.Normalize();
        BackupNow(reason, logger);
        settings.LastBackupReason = reason;
        File.WriteAllText(RuntimePaths.SettingsJson, SimpleJson.Settings(settings));
        TryMirrorToRegistry(settings, logger);
        TryWriteRegistrySnapshot(logger);
        EnsureAutostart(settings.StartWithWindows, logger);
        logger.Info("settings saved reason=" + reason);
    }

    public static void BackupNow(string reason, Logger logger) {
        RuntimePaths.Ensure();
        // Every character that is not a letter, digit or hyphen becomes a hyphen:
        // "registry-import" stays as it is, and "manual save/now" becomes "manual-save-now".
        var safeReason = new string(reason.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '-').ToArray());
        // The folder is named yyyyMMdd-HHmmss in local time, then the reason. Two backups with the
        // same reason in the same second share one folder, and the later copies overwrite the
        // earlier ones.
        var dir = Path.Combine(RuntimePaths.Backups, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + safeReason);
        Directory.CreateDirectory(dir);
        // Missing source files are skipped, so an early backup folder may hold only
        // registry-current.json.
        CopyIfExists(RuntimePaths.SettingsJson, Path.Combine(dir, "settings.json"));
        CopyIfExists(RuntimePaths.RegistrySnapshotJson, Path.Combine(dir, "registry-settings.json"));
        CopyIfExists(RuntimePaths.HistoryJsonl, Path.Combine(dir, "drive-history.jsonl"));
        CopyIfExists(RuntimePaths.LogFile, Path.Combine(dir, "Festplattenwarner.log"));
        // Captures the registry key as it stands now, which inside Save is before the new values
        // are mirrored. A failure is only logged, and the backup is still reported as written.
        TryWriteRegistrySnapshot(logger, Path.Combine(dir, "registry-current.json"));
        logger.Info("backup written reason=" + reason + " dir=" + dir);
    }

    /// <summary>
    /// Opens the per-user Run key for writing, or creates it if absent. Enabling writes the quoted
    /// executable path followed by --autostart, which keeps a path with spaces as one argument.
    /// Disabling passes false so that a missing value is not an error. Any registry failure is
    /// logged and swallowed.
    /// </summary>
    public static void EnsureAutostart(bool enabled, Logger logger) {
        try {
            using (var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true) ?? Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true)) {
                if (enabled) {
                    var exe = Compat.ExePath();
                    key.SetValue("Festplattenwarner", "\"" + exe + "\" --autostart", RegistryValueKind.String);
                    logger.Info("autostart enabled path=" + exe);
                } else {
                    key.DeleteValue("Festplattenwarner", false);
                    logger.Info("autostart disabled");
                }
            }
        } catch (Exception ex) {
            logger.Error("autostart update failed", ex);
        }
    }

    /// <summary>
    /// Overwrites the status file on each call with the given flags and state text; file errors are
    /// not caught here.
    /// </summary>
    public static void WriteRuntimeStatus(bool trayVisible, bool mainVisible, string state) {
        RuntimePaths.Ensure();
        File.WriteAllText(RuntimePaths.RuntimeStatusJson, SimpleJson.RuntimeStatus(trayVisible, mainVisible, state));
    }

    /// <summary>
    /// Any failure, from an I/O error to a parse exception, yields null, so Load moves on to the
    /// next source.
    /// </summary>
    private static AppSettings TryLoadJson(string path) {
        try {
            if (!File.Exists(path)) return null;
            return SimpleJson.ReadSettings(File.ReadAllText(path));
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Reads just four numeric values by key name, each falling back to the AppSettings default
    /// when absent. Every other field stays at its default, and autostart and Active are forced on
    /// while automatic recycle bin emptying is forced off, whatever the file says. Because Load
    /// saves the result, the import also creates the Run entry.
    /// </summary>
    private static AppSettings TryLoadLegacyPowerShellSettings() {
        try {
            if (!File.Exists(RuntimePaths.LegacyPowerShellSettings)) return null;
            var json = File.ReadAllText(RuntimePaths.LegacyPowerShellSettings);
            var s = new AppSettings();
            s.MinFreeGB = SimpleJson.GetDouble(json, "MinFreeGB", s.MinFreeGB);
            s.MinFreePercent = SimpleJson.GetDouble(json, "MinFreePercent", s.MinFreePercent);
            s.CheckIntervalMinutes = SimpleJson.GetInt(json, "CheckIntervalMinutes", s.CheckIntervalMinutes);
            s.AlertCooldownMinutes = SimpleJson.GetInt(json, "AlertCooldownMinutes", s.AlertCooldownMinutes);
            s.StartWithWindows = true;
            s.AutoEmptyRecycleBinOnLowSpace = false;
            s.Active = true;
            return s;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Returns null only when the key is absent or reading throws. Once the key exists, each
    /// missing or wrongly typed value falls back on its own to the literal given here, so a partly
    /// filled key still yields complete settings. These literals, not the AppSettings defaults, are
    /// what this path uses.
    /// </summary>
    private static AppSettings TryLoadRegistry() {
        try {
            using (var key = Registry.CurrentUser.OpenSubKey("Software\\SolvoLix\\Festplattenwarner")) {
                if (key == null) return null;
                var s = new AppSettings();
                // Doubles come back through the string branch of ReadDouble, because
                // MirrorToRegistry stores them as invariant-culture strings such as "12.5".
                s.MinFreeGB = ReadDouble(key, "MinFreeGB", 10d);
                s.MinFreePercent = ReadDouble(key, "MinFreePercent", 2d);
                s.CheckIntervalMinutes = ReadInt(key, "CheckIntervalMinutes", 1440);
                s.AlertCooldownMinutes = ReadInt(key, "AlertCooldownMinutes", 1440);
                s.AutoEmptyRecycleBinOnLowSpace = ReadBool(key, "AutoEmptyRecycleBinOnLowSpace", false);
                s.StartWithWindows = ReadBool(key, "StartWithWindows", true);
                s.Active = ReadBool(key, "Active", true);
                s.Language = ReadString(key, "Language", "");
                s.IgnoredDrivesCsv = ReadString(key, "IgnoredDrivesCsv", "");
                s.ChartScaleMode = ReadString(key, "ChartScaleMode", "percent");
                s.DriveThresholdsCsv = ReadString(key, "DriveThresholdsCsv", "");
                s.DriveTypeOverridesCsv = ReadString(key, "DriveTypeOverridesCsv", "");
                s.DriveConnectionOverridesCsv = ReadString(key, "DriveConnectionOverridesCsv", "");
                s.CloudFolderProviderOverridesCsv = ReadString(key, "CloudFolderProviderOverridesCsv", "");
                s.ManualCloudFoldersCsv = ReadString(key, "ManualCloudFoldersCsv", "");
                s.CloudFolderStatusFiltersCsv = ReadString(key, "CloudFolderStatusFiltersCsv", "running");
                s.GridColumnWidthsCsv = ReadString(key, "GridColumnWidthsCsv", "");
                s.GridHiddenColumnsCsv = ReadString(key, "GridHiddenColumnsCsv", "");
                s.SmartDetailsColumnWidthsCsv = ReadString(key, "SmartDetailsColumnWidthsCsv", "");
                s.SmartDetailsHiddenColumnsCsv = ReadString(key, "SmartDetailsHiddenColumnsCsv", "");
                s.SubWindowStatesCsv = ReadString(key, "SubWindowStatesCsv", "");
                s.SubWindowGridColumnWidthsCsv = ReadString(key, "SubWindowGridColumnWidthsCsv", "");
                s.SubWindowGridHiddenColumnsCsv = ReadString(key, "SubWindowGridHiddenColumnsCsv", "");
                s.SmartMappingOverridesCsv = ReadString(key, "SmartMappingOverridesCsv", "");
                s.KnownExternalDrivesCsv = ReadString(key, "KnownExternalDrivesCsv", "");
                s.ExternalDriveProfilesCsv = ReadString(key, "ExternalDriveProfilesCsv", "");
                s.ExternalDriveStateCsv = ReadString(key, "ExternalDriveStateCsv", "");
                s.MainVerticalSplitPermille = ReadInt(key, "MainVerticalSplitPermille", 360);
                s.MainHorizontalSplitPermille = ReadInt(key, "MainHorizontalSplitPermille", 730);
                s.RightCloudSplitPermille = ReadInt(key, "RightCloudSplitPermille", 280);
                s.SettingsPanelCollapsed = ReadBool(key, "SettingsPanelCollapsed", false);
                s.CloudFolderOnlySyncRoots = ReadBool(key, "CloudFolderOnlySyncRoots", false);
                s.WarningRepeatCount = ReadInt(key, "WarningRepeatCount", 2);
                s.SmartWarningsEnabled = ReadBool(key, "SmartWarningsEnabled", true);
                s.SmartmontoolsOfferAsked = ReadBool(key, "SmartmontoolsOfferAsked", false);
                s.SmartmontoolsNoticeShownDate = ReadString(key, "SmartmontoolsNoticeShownDate", "");
                s.SmartFailureMonth = ReadString(key, "SmartFailureMonth", "");
                s.SmartLastFailureReason = ReadString(key, "SmartLastFailureReason", "");
                s.SmartLastProvider = ReadString(key, "SmartLastProvider", "");
                s.SmartTemperatureWarningC = ReadInt(key, "SmartTemperatureWarningC", 55);
                s.SmartPendingSectorWarning = ReadInt(key, "SmartPendingSectorWarning", 1);
                s.SmartUncorrectableWarning = ReadInt(key, "SmartUncorrectableWarning", 1);
                s.SmartCrcErrorWarning = ReadInt(key, "SmartCrcErrorWarning", 1);
                s.SmartWearWarningPercent = ReadInt(key, "SmartWearWarningPercent", 80);
                s.SmartAvailableSpareWarningPercent = ReadInt(key, "SmartAvailableSpareWarningPercent", 10);
                s.SmartMediaErrorWarning = ReadInt(key, "SmartMediaErrorWarning", 1);
                s.SmartReallocatedWarning = ReadInt(key, "SmartReallocatedWarning", 0);
                s.ShowWarningsOnly = ReadBool(key, "ShowWarningsOnly", false);
                s.ExcludeCloudDrivesFromCalculations = ReadBool(key, "ExcludeCloudDrivesFromCalculations", false);
                s.QuietHoursEnabled = ReadBool(key, "QuietHoursEnabled", true);
                s.QuietHoursStartMinutes = ReadInt(key, "QuietHoursStartMinutes", 1320);
                s.QuietHoursEndMinutes = ReadInt(key, "QuietHoursEndMinutes", 420);
                s.MonthlyReportEnabled = ReadBool(key, "MonthlyReportEnabled", true);
                s.ExternalDriveMissingWarnings = ReadBool(key, "ExternalDriveMissingWarnings", false);
                s.ExternalDriveChangeNotifications = ReadBool(key, "ExternalDriveChangeNotifications", true);
                s.ExternalBackupMissingDays = ReadInt(key, "ExternalBackupMissingDays", 14);
                s.SmartTemperatureTrendWarningCPerDay = ReadInt(key, "SmartTemperatureTrendWarningCPerDay", 6);
                s.SmartRiskWarningScore = ReadInt(key, "SmartRiskWarningScore", 70);
                s.UpdateLastCheckDate = ReadString(key, "UpdateLastCheckDate", "");
                s.UpdateAvailableVersion = ReadString(key, "UpdateAvailableVersion", "");
                s.UpdateFirstSeenDate = ReadString(key, "UpdateFirstSeenDate", "");
                s.UpdateGraceDays = ReadInt(key, "UpdateGraceDays", 60);
                s.UnknownCloudNoticeDate = ReadString(key, "UnknownCloudNoticeDate", "");
                return s;
            }
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Registry failures are logged and swallowed, so a load or save still completes with the JSON
    /// file holding the settings.
    /// </summary>
    private static void TryMirrorToRegistry(AppSettings settings, Logger logger) {
        try {
            MirrorToRegistry(settings);
        } catch (Exception ex) {
            logger.Error("registry mirror failed", ex);
        }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it. Besides the settings, this writes ExePath,
    /// RuntimePath, SettingsJson, Version and LastSavedAt, none of which TryLoadRegistry reads
    /// back. Each value name must match the name read in TryLoadRegistry, or that setting silently
    /// falls back on import.
    /// </summary>
    private static void MirrorToRegistry(AppSettings settings) {
        using (var key = Registry.CurrentUser.CreateSubKey("Software\\SolvoLix\\Festplattenwarner", true)) {
            key.SetValue("Version", "2026.06.02.40", RegistryValueKind.String);
            key.SetValue("ExePath", Compat.ExePath(), RegistryValueKind.String);
            key.SetValue("RuntimePath", RuntimePaths.Root, RegistryValueKind.String);
            key.SetValue("SettingsJson", RuntimePaths.SettingsJson, RegistryValueKind.String);
            // Written with the invariant culture, so a decimal comma from the user's locale cannot
            // break the invariant parse in ReadDouble.
            key.SetValue("MinFreeGB", settings.MinFreeGB.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            key.SetValue("MinFreePercent", settings.MinFreePercent.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
            key.SetValue("CheckIntervalMinutes", settings.CheckIntervalMinutes, RegistryValueKind.DWord);
            key.SetValue("AlertCooldownMinutes", settings.AlertCooldownMinutes, RegistryValueKind.DWord);
            // Booleans are stored as DWord 1 or 0, which ReadBool maps back through its int
            // branch.
            key.SetValue("AutoEmptyRecycleBinOnLowSpace", settings.AutoEmptyRecycleBinOnLowSpace ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("StartWithWindows", settings.StartWithWindows ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("Active", settings.Active ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("Language", settings.Language, RegistryValueKind.String);
            key.SetValue("IgnoredDrivesCsv", settings.IgnoredDrivesCsv, RegistryValueKind.String);
            key.SetValue("ChartScaleMode", settings.ChartScaleMode, RegistryValueKind.String);
            key.SetValue("DriveThresholdsCsv", settings.DriveThresholdsCsv, RegistryValueKind.String);
            key.SetValue("DriveTypeOverridesCsv", settings.DriveTypeOverridesCsv, RegistryValueKind.String);
            key.SetValue("DriveConnectionOverridesCsv", settings.DriveConnectionOverridesCsv, RegistryValueKind.String);
            key.SetValue("CloudFolderProviderOverridesCsv", settings.CloudFolderProviderOverridesCsv, RegistryValueKind.String);
            key.SetValue("ManualCloudFoldersCsv", settings.ManualCloudFoldersCsv, RegistryValueKind.String);
            key.SetValue("CloudFolderStatusFiltersCsv", settings.CloudFolderStatusFiltersCsv, RegistryValueKind.String);
            key.SetValue("GridColumnWidthsCsv", settings.GridColumnWidthsCsv, RegistryValueKind.String);
            key.SetValue("GridHiddenColumnsCsv", settings.GridHiddenColumnsCsv, RegistryValueKind.String);
            key.SetValue("SmartDetailsColumnWidthsCsv", settings.SmartDetailsColumnWidthsCsv, RegistryValueKind.String);
            key.SetValue("SmartDetailsHiddenColumnsCsv", settings.SmartDetailsHiddenColumnsCsv, RegistryValueKind.String);
            key.SetValue("SubWindowStatesCsv", settings.SubWindowStatesCsv, RegistryValueKind.String);
            key.SetValue("SubWindowGridColumnWidthsCsv", settings.SubWindowGridColumnWidthsCsv, RegistryValueKind.String);
            key.SetValue("SubWindowGridHiddenColumnsCsv", settings.SubWindowGridHiddenColumnsCsv, RegistryValueKind.String);
            key.SetValue("SmartMappingOverridesCsv", settings.SmartMappingOverridesCsv, RegistryValueKind.String);
            key.SetValue("KnownExternalDrivesCsv", settings.KnownExternalDrivesCsv, RegistryValueKind.String);
            key.SetValue("ExternalDriveProfilesCsv", settings.ExternalDriveProfilesCsv, RegistryValueKind.String);
            key.SetValue("ExternalDriveStateCsv", settings.ExternalDriveStateCsv, RegistryValueKind.String);
            key.SetValue("MainVerticalSplitPermille", settings.MainVerticalSplitPermille, RegistryValueKind.DWord);
            key.SetValue("MainHorizontalSplitPermille", settings.MainHorizontalSplitPermille, RegistryValueKind.DWord);
            key.SetValue("RightCloudSplitPermille", settings.RightCloudSplitPermille, RegistryValueKind.DWord);
            key.SetValue("SettingsPanelCollapsed", settings.SettingsPanelCollapsed ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("CloudFolderOnlySyncRoots", settings.CloudFolderOnlySyncRoots ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("WarningRepeatCount", settings.WarningRepeatCount, RegistryValueKind.DWord);
            key.SetValue("SmartWarningsEnabled", settings.SmartWarningsEnabled ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("SmartmontoolsOfferAsked", settings.SmartmontoolsOfferAsked ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("SmartmontoolsNoticeShownDate", settings.SmartmontoolsNoticeShownDate, RegistryValueKind.String);
            key.SetValue("SmartFailureMonth", settings.SmartFailureMonth, RegistryValueKind.String);
            key.SetValue("SmartLastFailureReason", settings.SmartLastFailureReason, RegistryValueKind.String);
            key.SetValue("SmartLastProvider", settings.SmartLastProvider, RegistryValueKind.String);
            key.SetValue("SmartTemperatureWarningC", settings.SmartTemperatureWarningC, RegistryValueKind.DWord);
            key.SetValue("SmartPendingSectorWarning", settings.SmartPendingSectorWarning, RegistryValueKind.DWord);
            key.SetValue("SmartUncorrectableWarning", settings.SmartUncorrectableWarning, RegistryValueKind.DWord);
            key.SetValue("SmartCrcErrorWarning", settings.SmartCrcErrorWarning, RegistryValueKind.DWord);
            key.SetValue("SmartWearWarningPercent", settings.SmartWearWarningPercent, RegistryValueKind.DWord);
            key.SetValue("SmartAvailableSpareWarningPercent", settings.SmartAvailableSpareWarningPercent, RegistryValueKind.DWord);
            key.SetValue("SmartMediaErrorWarning", settings.SmartMediaErrorWarning, RegistryValueKind.DWord);
            key.SetValue("SmartReallocatedWarning", settings.SmartReallocatedWarning, RegistryValueKind.DWord);
            key.SetValue("ShowWarningsOnly", settings.ShowWarningsOnly ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("ExcludeCloudDrivesFromCalculations", settings.ExcludeCloudDrivesFromCalculations ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("QuietHoursEnabled", settings.QuietHoursEnabled ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("QuietHoursStartMinutes", settings.QuietHoursStartMinutes, RegistryValueKind.DWord);
            key.SetValue("QuietHoursEndMinutes", settings.QuietHoursEndMinutes, RegistryValueKind.DWord);
            key.SetValue("MonthlyReportEnabled", settings.MonthlyReportEnabled ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("ExternalDriveMissingWarnings", settings.ExternalDriveMissingWarnings ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("ExternalDriveChangeNotifications", settings.ExternalDriveChangeNotifications ? 1 : 0, RegistryValueKind.DWord);
            key.SetValue("ExternalBackupMissingDays", settings.ExternalBackupMissingDays, RegistryValueKind.DWord);
            key.SetValue("SmartTemperatureTrendWarningCPerDay", settings.SmartTemperatureTrendWarningCPerDay, RegistryValueKind.DWord);
            key.SetValue("SmartRiskWarningScore", settings.SmartRiskWarningScore, RegistryValueKind.DWord);
            key.SetValue("UpdateLastCheckDate", settings.UpdateLastCheckDate, RegistryValueKind.String);
            key.SetValue("UpdateAvailableVersion", settings.UpdateAvailableVersion, RegistryValueKind.String);
            key.SetValue("UpdateFirstSeenDate", settings.UpdateFirstSeenDate, RegistryValueKind.String);
            key.SetValue("UpdateGraceDays", settings.UpdateGraceDays, RegistryValueKind.DWord);
            key.SetValue("UnknownCloudNoticeDate", settings.UnknownCloudNoticeDate, RegistryValueKind.String);
            key.SetValue("LastSavedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Logs instead of throwing, so a snapshot failure cannot abort a save or backup.
    /// </summary>
    private static void TryWriteRegistrySnapshot(Logger logger, string path = null) {
        try {
            WriteRegistrySnapshot(path);
        } catch (Exception ex) {
            logger.Error("registry snapshot failed", ex);
        }
    }

    /// <summary>
    /// With no path, this refreshes the snapshot beside settings.json; BackupNow passes a path
    /// inside its backup folder. A missing key still produces a file holding an empty dictionary,
    /// replacing any older snapshot. Values are stored as GetValue returns them, with DWords as int
    /// and strings as string.
    /// </summary>
    private static void WriteRegistrySnapshot(string path = null) {
        if (path == null) path = RuntimePaths.RegistrySnapshotJson;
        using (var key = Registry.CurrentUser.OpenSubKey("Software\\SolvoLix\\Festplattenwarner")) {
            var dict = new Dictionary<string, object>();
            if (key != null) {
                foreach (var name in key.GetValueNames()) {
                    dict[name] = key.GetValue(name);
                }
            }
            File.WriteAllText(path, SimpleJson.Dictionary(dict));
        }
    }

    /// <summary>
    /// Overwrites an existing destination. A source that disappears between the check and the copy
    /// throws to the caller.
    /// </summary>
    private static void CopyIfExists(string source, string destination) {
        if (File.Exists(source)) File.Copy(source, destination, true);
    }

    /// <summary>
    /// Accepts a DWord, which GetValue returns as int, or a string holding an integer. Any other
    /// type, such as a QWord returned as long, or unparsable text gives the fallback. The string
    /// parse uses the current culture.
    /// </summary>
    private static int ReadInt(RegistryKey key, string name, int fallback) {
        var val = key.GetValue(name);
        if (val is int i) return i;
        if (val is string s && int.TryParse(s, out var parsed)) return parsed;
        return fallback;
    }

    /// <summary>
    /// GetValue never returns a double for a registry value, so only the string branch can match.
    /// Parsing is invariant, so "12.5" gives 12.5, while "12,5" fails because Float does not allow
    /// thousands separators, and gives the fallback.
    /// </summary>
    private static double ReadDouble(RegistryKey key, string name, double fallback) {
        var val = key.GetValue(name);
        if (val is double d) return d;
        if (val is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return fallback;
    }

    /// <summary>
    /// A DWord is true when nonzero. A string is first tried as "True" or "False", ignoring case,
    /// then as an integer, so "1" and "true" both give true while "yes" gives the fallback.
    /// </summary>
    private static bool ReadBool(RegistryKey key, string name, bool fallback) {
        var val = key.GetValue(name);
        if (val is int i) return i != 0;
        if (val is string s) {
            if (bool.TryParse(s, out var b)) return b;
            if (int.TryParse(s, out var number)) return number != 0;
        }
        return fallback;
    }

    /// <summary>
    /// Only string values are returned, and anything else gives the fallback. A stored empty string
    /// stays empty rather than taking the fallback.
    /// </summary>
    private static string ReadString(RegistryKey key, string name, string fallback) {
        return key.GetValue(name) as string ?? fallback;
    }
}
}
