/*
 * Models a registered base: identity fields serialized into the registry, settings read from and
 * written to the base folder with an in-memory copy, and connection strings derived from the
 * settings mode. Local server mode yields one URL per host name and address, remote mode yields
 * the server address plus the remote id, and no-server mode yields the folder path. Static helpers
 * create a new instance from a template and check the required platform version.
 * AppInstanceFolders resolves well-known paths inside the base folder.
 */
namespace Alnotor.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Xml.Serialization;
    using Alnotor.Configuration;

    /// <summary>
    /// Не удалось записать настройки в папку кэша удаленного подключения
    /// </summary>
    public class SaveSettingsProxyCacheException : Exception
    {
        public SaveSettingsProxyCacheException(string message, Exception inner) : base(message, inner)
        { }
    }

    /// <summary>
    /// Зарегистрированная на этом ПК база Mobile SMARTS
    /// </summary>
    public class AppInstance
    {
        public const string ControlPanelExeName = "Alnotor.MobileSMARTS.Desktop.exe";

        public string Id { get; set; }

        public string AppId { get; set; }

        public string Name { get; set; }

        public string Folder { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Holds the settings last loaded or saved; it is not serialized and is filled lazily by
        /// GetSettings.
        /// </summary>
        private AppInstanceSettings cacheSettings;

        /// <summary>
        /// Последние загруженные настройки базы
        /// </summary>
        [XmlIgnore]
        public AppInstanceSettings CacheSettings
        {
            // The first access reads the settings file from Folder and throws if that file is
            // missing; later accesses return the cached object without rereading the disk.
            get { return cacheSettings ?? GetSettings(); }
        }

        [XmlIgnore]
        public AppInstanceFolders Folders
        {
            // A new helper is created on each access; it keeps a reference to this instance, so
            // later changes to Folder are seen.
            get { return new AppInstanceFolders(this); }
        }

        public AppDescription GetAppDescription()
        {
            return AppDescription.LoadFromFolder(Folder);
        }

        public AppInstanceSettings GetSettings()
        {
            cacheSettings = AppInstanceSettings.LoadFromFolder(Folder);
            return cacheSettings;
        }

        public void SaveSettings(AppInstanceSettings settings)
        {
            // In remote mode, IO and access errors are rewrapped as
            // SaveSettingsProxyCacheException, whose message names the folder; other modes let the
            // original exception through.
            if (settings.RemoteServerMode)
            {
                try
                {
                    settings.SaveToFolder(Folder);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    throw new SaveSettingsProxyCacheException(string.Format("Нет доступа к папке кэша подключения {0}", Folder), ex);
                }
            }
            else
                settings.SaveToFolder(Folder);
            // The cache is updated only after a successful write, so a failed save leaves the
            // previous settings in CacheSettings.
            cacheSettings = settings;
        }

        public AppInstance Clone()
        {
            // Shallow copy: both copies share the same cached settings object, so changes made to
            // that object show in both.
            return (AppInstance)MemberwiseClone();
        }

        /// <summary>
        /// Основная строка подключения к базе
        /// </summary>
        [XmlIgnore]
        public string ConnectionString
        {
            // None of the three branches returns an empty list, so this is never null; in local
            // mode the first entry uses the machine host name.
            get { return GetAllConnectionStrings().FirstOrDefault(); }
        }

        public List<string> GetAllConnectionStrings()
        {
            var settings = CacheSettings;
            if (settings.LocalServerMode)
            {
                var data = settings.ServerSettings.DataService;
                var hosts = new List<string> { Dns.GetHostName() };
                hosts.AddRange(MainServerSettings.HostIpByName(hosts[0], 100));
                return hosts.Select(h => string.Format("{0}://{1}:{2}/{3}", data.UseHttps ? "https" : "http", h, data.Port, Id)).ToList();
            }
            if (settings.RemoteServerMode)
                return new List<string> { string.Format("{0}/{1}", (settings.MSServerAddress ?? "").TrimEnd('/'), settings.ServerAppInstanceId) };
            return new List<string> { Folder };
        }

        /// <summary>
        /// Новая база по шаблону: новый идентификатор, уникальное имя, папка и настройки по умолчанию
        /// </summary>
        public static AppInstance CreateFromTemplate(AppsManager manager, AppDescriptionTemplateReference template, out AppInstanceSettings settings)
        {
            var instance = new AppInstance
            {
                Id = Guid.NewGuid().ToString(),
                AppId = template.AppDescription.AppId,
                Name = manager.GenerateUniqueAppInstanceName(template.AppDescription.AppName)
            };
            // The folder lies under the default bases directory and is named after the unique
            // name. Nothing is created on disk here, and the instance is not added to the manager.
            instance.Folder = Path.Combine(FolderInfo.GetDefaultBasesDir(), instance.Name);
            // The defaults are ConnectionSettings mode with a new server settings object, so
            // LocalServerMode is true for the new base.
            settings = new AppInstanceSettings();
            return instance;
        }

        /// <summary>
        /// Проверяет, что приложение подходит для установленной платформы
        /// </summary>
        public static void CheckRequirements(AppDescription description)
        {
            // A null description or an empty requirement means no restriction; an unparseable
            // version string throws from the Version constructor.
            if (description == null || string.IsNullOrEmpty(description.RequiredPlatformVersion))
                return;
            var required = new Version(description.RequiredPlatformVersion);
            // Comparison uses Version ordering, so a requirement of 4.2 passes with 4.10
            // installed, because a minor version of 10 is greater than 2.
            if (required > FolderInfo.PlatformVersion)
                throw new NotSupportedException(string.Format("Приложение «{0}» требует платформу Mobile SMARTS версии {1} или новее, установлена {2}",
                    description.AppName, required, FolderInfo.PlatformVersion));
        }
    }

    /// <summary>
    /// Пути в папке базы
    /// </summary>
    public class AppInstanceFolders
    {
        private readonly AppInstance instance;

        public AppInstanceFolders(AppInstance instance)
        {
            this.instance = instance;
        }

        /// <summary>
        /// Панель управления в папке базы, иначе рядом с запущенной программой, иначе пусто
        /// </summary>
        public string FavoriteControlPanelExePath
        {
            get
            {
                // Looks in the base's "Control Panel" subfolder first, then in the running
                // program's directory. The first file found wins, and an empty string means
                // neither place has it.
                foreach (var dir in new[] { Path.Combine(instance.Folder, "Control Panel"), AppDomain.CurrentDomain.BaseDirectory })
                {
                    var exe = Path.Combine(dir, AppInstance.ControlPanelExeName);
                    if (File.Exists(exe))
                        return exe;
                }
                return "";
            }
        }

        /// <summary>
        /// Программа установки клиента на ТСД или пусто
        /// </summary>
        public string FavoriteClientInstallExePath
        {
            get
            {
                var exe = Path.Combine(instance.Folder, "Client Install", "ClientInstall.exe");
                return File.Exists(exe) ? exe : "";
            }
        }

        public string LicenseFolder
        {
            get { return Path.Combine(instance.Folder, "Licenses"); }
        }

        public string XlsCsvFolder
        {
            get { return Path.Combine(instance.Folder, "XlsCsv"); }
        }
    }
}
