/*
 * Handles command-line switches first and starts the tray UI only when none of them match. The
 * help, one-shot disk check, one-shot SMART check and autostart switches each attach a console,
 * print their output and return an exit code through FinishCli without opening a window. Otherwise
 * Main takes a per-session named mutex so that a second instance quits, then sets up Windows
 * Forms, routes UI-thread exceptions to HandleUiException and runs MainForm. Checks return 2 when
 * warnings exist and 0 otherwise; any exception leaving the try block, including one out of the
 * message loop, is logged and yields 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Festplattenwarner
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var logger = new Logger();
            // Arguments are trimmed and lowercased, so " --Check-Once" still matches; when several
            // switches are given, the first branch in code order wins (help, check-once,
            // smart-check-once, install, remove), regardless of their order on the command line.
            var lowerArgs = args.Select(a => a.Trim().ToLowerInvariant()).ToArray();

            try
            {
                if (lowerArgs.Contains("--help") || lowerArgs.Contains("-h") || lowerArgs.Contains("/?"))
                {
                    // The console must be attached before the first Console.WriteLine, or the help
                    // text would go nowhere in a windowed process.
                    AttachConsoleForCli();
                    // Help uses the detected default language because settings are not loaded on
                    // this path.
                    Console.WriteLine(GetHelpText(I18n.DetectDefaultLanguage()));
                    return FinishCli(0);
                }

                if (lowerArgs.Contains("--check-once"))
                {
                    AttachConsoleForCli();
                    var settings = SettingsStore.Load(logger);
                    // The scan result feeds every later step here: cloud folder detection reads
                    // its records, and history, warning state and snapshot export all receive the
                    // same result object.
                    var result = new DiskScanner(logger).Scan(settings, null);
                    // With SMART warnings switched off, an empty list is passed on instead of
                    // null, so the warning-state and export calls still get a device collection.
                    var smartDevices = settings.SmartWarningsEnabled ? SmartReportService.CheckHardDiskSentinelOnly(logger, settings).Devices : new System.Collections.Generic.List<SmartDeviceSnapshot>();
                    var cloudRecords = CloudFolderService.Detect(result.Records, settings);
                    HistoryStore.Append(result);
                    SettingsStore.BackupNow("cli-check", logger);
                    WarningStateService.UpdateAndWrite(result, settings, logger, smartDevices);
                    SnapshotExportService.WriteAll(result, cloudRecords, smartDevices, logger);
                    Console.WriteLine(FormatScanResult(result, settings));
                    // The exit code depends only on the disk-space warnings; SMART devices
                    // collected above never turn it into 2.
                    return FinishCli(result.Warnings.Count > 0 ? 2 : 0);
                }

                if (lowerArgs.Contains("--smart-check-once"))
                {
                    AttachConsoleForCli();
                    var settings = SettingsStore.Load(logger);
                    // This switch runs the full health check whether or not SmartWarningsEnabled
                    // is set, and its exit code is 2 whenever that check reports any warning.
                    var smart = SmartReportService.CheckHealth(logger, settings);
                    Console.WriteLine("Festplattenwarner SMART " + FestplattenwarnerVersion.Value);
                    Console.WriteLine("smartctl gefunden: " + smart.SmartctlFound);
                    Console.WriteLine("Zugriff verweigert: " + smart.AccessDenied);
                    Console.WriteLine("Geraete: " + smart.Devices.Count);
                    foreach (var device in smart.Devices)
                    {
                        Console.WriteLine(string.Format("{0}; {1}; Temp={2}; Stunden={3}; Einschaltungen={4}", device.DeviceSpec, device.HealthStatus, device.TemperatureC, device.PowerOnHours, device.PowerCycleCount));
                    }
                    foreach (var warning in smart.Warnings)
                    {
                        Console.WriteLine("WARNUNG: " + warning);
                    }
                    return FinishCli(smart.Warnings.Count > 0 ? 2 : 0);
                }

                if (lowerArgs.Contains("--install-autostart"))
                {
                    AttachConsoleForCli();
                    var settings = SettingsStore.Load(logger);
                    // Only the StartWithWindows flag is changed and saved; the tag passed to Save
                    // distinguishes this change from the removal branch below.
                    settings.StartWithWindows = true;
                    SettingsStore.Save(settings, logger, "cli-install-autostart");
                    Console.WriteLine(I18n.T(settings, "StartWithWindows"));
                    return FinishCli(0);
                }

                if (lowerArgs.Contains("--remove-autostart"))
                {
                    AttachConsoleForCli();
                    var settings = SettingsStore.Load(logger);
                    settings.StartWithWindows = false;
                    SettingsStore.Save(settings, logger, "cli-remove-autostart");
                    Console.WriteLine("Autostart disabled.");
                    return FinishCli(0);
                }

                // The mutex lives in the Local namespace, so only one instance runs per user
                // session; the using block keeps it held until Application.Run returns.
                using (var mutex = new Mutex(true, "Local\\SolvoLix.Festplattenwarner", out var createdNew))
                {
                    if (!createdNew)
                    {
                        // A second launch from autostart or with --minimized exits silently, so a
                        // login does not pop up a dialog; a manual launch shows the
                        // already-running notice.
                        if (!lowerArgs.Contains("--autostart") && !lowerArgs.Contains("--minimized"))
                        {
                            MessageBox.Show(I18n.T(I18n.DetectDefaultLanguage(), "AlreadyRunning"), "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        return 0;
                    }

                    // Visual styles and the text rendering default must be set before any window
                    // is created, which is why they come before loading settings and building
                    // MainForm.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    var settings = SettingsStore.Load(logger);
                    // The exception mode has to be set before the form exists; it makes UI-thread
                    // exceptions raise ThreadException instead of ending the process.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                    // The lambda captures the settings object, so it reads Language at the moment
                    // of the error and sees later changes made to that same object.
                    Application.ThreadException += (_, eventArgs) => HandleUiException(logger, eventArgs.Exception, settings.Language);
                    // The stored autostart flag is applied on every GUI start, not only when it
                    // changes.
                    SettingsStore.EnsureAutostart(settings.StartWithWindows, logger);
                    var startMinimized = lowerArgs.Contains("--autostart") || lowerArgs.Contains("--minimized");
                    logger.Info("app starting version=" + FestplattenwarnerVersion.Value + " minimized=" + startMinimized);
                    Application.Run(new MainForm(settings, logger, startMinimized));
                    return 0;
                }
            }
            catch (Exception ex)
            {
                logger.Error("fatal startup error", ex);
                // This message is fixed German text because settings, and with them the language,
                // may not have loaded when startup failed.
                MessageBox.Show("Festplattenwarner konnte nicht gestartet werden. Details stehen im Protokoll.", "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Logs the exception and shows a notice without rethrowing, so the message loop goes on;
        /// only a language of exactly "de" gets German text, and any other value, null included,
        /// gets English.
        /// </summary>
        private static void HandleUiException(Logger logger, Exception ex, string language)
        {
            logger.Error("ui event error", ex);
            MessageBox.Show(language == "de" ? "Ein Bedienfehler wurde protokolliert. Die App laeuft weiter." : "A UI error was logged. The app keeps running.", "Festplattenwarner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Gives the CLI branches somewhere to write. When neither standard handle is usable (zero
        /// or -1), it first tries the parent process's console and creates a new one only if that
        /// fails; when output is redirected, a handle exists and no console is attached, so the
        /// text reaches the pipe or file.
        /// </summary>
        private static void AttachConsoleForCli()
        {
            var stdoutHandle = NativeMethods.GetStdHandle(-11);
            var stderrHandle = NativeMethods.GetStdHandle(-12);
            var hasStdout = stdoutHandle != IntPtr.Zero && stdoutHandle != new IntPtr(-1);
            var hasStderr = stderrHandle != IntPtr.Zero && stderrHandle != new IntPtr(-1);
            // The short-circuit means AttachConsole is tried only when both handles are missing,
            // and AllocConsole only when attaching also fails.
            if (!hasStdout && !hasStderr && !NativeMethods.AttachConsole(-1))
            {
                NativeMethods.AllocConsole();
            }
            // The standard streams are reopened after attaching and wrapped with AutoFlush, so
            // each line appears at once instead of staying in a buffer.
            var stdout = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
            var stderr = new StreamWriter(Console.OpenStandardError()) { AutoFlush = true };
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }

        /// <summary>
        /// Flush errors, such as from a closed pipe, are swallowed so they cannot change the
        /// result; the code is stored in Environment.ExitCode and also returned for Main to return.
        /// </summary>
        private static int FinishCli(int code)
        {
            try
            {
                Console.Out.Flush();
                Console.Error.Flush();
            }
            catch
            {
            }
            Environment.ExitCode = code;
            return code;
        }

        /// <summary>
        /// Only "de" selects the German text; every other value falls through to English.
        /// </summary>
        private static string GetHelpText(string language)
        {
            if (language == "de")
            {
                return @"Festplattenwarner

Aufruf ohne Parameter:
  Festplattenwarner.exe
      Startet die grafische Tray-App.

Parameter:
  --help, -h
      Zeigt diese Hilfe.

  --check-once
      Prüft alle lokalen Partitionen einmal, schreibt Historie/Backup
      und beendet sich. Rueckgabecode 2 bedeutet: Warnung erkannt.

  --smart-check-once
      Prüft SMART einmal. Nutzt bevorzugt Hard Disk Sentinel
      per WMI, danach aus konfigurierten XML-Pfaden oder E:\HDSentinel,
      danach
      smartctl. Fehlerhafte smartctl-Scans werden in der
      GUI nur einmal pro Kalendermonat erneut versucht.

  --install-autostart
      Aktiviert den Windows-Autostart für den aktuellen EXE-Pfad.

  --remove-autostart
      Entfernt den Windows-Autostart.

  --autostart
      Interner Startmodus aus Windows-Autostart. Startet minimiert im Tray.

  --minimized
      Startet minimiert im Tray.

Einstellungen:
  Runtime-Daten: E:\codex\Festplattenwarner\data, wenn die App im Arbeitsordner liegt.
                 Sonst: data neben der EXE.
  Registry:      HKCU\Software\SolvoLix\Festplattenwarner

SMART:
  Nutzt bevorzugt Hard Disk Sentinel, wenn aktuelle Statusdaten vorhanden sind.
  WMI, konfigurierte XML-Pfade und E:\HDSentinel werden beruecksichtigt.
  Danach smartctl.exe aus smartmontools. Details, Verlauf und Grenzwerte
  sind in Hilfe und Tray-Menue erreichbar, solange SMART funktioniert.";
            }

            return @"Festplattenwarner

Run without parameters:
  Festplattenwarner.exe
      Starts the graphical tray app.

Parameters:
  --help, -h
      Shows this help.

  --check-once
      Checks all ready drives once, writes history/backup,
      then exits. Return code 2 means: warning detected.

  --smart-check-once
      Checks SMART once. Prefers Hard Disk Sentinel via WMI, then from
      configured XML paths or E:\HDSentinel, then smartctl. Failed smartctl scans
      are retried by the GUI only once per calendar month.

  --install-autostart
      Enables Windows autostart for the current EXE path.

  --remove-autostart
      Removes Windows autostart.

  --autostart
      Internal Windows autostart mode. Starts minimized to tray.

  --minimized
      Starts minimized to tray.

Settings:
  Runtime data: E:\codex\Festplattenwarner\data when the app is in the working folder.
                Otherwise: data next to the EXE.
  Registry:     HKCU\Software\SolvoLix\Festplattenwarner

SMART:
  Prefers Hard Disk Sentinel when fresh status data exists. Configured
  WMI, XML paths and E:\HDSentinel are included before smartctl.exe from
  smartmontools. Details, trends and thresholds are available from
  Help and the tray menu while SMART works.";
        }

        /// <summary>
        /// Builds the report that --check-once prints: a header with version, check time and
        /// thresholds, one aligned row per record, then either the no-warning line or a bulleted
        /// warning list.
        /// </summary>
        private static string FormatScanResult(ScanResult result, AppSettings settings)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Festplattenwarner " + FestplattenwarnerVersion.Value);
            sb.AppendLine(string.Format("Prüfung: {0:yyyy-MM-dd HH:mm:ss}", result.CheckedAt));
            // The thresholds print with one decimal in the current culture, e.g. MinFreeGB 10 and
            // MinFreePercent 5 give "Warning below 10.0 GB or 5.0% free" under an English culture.
            sb.AppendLine(settings.Language == "de" ? string.Format("Warnung unter {0:N1} GB oder {1:N1}% frei", settings.MinFreeGB, settings.MinFreePercent) : string.Format("Warning below {0:N1} GB or {1:N1}% free", settings.MinFreeGB, settings.MinFreePercent));
            sb.AppendLine();
            sb.AppendLine(settings.Language == "de" ? "Laufwerk   Frei GB  Gesamt GB  Frei %  Belegt %  Papierkorb GB  Status" : "Drive      Free GB  Total GB  Free %  Used %  Recycle GB    Status");
            foreach (var rec in result.Records)
            {
                // Widths pad each column to line up under the header, e.g. {1,8:N1} right-aligns
                // 12.345 as "    12.3"; Drive is left-aligned in 9 characters.
                sb.AppendLine(string.Format("{0,-9} {1,8:N1} {2,9:N1} {3,7:N1} {4,8:N1} {5,14:N2}  {6}", rec.Drive, rec.FreeGB, rec.TotalGB, rec.FreePercent, rec.UsedPercent, rec.RecycleBinGB, rec.Status));
            }
            sb.AppendLine();
            if (result.Warnings.Count == 0)
            {
                sb.AppendLine(I18n.T(settings, "NoWarning"));
            }
            else
            {
                sb.AppendLine(I18n.T(settings, "WarningPlural"));
                foreach (var warning in result.Warnings)
                {
                    sb.AppendLine("- " + warning);
                }
            }
            return sb.ToString();
        }
    }
}
