namespace Alnotor.Infrastructure
{
    using System;
    using System.IO;
    using System.Net;
    using System.Xml.Serialization;

    /// <summary>
    /// Описание приложения базы (файл в папке базы)
    /// </summary>
    public class AppDescription
    {
        public const string FileName = "AppDescription.xml";

        public string AppId { get; set; }

        public string AppName { get; set; }

        [XmlIgnore]
        public Version AppVersion { get; set; } = new Version(1, 0);

        [XmlElement("AppVersion")]
        public string AppVersionText
        {
            get { return AppVersion.ToString(); }
            set { AppVersion = new Version(value); }
        }

        /// <summary>
        /// Модуль (файл или папка в папке базы), открываемый кнопкой «Открыть»
        /// </summary>
        public string MainModule { get; set; }

        /// <summary>
        /// Идентификатор продукта в списке обновлений
        /// </summary>
        public string UpdatesPath { get; set; }

        public bool OnlineCallsSupported { get; set; }

        public string AppVersionsLink { get; set; }

        /// <summary>
        /// Минимальная версия платформы, нужная приложению
        /// </summary>
        public string RequiredPlatformVersion { get; set; }

        /// <summary>
        /// Программа в папке базы, запускаемая после установки по шаблону (правило шаблона)
        /// </summary>
        public string AfterInstallModule { get; set; }

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(AppDescription));

        public static AppDescription Load(Stream stream)
        {
            return (AppDescription)serializer.Deserialize(stream);
        }

        public static AppDescription LoadFromFolder(string folder)
        {
            var file = Path.Combine(folder, FileName);
            if (!File.Exists(file))
                throw new FileNotFoundException(string.Format("Не найдено описание приложения в папке {0}", folder), file);
            using (var stream = File.OpenRead(file))
                return Load(stream);
        }

        /// <summary>
        /// Загружает описание базы с сервера Mobile SMARTS в папку
        /// </summary>
        public static void SaveFromServer(string folder, string serverAddress, string serverAppInstanceId)
        {
            Directory.CreateDirectory(folder);
            var url = string.Format("{0}/{1}/{2}", serverAddress.TrimEnd('/'), serverAppInstanceId, FileName);
            if (!url.StartsWith("http"))
                url = "http://" + url;
            using (var client = new WebClient())
                client.DownloadFile(url, Path.Combine(folder, FileName));
        }
    }
}
