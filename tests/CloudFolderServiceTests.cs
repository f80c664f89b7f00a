/*
 * Tests folder detection and local-cache measuring against a throwaway tree under TestData.Home.
 * Each test instance gets its own work folder. Provider config files are written below
 * Home/.config, which the tests share, and Dispose removes the Dropbox and Nextcloud config
 * folders again.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Festplattenwarner.Tests
{
    public class CloudFolderServiceTests : IDisposable
    {
        private readonly string config = Path.Combine(TestData.Home, ".config");
        /// <summary>
        /// The Guid in "N" format gives each test instance a separate work folder name.
        /// </summary>
        private readonly string work = Path.Combine(TestData.Home, "cloud-" + Guid.NewGuid().ToString("N"));

        public CloudFolderServiceTests()
        {
            TestData.NewRoot();
            Directory.CreateDirectory(work);
        }

        public void Dispose()
        {
            foreach (var provider in new[] { "Dropbox", "Nextcloud" })
            {
                if (Directory.Exists(Path.Combine(config, provider))) Directory.Delete(Path.Combine(config, provider), true);
            }
        }

        [Fact]
        public void ProviderTracesManualFoldersAndOverridesAreListed()
        {
            var dropbox = Directory.CreateDirectory(Path.Combine(work, "Dropbox")).FullName;
            var gone = Path.Combine(work, "Dropbox (Firma)");
            var nextcloud = Directory.CreateDirectory(Path.Combine(work, "Nextcloud")).FullName;
            var manual = Directory.CreateDirectory(Path.Combine(work, "Archiv")).FullName;
            Directory.CreateDirectory(Path.Combine(config, "Dropbox"));
            // The personal path exists, but the business path is never created. The test expects
            // both to be listed, with the business folder marked missing.
            File.WriteAllText(Path.Combine(config, "Dropbox", "info.json"), "{\"personal\": {\"path\": \"" + dropbox + "\", \"host\": 1}, \"business\": {\"path\": \"" + gone + "\"}}");
            Directory.CreateDirectory(Path.Combine(config, "Nextcloud"));
            // The configured localPath ends with a slash, yet the assertion finds the folder
            // without it. Detect must therefore report it without the trailing slash.
            File.WriteAllText(Path.Combine(config, "Nextcloud", "nextcloud.cfg"), "[Accounts]\n0\\Folders\\1\\localPath=" + nextcloud + "/\n0\\Folders\\1\\paused=false\n");
            var settings = new AppSettings { Language = "en" };
            // Added with an empty provider name. The test expects it to be reported as "Cloud".
            settings.AddManualCloudFolder("", manual);
            // Overrides the provider by folder path. The entry should then show "Firmen-Cloud" and
            // be flagged as overridden.
            settings.SetCloudFolderProviderOverride(nextcloud, "Firmen-Cloud");

            // Null records give no cloud-drive entries, only folders from provider configs and
            // settings.
            var folders = CloudFolderService.Detect(null, settings);

            var personal = folders.Single(f => f.Folder == dropbox);
            Assert.Equal("Dropbox", personal.Provider);
            Assert.Equal("Provider configuration", personal.Source);
            Assert.True(personal.FolderExists);
            Assert.True(personal.IsInstalled);
            Assert.Equal("not measured", personal.LocalCache);
            var missing = folders.Single(f => f.Folder == gone);
            Assert.False(missing.FolderExists);
            Assert.Equal("folder missing", missing.Status);
            var corrected = folders.Single(f => f.Folder == nextcloud);
            Assert.Equal("Firmen-Cloud", corrected.Provider);
            Assert.True(corrected.ProviderOverridden);
            var added = folders.Single(f => f.Folder == manual);
            Assert.True(added.IsManual);
            Assert.Equal("Cloud", added.Provider);
        }

        [Fact]
        public void CloudDrivesComeFromTheScanRecords()
        {
            // Only G: is marked as a cloud drive, so it is the single result, and its provider
            // name is taken from PhysicalPort.
            var records = new[] { new PartitionRecord { Drive = "G:", IsCloudDrive = true, PhysicalPort = "Google Drive" }, new PartitionRecord { Drive = "C:" } };
            var drive = Assert.Single(CloudFolderService.Detect(records, new AppSettings { Language = "de" }));
            Assert.True(drive.IsCloudDrive);
            Assert.Equal("Google Drive", drive.Provider);
            Assert.False(drive.ProviderRunning);
            // The German text comes from Language "de".
            Assert.Equal("nicht gemessen", drive.LocalCache);
        }

        [Fact]
        public void LocalCacheIsMeasuredUpToTheLimit()
        {
            // Builds 100 + 200 + 300 = 600 bytes in 3 files and 2 subdirectories (a and a/b),
            // which makes 5 entries. The work folder itself is not counted.
            Directory.CreateDirectory(Path.Combine(work, "a", "b"));
            File.WriteAllBytes(Path.Combine(work, "one.bin"), new byte[100]);
            File.WriteAllBytes(Path.Combine(work, "a", "two.bin"), new byte[200]);
            File.WriteAllBytes(Path.Combine(work, "a", "b", "three.bin"), new byte[300]);

            var full = CloudFolderService.MeasureLocalCache(work, 1000);
            Assert.Equal(600, full.Bytes);
            Assert.Equal(3, full.Files);
            Assert.Equal(2, full.Directories);
            Assert.Equal(5, full.Entries);
            Assert.False(full.Limited);

            // A limit of 3 stops counting at 3 entries and sets Limited. The earlier limit of 1000
            // was above the 5 entries, so that count was complete.
            var limited = CloudFolderService.MeasureLocalCache(work, 3);
            Assert.Equal(3, limited.Entries);
            Assert.True(limited.Limited);
        }
    }
}
