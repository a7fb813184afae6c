// Stand-in for the platform's exchange library (Alnotor.Warehouse): the Excel/CSV exchange reads the product rows
// of the CSV files in the database's exchange folder and uploads them into the storage through StorageConnector.
namespace Alnotor.Warehouse
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Alnotor.Infrastructure;

    public class ProgressInfo : EventArgs
    {
        public string Message { get; set; }
    }

    public class WorkCompleteInfo : EventArgs
    {
    }

    /// <summary>
    /// Преобразователь данных обмена
    /// </summary>
    public interface IDataConverter
    {
        event EventHandler<ProgressInfo> ProgressChanged;

        void Convert(StorageConnector connector);
    }

    /// <summary>
    /// Загрузка товаров из файлов CSV папки обмена. Строка: код;наименование;артикул;штрихкод;коэффициент,
    /// первая строка файла - заголовок; строки с одним кодом - упаковки одного товара
    /// </summary>
    public class XlsxConverter : IDataConverter
    {
        private readonly string folder;

        public XlsxConverter(string folder)
        {
            this.folder = folder;
        }

        public event EventHandler<ProgressInfo> ProgressChanged;

        private void Report(string message)
        {
            ProgressChanged?.Invoke(this, new ProgressInfo { Message = message });
        }

        public void Convert(StorageConnector connector)
        {
            connector.BeginUploadProducts(true, true, true);
            foreach (var file in Directory.GetFiles(folder, "*.csv"))
            {
                var products = new ProductCollection();
                foreach (var line in File.ReadAllLines(file, Encoding.UTF8).Skip(1).Where(l => l.Trim().Length > 0))
                {
                    var cells = line.Split(';').Select(c => c.Trim().Trim('"')).ToArray();
                    if (!products.Contains(cells[0]))
                        products.Add(new Product { Id = cells[0], Name = cells.ElementAtOrDefault(1), Marking = cells.ElementAtOrDefault(2), BasePackingId = "шт" });
                    var product = products[cells[0]];
                    decimal quantity;
                    product.Packings.Add(new Packing
                    {
                        Id = product.Packings.Count == 0 ? "шт" : "шт_" + product.Packings.Count,
                        Barcode = cells.ElementAtOrDefault(3),
                        UnitsQuantity = decimal.TryParse(cells.ElementAtOrDefault(4), out quantity) ? quantity : 1
                    });
                }
                connector.UploadProducts(products);
                Report(string.Format("{0}: {1} товаров", Path.GetFileName(file), products.Count));
            }
            connector.EndUploadProducts();
        }
    }

    /// <summary>
    /// Обмен базы с внешней системой
    /// </summary>
    public class Synchronizer
    {
        private StorageConnector connector;

        internal EventHandler<ProgressInfo> Progress;
        internal EventHandler<WorkCompleteInfo> WorkCompleted;

        /// <summary>
        /// Загрузка данных в базу
        /// </summary>
        public IDataConverter DataConverter { get; set; }

        /// <summary>
        /// Выгрузка данных из базы
        /// </summary>
        public List<IDataConverter> OutputDataConverters { get; } = new List<IDataConverter>();

        public void SelectApp(AppInstance instance)
        {
            connector = new StorageConnector(false);
            connector.SelectCurrentApp(instance.Id);
        }

        /// <summary>
        /// Загружает данные обмена в базу, затем сообщает о завершении
        /// </summary>
        public void Download()
        {
            try
            {
                DataConverter?.Convert(connector);
            }
            catch (Exception ex)
            {
                Log.Write("Ошибка обмена", ex);
                Progress?.Invoke(this, new ProgressInfo { Message = ex.Message });
            }
            WorkCompleted?.Invoke(this, new WorkCompleteInfo());
        }
    }

    public class SynchronizerConfigurer
    {
        /// <summary>
        /// Настраивает обмен Excel/CSV через папку утилиты обмена; false - папки обмена нет
        /// </summary>
        public bool InitSynchronizer(Synchronizer synchronizer, string appId, string utilityPath,
            EventHandler<ProgressInfo> progress, EventHandler<WorkCompleteInfo> completed)
        {
            var folder = Path.GetDirectoryName(utilityPath);
            if (!Directory.Exists(folder))
            {
                progress?.Invoke(this, new ProgressInfo { Message = string.Format("Не найдена папка обмена {0}", folder) });
                return false;
            }
            synchronizer.DataConverter = new XlsxConverter(folder);
            synchronizer.Progress = progress;
            synchronizer.WorkCompleted = completed;
            return true;
        }
    }
}
