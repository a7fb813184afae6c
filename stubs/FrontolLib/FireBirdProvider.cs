// Stand-in for the Frontol database access library (FrontolLib): hands on to the package FirebirdSql.Data.FirebirdClient.
// Rows are dictionaries whose column names ignore case; the SQL is the caller's, as given.
namespace FrontolLib
{
    using System;
    using System.Collections.Generic;
    using FirebirdSql.Data.FirebirdClient;

    public class FireBirdProvider
    {
        private FbConnection connection;

        /// <summary>
        /// Подключение к базе Frontol; connect - открыть соединение сразу
        /// </summary>
        public static FireBirdProvider Create(string file, string login, string password, string host, string port, bool connect)
        {
            var builder = new FbConnectionStringBuilder
            {
                Database = file,
                UserID = login,
                Password = password,
                DataSource = host,
                Port = int.Parse(port),
                Charset = "UTF8"
            };
            var provider = new FireBirdProvider { connection = new FbConnection(builder.ToString()) };
            if (connect)
                provider.connection.Open();
            return provider;
        }

        public bool Connected
        {
            get { return connection != null && connection.State == System.Data.ConnectionState.Open; }
        }

        public void Disconnect()
        {
            connection?.Close();
        }

        /// <summary>
        /// Строки запроса по мере чтения
        /// </summary>
        public IEnumerable<Dictionary<string, object>> SelectLazy(string sql)
        {
            using (var command = new FbCommand(sql, connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // при совпадении имен столбцов остается первый
                        if (!row.ContainsKey(reader.GetName(i)))
                            row[reader.GetName(i)] = reader.GetValue(i);
                    }
                    yield return row;
                }
            }
        }

        /// <summary>
        /// Все строки запроса или null при ошибке
        /// </summary>
        public List<Dictionary<string, object>> Select(string sql)
        {
            try
            {
                return new List<Dictionary<string, object>>(SelectLazy(sql));
            }
            catch (Exception ex)
            {
                Alnotor.Log.Write("Ошибка запроса к базе Frontol", ex);
                return null;
            }
        }
    }
}
