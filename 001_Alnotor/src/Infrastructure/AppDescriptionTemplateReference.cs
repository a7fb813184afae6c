/*
 * Wraps a zip template. The constructor reads the app description from the archive once, and the
 * install and update methods check that description against the platform and the existing base
 * before extracting every archive file into the base folder. Install then saves the given settings
 * and hands back post-install callbacks built from the description. Update either restores the
 * settings that were already in the folder or leaves the extracted ones in place.
 * TemplateInstallCallbacks starts the program that the description names after install, unless the
 * install is silent.
 */
namespace Alnotor.Infrastructure
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    /// <summary>
    /// Шаблон приложения: файл .mstmpl (zip с описанием приложения и файлами базы)
    /// </summary>
    public class AppDescriptionTemplateReference
    {
        public AppDescriptionTemplateReference(string path)
        {
            TemplatePath = path;
            // The archive stays open only while the constructor runs, and Extract reopens it from
            // TemplatePath, so the file must still exist when installing or updating.
            using (var zip = ZipFile.OpenRead(path))
            {
                // The description must sit at the archive root, because FullName is compared
                // case-insensitively to the bare file name; a copy inside a subfolder is not found
                // and the constructor throws.
                var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, AppDescription.FileName, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    throw new InvalidDataException(string.Format("В шаблоне {0} нет описания приложения", path));
                using (var stream = entry.Open())
                    AppDescription = AppDescription.Load(stream);
            }
        }

        public string TemplatePath { get; private set; }

        public AppDescription AppDescription { get; private set; }

        /// <summary>
        /// Устанавливает базу по шаблону в папку базы и записывает её настройки.
        /// false - установка отменена правилами шаблона (причина в логе)
        /// </summary>
        public bool InstallByTemplate(AppInstance instance, AppInstanceSettings settings, Action<int, string> progress, out TemplateInstallCallbacks callbacks)
        {
            // Assigned first so that every path, including the cancelled one, leaves the out
            // parameter set; callers get null when nothing should run after install.
            callbacks = null;
            try
            {
                // A failed requirement check is logged as a warning and reported as false rather
                // than thrown, before anything is written to the folder.
                AppInstance.CheckRequirements(AppDescription);
            }
            catch (Exception ex)
            {
                Log.Write("Установка по шаблону " + TemplatePath + " отменена", ex, Log.LogType.Warn);
                return false;
            }
            // Extraction comes before saving, so the supplied settings overwrite any settings file
            // shipped inside the template.
            Extract(instance.Folder, progress);
            instance.SaveSettings(settings);
            callbacks = TemplateInstallCallbacks.FromDescription(AppDescription);
            return true;
        }

        /// <summary>
        /// Обновляет базу более новой версией того же приложения; причина отказа или результат - в message
        /// </summary>
        public bool UpdateByTemplate(AppInstance instance, bool keepSettings, bool silent, Action<int, string> progress, out string message)
        {
            var current = instance.GetAppDescription();
            // The checks run in order: same AppId, a strictly newer version, then platform
            // requirements. The first one that fails sets message and returns false before
            // anything is extracted. Example: a base at 1.2 and a template at 1.2 is refused
            // because 1.2 <= 1.2.
            if (current.AppId != AppDescription.AppId)
            {
                message = string.Format("Шаблон «{0}» предназначен для другого приложения.", AppDescription.AppName);
                return false;
            }
            if (AppDescription.AppVersion <= current.AppVersion)
            {
                message = string.Format("Версия шаблона {0} не новее версии базы {1}.", AppDescription.AppVersion, current.AppVersion);
                return false;
            }
            try
            {
                AppInstance.CheckRequirements(AppDescription);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
            // Settings are read before extraction because extracting overwrites files of the same
            // name. With keepSettings false, whatever settings file the archive carries stays in
            // place.
            var settings = keepSettings ? instance.GetSettings() : null;
            Extract(instance.Folder, progress);
            if (settings != null)
                instance.SaveSettings(settings);
            message = string.Format("Версия {0} обновлена до {1}.", current.AppVersion, AppDescription.AppVersion);
            if (!silent)
                Log.Write(string.Format("База «{0}»: {1}", instance.Name, message));
            return true;
        }

        private void Extract(string folder, Action<int, string> progress)
        {
            using (var zip = ZipFile.OpenRead(TemplatePath))
            {
                // Entries with an empty Name are directory entries and are skipped; the folders
                // each file needs are created just before it is extracted.
                var files = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    var target = Path.Combine(folder, files[i].FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    files[i].ExtractToFile(target, true);
                    // Progress is the percentage of files done, using integer division: with 3
                    // files the calls report 33, 66 and 100.
                    progress?.Invoke((i + 1) * 100 / files.Count, files[i].FullName);
                }
            }
        }
    }

    /// <summary>
    /// Действия шаблона после установки базы: запуск программы, которую называет его описание
    /// </summary>
    public class TemplateInstallCallbacks
    {
        private readonly string module;

        private TemplateInstallCallbacks(string module)
        {
            this.module = module;
        }

        /// <summary>
        /// Действия по правилам описания; у описания без правил их нет (null)
        /// </summary>
        public static TemplateInstallCallbacks FromDescription(AppDescription description)
        {
            // Returns null for a null description or one without AfterInstallModule, so callers
            // must null-check before calling OnAfterInstall.
            return description == null || string.IsNullOrEmpty(description.AfterInstallModule) ? null : new TemplateInstallCallbacks(description.AfterInstallModule);
        }

        public void OnAfterInstall(AppInstance instance, AppInstanceSettings settings, bool silent)
        {
            var exe = Path.Combine(instance.Folder, module);
            // A silent install or a missing program skips the launch without error. Otherwise the
            // program gets the base id as "/id <id>" and is not waited for.
            if (silent || !File.Exists(exe))
                return;
            Process.Start(exe, "/id " + instance.Id);
        }
    }
}
