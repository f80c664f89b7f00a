/*
 * Holds the results of a SMART scan and turns one drive's readings into a risk score.
 * SmartCheckResult and SmartDiagnosticsSnapshot carry scan outcome and diagnostics, and each
 * SmartDeviceSnapshot holds one drive's parsed values. SmartRiskService.Evaluate compares a
 * snapshot against limits in AppSettings, adds points for each reading that crosses one, and
 * returns a SmartRiskInfo with the clamped score, a severity text and the contributing factors.
 */
using System;
using System.Collections.Generic;

namespace Festplattenwarner
{
    internal sealed class SmartCheckResult
    {
        public bool SmartctlFound { get; set; }
        public bool AccessDenied { get; set; }
        public bool ScanTimedOut { get; set; }
        public string LastError { get; set; } = "";
        public string ProviderName { get; set; } = "";
        public string ProviderDetail { get; set; } = "";
        public List<SmartDeviceSnapshot> Devices { get; set; } = new List<SmartDeviceSnapshot>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    internal sealed class SmartDiagnosticsSnapshot
    {
        public bool SmartctlFound { get; set; }
        public DateTime CheckedAt { get; set; } = DateTime.Now;
        public int ScanDurationMs { get; set; }
        public string SmartctlPath { get; set; } = "";
        public string LastError { get; set; } = "";
        public string LastSuccess { get; set; } = "";
        public string ProviderName { get; set; } = "";
        public string ProviderDetail { get; set; } = "";
        public List<string> Devices { get; set; } = new List<string>();
    }

    /// <summary>
    /// Every numeric reading is nullable, and Evaluate skips a null value, so an unreported reading
    /// never adds to the score.
    /// </summary>
    internal sealed class SmartDeviceSnapshot
    {
        public DateTime CheckedAt { get; set; }
        public int? PhysicalDriveIndex { get; set; }
        public string DeviceSpec { get; set; } = "";
        public string SourceId { get; set; } = "";
        public string Interface { get; set; } = "";
        public string Enclosure { get; set; } = "";
        public string HealthStatus { get; set; } = "";
        public string RawHealth { get; set; } = "";
        public string RawAttributes { get; set; } = "";
        public int? TemperatureC { get; set; }
        public long? PowerOnHours { get; set; }
        public long? PowerCycleCount { get; set; }
        public long? ReallocatedSectors { get; set; }
        public long? PendingSectors { get; set; }
        public long? UncorrectableSectors { get; set; }
        public long? CrcErrors { get; set; }
        public int? WearPercent { get; set; }
        public int? AvailableSparePercent { get; set; }
        public long? MediaErrors { get; set; }
    }

    internal static class SmartRiskService
    {
        /// <summary>
        /// Runs independent checks in a fixed order (health, temperature, counters, wear, spare,
        /// hours, cycles), so factors always appear in that order, e.g. "Temp 50 C +22, Pending 3
        /// +30". A null device gives score 0 with empty texts.
        /// </summary>
        public static SmartRiskInfo Evaluate(SmartDeviceSnapshot device, AppSettings settings)
        {
            if (device == null)
                return new SmartRiskInfo(0, "", "");

            int score = 0;
            var factors = new List<string>();

            int? health = ExtractHealthPercent(device.HealthStatus);
            // Each missing health point is worth half a point, capped at 40. For example, 80%
            // gives (100-80)/2 = 10, while 10% gives 45, which is cut to 40. A value of 99% gives
            // 0, which Add drops.
            if (health.HasValue && health.Value < 100)
                Add(Math.Min(40, (100 - health.Value) / 2), "Health " + health.Value.ToString("N0") + "%");

            if (device.TemperatureC.HasValue)
            {
                var t = device.TemperatureC.Value;
                // At or above the limit, a flat 35 is added. In the band starting 8 below the
                // limit (never below 40 C), points are (t-39)*2, capped at 25. With a limit of 55,
                // 50 C gives 22 and 46 C gives nothing.
                if (t >= settings.SmartTemperatureWarningC)
                    Add(35, "Temp " + t.ToString("N0") + " C");
                else if (t >= Math.Max(40, settings.SmartTemperatureWarningC - 8))
                    Add(Math.Min(25, (t - 39) * 2), "Temp " + t.ToString("N0") + " C");
            }

            // Each counter adds its fixed weight once the count is above zero, so one pending
            // sector scores the same 30 as a thousand.
            AddCounter(device.PendingSectors, 30, "Pending");
            AddCounter(device.UncorrectableSectors, 35, "Uncorrectable");
            AddCounter(device.ReallocatedSectors, 22, "Reallocated");
            AddCounter(device.MediaErrors, 35, "Media");
            AddCounter(device.CrcErrors, 10, "CRC");

            if (device.WearPercent.HasValue && device.WearPercent.Value >= settings.SmartWearWarningPercent)
                Add(20, "Wear " + device.WearPercent.Value.ToString("N0") + "%");
            if (device.AvailableSparePercent.HasValue && device.AvailableSparePercent.Value <= settings.SmartAvailableSpareWarningPercent)
                Add(35, "Spare " + device.AvailableSparePercent.Value.ToString("N0") + "%");

            if (device.PowerOnHours.HasValue)
            {
                // Only one hour tier applies, so 90,000 hours scores 18, not 28.
                if (device.PowerOnHours.Value >= 80000)
                    Add(18, "Hours " + device.PowerOnHours.Value.ToString("N0"));
                else if (device.PowerOnHours.Value >= 50000)
                    Add(10, "Hours " + device.PowerOnHours.Value.ToString("N0"));
            }
            if (device.PowerCycleCount.HasValue && device.PowerCycleCount.Value >= 5000)
                Add(8, "Cycles " + device.PowerCycleCount.Value.ToString("N0"));

            // The individual weights can sum past 100 (for example 35 + 35 + 35 + 30), so the
            // total is clamped to 0..100.
            score = Math.Min(100, Math.Max(0, score));
            // With a warning score of 60, a score of 60 or more is a warning and 35 to 59 is a
            // notice. The notice floor is half the warning score, but never below 35. German
            // labels are used only when Language is exactly "de".
            string severity = score >= settings.SmartRiskWarningScore
                ? (settings.Language == "de" ? "Warnung" : "warning")
                : score >= Math.Max(35, settings.SmartRiskWarningScore / 2)
                    ? (settings.Language == "de" ? "Hinweis" : "notice")
                    : "OK";
            // An empty text means there is nothing to show: no health status was reported and no
            // points were added.
            string text = device.HealthStatus.Length == 0 && score == 0 ? "" : severity + " " + score.ToString("N0");
            return new SmartRiskInfo(score, text, string.Join(", ", factors.ToArray()));

            // Updates the captured score and factor list, and ignores zero or negative points so
            // that no "+0" factors appear.
            void Add(int points, string label)
            {
                if (points <= 0)
                    return;
                score += points;
                factors.Add(label + " +" + points.ToString("N0"));
            }

            void AddCounter(long? value, int points, string label)
            {
                if (value.HasValue && value.Value > 0)
                    Add(points, label + " " + value.Value.ToString("N0"));
            }
        }

        /// <summary>
        /// Takes the first digits followed by a percent sign, e.g. "Good (97 %)" yields 97. If
        /// there is no match, or the number is too large for int, the result is null.
        /// </summary>
        private static int? ExtractHealthPercent(string value)
        {
            var match = System.Text.RegularExpressions.Regex.Match(value ?? "", @"(\d+)\s*%");
            int parsed;
            return match.Success && int.TryParse(match.Groups[1].Value, out parsed) ? parsed : (int?)null;
        }
    }

    internal sealed class SmartRiskInfo
    {
        public SmartRiskInfo(int score, string text, string factors)
        {
            Score = score;
            Text = text;
            Factors = factors;
        }

        public int Score { get; }
        public string Text { get; }
        public string Factors { get; }
    }
}
