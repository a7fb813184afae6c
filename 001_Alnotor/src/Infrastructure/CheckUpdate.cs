namespace Alnotor.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Xml.Serialization;

    /// <summary>
    /// Проверка обновлений платформы и приложений по списку версий
    /// </summary>
    public static class CheckUpdate
    {
        public const string PlatformUpdatesId = "MobileSMARTS";
        public const string Platform4UpdatesId = "MobileSMARTS.NET4";

        /// <summary>
        /// Описание версии в списке обновлений
        /// </summary>
        public class SoftwareVersionDescription
        {
            [XmlAttribute]
            public string Id { get; set; }

            [XmlAttribute]
            public string ProductName { get; set; }

            [XmlIgnore]
            public Version Version { get; set; }

            [XmlAttribute("Version")]
            public string VersionText
            {
                get { return Version?.ToString(); }
                set { Version = new Version(value); }
            }

            /// <summary>
            /// Адрес дистрибутива или шаблона
            /// </summary>
            [XmlAttribute]
            public string FilePath { get; set; }

            /// <summary>
            /// Показывать и тем, у кого закончилась подписка на обновления
            /// </summary>
            [XmlAttribute]
            public bool ShowForAll { get; set; }

            [XmlAttribute]
            public string OneCconfigId { get; set; }

            /// <summary>
            /// Описание изменений версии
            /// </summary>
            [XmlText]
            public string Description { get; set; }
        }

        /// <summary>
        /// Адрес списка версий (настройка UpdatesAddress в конфигурации программы)
        /// </summary>
        public static string UpdatesAddress { get; set; } =
            ConfigurationManager.AppSettings["UpdatesAddress"] ?? "https://vendor.example/updates/versions.xml";

        public static SoftwareVersionDescription IsPlatformUpdateAvailable()
        {
            return IsUpdateAvailableFullInfo(PlatformUpdatesId, FolderInfo.PlatformVersion, "Mobile SMARTS", "");
        }

        /// <summary>
        /// Версия платформы для .NET Framework 4
        /// </summary>
        public static SoftwareVersionDescription IsPlatformUpdateAvailable4()
        {
            return IsUpdateAvailableFullInfo(Platform4UpdatesId, FolderInfo.PlatformVersion, "Mobile SMARTS", "");
        }

        /// <summary>
        /// Самая новая версия продукта updatesId новее version (для конфигурации 1С oneCconfigId), иначе null
        /// </summary>
        public static SoftwareVersionDescription IsUpdateAvailableFullInfo(string updatesId, Version version, string appName, string oneCconfigId)
        {
            string text;
            using (var client = new WebClient { Encoding = System.Text.Encoding.UTF8 })
                text = client.DownloadString(UpdatesAddress);
            List<SoftwareVersionDescription> list;
            using (var reader = new StringReader(text))
                list = (List<SoftwareVersionDescription>)new XmlSerializer(typeof(List<SoftwareVersionDescription>), new XmlRootAttribute("Versions")).Deserialize(reader);
            var result = list
                .Where(v => v.Id == updatesId && v.Version > version &&
                            (string.IsNullOrEmpty(v.OneCconfigId) || v.OneCconfigId == oneCconfigId))
                .OrderByDescending(v => v.Version)
                .FirstOrDefault();
            if (result != null && string.IsNullOrEmpty(result.ProductName))
                result.ProductName = appName;
            return result;
        }
    }
}
