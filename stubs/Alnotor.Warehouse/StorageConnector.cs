// Stand-in for the platform's storage library (Alnotor.Warehouse) and the database server behind it:
// the products, users, groups and warehouses of a database are kept in one file, Storage.xml, in its folder,
// so what is uploaded is what is read back. The device is not rebuilt: it stands in as the folder Device in the
// platform folder, and the upload to it copies the database's Storage.xml there.
namespace Alnotor.Warehouse
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;
    using Alnotor.Connectivity;
    using Alnotor.Infrastructure;
    using Alnotor.Security;

    public class Packing
    {
        public string Id { get; set; }

        public string Barcode { get; set; }

        public decimal UnitsQuantity { get; set; } = 1;
    }

    public class ProductField
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class Product
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Marking { get; set; }

        public string BasePackingId { get; set; }

        public List<Packing> Packings { get; set; } = new List<Packing>();

        public List<ProductField> Fields { get; set; } = new List<ProductField>();

        /// <summary>
        /// Значение дополнительного поля товара
        /// </summary>
        public void SetField(string name, object value)
        {
            Fields.RemoveAll(f => f.Name == name);
            Fields.Add(new ProductField { Name = name, Value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) });
        }
    }

    /// <summary>
    /// Товары по коду: повторный код не добавляется (ArgumentException)
    /// </summary>
    public class ProductCollection : KeyedCollection<string, Product>
    {
        protected override string GetKeyForItem(Product item)
        {
            return item.Id;
        }
    }

    public class User
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Password { get; set; }

        public string GroupId { get; set; }
    }

    public class UserGroup
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public RoleUserGroup Role { get; set; }
    }

    public class WarehouseInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class UserCollection : List<User> { }

    public class UserGroupCollection : List<UserGroup> { }

    public class WarehouseCollection : List<WarehouseInfo> { }

    /// <summary>
    /// Справочники окружения базы
    /// </summary>
    public class Environment
    {
        public WarehouseCollection Warehouses { get; set; } = new WarehouseCollection();
    }

    /// <summary>
    /// Содержимое файла хранилища базы
    /// </summary>
    public class StorageData
    {
        public const string FileName = "Storage.xml";

        public ProductCollection Products { get; set; } = new ProductCollection();

        public UserCollection Users { get; set; } = new UserCollection();

        public UserGroupCollection UserGroups { get; set; } = new UserGroupCollection();

        public Environment Environment { get; set; } = new Environment();
    }

    /// <summary>
    /// Пространства имен, в которых сериализация ищет типы коннекторов надстроек
    /// </summary>
    public static class SerializationContext
    {
        public static List<string> TryOutNamespaces { get; } = new List<string>();
    }

    /// <summary>
    /// Подключение к хранилищу базы Mobile SMARTS
    /// </summary>
    public class StorageConnector : IConnector
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(StorageData));
        private AppInstance instance;
        private ProductCollection pendingProducts;
        private bool replaceProducts;

        /// <summary>
        /// Сборки надстроек панели управления
        /// </summary>
        public static List<Assembly> ExtensionAssemblies { get; } = new List<Assembly>();

        public StorageConnector() : this(true)
        { }

        /// <summary>
        /// selectSingleApp - сразу выбрать базу, если она на ПК одна
        /// </summary>
        public StorageConnector(bool selectSingleApp)
        {
            var apps = new AppsManager().GetAppInstances(false);
            if (selectSingleApp && apps.Count == 1)
                SelectCurrentApp(apps[0].Id);
        }

        public string CurrentAppId
        {
            get { return instance?.Id; }
        }

        public void SelectCurrentApp(string id)
        {
            instance = new AppsManager().GetAppInstances(true).FindById(id)
                       ?? throw new ArgumentException(string.Format("База с идентификатором '{0}' не найдена", id));
        }

        private string StoragePath
        {
            get
            {
                if (instance == null)
                    throw new InvalidOperationException("База не выбрана");
                return Path.Combine(instance.Folder, StorageData.FileName);
            }
        }

        private StorageData Load()
        {
            if (!File.Exists(StoragePath))
                return new StorageData();
            using (var stream = File.OpenRead(StoragePath))
                return (StorageData)serializer.Deserialize(stream);
        }

        private void Save(StorageData data, string path = null)
        {
            using (var stream = File.Create(path ?? StoragePath))
                serializer.Serialize(stream, data);
        }

        /// <summary>
        /// Прямая выгрузка базы на подключенный ТСД (здесь - в папку Device платформы)
        /// </summary>
        public void UploadBase()
        {
            var data = Load();
            var device = Path.Combine(FolderInfo.PlatformDir, "Device");
            Directory.CreateDirectory(device);
            Save(data, Path.Combine(device, StorageData.FileName));
        }

        /// <summary>
        /// Начинает загрузку товаров: они записываются в хранилище в EndUploadProducts;
        /// replaceProducts - заменить все товары загруженными
        /// </summary>
        public void BeginUploadProducts(bool replaceProducts, bool uploadPackings, bool inTransaction)
        {
            this.replaceProducts = replaceProducts;
            pendingProducts = new ProductCollection();
        }

        public void UploadProducts(ProductCollection products)
        {
            if (pendingProducts == null)
                throw new InvalidOperationException("Загрузка товаров не начата");
            foreach (var product in products)
            {
                pendingProducts.Remove(product.Id);
                pendingProducts.Add(product);
            }
        }

        public void EndUploadProducts()
        {
            if (pendingProducts == null)
                throw new InvalidOperationException("Загрузка товаров не начата");
            var data = Load();
            if (replaceProducts)
                data.Products.Clear();
            foreach (var product in pendingProducts)
            {
                data.Products.Remove(product.Id);
                data.Products.Add(product);
            }
            Save(data);
            pendingProducts = null;
        }

        public UserCollection GetUsers()
        {
            return Load().Users;
        }

        public UserGroupCollection GetUserGroups()
        {
            return Load().UserGroups;
        }

        public Environment GetEnvironment()
        {
            return Load().Environment;
        }
    }
}

namespace Alnotor.Connectivity
{
    /// <summary>
    /// Коннектор к данным (надстройки панели управления добавляют свои)
    /// </summary>
    public interface IConnector
    {
    }
}

namespace Alnotor.Security
{
    /// <summary>
    /// Роль группы пользователей
    /// </summary>
    public enum RoleUserGroup
    {
        User,
        Administration
    }
}
