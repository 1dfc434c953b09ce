/*
 * Scans a game install's Interface/AddOns folder, builds one AddonInfo for each subfolder that
 * holds a .toc file, and enables or disables addons by renaming their folders. GetAddons reads
 * metadata through ParseTocFile and keeps a colored-segment form of the title from
 * ParseWoWColoredText. It then strips the color codes from the displayed name and description.
 * Enabled state lives only in the folder name: a ".disabled" suffix means disabled. ToggleAddon
 * adds or removes that suffix and updates the AddonInfo in place, so a later toggle starts from
 * the new path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace CymeLia
{
    public class ApiResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
    }

    public class AddonInfo
    {
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";
        public string Author { get; set; } = "";
        public bool IsEnabled { get; set; }
        public string FolderPath { get; set; } = "";
        public List<WoWTextSegment> NameSegments { get; set; } = new List<WoWTextSegment>();
    }

    public class WoWTextSegment
    {
        public string Text { get; set; } = "";
        public string? ColorHex { get; set; }
    }

    public static class AddonManager
    {
        /// <summary>
        /// Matches "|c", then eight hex digits, then the shortest text up to the next "|r". Group 1
        /// is the color and group 2 is the colored text, and the lazy match makes a span end at the
        /// first "|r".
        /// </summary>
        private static readonly Regex ColorCodeRegex = new Regex(@"\|c([0-9A-Fa-f]{8})(.*?)\|r", RegexOptions.Compiled);
        /// <summary>
        /// Splits text into plain and colored runs in source order, so the plain text between and
        /// around matches is kept. For example, "Ab|cFF00FF00Cd|r" gives "Ab" with no color, then
        /// "Cd" with "#00FF00". An empty colored span still yields a segment.
        /// </summary>
        public static List<WoWTextSegment> ParseWoWColoredText(string text)
        {
            var runs = new List<WoWTextSegment>();
            if (string.IsNullOrEmpty(text)) return runs;
            int lastIndex = 0;
            foreach (Match match in ColorCodeRegex.Matches(text))
            {
                if (match.Index > lastIndex)
                {
                    string plain = text.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(plain)) runs.Add(new WoWTextSegment { Text = plain });
                }

                string hex = match.Groups[1].Value;
                string content = match.Groups[2].Value;

                // Strip the first 2 digits (Alpha) from the 8-digit hex
                string rgbHex = "#" + hex.Substring(2);

                runs.Add(new WoWTextSegment { Text = content, ColorHex = rgbHex });
                lastIndex = match.Index + match.Length;
            }

            if (lastIndex < text.Length)
            {
                string remaining = text.Substring(lastIndex);
                if (!string.IsNullOrEmpty(remaining)) runs.Add(new WoWTextSegment { Text = remaining });
            }

            if (runs.Count == 0) runs.Add(new WoWTextSegment { Text = text });

            return runs;
        }
         public static string StripWoWColorCodes(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Keeps only each span's inner text, and any "|c" or "|r" that does not form a full
            // match stays in the text.
            return ColorCodeRegex.Replace(text, "$2");
        }
        public static List<AddonInfo> GetAddons(string wowPath)
        {
            var addons = new List<AddonInfo>();
            string addonsDir = Path.Combine(wowPath, "Interface", "AddOns");

            if (!Directory.Exists(addonsDir)) return addons;

            foreach (string dir in Directory.GetDirectories(addonsDir))
            {
                string folderName = Path.GetFileName(dir);
                bool isEnabled = !folderName.EndsWith(".disabled");
                // For example, "MyAddon.disabled" gives "MyAddon", which is used both for the .toc
                // lookup and as the fallback name.
                string baseName = isEnabled ? folderName : folderName.Substring(0, folderName.Length - ".disabled".Length);

                string tocPath = Path.Combine(dir, baseName + ".toc");

                // If exact match .toc doesn't exist, try looking for any .toc
                if (!File.Exists(tocPath))
                {
                    // Takes the first .toc that the file system lists, and a folder with no .toc
                    // is skipped, so it never appears in the result.
                    var tocFiles = Directory.GetFiles(dir, "*.toc");
                    if (tocFiles.Length == 0) continue;
                    tocPath = tocFiles[0];
                }

                var info = ParseTocFile(tocPath);

                info.FolderPath = dir;
                info.IsEnabled = isEnabled;
                if (string.IsNullOrEmpty(info.Name)) info.Name = baseName;

                // Parse addon name into runs, then strip color codes for clean display
                info.NameSegments = ParseWoWColoredText(info.Name);
                info.Name = StripWoWColorCodes(info.Name);
                info.Description = StripWoWColorCodes(info.Description);

                addons.Add(info);
            }

            return addons;
        }


        public static bool ToggleAddon(AddonInfo addon)
        {
            try
            {
                string newPath;
                // Relies on the FolderPath form that GetAddons sets: a disabled addon's path ends
                // with ".disabled". If an exception is thrown anywhere here, the method returns
                // false.
                if (addon.IsEnabled)
                {
                    // Disable it
                    newPath = addon.FolderPath + ".disabled";
                }
                else
                {
                    // Enable it (remove .disabled)
                    newPath = addon.FolderPath.Substring(0, addon.FolderPath.Length - ".disabled".Length);
                }

                Directory.Move(addon.FolderPath, newPath);
                // These updates run only after a successful move, so a failed rename leaves the
                // AddonInfo unchanged.
                addon.FolderPath = newPath;
                addon.IsEnabled = !addon.IsEnabled;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads "## Key:" header lines, and the Substring offsets are the prefix lengths (9, 10,
        /// 11). A repeated key overwrites the earlier value. If the read fails, the method returns
        /// an empty AddonInfo, and GetAddons then falls back to the folder name.
        /// </summary>
        private static AddonInfo ParseTocFile(string tocPath)
        {
            var info = new AddonInfo();
            try
            {
                string[] lines = File.ReadAllLines(tocPath);
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("## Title:"))
                        info.Name = trimmed.Substring(9).Trim();
                    else if (trimmed.StartsWith("## Notes:"))
                        info.Description = trimmed.Substring(9).Trim();
                    else if (trimmed.StartsWith("## Author:"))
                        info.Author = trimmed.Substring(10).Trim();
                    else if (trimmed.StartsWith("## Version:"))
                        info.Version = trimmed.Substring(11).Trim();
                }
            }
            catch { }
            return info;
        }
    }
}
