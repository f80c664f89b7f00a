/*
 * Starts installing or removing smartmontools through the first package manager found, winget and
 * then Chocolatey, and falls back to opening the project website. Each tool is probed by running
 * it with --version. The chosen command is launched elevated without waiting, so true only means
 * the process started. The message holds the command line, the exception text, or a fixed note
 * when no tool is found.
 */
using System;
using System.Diagnostics;

namespace Festplattenwarner
{
    internal static class SmartmontoolsInstaller
    {
        private const string WingetPackageId = "smartmontools.smartmontools";
        private const string SmartmontoolsWebsite = "https://www.smartmontools.org/";

        public static bool StartInstall(Logger logger, out string message)
        {
            // Chocolatey is tried only when the winget probe fails. The accept flags keep winget
            // from stopping at agreement prompts.
            if (CanRun("winget.exe"))
                return StartProcess("winget.exe", "install -e --id " + WingetPackageId + " --accept-package-agreements --accept-source-agreements", logger, out message);
            if (CanRun("choco.exe"))
                return StartProcess("choco.exe", "install smartmontools -y", logger, out message);
            OpenWebsite(logger);
            message = "no winget/choco";
            return false;
        }

        public static bool StartUninstall(Logger logger, out string message)
        {
            if (CanRun("winget.exe"))
                return StartProcess("winget.exe", "uninstall -e --id " + WingetPackageId, logger, out message);
            if (CanRun("choco.exe"))
                return StartProcess("choco.exe", "uninstall smartmontools -y", logger, out message);
            OpenWebsite(logger);
            message = "no winget/choco";
            return false;
        }

        /// <summary>
        /// A probe still running after 2.5 seconds makes ExitCode throw, and the catch turns that
        /// into false, as it does when the tool cannot start at all.
        /// </summary>
        private static bool CanRun(string fileName)
        {
            try
            {
                // Redirecting output requires UseShellExecute false, and CreateNoWindow keeps a
                // console from flashing.
                var psi = new ProcessStartInfo(fileName, "--version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var process = Process.Start(psi))
                {
                    if (process == null) return false;
                    process.WaitForExit(2500);
                    return process.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        private static bool StartProcess(string fileName, string arguments, Logger logger, out string message)
        {
            try
            {
                // The runas verb asks for elevation. If the user declines, Process.Start throws,
                // and the caller gets false with the exception message.
                Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, Verb = "runas" });
                logger.Info("smartmontools command started file=" + fileName + " args=" + arguments);
                message = fileName + " " + arguments;
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("smartmontools command failed", ex);
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A failure here is only logged, and the caller still returns false.
        /// </summary>
        private static void OpenWebsite(Logger logger)
        {
            try
            {
                Process.Start(new ProcessStartInfo(SmartmontoolsWebsite) { UseShellExecute = true });
            }
            catch (Exception ex) { logger.Error("smartmontools website open failed", ex); }
        }
    }
}
