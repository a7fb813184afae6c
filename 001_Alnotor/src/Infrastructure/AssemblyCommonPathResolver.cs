/*
 * Hooks AssemblyResolve on the current AppDomain once, so assemblies the runtime fails to find are
 * loaded from the platform folder.
 */
namespace Alnotor.Common
{
    using System;
    using System.IO;
    using System.Reflection;
    using Alnotor.Infrastructure;

    /// <summary>
    /// Загружает сборки платформы из папки платформы, если их нет рядом с программой
    /// </summary>
    public static class AssemblyCommonPathResolver
    {
        private static bool registered;

        public static void Register()
        {
            if (registered)
                return;
            registered = true;
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // Keeps only the simple name, ignoring requested version and culture; returning
                // null lets the load fail as usual.
                var file = Path.Combine(FolderInfo.PlatformDir, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
        }
    }
}
