/*
 * Stores scan results as JSON lines in the history file and reads the latest of them back. Append
 * writes one line per partition record, each stamped with the scan's time. ReadRecent parses the
 * last lines, skipping blank ones and lines SimpleJson cannot turn into an entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Festplattenwarner
{
    internal static class HistoryStore
    {
        public static void Append(ScanResult result)
        {
            RuntimePaths.Ensure();
            // The writer appends, so earlier history is kept and a scan with no records adds
            // nothing.
            using (StreamWriter writer = File.AppendText(RuntimePaths.HistoryJsonl))
            {
                foreach (PartitionRecord record in result.Records)
                {
                    HistoryEntry entry = new HistoryEntry
                    {
                        CheckedAt = result.CheckedAt,
                        Drive = record.Drive,
                        TotalBytes = record.TotalBytes,
                        FreeBytes = record.FreeBytes,
                        RecycleBinBytes = record.RecycleBinBytes,
                        IsWarning = record.IsWarning,
                        IsMappedNetwork = record.IsMappedNetwork,
                        IsIgnored = record.IsIgnored,
                        ExclusionKind = record.ExclusionKind,
                    };
                    writer.WriteLine(SimpleJson.History(entry));
                }
            }
        }

        /// <summary>
        /// Keeps the last maxLines lines in file order; Reverse buffers the whole file first. Any
        /// exception yields an empty list rather than a partial one.
        /// </summary>
        public static List<HistoryEntry> ReadRecent(int maxLines = 5000)
        {
            try
            {
                if (!File.Exists(RuntimePaths.HistoryJsonl))
                {
                    return new List<HistoryEntry>();
                }

                IEnumerable<string> lines = File.ReadLines(RuntimePaths.HistoryJsonl).Reverse().Take(maxLines).Reverse();
                List<HistoryEntry> result = new List<HistoryEntry>();
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }
                    HistoryEntry entry = SimpleJson.ReadHistory(line);
                    if (entry != null)
                    {
                        result.Add(entry);
                    }
                }
                return result;
            }
            catch
            {
                return new List<HistoryEntry>();
            }
        }
    }
}
