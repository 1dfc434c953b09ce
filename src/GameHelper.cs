/*
 * Helps a launcher that sits in the game folder find the folder holding WoW.exe, either beside the
 * launcher's own base directory or through a file dialog, and returns that folder path or null.
 * The other public methods take that folder path and act on it: they rewrite realmlist.wtf files,
 * delete the Cache folder, start WoW.exe, or read the configured server back. No state is kept
 * between calls. ModifyRealmlist, ClearCache and LaunchGame catch exceptions and report failure as
 * false.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace CymeLia
{
    public static class GameHelper
    {
        public const string DefaultRealmAddress = "logon.realm.example";
        /// <summary>
        /// WriteRealmlist adds the closing quote, so an address abc becomes the single line SET
        /// realmlist "abc".
        /// </summary>
        private const string RealmlistPrefix = "SET realmlist \"";

        /// <summary>
        /// 检测魔兽世界安装目录（启动器位于魔兽世界目录下，直接查找 WoW.exe）
        /// </summary>
        public static string? DetectWowPath()
        {
            string launcherDir = AppDomain.CurrentDomain.BaseDirectory;
            if (File.Exists(Path.Combine(launcherDir, "WoW.exe")))
                return launcherDir;
            return null;
        }

        /// <summary>
        /// 弹出文件选择对话框，让用户手动选择并定位到 WoW.exe
        /// </summary>
        public static string? SelectWowDirectory()
        {
            var dialog = new OpenFileDialog
            {
                Filter = "WoW.exe|WoW.exe",
                Title = "请选择魔兽世界目录下的 WoW.exe"
            };

            // ShowDialog returns a nullable bool, and only true counts, so cancelling or closing
            // the dialog yields null.
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                // The caller gets the folder of the chosen exe, not the exe path itself.
                return Path.GetDirectoryName(dialog.FileName);
            }
            return null;
        }

        /// <summary>
        /// 修改 realmlist.wtf 文件指向指定服务器
        /// </summary>
        public static bool ModifyRealmlist(string wowPath, string serverAddress)
        {
            // If any write fails, the loop stops and the method returns false, but files already
            // rewritten keep the new address.
            try
            {
                // 修改根目录下 realmlist.wtf
                string rootRealmlist = Path.Combine(wowPath, "realmlist.wtf");
                // The root file is always written and is created if absent, while files under Data
                // are only overwritten when they already exist.
                WriteRealmlist(rootRealmlist, serverAddress);

                // 遍历 Data 子目录中所有包含 realmlist.wtf 的语言包
                string dataDir = Path.Combine(wowPath, "Data");
                if (Directory.Exists(dataDir))
                {
                    // Only the direct children of Data are scanned, not deeper folders.
                    foreach (string subDir in Directory.GetDirectories(dataDir))
                    {
                        string subRealmlist = Path.Combine(subDir, "realmlist.wtf");
                        if (File.Exists(subRealmlist))
                        {
                            WriteRealmlist(subRealmlist, serverAddress);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void WriteRealmlist(string filePath, string serverAddress)
        {
            string content = RealmlistPrefix + serverAddress + "\"";
            // WriteAllText replaces the whole file, so any other lines in an existing realmlist
            // are lost.
            File.WriteAllText(filePath, content);
        }

        /// <summary>
        /// 清理 WoW.exe 目录下的 Cache 文件夹
        /// </summary>
        public static bool ClearCache(string wowPath)
        {
            try
            {
                string cachePath = Path.Combine(wowPath, "Cache");
                if (Directory.Exists(cachePath))
                {
                    // The recursive delete removes everything inside the folder. A missing Cache
                    // folder still counts as success.
                    Directory.Delete(cachePath, true);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 直接启动 WoW.exe 游戏进程
        /// </summary>
        public static bool LaunchGame(string wowPath)
        {
            try
            {
                string gameExe = Path.Combine(wowPath, "WoW.exe");
                if (!File.Exists(gameExe))
                {
                    return false;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = gameExe,
                    WorkingDirectory = wowPath,
                    UseShellExecute = true
                };

                // Returns true as soon as the process is started, without waiting for the game.
                Process.Start(startInfo);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 读取当前 realmlist.wtf 中配置的服务器地址
        /// </summary>
        public static string GetCurrentRealmlist(string wowPath)
        {
            string realmlistPath = Path.Combine(wowPath, "realmlist.wtf");
            if (File.Exists(realmlistPath))
            {
                // This read is outside any try, so I/O errors reach the caller instead of becoming
                // an empty result.
                string[] lines = File.ReadAllLines(realmlistPath);
                foreach (string line in lines)
                {
                    // Trimming and a case-insensitive match accept leading spaces and any letter
                    // case. The first matching line with a quoted value wins.
                    if (line.Trim().StartsWith("SET realmlist", StringComparison.OrdinalIgnoreCase))
                    {
                        int start = line.IndexOf('"');
                        int end = line.LastIndexOf('"');
                        if (start >= 0 && end > start)
                        {
                            // For SET realmlist "abc", start is 14 and end is 18, so Substring(15,
                            // 3) returns abc.
                            return line.Substring(start + 1, end - start - 1);
                        }
                    }
                }
            }
            // Returned when the file is missing or no line carries a quoted value.
            return string.Empty;
        }
    }
}
