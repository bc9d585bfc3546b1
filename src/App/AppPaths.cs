/*
 * Places per-user data under the roaming application data folder, with logs in a subfolder and
 * settings in the root. Creating the log folder also creates the root.
 */
using System;
using System.IO;

namespace SnailPrinter.App
{
    /// <summary>程序数据目录：日志与配置都集中在这里。</summary>
    internal static class AppPaths
    {
        private static readonly string Root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SnailPrinter");

        public static string LogDirectory => Path.Combine(Root, "logs");

        public static string DataDirectory => Root;

        public static void EnsureCreated()
        {
            Directory.CreateDirectory(LogDirectory);
        }
    }
}
