/*
 * Reads products from a Frontol Firebird database, uploads them to the warehouse storage
 * connector, and reports the product count for display. A lazily created shared instance reads the
 * host, port, database file and login from application settings and creates the provider; later
 * callers reuse it. Product loading and the count query each run on a background thread. They
 * report back only through callbacks, which run on that thread, so callers must marshal them to
 * their own UI thread. Connected, GetconnectString and Disconnect all read the provider and
 * connection fields that Init sets.
 */
using Alnotor.Warehouse;
using FrontolLib;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Alnotor.MobileSMARTS.Desktop.Frontol
{
    public class FrontolHelper : IDisposable
    {
        private static FrontolHelper _instance;

        /// <summary>
        /// The first access builds the instance and tries to connect; later accesses do not retry a
        /// failed attempt and then see Connected as false.
        /// </summary>
        public static FrontolHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FrontolHelper();
                    _instance.TryInit();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Returns false at the first missing setting, leaving properties read before it filled in;
        /// an exception from Init also yields false.
        /// </summary>
        private bool TryInit()
        {
            var settings = App.Instance.GetSettings();
            string s = (string)settings.GetValue("frontolHostAndPort");
            if (s == null) return false;
            // The setting must hold "host:port"; a value without a colon leaves the helper
            // unconnected, like a missing setting.
            string[] ss = s.Split(':');
            this.DatabaseHost = ss[0];
            if (ss.Length < 2) return false;
            this.DatabasePort = ss[1];

            string dbFile = (string)settings.GetValue("frontolDatabaseFile");
            if (dbFile == null) return false;
            this.DatabaseFile = dbFile;

            string dbUser = (string)settings.GetValue("frontolDatabaseLogin");
            if (dbUser == null) return false;
            this.DatabaseLogin = dbUser;

            string dbPass = (string)settings.GetValue("frontolDatabasePassword");
            if (dbPass == null) return false;
            this.DatabasePassword = dbPass;

            try
            {
                this.Init(this.DatabaseHost, this.DatabasePort, this.DatabaseFile, this.DatabaseLogin, this.DatabasePassword);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public string DatabaseHost { get; set; }
        public string DatabasePort { get; set; }
        public string DatabaseFile { get; set; }
        public string DatabaseLogin { get; set; }
        public string DatabasePassword { get; set; }

        FireBirdProvider _provider = null;

        public bool Connected
        {
            get
            {
                if (_provider == null) return false;
                return _provider.Connected;
            }
        }

        /// <summary>
        /// Disconnects any previous provider before replacing it. The properties are updated only
        /// when Create returns, since an exception leaves the method before them.
        /// </summary>
        public void Init(string host, string port, string file, string login, string password)
        {
            if(this._provider != null)
            {
                this._provider.Disconnect();
            }
            this._provider = FireBirdProvider.Create(file, login, password, host, port, true);
            this.DatabaseFile = file;
            this.DatabaseHost = host;
            this.DatabaseLogin = login;
            this.DatabasePassword = password;
            this.DatabasePort = port;
        }

        /// <summary>
        /// Stores both callbacks in fields and returns at once.
        /// </summary>
        internal void GrabProducts(Action<string> feedback, Action onProcessingEnded)
        {
            this.feedback = feedback;
            this.processingEnded = onProcessingEnded;
            // An error of the read or of an upload ends the processing with its message; what was
            // read is not committed, since the commit replaces all products.
            Thread thread = new Thread(() =>
            {
                try
                {
                    GrabProductsInternal();
                }
                catch (Exception ex)
                {
                    feedback.Invoke(ex.Message);
                    processingEnded.Invoke();
                }
            });
            thread.Name = "asyncRequest";
            thread.IsBackground = true;
            thread.Start();
        }

        private Action<string> feedback;
        private Action processingEnded;

        private void GrabProductsInternal()
        {
            StorageConnector connector = App.Connector;
            // Selects only non-deleted leaf rows of sprt (rows no other row names as parent),
            // joined with their barcodes, so a product with several barcodes yields one row per
            // barcode.
            string readingSql = @"select sprt.HIERLEVEL, sprt.ID, sprt.Code, sprt.MARK,barcode.BARCODE, barcode.factor, barcode.ASPECTVALUE1ID, barcode.ASPECTVALUE2ID,  sprt.name, sprt.PARENTID, SPRT.* from sprt  left join barcode on barcode.WAREID = sprt.ID where not exists (select id from SPRT as children where children.parentId= sprt.id) and sprt.deleted=0 ";
            connector.BeginUploadProducts(true, true, true);
            int pageSize = 500;
            int processed = 0;
            ProductCollection products = new ProductCollection();
            Product last = null;
            foreach (Dictionary<string, object> record in _provider.SelectLazy(readingSql))
            {
                // A full page is uploaded only when the next record starts a different product, so
                // one product's packings are never split across pages. With pageSize 500, the 500
                // collected products are uploaded when the first row of the 501st arrives; rows
                // for the 500th product that come before it still attach to it.
                if(products.Count == pageSize && last!= null && last.Id != record["id"].ToString())
                {
                    connector.UploadProducts(products);
                    products = new ProductCollection();
                    feedback.Invoke(string.Format("{0} записей обработано", processed));
                }
                Product product;
                // A record with the same id as the previous one adds a packing to that product
                // instead of creating another.
                if (last != null && last.Id == record["id"].ToString())
                {
                    product = last;
                }
                else
                {
                    product = new Product() { Id = record["id"].ToString() };
                    product.Name = record["name"].ToString();
                    product.Marking = record["mark"].ToString();
                    product.BasePackingId = "шт";
                    // When Add throws, the error is reported, but the product is still counted and
                    // kept as last, so its later rows attach to an object that is not in the page.
                    try
                    {
                        products.Add(product);
                    }
                    catch (Exception ex)
                    {
                        feedback.Invoke(string.Format("Ошибка добавления продукта: id={0}, name={1}. {2}: {3}", record["id"], record["name"], ex.GetType(), ex.Message));
                    }
                    processed++;
                }
                // Sets the Весовой field to true for an odd int flags value and false otherwise;
                // every row of the product sets it again.
                product.SetField("Весовой", record["flags"] is int && ((int)record["flags"] % 2 != 0));
                Packing pack = new Packing();
                // Packing ids follow the packing count. The first is шт, matching BasePackingId,
                // so a product with three barcodes gets шт, шт_1 and шт_2.
                if (product.Packings.Count == 0)
                {
                    pack.Id = "шт";
                }
                else
                {
                    pack.Id = string.Format("шт_{0}", product.Packings.Count);
                }
                pack.Barcode = record["barcode"].ToString();
                // A factor that is not an int gives a packing of one unit.
                pack.UnitsQuantity = record["factor"] is int ? ((int)record["factor"]) : 1;
                
                product.Packings.Add(pack);
                last = product;
            }

            feedback.Invoke(string.Format("{0} записей обработано", processed));
            feedback.Invoke("Коммит...");
            //commit left records
            if(products.Count > 0)
                connector.UploadProducts(products);
            // A failure of EndUploadProducts is reported in place of OK, and processingEnded is
            // still called.
            try
            {
                connector.EndUploadProducts();
                feedback.Invoke("ОК");
            }
            catch (Exception ex)
            {
                feedback.Invoke(ex.Message);
            }
            processingEnded.Invoke();
        }

        /// <summary>
        /// Replaces the provider without disconnecting the old one or updating the connection
        /// properties, so GetconnectString keeps showing the earlier values.
        /// </summary>
        public void Init(FireBirdProvider provider)
        {
            this._provider = provider;
        }

        internal string GetconnectString()
        {
            return string.Format("{0}:{1} {2}", this.DatabaseHost, this.DatabasePort, this.DatabaseFile);
        }

        public void Dispose()
        {
            this.Disconnect();
        }

        public void Disconnect()
        {
            if (this._provider != null)
            {
                this._provider.Disconnect();
            }
        }

        /// <summary>
        /// Returns the cached info string. While none is cached, it starts a background load and
        /// returns a loading placeholder; each call made before the load finishes starts another
        /// load and replaces the stored callback.
        /// </summary>
        internal string GetProductsInfoString(Action onRequestComplete)
        {
            if (this._prodInfo == null)
            {
                this.infoRequestComplete = onRequestComplete;
                Thread thread = new Thread(LoadinfoString);
                thread.Name = "asyncRequest";
                thread.IsBackground = true;
                thread.Start();
                return "Загрузка...";
            }
            return this._prodInfo;
        }

        private string _prodInfo = null;
        private Action infoRequestComplete;

        /// <summary>
        /// Stores the text before invoking the callback, so a GetProductsInfoString call made from
        /// the callback returns it without starting another load. A null result from Select is
        /// shown as a database access error.
        /// </summary>
        private void LoadinfoString()
        {
            if (this._provider == null)
            {
                this._prodInfo = "Нет соединения с базой";
                if (infoRequestComplete != null) infoRequestComplete.Invoke();
                return;
            }
            var countRes = this._provider.Select("select count(*) as COUNTER from sprt where not exists(select id from SPRT as children where children.parentId = sprt.id)");
            if (countRes != null)
            {
                this._prodInfo = string.Format("{0} строк с товарами.", countRes[0]["COUNTER"]);
            }
            else
            {
                this._prodInfo = "Ошибка доступа к базе данных Фронтол";
            }
            if (infoRequestComplete != null) infoRequestComplete.Invoke();
        }
    }
}
