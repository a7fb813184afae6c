/*
 * Starts platform executables for one database, passing "/id" and the instance's Id as the
 * arguments. Each public method only picks the executable path, either under the platform folder
 * or from the instance's own folders. The shared Run checks that this file exists and returns
 * false without starting anything when it is missing or the path is empty.
 */
namespace Alnotor.Infrastructure
{
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Запуск компонентов платформы для базы (с параметром /id)
    /// </summary>
    public static class PlatformComponents
    {
        public static bool IsServerInstalled
        {
            get { return File.Exists(FolderInfo.GetPlatformServerAdminExe()); }
        }

        /// <summary>
        /// Панель управления базы
        /// </summary>
        public static bool RunDesktopUtility(AppInstance instance)
        {
            return Run(instance.Folders.FavoriteControlPanelExePath, instance);
        }

        public static bool RunWinClient(AppInstance instance)
        {
            return Run(Path.Combine(FolderInfo.PlatformDir, "Client", "WinClient.exe"), instance);
        }

        public static bool RunLicenseManager(AppInstance instance)
        {
            return Run(Path.Combine(FolderInfo.PlatformDir, "LicenseManager", "LicenseManager.exe"), instance);
        }

        public static bool RunXlsCsvUtility(AppInstance instance)
        {
            return Run(Path.Combine(instance.Folders.XlsCsvFolder, "XlsCsvUtil.exe"), instance);
        }

        private static bool Run(string exe, AppInstance instance)
        {
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                return false;
            // Example: an instance whose Id is "abc" starts the program with the argument string
            // "/id abc".
            Process.Start(exe, "/id " + instance.Id);
            return true;
        }
    }
}
