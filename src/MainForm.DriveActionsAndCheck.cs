/*
 * Handles the drive grid's context-menu actions and the periodic drive check. Most drive actions
 * edit per-drive entries in settings, save them, and then call RunCheckAsync(true) so the grid
 * shows the change at once. HeartbeatAsync writes the runtime status and starts an automatic check
 * once nextCheckAt has passed. RunCheckAsync runs the partition scan and the SMART query on worker
 * threads, merges the SMART warnings into the scan result, and applies the external-drive rules
 * before it updates the grid, chart, history, tray and schedule. State shared across checks lives
 * in settings (including the monthly SMART pause), currentResult, currentSmartDevices and the
 * smart* fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Festplattenwarner
{
    sealed partial class MainForm : Form
    {
        /// <summary>
        /// Offers to tie the drive to a SMART device and saves the pairing, tagged "learned", only
        /// when the dialog returns OK with a device selected. It returns without asking when the
        /// last check found no SMART devices, because the dialog would have nothing to list.
        /// </summary>
        private void OfferLearnSmartMapping(PartitionRecord record)
        {
            if (currentSmartDevices.Count == 0)
            {
                return;
            }

            if (MessageBox.Show(
                string.Format(Tr("LearnSmartMappingQuestion"), DriveDisplayName(record)),
                Tr("SmartMapping"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // The using block disposes the dialog after ShowDialog returns, because a form shown
            // modally is not disposed when it closes.
            using (SmartMappingDialog dialog = new SmartMappingDialog(settings.Language, record, currentSmartDevices))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.SelectedDevice != null)
                {
                    SaveSmartMapping(record, dialog.SelectedDevice, "learned");
                }
            }
        }

        /// <summary>
        /// gridMenuRecord is the row the context menu was opened on; each menu action here returns
        /// without saving when it is null.
        /// </summary>
        async Task ToggleIgnoredDriveAsync()
        {
            if (gridMenuRecord == null)
            {
                return;
            }

            // The new value is the inverse of IsIgnored as the record carried it from the last
            // check, not of the stored list.
            settings.SetDriveIgnored(gridMenuRecord.Drive, !gridMenuRecord.IsIgnored);
            SettingsStore.Save(settings, logger, "toggle-ignore-drive");
            // Passing true makes this a manual check, so it runs even while checks are paused and
            // the grid reflects the new ignore state.
            await RunCheckAsync(true);
        }

        async Task ClearIgnoredDrivesAsync()
        {
            // With nothing stored there is nothing to clear, so this skips both the save and the
            // rescan.
            if (settings.ParseIgnoredDrives().Count == 0)
            {
                return;
            }

            settings.IgnoredDrivesCsv = "";
            SettingsStore.Save(settings, logger, "clear-ignored-drives");
            await RunCheckAsync(true);
        }

        async Task SetDriveThresholdAsync()
        {
            if (gridMenuRecord == null)
            {
                return;
            }

            // The spin boxes are copied into the global minimums first, so this action changes the
            // defaults for every drive as well as storing the same pair as this drive's override.
            settings.MinFreeGB = (double)minGbBox.Value;
            settings.MinFreePercent = (double)minPercentBox.Value;
            settings.SetDriveThreshold(gridMenuRecord.Drive, settings.MinFreeGB, settings.MinFreePercent);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "set-drive-threshold");
            await RunCheckAsync(true);
        }

        async Task ClearDriveThresholdAsync()
        {
            if (gridMenuRecord == null)
            {
                return;
            }

            settings.ClearDriveThreshold(gridMenuRecord.Drive);
            settings.Normalize();
            SettingsStore.Save(settings, logger, "clear-drive-threshold");
            await RunCheckAsync(true);
        }

        async Task ClearDriveThresholdsAsync()
        {
            if (settings.ParseDriveThresholds().Count == 0)
            {
                return;
            }

            settings.DriveThresholdsCsv = "";
            settings.Normalize();
            SettingsStore.Save(settings, logger, "clear-drive-thresholds");
            await RunCheckAsync(true);
        }

        /// <summary>
        /// An empty or whitespace kind stands for the automatic choice, so the stored override is
        /// removed instead of being set.
        /// </summary>
        async Task SetDriveTypeOverrideAsync(string kind)
        {
            if (gridMenuRecord == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(kind))
            {
                settings.ClearDriveTypeOverride(gridMenuRecord.Drive);
            }
            else
            {
                settings.SetDriveTypeOverride(gridMenuRecord.Drive, kind);
            }

            settings.Normalize();
            SettingsStore.Save(settings, logger, "drive-type-override");
            await RunCheckAsync(true);
        }

        async Task SetConnectionOverrideAsync(string connection)
        {
            if (gridMenuRecord == null)
            {
                return;
            }

            // As with the drive type, an empty connection value removes the override, so detection
            // decides again on the next check.
            if (string.IsNullOrWhiteSpace(connection))
            {
                settings.ClearDriveConnectionOverride(gridMenuRecord.Drive);
            }
            else
            {
                settings.SetDriveConnectionOverride(gridMenuRecord.Drive, connection);
            }

            settings.Normalize();
            SettingsStore.Save(settings, logger, "drive-connection-override");
            await RunCheckAsync(true);
        }

        /// <summary>
        /// Called on each heartbeat. It refreshes the runtime status and status text every time and
        /// starts an automatic check only when checks are active and due. RunCheckAsync itself also
        /// refuses automatic checks while paused or while a check is already running.
        /// </summary>
        async Task HeartbeatAsync()
        {
            SettingsStore.WriteRuntimeStatus(true, Visible, settings.Active ? "active" : "paused");
            UpdateStatusText();
            if (settings.Active && DateTime.Now >= nextCheckAt)
            {
                await RunCheckAsync(false);
            }
        }

        /// <summary>
        /// manual is true for user-triggered checks. Such a check runs while paused and is passed
        /// on to ApplyExternalDrivePolicy, where it suppresses the connect and disconnect balloons,
        /// and to ShowWarningBalloonIfNeeded.
        /// </summary>
        async Task RunCheckAsync(bool manual)
        {
            // A call that arrives while a check is still being awaited returns here. A setting
            // saved by a menu action at that moment is only picked up by the next check.
            if (checking)
            {
                return;
            }

            if (!settings.Active && !manual)
            {
                return;
            }

            checking = true;
            statusLabel.Text = Tr("RunningCheck");

            try
            {
                // Per-drive progress text is shown only while the grid is still empty, that is
                // during the first check. Later checks keep the old rows on screen without
                // progress text.
                bool showInitialProgress = grid.Rows.Count == 0;
                Action<string, int, int> progress = showInitialProgress ? new Action<string, int, int>(ShowInitialDriveProgress) : null;
                // The scan runs on the thread pool so the window stays responsive. Any progress
                // callback is therefore raised off the UI thread, while the code after the await
                // continues on the UI thread and may touch controls.
                ScanResult snapshot = await Task.Run(delegate { return scanner.Scan(settings, progress); });
                if (settings.SmartWarningsEnabled)
                {
                    // A SMART failure has been recorded for this calendar month, so the full query
                    // is skipped and only the narrower sentinel-only source is tried.
                    if (ShouldSkipSmartScanThisMonth())
                    {
                        SmartCheckResult sentinelOnly = await Task.Run(delegate { return SmartReportService.CheckHardDiskSentinelOnly(logger, settings); });
                        // When that source returns devices without denial or timeout, its result
                        // is handled like a working full query. UpdateSmartRetryState then clears
                        // the monthly pause, so the next check runs the full query again.
                        if (SmartSourceWorks(sentinelOnly))
                        {
                            currentSmartDevices = sentinelOnly.Devices;
                            smartctlMissing = false;
                            smartAccessDenied = false;
                            smartScanTimedOut = false;
                            smartScanSuppressed = false;
                            smartProviderName = sentinelOnly.ProviderName;
                            smartProviderDetail = sentinelOnly.ProviderDetail;
                            UpdateSmartRetryState(sentinelOnly);
                            AddSmartChangeWarnings(snapshot, sentinelOnly.Devices);
                            AddExternalProfileSmartWarnings(snapshot, sentinelOnly.Devices);
                            AddSmartTemperatureTrendWarnings(snapshot, sentinelOnly.Devices);
                            AddSmartRiskWarnings(snapshot, sentinelOnly.Devices);
                            smartWarningCount += sentinelOnly.Warnings.Count;
                            foreach (string warning in sentinelOnly.Warnings)
                            {
                                snapshot.Warnings.Add(warning);
                            }
                        }
                        else
                        {
                            // Paused with no working fallback: devices and change tracking are
                            // cleared and smartScanSuppressed is set. The provider and reason
                            // shown are those stored when the pause began.
                            currentSmartDevices.Clear();
                            smartctlMissing = false;
                            smartAccessDenied = false;
                            smartScanTimedOut = false;
                            smartScanSuppressed = true;
                            smartProviderName = settings.SmartLastProvider;
                            smartProviderDetail = settings.SmartLastFailureReason;
                            smartChangeByDevice.Clear();
                            smartWarningCount = 0;
                        }
                    }
                    else
                    {
                        // The full SMART query. Its result can set or clear the monthly pause
                        // through UpdateSmartRetryState below, which decides which branch the next
                        // check takes.
                        SmartCheckResult smartResult = await Task.Run(delegate { return SmartReportService.CheckHealth(logger, settings); });
                        currentSmartDevices = smartResult.Devices;
                        // smartctl counts as missing only when it was not found and no device came
                        // from any source; devices from another provider mean nothing is lacking.
                        smartctlMissing = !smartResult.SmartctlFound && smartResult.Devices.Count == 0;
                        smartAccessDenied = smartResult.AccessDenied;
                        smartScanTimedOut = smartResult.ScanTimedOut;
                        smartScanSuppressed = false;
                        smartProviderName = smartResult.ProviderName;
                        smartProviderDetail = smartResult.ProviderDetail;
                        UpdateSmartRetryState(smartResult);
                        AddSmartChangeWarnings(snapshot, smartResult.Devices);
                        AddExternalProfileSmartWarnings(snapshot, smartResult.Devices);
                        AddSmartTemperatureTrendWarnings(snapshot, smartResult.Devices);
                        AddSmartRiskWarnings(snapshot, smartResult.Devices);
                        smartWarningCount += smartResult.Warnings.Count;
                        foreach (string warning in smartResult.Warnings)
                        {
                            snapshot.Warnings.Add(warning);
                        }
                    }
                }
                else
                {
                    // SMART warnings are off, so every SMART field is reset and no earlier SMART
                    // data or warning count remains in the view.
                    currentSmartDevices.Clear();
                    smartctlMissing = false;
                    smartAccessDenied = false;
                    smartScanTimedOut = false;
                    smartScanSuppressed = false;
                    smartProviderName = "";
                    smartProviderDetail = "";
                    smartChangeByDevice.Clear();
                    smartWarningCount = 0;
                }

                // The external-drive rules run before the result is published, so their warnings
                // reach the history, grid, summary and warning balloon.
                ApplyExternalDrivePolicy(snapshot, manual);
                currentResult = snapshot;
                RefreshCloudFolders();
                UpdateWarningDetailsAndExports();

                // The same snapshot, with all warnings merged in, is appended to the history and
                // then drawn in the grid, chart and summary.
                HistoryStore.Append(snapshot);
                SettingsStore.BackupNow("scan", logger);
                UpdateGrid(snapshot);
                chart.SetData(snapshot, settings);
                UpdateChartBoxSize();
                UpdateSummary(snapshot);
                OfferSmartmontoolsInstallOnce();
                ShowSmartInstallNoticeForTodayIfVisible();
                CreateMonthlyReport(false);
                UpdateTrayIcon();
                SettingsStore.WriteRuntimeStatus(true, Visible, settings.Active ? "active" : "paused");
                ShowWarningBalloonIfNeeded(snapshot, manual);
                // The next check is scheduled only after this one has finished, so the interval
                // counts from the end of the check.
                ScheduleNextCheck(settings.CheckInterval);
            }
            catch (Exception ex)
            {
                logger.Error("scan failed", ex);
                notifyIcon.ShowBalloonTip(6000, "Festplattenwarner", Tr("CheckFailed"), ToolTipIcon.Error);
                // A failed check waits for the next interval too, so the heartbeat does not repeat
                // it and its balloon at once.
                ScheduleNextCheck(settings.CheckInterval);
            }
            finally
            {
                // Clearing the flag in finally matters: if it stayed set after an exception, every
                // later call would return at the guard and no check would run again.
                checking = false;
                UpdateStatusText();
            }
        }

        /// <summary>
        /// Called from the scan's worker thread. It returns at once when the window has no handle
        /// or is disposed, because BeginInvoke needs a live handle.
        /// </summary>
        void ShowInitialDriveProgress(string drive, int index, int total)
        {
            if (!IsHandleCreated || IsDisposed)
            {
                return;
            }

            try
            {
                BeginInvoke(new Action(delegate
                {
                    // Checked again on the UI thread, since the check may have finished and filled
                    // the grid before this queued delegate runs. Without the check, stale progress
                    // text would replace the final status.
                    if (checking && grid.Rows.Count == 0)
                    {
                        statusLabel.Text = string.Format(CultureInfo.CurrentCulture, Tr("CheckingDrive"), drive, index, total);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// The pause is keyed on the month text, so it lasts only until the calendar month changes.
        /// A failure recorded late in one month is retried by the first check of the next month.
        /// </summary>
        bool ShouldSkipSmartScanThisMonth()
        {
            if (string.IsNullOrWhiteSpace(settings.SmartFailureMonth))
            {
                return false;
            }

            return settings.SmartFailureMonth.Equals(DateTime.Now.ToString("yyyy-MM"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the external partitions found by this check with the remembered external
        /// drives. It adds warnings for missing drives, overdue backups, changed drive letters and
        /// changed ports, updates last-seen times, remembers drives it has not seen before, and
        /// shows connect or disconnect balloons. All settings changes are saved once at the end.
        /// </summary>
        void ApplyExternalDrivePolicy(ScanResult snapshot, bool manual)
        {
            externalDriveNote = "";
            // Sorting by letter makes the FirstOrDefault picks below and the stored state string
            // independent of scan order.
            var externalRecords = snapshot.Records
                .Where(delegate(PartitionRecord record) { return record.IsExternalPhysical; })
                .OrderBy(delegate(PartitionRecord record) { return record.Drive; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
            bool profileChanged = false;
            List<KnownExternalDrive> known = settings.ParseKnownExternalDrives();
            // A known drive counts as present when any external partition sits on its remembered
            // letter or matches its identity, so a different drive now using that letter also
            // keeps it from being reported missing.
            List<KnownExternalDrive> present = known.Where(delegate(KnownExternalDrive drive) { return KnownExternalPresent(drive, externalRecords); }).ToList();
            if (known.Count > 0)
            {
                List<KnownExternalDrive> missing = known
                    .Where(delegate(KnownExternalDrive drive) { return !present.Contains(drive); })
                    .OrderBy(delegate(KnownExternalDrive drive) { return ExternalDriveLabel(drive); }, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (missing.Count > 0)
                {
                    string labels = string.Join(", ", missing.Select(delegate(KnownExternalDrive drive) { return ExternalDriveLabel(drive); }));
                    externalDriveNote = string.Format(Tr("ExternalMissingSummary"), labels);
                    if (settings.ExternalDriveMissingWarnings)
                    {
                        // The appended time is the latest LastSeenAt among the missing drives that
                        // have one. DefaultIfEmpty keeps Max from throwing when none has a time,
                        // and the resulting MinValue makes AssignmentText return empty text.
                        snapshot.Warnings.Add(string.Format(Tr("ExternalMissingWarning"), labels) + " " + AssignmentText(missing.Select(delegate(KnownExternalDrive drive) { return drive.LastSeenAt; }).Where(delegate(DateTime value) { return value != DateTime.MinValue; }).DefaultIfEmpty(DateTime.MinValue).Max()));
                    }

                    foreach (KnownExternalDrive drive in missing)
                    {
                        ExternalDriveProfile profile = settings.GetExternalProfile(drive);
                        string backupWarning;
                        // A backup warning needs a profile that expects backups and a recorded
                        // last-seen time; without that time no elapsed period can be computed.
                        if (profile != null && profile.BackupExpected && drive.LastSeenAt != DateTime.MinValue && TryBuildBackupMissingWarning(drive, profile, out backupWarning))
                        {
                            snapshot.Warnings.Add(backupWarning);
                        }
                    }
                }

                // A letter change is a known drive whose identity matches a current partition that
                // sits on another letter. The first such partition in letter order is reported,
                // and a drive found this way also counts as present above.
                foreach (var letterChange in known
                    .Select(delegate(KnownExternalDrive drive)
                    {
                        PartitionRecord current = externalRecords
                            .FirstOrDefault(delegate(PartitionRecord record) { return ExternalRecordMatchesKnown(record, drive) && !record.Drive.Equals(drive.Drive, StringComparison.OrdinalIgnoreCase); });
                        return new { Known = drive, Current = current };
                    })
                    .Where(pair => pair.Current != null).ToList())
                {
                    snapshot.Warnings.Add(string.Format(Tr("ExternalLetterChangedWarning"), ExternalDriveLabel(letterChange.Known), letterChange.Current.Drive) + " " + AssignmentText(letterChange.Known.LastSeenAt));
                }

                // ExternalPortSame treats an unknown port on either side as unchanged, so only two
                // non-empty, different port strings produce this warning.
                foreach (var portChange in known
                    .Select(delegate(KnownExternalDrive drive)
                    {
                        PartitionRecord current = externalRecords
                            .FirstOrDefault(delegate(PartitionRecord record) { return ExternalRecordMatchesKnown(record, drive) && !ExternalPortSame(record, drive); });
                        return new { Known = drive, Current = current };
                    })
                    .Where(pair => pair.Current != null).ToList())
                {
                    SmartDeviceSnapshot portDevice = FindSmartDevice(portChange.Current);
                    snapshot.Warnings.Add(string.Format(Tr("ExternalPortChangedWarning"), ExternalDriveLabel(portChange.Known), PortText(portChange.Current, portDevice)) + " " + AssignmentText(portChange.Known.LastSeenAt));
                }
            }

            // A present known drive keeps its stored placement, so the warnings above still tell
            // where it was remembered; only its last-seen time becomes this check's.
            present.ForEach(delegate(KnownExternalDrive drive) { drive.LastSeenAt = snapshot.CheckedAt; });
            // The known list is written back only when at least one drive was seen, so checks
            // without remembered drives present do not save.
            if (present.Count > 0)
            {
                settings.KnownExternalDrivesCsv = AppSettings.SerializeKnownExternalDrives(known);
                profileChanged = true;
            }

            // New drives are detected with identity matching only, without the letter test used
            // for presence, so a new drive on a remembered letter is still remembered.
            foreach (PartitionRecord record in externalRecords)
            {
                if (!known.Any(delegate(KnownExternalDrive drive) { return ExternalRecordMatchesKnown(record, drive); }))
                {
                    settings.RememberExternalDrive(record);
                    profileChanged = true;
                }
            }

            // An empty stored state, which also results when no external drive was present at the
            // last check, suppresses the balloons below. The first check therefore does not
            // announce every drive as connected.
            bool hadPreviousExternalState = !string.IsNullOrWhiteSpace(settings.ExternalDriveStateCsv);
            List<string> previousExternal = ParseDriveCsv(settings.ExternalDriveStateCsv);
            List<string> currentExternal = externalRecords
                .Select(delegate(PartitionRecord record) { return record.Drive; })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(delegate(string drive) { return drive; }, StringComparer.OrdinalIgnoreCase)
                .ToList();
            List<string> connected = currentExternal.Except(previousExternal, StringComparer.OrdinalIgnoreCase).ToList();
            List<string> disconnected = previousExternal.Except(currentExternal, StringComparer.OrdinalIgnoreCase).Where(delegate(string drive) { return drive.Length > 0; }).ToList();
            // The new state is the sorted, comma-joined letter list, for example "E:,F:". It is
            // compared case-insensitively, so a difference only in letter case does not count as a
            // change.
            string newExternalState = string.Join(",", currentExternal);
            if (!newExternalState.Equals(settings.ExternalDriveStateCsv, StringComparison.OrdinalIgnoreCase))
            {
                settings.ExternalDriveStateCsv = newExternalState;
                profileChanged = true;
            }

            // Balloons appear only for automatic checks outside quiet time and only when a
            // previous state exists to compare against.
            if (hadPreviousExternalState && settings.ExternalDriveChangeNotifications && !manual && !settings.IsQuietTime(DateTime.Now))
            {
                if (connected.Count > 0)
                {
                    notifyIcon.ShowBalloonTip(3000, "Festplattenwarner", string.Format(Tr("ExternalConnectedNotice"), string.Join(", ", connected)), ToolTipIcon.Info);
                }

                if (disconnected.Count > 0)
                {
                    notifyIcon.ShowBalloonTip(3000, "Festplattenwarner", string.Format(Tr("ExternalDisconnectedNotice"), string.Join(", ", disconnected)), ToolTipIcon.Info);
                }
            }

            // One Normalize and one save cover the known-drive list, newly remembered drives and
            // the state string together.
            if (profileChanged)
            {
                settings.Normalize();
                SettingsStore.Save(settings, logger, "external-drive-policy");
            }
        }

        /// <summary>
        /// Tries the backup schedule first and falls back to the profile's day count. A schedule
        /// that is empty, unrecognised or not yet due falls through, so for example a weekly drive
        /// seen 10 days ago with MissingWarningDays 7 still warns by days even if the schedule test
        /// failed.
        /// </summary>
        bool TryBuildBackupMissingWarning(KnownExternalDrive drive, ExternalDriveProfile profile, out string warning)
        {
            warning = "";
            DateTime now = DateTime.Now;
            string schedule = AppSettings.NormalizeBackupSchedule(profile.BackupSchedule);
            DateTime dueSince;
            if (schedule.Length > 0 && BackupScheduleDue(schedule, drive.LastSeenAt, now, out dueSince))
            {
                // The overdue count is taken from calendar dates. For example, weekly with the
                // drive last seen on a Monday gives a due date of the following Monday; three days
                // after that, the count is 3. Max keeps the result from going negative.
                double overdueDays = Math.Max(0, (now.Date - dueSince.Date).TotalDays);
                warning = string.Format(Tr("ExternalBackupMissingScheduleWarning"), ExternalDriveLabel(drive), BackupScheduleLabel(schedule), overdueDays);
                warning = warning + " " + AssignmentText(drive.LastSeenAt);
                return true;
            }

            double days = (now - drive.LastSeenAt).TotalDays;
            if (days >= profile.MissingWarningDays)
            {
                warning = string.Format(Tr("ExternalBackupMissingWarning"), ExternalDriveLabel(drive), days, profile.MissingWarningDays);
                warning = warning + " " + AssignmentText(drive.LastSeenAt);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The cases match exact lowercase keys, so callers normalise the schedule first. A drive
        /// with no last-seen time is never due. Daily is due when the drive was not seen today,
        /// weekly seven days after the last-seen date, and monthly one calendar month after it.
        /// AddMonths clamps the day, so a drive last seen on the 31st is due on the last day of a
        /// shorter month.
        /// </summary>
        static bool BackupScheduleDue(string schedule, DateTime lastSeenAt, DateTime now, out DateTime dueSince)
        {
            dueSince = DateTime.MinValue;
            if (lastSeenAt == DateTime.MinValue)
            {
                return false;
            }

            DateTime last = lastSeenAt.Date;
            DateTime today = now.Date;
            switch (schedule)
            {
                case "daily":
                    dueSince = today;
                    return last < today;
                case "weekly":
                    dueSince = last.AddDays(7);
                    return dueSince <= today;
                case "monthly":
                    dueSince = last.AddMonths(1);
                    return dueSince <= today;
                default:
                {
                    DayOfWeek due;
                    // For a weekday schedule the due date is the most recent such weekday up to
                    // today. With friday and today a Wednesday, that is five days back, and a
                    // drive seen on the Saturday after that Friday is not due.
                    if (TryParseBackupWeekday(schedule, out due))
                    {
                        DateTime thisWeeksDue = LastWeekdayOnOrBefore(today, due);
                        dueSince = thisWeeksDue;
                        return last < thisWeeksDue;
                    }
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// MinValue stands for a drive never seen, so it yields empty text and the warning ends
        /// without a timestamp. Other times use a fixed invariant format, so the text does not
        /// depend on the current culture.
        /// </summary>
        static string AssignmentText(DateTime assignedAt)
        {
            return assignedAt == DateTime.MinValue
                ? ""
                : "Zuweisung " + assignedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ".";
        }

        /// <summary>
        /// German labels are used only when Language is "de", and every other language gets
        /// English. The default label names the day-count fallback used for an empty or unknown
        /// schedule.
        /// </summary>
        string BackupScheduleLabel(string schedule)
        {
            schedule = AppSettings.NormalizeBackupSchedule(schedule);
            bool de = settings.Language.Equals("de", StringComparison.OrdinalIgnoreCase);
            switch (schedule)
            {
                case "daily":
                    return de ? "taeglich" : "daily";
                case "weekly":
                    return de ? "woechentlich" : "weekly";
                case "monthly":
                    return de ? "monatlich" : "monthly";
                case "monday":
                    return de ? "Montag" : "Monday";
                case "tuesday":
                    return de ? "Dienstag" : "Tuesday";
                case "wednesday":
                    return de ? "Mittwoch" : "Wednesday";
                case "thursday":
                    return de ? "Donnerstag" : "Thursday";
                case "friday":
                    return de ? "Freitag" : "Friday";
                case "saturday":
                    return de ? "Samstag" : "Saturday";
                case "sunday":
                    return de ? "Sonntag" : "Sunday";
                default:
                    return de ? "Tageszahl" : "day count";
            }
        }

        static bool TryParseBackupWeekday(string schedule, out DayOfWeek day)
        {
            // Monday is only a placeholder so the out parameter is assigned; callers use day only
            // when this returns true.
            day = DayOfWeek.Monday;
            switch (schedule)
            {
                case "monday":
                    day = DayOfWeek.Monday;
                    return true;
                case "tuesday":
                    day = DayOfWeek.Tuesday;
                    return true;
                case "wednesday":
                    day = DayOfWeek.Wednesday;
                    return true;
                case "thursday":
                    day = DayOfWeek.Thursday;
                    return true;
                case "friday":
                    day = DayOfWeek.Friday;
                    return true;
                case "saturday":
                    day = DayOfWeek.Saturday;
                    return true;
                case "sunday":
                    day = DayOfWeek.Sunday;
                    return true;
                default:
                    return false;
            }
        }

        static DateTime LastWeekdayOnOrBefore(DateTime date, DayOfWeek day)
        {
            // The added 7 keeps the value non-negative, because C# % keeps the sign of the left
            // operand. For example, Wednesday (3) and Friday (5) give (3 - 5 + 7) % 7 = 5 days
            // back, and the same weekday gives 0, which returns date itself.
            int delta = ((int)date.DayOfWeek - (int)day + 7) % 7;
            return date.AddDays(-delta);
        }

        static bool KnownExternalPresent(KnownExternalDrive known, List<PartitionRecord> records)
        {
            return records.Any(delegate(PartitionRecord record)
            {
                return record.Drive.Equals(known.Drive, StringComparison.OrdinalIgnoreCase) ||
                    ExternalRecordMatchesKnown(record, known);
            });
        }

        /// <summary>
        /// The tests run from the most specific to the loosest: identity key, stable key, physical
        /// disk index, then device-string overlap. The first hit returns true, and an equal disk
        /// index alone is enough for a match.
        /// </summary>
        static bool ExternalRecordMatchesKnown(PartitionRecord record, KnownExternalDrive known)
        {
            if (!string.IsNullOrWhiteSpace(record.ExternalIdentityKey) &&
                !string.IsNullOrWhiteSpace(known.IdentityKey) &&
                record.ExternalIdentityKey.Equals(known.IdentityKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (ExternalStableMatches(record, known))
            {
                return true;
            }

            if (known.PhysicalDriveIndex.HasValue && record.PhysicalDriveIndex.HasValue &&
                known.PhysicalDriveIndex.Value == record.PhysicalDriveIndex.Value)
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(known.PhysicalDevice) && DeviceKeysOverlap(record.PhysicalDevice, known.PhysicalDevice);
        }

        static bool ExternalStableMatches(PartitionRecord record, KnownExternalDrive known)
        {
            string recordKey = AppSettings.ExternalStableKey(record);
            string knownKey = AppSettings.ExternalStableKey(known);
            // Both keys must be non-empty, so two drives that both lack the data to build a key do
            // not match each other.
            return recordKey.Length > 0 && knownKey.Length > 0 && recordKey.Equals(knownKey, StringComparison.OrdinalIgnoreCase);
        }

        static bool ExternalPortSame(PartitionRecord record, KnownExternalDrive known)
        {
            // An unknown port on either side counts as the same port, so drives whose port could
            // not be read never cause a port-change warning.
            string current = record.PhysicalPort ?? "";
            string old = known.Port ?? "";
            if (current.Trim().Length == 0 || old.Trim().Length == 0)
            {
                return true;
            }

            return current.Trim().Equals(old.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches when either normalised key contains the other, ignoring case; for example
        /// "ABC123" and "ABC" overlap. An empty key never overlaps anything.
        /// </summary>
        static bool DeviceKeysOverlap(string left, string right)
        {
            string a = NormalizeDeviceKey(left);
            string b = NormalizeDeviceKey(right);
            return a.Length > 0 && b.Length > 0 &&
                (a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0 || b.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Builds a label from the letter plus, when known, the disk number and port; for example
        /// E:, 2 and Port 3 become "E: Disk #2 Port 3".
        /// </summary>
        static string ExternalDriveLabel(KnownExternalDrive drive)
        {
            List<string> parts = new List<string>();
            parts.Add(drive.Drive);
            if (drive.PhysicalDriveIndex.HasValue)
            {
                parts.Add("Disk #" + drive.PhysicalDriveIndex.Value);
            }

            if (!string.IsNullOrWhiteSpace(drive.Port))
            {
                parts.Add(drive.Port);
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Accepts commas, semicolons and whitespace as separators, removes trailing slashes,
        /// upper-cases entries, appends a colon to bare letters and drops duplicates. For example,
        /// " e:\ ; f,E:" becomes E: and F:. Null gives an empty list.
        /// </summary>
        static List<string> ParseDriveCsv(string value)
        {
            return (value ?? "")
                .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(delegate(string item) { return item.Trim().TrimEnd('\\', '/').ToUpperInvariant(); })
                .Select(delegate(string item) { return item.Length == 1 && char.IsLetter(item[0]) ? item + ":" : item; })
                .Where(delegate(string item) { return item.Length > 0; })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A working source clears the monthly pause and records the provider. A failure that
        /// qualifies stores the current month and reason, and the provider falls back to "smartctl"
        /// when the result names none. Other results leave settings as they are, and nothing is
        /// saved unless a value actually changed.
        /// </summary>
        void UpdateSmartRetryState(SmartCheckResult smartResult)
        {
            bool changed = false;
            if (SmartSourceWorks(smartResult))
            {
                // This test reads Length directly, so it relies on both fields being non-null.
                if (settings.SmartFailureMonth.Length > 0 || settings.SmartLastFailureReason.Length > 0)
                {
                    settings.SmartFailureMonth = "";
                    settings.SmartLastFailureReason = "";
                    changed = true;
                }

                if (!settings.SmartLastProvider.Equals(smartResult.ProviderName, StringComparison.OrdinalIgnoreCase))
                {
                    settings.SmartLastProvider = smartResult.ProviderName;
                    changed = true;
                }
            }
            else if (SmartScanFailedForMonthlyPause(smartResult))
            {
                string month = DateTime.Now.ToString("yyyy-MM");
                string reason = SmartFailureReason(smartResult);
                // The reason is compared ordinally, so a month that is already paused is saved
                // again only when the failure text changes.
                if (!settings.SmartFailureMonth.Equals(month, StringComparison.OrdinalIgnoreCase) ||
                    !settings.SmartLastFailureReason.Equals(reason, StringComparison.Ordinal))
                {
                    settings.SmartFailureMonth = month;
                    settings.SmartLastFailureReason = reason;
                    settings.SmartLastProvider = string.IsNullOrWhiteSpace(smartResult.ProviderName) ? "smartctl" : smartResult.ProviderName;
                    changed = true;
                }
            }

            if (changed)
            {
                settings.Normalize();
                SettingsStore.Save(settings, logger, "smart-retry-state");
            }
        }

        /// <summary>
        /// A source counts as working only with at least one device and neither access denied nor a
        /// timeout.
        /// </summary>
        static bool SmartSourceWorks(SmartCheckResult smartResult)
        {
            return smartResult.Devices.Count > 0 && !smartResult.AccessDenied && !smartResult.ScanTimedOut;
        }

        /// <summary>
        /// Requires that smartctl was found; without it no monthly pause is recorded. Zero devices
        /// alone counts only when an error message came with it, so a machine that simply reports
        /// no drives is not paused.
        /// </summary>
        static bool SmartScanFailedForMonthlyPause(SmartCheckResult smartResult)
        {
            if (!smartResult.SmartctlFound)
            {
                return false;
            }

            return smartResult.AccessDenied ||
                smartResult.ScanTimedOut ||
                (smartResult.Devices.Count == 0 && !string.IsNullOrWhiteSpace(smartResult.LastError));
        }

        /// <summary>
        /// Recomputes the cloud-exclusion flag on the result already shown, from the current
        /// setting and each record's IsCloudDrive, without starting a new scan.
        /// </summary>
        void ApplyCloudExclusionToCurrentResult()
        {
            if (currentResult == null)
            {
                return;
            }

            foreach (PartitionRecord record in currentResult.Records)
            {
                record.IsCloudExcludedFromCalculations =
                    settings.ExcludeCloudDrivesFromCalculations && record.IsCloudDrive;
            }
        }

        /// <summary>
        /// Order of precedence: the provider's own error text, then a note that administrator
        /// rights are needed, then the timeout text, then a generic message in German or English.
        /// The result is stored as the pause reason and shown while SMART is paused.
        /// </summary>
        string SmartFailureReason(SmartCheckResult smartResult)
        {
            if (!string.IsNullOrWhiteSpace(smartResult.LastError))
            {
                return smartResult.LastError;
            }

            if (smartResult.AccessDenied)
            {
                return Tr("SmartAdminNeeded");
            }

            if (smartResult.ScanTimedOut)
            {
                return Tr("SmartScanTimeout");
            }

            return settings.Language == "de" ? "SMART-Scan fehlgeschlagen." : "SMART scan failed.";
        }
    }
}
