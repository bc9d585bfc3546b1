/*
 * Checks persistence and housekeeping at the application level. Settings set on one AppSettings
 * instance are read back by a new one, and a legacy settings file is migrated on load. Log pruning
 * and temp-file sweeping delete only the files they target. The settings tests share settings.json
 * on disk, so the class runs in the settings collection.
 */
using System;
using System.IO;
using System.Linq;
using SnailPrinter.App;
using SnailPrinter.Server;
using SnailPrinter.Ui;
using Xunit;

namespace SnailPrinter.Tests
{
    [Collection("settings")]
    public class AppTests
    {
        private static string SettingsFile => Path.Combine(AppPaths.DataDirectory, "settings.json");

        [Fact]
        public void SettingsAreReadBackByANewInstance()
        {
            // Deleting the file first makes the result depend only on the two assignments below.
            // Setting the properties on one instance is enough for a new instance to read them
            // back, so no save call is made.
            File.Delete(SettingsFile);
            var settings = new AppSettings();
            settings.RenderQuality = "360x180";
            settings.SelectedServerId = ServerProfile.IdTest;

            var reread = new AppSettings();
            Assert.Equal("360x180", reread.RenderQuality);
            Assert.Equal(ServerProfile.IdTest, reread.SelectedServerId);
        }

        [Fact]
        public void ALegacyRenderDpiIsMigratedAndClamped()
        {
            // The data directory may not exist yet, so it is created before the legacy file is
            // written. The old single RenderDpi of 1200 becomes 600x600, the per-axis maximum.
            AppPaths.EnsureCreated();
            File.WriteAllText(SettingsFile, "{\"ServerId\":\"prod\",\"RenderDpi\":1200}");
            Assert.Equal("600x600", new AppSettings().RenderQuality);
        }

        /// <summary>
        /// Creates a unique empty folder under the temp directory and backdates each file's
        /// last-write time by its age in days, which is what the age-based cleanup reads.
        /// </summary>
        private static string TempFolder(params (string Name, int AgeDays)[] files)
        {
            string folder = Path.Combine(Path.GetTempPath(), "snail-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var (name, age) in files)
            {
                string path = Path.Combine(folder, name);
                File.WriteAllText(path, "x");
                File.SetLastWriteTime(path, DateTime.Now.AddDays(-age));
            }
            return folder;
        }

        [Fact]
        public void PruneOldLogsRemovesOnlyOldLogFiles()
        {
            // With a limit of 30, the 31-day log is removed while the 29-day log and the 90-day
            // .txt file stay, so the count returned is 1. Ordinal sorting keeps the comparison
            // independent of culture.
            string folder = TempFolder(("old.log", 31), ("recent.log", 29), ("old.txt", 90));
            Assert.Equal(1, AppLog.PruneOldLogs(folder, 30));
            Assert.Equal(new[] { "old.txt", "recent.log" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void SweepStaleTempFilesRemovesOnlyPrefixedPdfs()
        {
            // A prefixed PDF is removed even at age 0, while an unprefixed PDF and a prefixed .txt
            // file stay.
            string folder = TempFolder(("snail-print-1.pdf", 0), ("bill.pdf", 9), ("snail-print-2.txt", 9));
            Assert.Equal(1, PrintJobHandler.SweepStaleTempFiles(folder));
            Assert.Equal(new[] { "bill.pdf", "snail-print-2.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }
    }
}
