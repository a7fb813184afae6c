namespace Alnotor.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Serialization;
    using Alnotor.Configuration;

    /// <summary>
    /// Режим работы базы
    /// </summary>
    public enum AppInstanceMode
    {
        /// <summary>
        /// Без сервера
        /// </summary>
        NoServer,
        /// <summary>
        /// Через сервер: локальный при наличии настроек сервера, иначе подключение к удаленному
        /// </summary>
        ConnectionSettings,
        /// <summary>
        /// Подключение к удаленному серверу
        /// </summary>
        RemoteServer
    }

    /// <summary>
    /// Настройки базы (файл в папке базы)
    /// </summary>
    public class AppInstanceSettings
    {
        public const string FileName = "AppInstanceSettings.xml";

        public class NamedValue
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public string Type { get; set; }

            [XmlText]
            public string Value { get; set; }
        }

        public AppInstanceMode Mode { get; set; } = AppInstanceMode.ConnectionSettings;

        /// <summary>
        /// Настройки локального сервера; null (подключение к удаленному) сохраняется как пустой элемент
        /// </summary>
        [XmlElement(IsNullable = true)]
        public MainServerSettings ServerSettings { get; set; } = new MainServerSettings();

        /// <summary>
        /// Адрес удаленного сервера Mobile SMARTS
        /// </summary>
        public string MSServerAddress { get; set; }

        /// <summary>
        /// Идентификатор базы на удаленном сервере
        /// </summary>
        public string ServerAppInstanceId { get; set; }

        public List<NamedValue> Values { get; set; } = new List<NamedValue>();

        [XmlIgnore]
        public bool HasServerSettings
        {
            get { return ServerSettings != null; }
        }

        [XmlIgnore]
        public bool ServerMode
        {
            get { return Mode != AppInstanceMode.NoServer; }
        }

        [XmlIgnore]
        public bool LocalServerMode
        {
            get { return Mode == AppInstanceMode.ConnectionSettings && HasServerSettings; }
        }

        [XmlIgnore]
        public bool RemoteServerMode
        {
            get { return ServerMode && !LocalServerMode; }
        }

        public void SetValue(string name, object value)
        {
            Values.RemoveAll(v => v.Name == name);
            if (value != null)
                Values.Add(new NamedValue
                {
                    Name = name,
                    Type = value.GetType().FullName,
                    Value = Convert.ToString(value, CultureInfo.InvariantCulture)
                });
        }

        /// <summary>
        /// Значение с его типом или null
        /// </summary>
        public object GetValue(string name)
        {
            var v = Values.FirstOrDefault(x => x.Name == name);
            if (v == null)
                return null;
            var type = System.Type.GetType(v.Type) ?? typeof(string);
            return Convert.ChangeType(v.Value ?? "", type, CultureInfo.InvariantCulture);
        }

        public object TryGetValue(string name, object defaultValue)
        {
            return GetValue(name) ?? defaultValue;
        }

        /// <summary>
        /// Значение из локальных настроек базы
        /// </summary>
        public object LocalGetValue(string name)
        {
            return GetValue(name);
        }

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(AppInstanceSettings));

        public static AppInstanceSettings LoadFromFolder(string folder)
        {
            using (var stream = File.OpenRead(Path.Combine(folder, FileName)))
                return (AppInstanceSettings)serializer.Deserialize(stream);
        }

        public void SaveToFolder(string folder)
        {
            Directory.CreateDirectory(folder);
            using (var stream = File.Create(Path.Combine(folder, FileName)))
                serializer.Serialize(stream, this);
        }
    }
}
