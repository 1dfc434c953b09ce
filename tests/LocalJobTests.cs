/*
 * File-system tests for the addon list and toggle, reading and writing realmlist.wtf, clearing the
 * cache, a failed launch and logging. Each test gets a new temporary folder as its game folder,
 * because xUnit builds a new instance per test, and Dispose deletes that folder with everything in
 * it. Only the log test writes outside that folder, into the program's own directory.
 */
using System.IO;
using Xunit;

namespace CymeLia.Tests
{
    public sealed class LocalJobTests : IDisposable
    {
        /// <summary>
        /// Each call makes a new, uniquely named directory whose name starts with the prefix.
        /// </summary>
        private readonly string _wowPath = Directory.CreateTempSubdirectory("cymelia").FullName;

        /// <summary>
        /// Recursive, so renamed .disabled folders and written files go too.
        /// </summary>
        public void Dispose() => Directory.Delete(_wowPath, true);

        /// <summary>
        /// Creates Interface/AddOns/folder. An empty toc name leaves the folder with no toc file;
        /// otherwise the lines are written into the named toc file.
        /// </summary>
        private string MakeAddon(string folder, string toc, params string[] lines)
        {
            string dir = Path.Combine(_wowPath, "Interface", "AddOns", folder);
            Directory.CreateDirectory(dir);
            if (toc != "")
                File.WriteAllLines(Path.Combine(dir, toc), lines);
            return dir;
        }

        [Fact]
        public void AddonListShowsColouredTitleAndToggleRenamesFolder()
        {
            // The title has a colour run, |c plus eight hex digits up to |r, followed by plain
            // text.
            string dir = MakeAddon("Atlas", "Atlas.toc", "## Title: |cFF00FF00Atlas|r Map", "## Version: 1.2", "## Author: Ann");

            var addon = Assert.Single(AddonManager.GetAddons(_wowPath));
            // The plain name drops the colour codes: "Atlas Map".
            Assert.Equal("Atlas Map", addon.Name);
            // The coloured run carries "#" plus the last six of the eight hex digits after |c.
            Assert.Equal(("Atlas", "#00FF00"), (addon.NameSegments[0].Text, addon.NameSegments[0].ColorHex));
            // Text after |r has no colour.
            Assert.Equal((" Map", (string?)null), (addon.NameSegments[1].Text, addon.NameSegments[1].ColorHex));
            Assert.True(addon.IsEnabled);

            // Disabling renames the folder with a ".disabled" suffix.
            Assert.True(AddonManager.ToggleAddon(addon));
            Assert.True(Directory.Exists(dir + ".disabled"));
            var disabled = Assert.Single(AddonManager.GetAddons(_wowPath));
            Assert.False(disabled.IsEnabled);

            // Toggling again renames the folder back to its first name.
            Assert.True(AddonManager.ToggleAddon(disabled));
            Assert.True(Directory.Exists(dir));
        }

        [Fact]
        public void AddonListSkipsFolderWithoutTocAndFallsBackToAnyToc()
        {
            // With no AddOns folder at all, the list is empty and no exception is thrown.
            Assert.Empty(AddonManager.GetAddons(_wowPath));
            MakeAddon("Empty", "");
            // The toc name differs from the folder name and there is no Title line, so this checks
            // the fallbacks.
            MakeAddon("Other.disabled", "Different.toc", "## Notes: |cFFFF0000red", "## Version: 3");

            var addon = Assert.Single(AddonManager.GetAddons(_wowPath));
            // Without a Title, the name is the folder name minus ".disabled".
            Assert.Equal("Other", addon.Name);
            Assert.False(addon.IsEnabled);
            // An unclosed colour code stays as text.
            Assert.Equal("|cFFFF0000red", addon.Description);

            // Points at a folder that does not exist.
            var gone = new AddonInfo { FolderPath = Path.Combine(_wowPath, "Missing"), IsEnabled = true };
            Assert.False(AddonManager.ToggleAddon(gone));
            // A failed toggle leaves IsEnabled unchanged.
            Assert.True(gone.IsEnabled);
        }

        [Fact]
        public void RealmlistIsWrittenToRootAndExistingLanguageFilesAndReadBack()
        {
            string zhCN = Path.Combine(_wowPath, "Data", "zhCN");
            Directory.CreateDirectory(zhCN);
            Directory.CreateDirectory(Path.Combine(_wowPath, "Data", "enUS"));
            File.WriteAllText(Path.Combine(zhCN, "realmlist.wtf"), "SET realmlist \"old\"");

            Assert.True(GameHelper.ModifyRealmlist(_wowPath, GameHelper.DefaultRealmAddress));

            // Reading it back returns the address without the quotes.
            Assert.Equal(GameHelper.DefaultRealmAddress, GameHelper.GetCurrentRealmlist(_wowPath));
            // The existing file is overwritten with a single SET realmlist line.
            Assert.Equal($"SET realmlist \"{GameHelper.DefaultRealmAddress}\"", File.ReadAllText(Path.Combine(zhCN, "realmlist.wtf")));
            // Language folders that had no realmlist.wtf get none.
            Assert.False(File.Exists(Path.Combine(_wowPath, "Data", "enUS", "realmlist.wtf")));
        }

        [Fact]
        public void RealmlistFailuresGiveFalseOrEmpty()
        {
            // With no file, the result is "" rather than an exception.
            Assert.Equal("", GameHelper.GetCurrentRealmlist(_wowPath));
            File.WriteAllText(Path.Combine(_wowPath, "realmlist.wtf"), "set realmlist noquotes\nSET realmlist \"b\"");
            // The line without quotes is skipped, and the quoted value on the next line is
            // returned.
            Assert.Equal("b", GameHelper.GetCurrentRealmlist(_wowPath));

            // A missing game folder gives false rather than an exception.
            Assert.False(GameHelper.ModifyRealmlist(Path.Combine(_wowPath, "missing"), "a"));
        }

        [Fact]
        public void ClearCacheDeletesCacheFolder()
        {
            string cache = Path.Combine(_wowPath, "Cache", "WDB");
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "creaturecache.wdb"), "x");

            Assert.True(GameHelper.ClearCache(_wowPath));
            // The whole Cache folder goes, not only WDB.
            Assert.False(Directory.Exists(Path.Combine(_wowPath, "Cache")));
            // A game folder with no cache is already clear.
            Assert.True(GameHelper.ClearCache(_wowPath));
        }

        [Fact]
        public void LaunchGameWithoutWowExeFails()
        {
            // The temporary folder contains no game executable.
            Assert.False(GameHelper.LaunchGame(_wowPath));
        }

        [Fact]
        public void LoggerAppendsLineWithLevel()
        {
            // The GUID makes the match find this call's line, since the log file is shared and
            // keeps growing.
            string message = "test " + Guid.NewGuid();
            Logger.Warning(message);

            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.log"));
            // The expected line format is "[yyyy-MM-dd HH:mm:ss] [WARN] message".
            Assert.Matches(@"\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[WARN\] " + message, log);
        }
    }
}
