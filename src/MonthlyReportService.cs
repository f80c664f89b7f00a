/*
 * Builds an HTML report for the current calendar month from disk-space history and SMART
 * snapshots, and writes it to the reports folder. WriteCurrentMonth keeps only entries from the
 * first of the month, sorts them by check time and passes them to BuildHtml. BuildHtml emits a
 * space table per drive, a SMART table per device and then a deterioration section. That section
 * compares each device's first and last snapshot of the month and keeps only rows that cross fixed
 * thresholds. Failures are logged, not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Festplattenwarner
{
    internal static class MonthlyReportService
    {
        /// <summary>
        /// Change for one device between its earliest and latest snapshot of the month, plus a note
        /// text listing which thresholds were crossed.
        /// </summary>
        private sealed class SmartDeteriorationRow
        {
            public SmartDeteriorationRow(string device, string period, int riskDelta, int? healthDelta, int? tempDelta, long counterDelta, string note)
            {
                Device = device;
                Period = period;
                RiskDelta = riskDelta;
                HealthDelta = healthDelta;
                TempDelta = tempDelta;
                CounterDelta = counterDelta;
                Note = note;
            }

            public string Device { get; }
            public string Period { get; }
            public int RiskDelta { get; }
            public int? HealthDelta { get; }
            public int? TempDelta { get; }
            public long CounterDelta { get; }
            public string Note { get; }
            /// <summary>
            /// Lifted comparisons against null yield false, so a missing health or temperature
            /// delta never makes a row relevant on its own. For example, riskDelta 3, healthDelta
            /// null and tempDelta 6 is relevant through the temperature rule alone.
            /// </summary>
            public bool IsRelevant => RiskDelta >= 5 || HealthDelta <= -1 || TempDelta >= 5 || CounterDelta > 0;
        }

        public static void WriteCurrentMonth(AppSettings settings, Logger logger)
        {
            // When the report is disabled, nothing is written and nothing is logged.
            if (!settings.MonthlyReportEnabled)
            {
                return;
            }

            try
            {
                RuntimePaths.Ensure();
                string month = DateTime.Now.ToString("yyyy-MM");
                DateTime start = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                // Only the most recent 200000 history entries are considered before filtering by
                // month. Ascending order matters because BuildHtml treats the last entry of each
                // drive as its latest state.
                List<HistoryEntry> entries = HistoryStore.ReadRecent(200000)
                    .Where(e => e.CheckedAt >= start)
                    .OrderBy(e => e.CheckedAt)
                    .ToList();
                List<SmartDeviceSnapshot> smartEntries = SmartReportService.ReadHistory()
                    .Where(e => e.CheckedAt >= start)
                    .OrderBy(e => e.CheckedAt)
                    .ToList();
                // The file name depends only on the month, so running again in the same month
                // overwrites the file with the current data.
                string path = Path.Combine(RuntimePaths.Reports, "Festplattenwarner-Monatsbericht-" + month + ".html");
                File.WriteAllText(path, BuildHtml(entries, smartEntries, month, settings), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Any exception from reading history, building the HTML or writing the file ends
                // here, so the caller never sees a failure.
                logger.Error("monthly report failed", ex);
            }
        }

        private static string BuildHtml(List<HistoryEntry> entries, List<SmartDeviceSnapshot> smartEntries, string month, AppSettings settings)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<!doctype html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>Festplattenwarner Monatsbericht</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:24px;color:#232b35}table{border-collapse:collapse;width:100%;margin:0 0 22px}th,td{border:1px solid #ccd3db;padding:6px 8px;text-align:right;vertical-align:top}th:first-child,td:first-child{text-align:left}th{background:#e6ebf1}.muted{color:#52606e}</style></head><body>");
            sb.AppendLine("<h1>Festplattenwarner Monatsbericht " + month + "</h1>");
            sb.AppendLine("<h2>Speicherplatz</h2>");
            sb.AppendLine("<table><tr><th>Laufwerk</th><th>Werte</th><th>Letzter Stand</th><th>Min frei GB</th><th>Max belegt %</th><th>Warnungen</th></tr>");
            // Drives are grouped by the exact drive string, while the order of rows ignores case.
            foreach (IGrouping<string, HistoryEntry> group in entries.GroupBy(e => e.Drive).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                List<HistoryEntry> values = group.ToList();
                HistoryEntry last = values[values.Count - 1];
                // Converts bytes to GiB; for example, 53687091200 free bytes gives 50.0.
                double minFree = values.Min(e => e.FreeBytes / 1024d / 1024d / 1024d);
                double maxUsed = values.Max(UsedPercent);
                int warnings = values.Count(e => e.IsWarning);
                sb.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3:N1}</td><td>{4:N1}</td><td>{5}</td></tr>",
                    Html(group.Key), values.Count, Html(last.CheckedAt.ToString("yyyy-MM-dd HH:mm")), minFree, maxUsed, warnings));
            }
            sb.AppendLine("</table>");
            sb.AppendLine("<h2>SMART</h2>");
            if (smartEntries.Count == 0)
            {
                sb.AppendLine("<p class=\"muted\">Keine SMART-Verlaufsdaten in diesem Monat.</p>");
            }
            else
            {
                sb.AppendLine("<table><tr><th>Geraet</th><th>Werte</th><th>Letzter Stand</th><th>Max Temp C</th><th>Betriebsstunden Delta</th><th>Einschaltungen Delta</th><th>Reallocated</th><th>Pending</th><th>Uncorrectable</th><th>CRC</th><th>Wear %</th><th>Spare %</th><th>Media Errors</th></tr>");
                // This table groups by DeviceSpec with the default case-sensitive comparer,
                // whereas the deterioration section groups ignoring case.
                foreach (IGrouping<string, SmartDeviceSnapshot> group in smartEntries.GroupBy(e => e.DeviceSpec).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    List<SmartDeviceSnapshot> values = group.OrderBy(e => e.CheckedAt).ToList();
                    SmartDeviceSnapshot first = values.First();
                    SmartDeviceSnapshot last = values.Last();
                    // With no temperature readings, DefaultIfEmpty yields 0, which the next line
                    // turns into an empty cell; a real 0 °C maximum is also shown blank.
                    int? maxTemp = values.Where(e => e.TemperatureC.HasValue).Select(e => e.TemperatureC.Value).DefaultIfEmpty().Max();
                    // Error counters show the last snapshot's values, while power-on hours and
                    // power cycles show the change between the first and last snapshot.
                    sb.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td><td>{9}</td><td>{10}</td><td>{11}</td><td>{12}</td></tr>",
                        Html(group.Key), values.Count, Html(last.CheckedAt.ToString("yyyy-MM-dd HH:mm")), Cell(maxTemp == 0 ? (int?)null : maxTemp), Delta(first.PowerOnHours, last.PowerOnHours), Delta(first.PowerCycleCount, last.PowerCycleCount), Cell(last.ReallocatedSectors), Cell(last.PendingSectors), Cell(last.UncorrectableSectors), Cell(last.CrcErrors), Cell(last.WearPercent), Cell(last.AvailableSparePercent), Cell(last.MediaErrors)));
                }
                sb.AppendLine("</table>");
            }
            // The deterioration section is appended even when there is no SMART data, in which
            // case it shows its empty-state message.
            AppendSmartDeterioration(sb, smartEntries, settings);
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        private static void AppendSmartDeterioration(StringBuilder sb, List<SmartDeviceSnapshot> smartEntries, AppSettings settings)
        {
            sb.AppendLine("<h2>Schleichende SMART-Verschlechterung</h2>");
            // BuildDeteriorationRow returns null for groups with fewer than two snapshots, and
            // those are dropped. The remaining rows are ordered by largest risk increase, then
            // largest error-counter increase, then device name.
            List<SmartDeteriorationRow> rows = smartEntries
                .GroupBy(e => e.DeviceSpec, StringComparer.OrdinalIgnoreCase)
                .Select(g => BuildDeteriorationRow(g.OrderBy(e => e.CheckedAt).ToList(), settings))
                .Where(r => r != null && r.IsRelevant)
                .Select(r => r)
                .OrderByDescending(r => r.RiskDelta)
                .ThenByDescending(r => r.CounterDelta)
                .ThenBy(r => r.Device, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (rows.Count == 0)
            {
                sb.AppendLine("<p class=\"muted\">Keine langsame SMART-Verschlechterung im aktuellen Monat erkennbar.</p>");
                return;
            }

            sb.AppendLine("<table><tr><th>Geraet</th><th>Zeitraum</th><th>Risiko</th><th>Health</th><th>Temperatur</th><th>Fehlerzaehler</th><th>Hinweis</th></tr>");
            foreach (SmartDeteriorationRow row in rows)
            {
                sb.AppendLine("<tr><td>" + Html(row.Device) + "</td><td>" + Html(row.Period) + "</td><td>" + Signed(row.RiskDelta) + "</td><td>" + Signed(row.HealthDelta) + "</td><td>" + Signed(row.TempDelta) + "</td>" + string.Format("<td>{0:N0}</td>", row.CounterDelta) + "<td>" + Html(row.Note) + "</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        /// <summary>
        /// The list must be sorted ascending by CheckedAt, so first and last are the month's
        /// earliest and latest snapshots for the device.
        /// </summary>
        private static SmartDeteriorationRow BuildDeteriorationRow(List<SmartDeviceSnapshot> list, AppSettings settings)
        {
            if (list.Count < 2)
            {
                return null;
            }
            SmartDeviceSnapshot first = list.First();
            SmartDeviceSnapshot last = list.Last();
            // Each snapshot is scored independently with the current settings, so the delta
            // reflects the data and not any change in settings.
            int firstRisk = SmartRiskService.Evaluate(first, settings).Score;
            int lastRisk = SmartRiskService.Evaluate(last, settings).Score;
            int? firstHealth = ExtractHealthPercent(first.HealthStatus);
            int? lastHealth = ExtractHealthPercent(last.HealthStatus);
            int? firstTemp = first.TemperatureC;
            int? lastTemp = last.TemperatureC;
            long firstErrors = ErrorSum(first);
            long lastErrors = ErrorSum(last);

            int riskDelta = lastRisk - firstRisk;
            // A delta is null unless both ends have a value. For example, health going from 98% to
            // 96% gives -2, which adds "Health faellt".
            int? healthDelta = firstHealth.HasValue && lastHealth.HasValue ? lastHealth.Value - firstHealth.Value : (int?)null;
            int? tempDelta = firstTemp.HasValue && lastTemp.HasValue ? lastTemp.Value - firstTemp.Value : (int?)null;
            // ErrorSum counts missing counters as 0, so a counter that is absent first and present
            // last counts fully. For example, pending sectors going from null to 3 adds 3.
            long counterDelta = lastErrors - firstErrors;
            List<string> notes = new List<string>();
            if (riskDelta >= 5) notes.Add("Risiko steigt");
            if (healthDelta.HasValue && healthDelta.Value <= -1) notes.Add("Health faellt");
            if (tempDelta.HasValue && tempDelta.Value >= 5) notes.Add("Temperatur steigt");
            if (counterDelta > 0) notes.Add("Fehlerzaehler steigen");

            // The device label comes from the last snapshot, whose spec may differ in case from
            // the first one in the same group.
            return new SmartDeteriorationRow(
                last.DeviceSpec,
                first.CheckedAt.ToString("yyyy-MM-dd") + " bis " + last.CheckedAt.ToString("yyyy-MM-dd"),
                riskDelta,
                healthDelta,
                tempDelta,
                counterDelta,
                string.Join(", ", notes));
        }

        private static double UsedPercent(HistoryEntry entry)
        {
            // A zero or negative total would otherwise divide by zero, so such entries count as 0%
            // used.
            if (entry.TotalBytes > 0)
            {
                // Example: total 500 and free 125 gives 100 - 25 = 75.0.
                return 100.0 - (entry.FreeBytes * 100d / entry.TotalBytes);
            }
            return 0;
        }

        private static string Cell(int? value)
        {
            return value.HasValue ? value.Value.ToString("N0") : "";
        }

        private static string Cell(long? value)
        {
            return value.HasValue ? value.Value.ToString("N0") : "";
        }

        private static string Signed(int value)
        {
            // Only positive values get an explicit plus sign: 7 becomes "+7", while 0 and -2 print
            // as they are.
            return value > 0 ? "+" + value.ToString("N0") : value.ToString("N0");
        }

        private static string Signed(int? value)
        {
            return value.HasValue ? Signed(value.Value) : "";
        }

        private static string Delta(long? first, long? last)
        {
            // Example: power-on hours going from 1200 to 1350 gives "150". If either snapshot
            // lacks the value, the cell is blank.
            return first.HasValue && last.HasValue ? (last.Value - first.Value).ToString("N0") : "";
        }

        /// <summary>
        /// Every string taken from history data passes through here before being placed into the
        /// HTML.
        /// </summary>
        private static string Html(string value)
        {
            return WebUtility.HtmlEncode(value);
        }

        private static long ErrorSum(SmartDeviceSnapshot snapshot)
        {
            // Adds the five error counters and treats each missing one as zero, giving a single
            // number to compare between snapshots.
            return snapshot.ReallocatedSectors.GetValueOrDefault() +
                snapshot.PendingSectors.GetValueOrDefault() +
                snapshot.UncorrectableSectors.GetValueOrDefault() +
                snapshot.CrcErrors.GetValueOrDefault() +
                snapshot.MediaErrors.GetValueOrDefault();
        }

        /// <summary>
        /// Reads the digits directly before the first '%' in the status text. For example, "OK 97%"
        /// has end 5, the scan stops at the space (index 2), and the substring "97" parses.
        /// </summary>
        private static int? ExtractHealthPercent(string text)
        {
            string source = text ?? "";
            int end = source.IndexOf('%');
            // A missing '%' or one at index 0 has no room for digits before it, so the result is
            // null.
            if (end <= 0)
            {
                return null;
            }
            int start = end - 1;
            while (start >= 0 && char.IsDigit(source[start]))
            {
                start--;
            }
            int value;
            // When the character before '%' is not a digit, the substring is empty and TryParse
            // fails, so the method returns null.
            if (int.TryParse(source.Substring(start + 1, end - start - 1), out value))
            {
                return value;
            }
            return null;
        }
    }
}
