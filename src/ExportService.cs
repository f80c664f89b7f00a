/*
 * Writes scan results and history entries to files, and formats records as tab-separated text for
 * the clipboard. SaveTable picks the format from the lowercased extension: semicolon or tab text,
 * JSON through SimpleJson, XML, an HTML table saved as .xls, or an ODS zip package. Any other
 * extension falls back to semicolon text. SaveHistory sorts entries by time and then by drive
 * before writing HTML or delimited text. Delimited text fields pass through Clean, and HTML and
 * ODS text goes through HtmlEncode. Number columns use the current culture's N formats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Festplattenwarner
{
    internal static class ExportService
    {
        public static void SaveTable(ScanResult result, string path)
        {
            // Path.GetExtension returns an empty string for a path without an extension, which
            // lands in the default case.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".csv":
                    File.WriteAllText(path, ToDelimited(result, ";"));
                    break;
                case ".txt":
                    File.WriteAllText(path, ToDelimited(result, "\t"));
                    break;
                // Only the record list is passed, so the scan time is not part of the JSON output.
                case ".json":
                    File.WriteAllText(path, SimpleJson.PartitionRecords(result.Records));
                    break;
                case ".xml":
                    File.WriteAllText(path, ToXml(result).ToString());
                    break;
                // .xls gets an HTML table whose meta tag declares UTF-8. Passing Encoding.UTF8
                // here also writes a byte order mark, which the other text branches do not.
                case ".xls":
                    File.WriteAllText(path, ToHtmlTable(result), Encoding.UTF8);
                    break;
                case ".ods":
                    WriteOds(result, path);
                    break;
                default:
                    File.WriteAllText(path, ToDelimited(result, ";"));
                    break;
            }
        }

        public static string ToClipboardText(IEnumerable<PartitionRecord> records)
        {
            var sb = new StringBuilder();
            // Uses the same 14 columns in the same order as the HTML and ODS exports.
            sb.AppendLine("Laufwerk\tName\tDateisystem\tAusschlussgrund\tPlatte\tAnschluss\tPort/Gehauese\tCloud\tGesamt GB\tFrei GB\tFrei %\tPapierkorb GB\tScan ms\tStatus");
            foreach (var r in records)
                sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8:N1}\t{9:N1}\t{10:N1}\t{11:N2}\t{12:N0}\t{13}", r.Drive, r.DisplayLabel, r.FileSystem, r.ExclusionKind, r.PhysicalDevice, r.PhysicalInterface, r.PhysicalPort, r.IsCloudDrive ? "1" : "0", r.TotalGB, r.FreeGB, r.FreePercent, r.RecycleBinGB, r.ScanDurationMs, r.Status));
            return sb.ToString();
        }

        public static void SaveHistory(IEnumerable<HistoryEntry> entries, string path)
        {
            // Sorts entries oldest first and breaks timestamp ties by drive, ignoring case. ToList
            // materializes the sort once before either writer enumerates it.
            var rows = entries
                .OrderBy(e => e.CheckedAt)
                .ThenBy(e => e.Drive, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var ext = Path.GetExtension(path).ToLowerInvariant();
            // .xls again receives HTML. Every other extension, including none, gets delimited
            // text, using a tab only for .txt and semicolons otherwise.
            if (ext == ".html" || ext == ".htm" || ext == ".xls")
            {
                File.WriteAllText(path, ToHistoryHtml(rows), Encoding.UTF8);
                return;
            }
            File.WriteAllText(path, ToHistoryDelimited(rows, ext == ".txt" ? "\t" : ";"));
        }

        private static string ToHistoryDelimited(IEnumerable<HistoryEntry> entries, string delimiter)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(delimiter, new[] { "Zeit", "Laufwerk", "Gesamt GB", "Frei GB", "Frei %", "Belegt %", "Papierkorb GB", "Ausschlussgrund", "Warnung" }));
            foreach (var entry in entries)
            {
                // Converts bytes to GiB by dividing by 1024 three times. For example, 536870912000
                // bytes gives 500.0.
                var totalGb = entry.TotalBytes / 1024d / 1024d / 1024d;
                var freeGb = entry.FreeBytes / 1024d / 1024d / 1024d;
                // A total of zero or less yields 0 % free instead of dividing by zero, which makes
                // used 100 %. For example, 100 GiB free of 400 GiB gives 25.0 free and 75.0 used.
                var freePercent = entry.TotalBytes <= 0 ? 0 : entry.FreeBytes * 100d / entry.TotalBytes;
                var usedPercent = 100 - freePercent;
                var recycleGb = entry.RecycleBinBytes / 1024d / 1024d / 1024d;
                sb.AppendLine(string.Join(delimiter, new[]
                {
                    entry.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss"),
                    Clean(entry.Drive),
                    string.Format("{0:N1}", totalGb),
                    string.Format("{0:N1}", freeGb),
                    string.Format("{0:N1}", freePercent),
                    string.Format("{0:N1}", usedPercent),
                    string.Format("{0:N2}", recycleGb),
                    Clean(entry.ExclusionKind),
                    entry.IsWarning ? "1" : "0"
                }));
            }
            return sb.ToString();
        }

        private static string ToHistoryHtml(IEnumerable<HistoryEntry> entries)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<html><head><meta charset=\"utf-8\"></head><body><table border=\"1\">");
            sb.AppendLine("<tr><th>Zeit</th><th>Laufwerk</th><th>Gesamt GB</th><th>Frei GB</th><th>Frei %</th><th>Belegt %</th><th>Papierkorb GB</th><th>Ausschlussgrund</th><th>Warnung</th></tr>");
            foreach (var entry in entries)
            {
                // Uses the same conversions and percentages as the delimited history writer, so
                // both formats show identical figures.
                var totalGb = entry.TotalBytes / 1024d / 1024d / 1024d;
                var freeGb = entry.FreeBytes / 1024d / 1024d / 1024d;
                var freePercent = entry.TotalBytes <= 0 ? 0 : entry.FreeBytes * 100d / entry.TotalBytes;
                var usedPercent = 100 - freePercent;
                var recycleGb = entry.RecycleBinBytes / 1024d / 1024d / 1024d;
                // Text values and the timestamp are HTML-encoded, while the numeric values are
                // formatted directly into the cells.
                sb.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2:N1}</td><td>{3:N1}</td><td>{4:N1}</td><td>{5:N1}</td><td>{6:N2}</td><td>{7}</td><td>{8}</td></tr>", Html(entry.CheckedAt.ToString("yyyy-MM-dd HH:mm:ss")), Html(entry.Drive), totalGb, freeGb, freePercent, usedPercent, recycleGb, Html(entry.ExclusionKind), entry.IsWarning ? "1" : "0"));
            }
            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        private static string ToDelimited(ScanResult result, string delimiter)
        {
            var sb = new StringBuilder();
            // Defines 18 header columns. Each record row below must list its values in exactly
            // this order.
            sb.AppendLine(string.Join(delimiter, new[] { "Laufwerk", "Name", "Dateisystem", "Ausschlussgrund", "Platte", "Disk #", "Anschluss", "Port/Gehauese", "Cloud", "Gesamt GB", "Frei GB", "Frei %", "Belegt GB", "Papierkorb GB", "Papierkorb Objekte", "Scan ms", "Status", "Meldung" }));
            foreach (var r in result.Records)
            {
                sb.AppendLine(string.Join(delimiter, new[]
                {
                    Clean(r.Drive), Clean(r.DisplayLabel), Clean(r.FileSystem), Clean(r.ExclusionKind), Clean(r.PhysicalDevice),
                    r.PhysicalDriveIndex.HasValue ? r.PhysicalDriveIndex.Value.ToString() : "",
                    Clean(r.PhysicalInterface), Clean(r.PhysicalPort),
                    r.IsCloudDrive ? "1" : "0",
                    string.Format("{0:N1}", r.TotalGB), string.Format("{0:N1}", r.FreeGB), string.Format("{0:N1}", r.FreePercent),
                    string.Format("{0:N1}", r.UsedGB), string.Format("{0:N2}", r.RecycleBinGB), r.RecycleBinItems.ToString(), r.ScanDurationMs.ToString(),
                    Clean(r.Status), Clean(r.Message)
                }));
            }
            return sb.ToString();
        }

        private static XDocument ToXml(ScanResult result)
        {
            // Stores raw values rather than N-formatted text, so numbers go through LINQ to XML's
            // culture-invariant conversion. The root carries the scan time in sortable "s" format.
            // Only this export includes IsCloudExcludedFromCalculations.
            return new XDocument(new XElement("Festplattenwarner",
                new XAttribute("checkedAt", result.CheckedAt.ToString("s")),
                result.Records.Select(r => new XElement("Partition",
                    new XAttribute("drive", r.Drive),
                    new XElement("VolumeLabel", r.DisplayLabel),
                    new XElement("FileSystem", r.FileSystem),
                    new XElement("ExclusionKind", r.ExclusionKind),
                    new XElement("PhysicalDevice", r.PhysicalDevice),
                    new XElement("PhysicalDriveIndex", r.PhysicalDriveIndex.HasValue ? r.PhysicalDriveIndex.Value.ToString() : ""),
                    new XElement("Connection", r.PhysicalInterface),
                    new XElement("Port", r.PhysicalPort),
                    new XElement("IsCloudDrive", r.IsCloudDrive),
                    new XElement("IsCloudExcludedFromCalculations", r.IsCloudExcludedFromCalculations),
                    new XElement("TotalGB", r.TotalGB),
                    new XElement("FreeGB", r.FreeGB),
                    new XElement("FreePercent", r.FreePercent),
                    new XElement("RecycleBinGB", r.RecycleBinGB),
                    new XElement("RecycleBinItems", r.RecycleBinItems),
                    new XElement("ScanDurationMs", r.ScanDurationMs),
                    new XElement("Status", r.Status),
                    new XElement("Message", r.Message))))
                );
        }

        private static string ToHtmlTable(ScanResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<html><head><meta charset=\"utf-8\"></head><body><table border=\"1\">");
            sb.AppendLine("<tr><th>Laufwerk</th><th>Name</th><th>Dateisystem</th><th>Ausschlussgrund</th><th>Platte</th><th>Anschluss</th><th>Port/Gehauese</th><th>Cloud</th><th>Gesamt GB</th><th>Frei GB</th><th>Frei %</th><th>Papierkorb GB</th><th>Scan ms</th><th>Status</th></tr>");
            foreach (var r in result.Records)
                sb.AppendLine(string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8:N1}</td><td>{9:N1}</td><td>{10:N1}</td><td>{11:N2}</td><td>{12:N0}</td><td>{13}</td></tr>", Html(r.Drive), Html(r.DisplayLabel), Html(r.FileSystem), Html(r.ExclusionKind), Html(r.PhysicalDevice), Html(r.PhysicalInterface), Html(r.PhysicalPort), r.IsCloudDrive ? "1" : "0", r.TotalGB, r.FreeGB, r.FreePercent, r.RecycleBinGB, r.ScanDurationMs, Html(r.Status)));
            sb.AppendLine("</table></body></html>");
            return sb.ToString();
        }

        private static void WriteOds(ScanResult result, string path)
        {
            // ZipArchiveMode.Create needs a file that does not exist yet, so an existing export at
            // the path is deleted first.
            if (File.Exists(path))
                File.Delete(path);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The mimetype entry is written first and uncompressed, as the OpenDocument
                // package format expects. Each writer is disposed before the next CreateEntry,
                // because in create mode only one entry stream may be open at a time.
                using (var stream = new StreamWriter(archive.CreateEntry("mimetype", CompressionLevel.NoCompression).Open(), Encoding.ASCII))
                    stream.Write("application/vnd.oasis.opendocument.spreadsheet");
                // The manifest declares the package root with the spreadsheet media type and lists
                // content.xml.
                using (var stream = new StreamWriter(archive.CreateEntry("META-INF/manifest.xml").Open(), Encoding.UTF8))
                    stream.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\"><manifest:file-entry manifest:full-path=\"/\" manifest:media-type=\"application/vnd.oasis.opendocument.spreadsheet\"/><manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>");
                using (var stream = new StreamWriter(archive.CreateEntry("content.xml").Open(), Encoding.UTF8))
                    stream.Write(BuildOdsContent(result));
            }
        }

        private static string BuildOdsContent(ScanResult result)
        {
            var sb = new StringBuilder();
            // A single table holds the header row followed by one row per record, using the same
            // 14 columns as the HTML table.
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:table=\"urn:oasis:names:tc:opendocument:xmlns:table:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\" office:version=\"1.2\"><office:body><office:spreadsheet><table:table table:name=\"Festplattenwarner\">");
            AddOdsRow(sb, new[] { "Laufwerk", "Name", "Dateisystem", "Ausschlussgrund", "Platte", "Anschluss", "Port/Gehauese", "Cloud", "Gesamt GB", "Frei GB", "Frei %", "Papierkorb GB", "Scan ms", "Status" });
            foreach (var r in result.Records)
                AddOdsRow(sb, new[] { r.Drive, r.DisplayLabel, r.FileSystem, r.ExclusionKind, r.PhysicalDevice, r.PhysicalInterface, r.PhysicalPort, r.IsCloudDrive ? "1" : "0", string.Format("{0:N1}", r.TotalGB), string.Format("{0:N1}", r.FreeGB), string.Format("{0:N1}", r.FreePercent), string.Format("{0:N2}", r.RecycleBinGB), string.Format("{0:N0}", r.ScanDurationMs), r.Status });
            sb.Append("</table:table></office:spreadsheet></office:body></office:document-content>");
            return sb.ToString();
        }

        private static void AddOdsRow(StringBuilder sb, IEnumerable<string> cells)
        {
            sb.Append("<table:table-row>");
            foreach (var c in cells)
                sb.Append("<table:table-cell office:value-type=\"string\"><text:p>" + Html(c) + "</text:p></table:table-cell>");
            sb.Append("</table:table-row>");
        }

        private static string Clean(string value)
        {
            // Replaces line breaks with spaces so a value cannot split a row, and semicolons with
            // commas so it cannot split a column in semicolon output. The value must not be null,
            // because Replace is called on it directly.
            return value.Replace("\r", " ").Replace("\n", " ").Replace(";", ",");
        }

        private static string Html(string value)
        {
            // Serves both the HTML exports and the ODS cell text. Escaping <, >, & and quotes
            // works for HTML and XML alike.
            return WebUtility.HtmlEncode(value);
        }
    }
}
