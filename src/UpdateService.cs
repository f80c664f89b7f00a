/*
 * Fetches a remote JSON manifest, compares its version with the compiled-in CurrentVersion, and
 * downloads the installer it names, checking size and SHA-256 when the manifest gives them.
 * CheckAsync turns the manifest into an UpdateCheckResult, and DownloadSetupAsync takes that
 * result to save the installer in the reports folder. Versions are compared only by the numeric
 * runs in each string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Festplattenwarner
{
    internal static class UpdateService
    {
        internal const string ProductUrl = "https://downloads.example/Festplattenwarner/";
        private const string UpdateJsonUrl = "https://downloads.example/Festplattenwarner/version.json";
        private const string InstallerUrl = "https://downloads.example/Festplattenwarner/downloads/FestplattenwarnerSetup.exe";
        internal const string CurrentVersion = "2026.06.02.40";

        /// <summary>
        /// Network and parse errors never escape. They are logged and turned into a Failed result
        /// carrying the exception message.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckAsync(Logger logger)
        {
            try
            {
                // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols
                // that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient client = CreateClient())
                {
                    string json = await Task.Run(() => client.DownloadString(UpdateJsonUrl));
                    string latestVersion = SimpleJson.GetString(json, "version", "");
                    // A relative setup path is resolved against ProductUrl, so "downloads/x.exe"
                    // becomes ProductUrl followed by "downloads/x.exe".
                    string setupUrl = AbsoluteUrl(SimpleJson.GetString(json, "setup", InstallerUrl));
                    string sha256 = SimpleJson.GetString(json, "setup_sha256", "");
                    long setupSize = SimpleJson.GetLong(json, "setup_size", 0);
                    string infoUrl = SimpleJson.GetString(json, "url", ProductUrl);
                    // Without a version there is nothing to compare, so the other parsed fields
                    // are discarded.
                    if (latestVersion.Length == 0)
                    {
                        return UpdateCheckResult.Failed("version.json enthaelt keine Version.");
                    }

                    // For example, "2026.06.03.1" against "2026.06.02.40" is decided at the third
                    // part, where 3 > 2, so an update is available.
                    bool available = CompareVersions(latestVersion, CurrentVersion) > 0;
                    logger.Info("update check latest=" + latestVersion + " current=" + CurrentVersion + " available=" + available);
                    return new UpdateCheckResult(true, available, latestVersion, setupUrl, sha256, setupSize, infoUrl, "");
                }
            }
            catch (Exception ex)
            {
                logger.Error("update check failed", ex);
                return UpdateCheckResult.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Unlike CheckAsync, this throws on download errors and on size or hash mismatches, so
        /// callers must handle exceptions. It expects a result whose SetupUrl is non-empty.
        /// </summary>
        public static async Task<string> DownloadSetupAsync(UpdateCheckResult update, Logger logger)
        {
            RuntimePaths.Ensure();
            // Each run of characters other than letters, digits, underscore, dot and hyphen
            // becomes one underscore. For example, "1.0 beta/2" becomes "1.0_beta_2", which keeps
            // path separators out of the file name.
            string safeVersion = Regex.Replace(update.LatestVersion, @"[^\dA-Za-z_.-]+", "_");
            string setupPath = Path.Combine(RuntimePaths.Reports, "FestplattenwarnerSetup-" + safeVersion + ".exe");
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (WebClient client = CreateClient())
            {
                await Task.Run(() => client.DownloadFile(update.SetupUrl, setupPath));
                FileInfo info = new FileInfo(setupPath);
                // A SetupSize of 0 means the manifest gave no size, so this check is skipped.
                if (update.SetupSize > 0 && info.Length != update.SetupSize)
                {
                    throw new IOException("Downloadgroesse passt nicht: erwartet " + update.SetupSize + ", erhalten " + info.Length + ".");
                }
                if (!String.IsNullOrWhiteSpace(update.SetupSha256))
                {
                    string actual = FileHash(setupPath);
                    // FileHash returns uppercase hex, and the case-insensitive comparison lets a
                    // lowercase manifest hash match.
                    if (!actual.Equals(update.SetupSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("SHA256 passt nicht: erwartet " + update.SetupSha256 + ", erhalten " + actual + ".");
                    }
                }
                logger.Info("update setup downloaded path=" + setupPath);
                return setupPath;
            }
        }

        /// <summary>
        /// Missing trailing parts count as zero, so "1.2" equals "1.2.0". Non-digit text is
        /// ignored, so "v1.2-rc3" reads as 1, 2, 3.
        /// </summary>
        public static int CompareVersions(string left, string right)
        {
            List<int> a = VersionParts(left);
            List<int> b = VersionParts(right);
            int count = Math.Max(a.Count, b.Count);
            for (int i = 0; i < count; i++)
            {
                int av = i < a.Count ? a[i] : 0;
                int bv = i < b.Count ? b[i] : 0;
                if (av != bv)
                {
                    return av.CompareTo(bv);
                }
            }
            return 0;
        }

        private static WebClient CreateClient()
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            // The User-Agent header tells the server which version is making the request.
            client.Headers["User-Agent"] = "Festplattenwarner/" + CurrentVersion;
            return client;
        }

        /// <summary>
        /// Absolute URLs are returned normalized by Uri, and anything else is resolved relative to
        /// ProductUrl.
        /// </summary>
        private static string AbsoluteUrl(string url)
        {
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute))
            {
                return absolute.ToString();
            }
            return new Uri(new Uri(ProductUrl), url).ToString();
        }

        private static List<int> VersionParts(string value)
        {
            // Null reads as an empty list, which compares equal to all zeros. A digit run too
            // large for an int counts as 0.
            return Regex.Matches(value ?? "", @"\d+")
                .Cast<Match>()
                .Select(m =>
                {
                    int n;
                    return Int32.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
                })
                .ToList();
        }

        private static string FileHash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter produces "AB-CD-…", so removing the hyphens leaves 64 uppercase hex
                // characters.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }
    }

    /// <summary>
    /// Immutable carrier between CheckAsync and DownloadSetupAsync. Success tells whether the other
    /// fields are meaningful.
    /// </summary>
    internal sealed class UpdateCheckResult
    {
        public UpdateCheckResult(bool success, bool updateAvailable, string latestVersion, string setupUrl, string setupSha256, long setupSize, string infoUrl, string message)
        {
            Success = success;
            UpdateAvailable = updateAvailable;
            LatestVersion = latestVersion;
            SetupUrl = setupUrl;
            SetupSha256 = setupSha256;
            SetupSize = setupSize;
            InfoUrl = infoUrl;
            Message = message;
        }

        public bool Success { get; }
        public bool UpdateAvailable { get; }
        public string LatestVersion { get; }
        public string SetupUrl { get; }
        public string SetupSha256 { get; }
        public long SetupSize { get; }
        public string InfoUrl { get; }
        public string Message { get; }

        /// <summary>
        /// Failed results still carry ProductUrl as InfoUrl so callers can point to the product
        /// page. All other fields are empty or zero.
        /// </summary>
        public static UpdateCheckResult Failed(string message)
        {
            return new UpdateCheckResult(false, false, "", "", "", 0, UpdateService.ProductUrl, message);
        }
    }
}
