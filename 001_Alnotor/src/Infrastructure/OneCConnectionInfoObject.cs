namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Подключение к базе 1С из настроек базы
    /// </summary>
    public class OneCConnectionInfoObject
    {
        public const string ConnectionStringValueName = "ПодключеннаяБазаСтрокаСоединения";

        public OneCConnectionInfoObject(AppInstanceSettings settings)
        {
            ConnectionString = settings?.TryGetValue(ConnectionStringValueName, "") as string ?? "";
        }

        /// <summary>
        /// Строка соединения с базой 1С
        /// </summary>
        public string ConnectionString { get; private set; }
    }
}
