/*
 * Derives every platform path from the settable PlatformDir, so changing it redirects all of them;
 * the infrastructure and logs getters create their folder before returning it, while the others
 * only build the path. The platform version is read from the assembly that holds FolderInfo.
 */
namespace Alnotor.Infrastructure
{
    using System;
    using System.IO;

    /// <summary>
    /// Папки платформы Mobile SMARTS
    /// </summary>
    public static class FolderInfo
    {
        /// <summary>
        /// Корневая папка платформы (в тестах указывает на временную папку)
        /// </summary>
        public static string PlatformDir { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alnotor", "Mobile SMARTS");

        /// <summary>
        /// Версия установленной платформы
        /// </summary>
        public static Version PlatformVersion
        {
            // CheckUpdate offers a platform update only when a listed version is strictly greater
            // than this value.
            get { return typeof(FolderInfo).Assembly.GetName().Version; }
        }

        public static string GetPlatformInfrastructureDir()
        {
            var dir = Path.Combine(PlatformDir, "Infrastructure");
            // CreateDirectory does nothing if the folder exists, so callers can write into the
            // result at once.
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetPlatformServerAdminExe()
        {
            // Only a path; whether the file exists is not checked.
            return Path.Combine(PlatformDir, "Server", "ServerAdmin.exe");
        }

        public static string GetPlatformLogsDir()
        {
            var dir = Path.Combine(PlatformDir, "Logs");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetPlatformLicenseDir()
        {
            return Path.Combine(PlatformDir, "Licenses");
        }

        public static string GetPlatformTemplatesDir()
        {
            return Path.Combine(PlatformDir, "Templates");
        }

        /// <summary>
        /// Папка, в которой по умолчанию создаются новые базы
        /// </summary>
        public static string GetDefaultBasesDir()
        {
            return Path.Combine(PlatformDir, "Bases");
        }
    }
}
