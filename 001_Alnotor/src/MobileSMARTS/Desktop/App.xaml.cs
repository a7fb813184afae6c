/*
 * Starts the desktop process and keeps, in static fields, everything tied to the selected database
 * instance, each filled on first read. Main parses the /id and /update arguments and resolves
 * Instance. It then loads add-in assemblies and runs the WPF application, whose OnStartup may show
 * the setup wizard before the main window. Connector, AppSettings, AppDescription, Groups, Users
 * and Environment are built from Instance or Connector when first read and are cached. Refresh,
 * RefreshData and CommonData.ReleaseEnv clear some of these caches so the next read reloads them,
 * and the exchange-mode flags all read the "ExchangeType" setting through AppSettings.
 */
namespace Alnotor.MobileSMARTS.Desktop
{
    using System;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Alnotor.Common;
    using Alnotor.Connectivity;
    using Alnotor.Infrastructure;
    using Alnotor.Warehouse;
    using Alnotor.Warehouse.Com.Security;

    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public class App : Application
    {
        /// <summary>
        /// Backing field for Instance. Null is never cached as a result, so while no instance is
        /// found every read of Instance searches again.
        /// </summary>
        static AppInstance instance = null;

        static App()
        {
            // Runs once before App is first used; it makes UserControl an owner of
            // Window.TitleProperty, so user controls accept a Title value through the same
            // dependency property as windows.
            Window.TitleProperty.AddOwner(typeof(UserControl));
        }

        /// <summary>
        /// Идентификатор приложения, переданный из командной строки
        /// </summary>
        public static string ArgumentsAppInstanceId { get; set; }

        /// <summary>
        /// Признак запуска в режиме обновления конфигурации
        /// </summary>
        public static bool UpdateMode { get; set; }

        /// <summary>
        /// База MobileSMARTS, для которой запущен Desktop
        /// </summary>
        public static AppInstance Instance
        {
            get
            {
                // The search runs only while nothing has been assigned, and it can open the
                // selection dialog; after a failed search the next read opens it again.
                if (instance == null)
                    instance = SearchAppInstance();
                return instance;
            }
            set
            {
                instance = value;
            }
        }

        /// <summary>
        /// Подключение к БД указанного приложения
        /// </summary>
        public static StorageConnector Connector
        {
            get
            {
                // Locking on typeof(App) lets only one thread create the connector and
                // authenticate when the first reads happen concurrently.
                lock (typeof(App))
                {
                    if (_connector == null)
                        _connector = new StorageConnector(false);
                    // The connector starts with no application selected, so this branch binds it
                    // to Instance and requires a user of the Administration role group on the
                    // first read, and again whenever CurrentAppId is empty.
                    if (string.IsNullOrEmpty(_connector.CurrentAppId))
                    {
                        if (Instance != null)
                        {
                            // по умолчанию к текущему приложению
                            _connector.SelectCurrentApp(Instance.Id);
                            var auth = new UserAuthFileForm(Instance.Folder);
                            // If authentication fails, shutdown is requested with exit code 401,
                            // but the connector, already bound to the instance id, is still
                            // returned to the caller.
                            if (!auth.Authenticate(_connector, Security.RoleUserGroup.Administration, true))
                            {
                                try
                                {
                                    // Any exception from the shutdown request is swallowed so the
                                    // getter still returns.
                                    Application.Current.Shutdown(401);
                                }
                                catch (System.Exception) { }
                                return _connector;
                            }
                        }
                    }
                    return _connector;
                }
            }
        }

        /// <summary>
        /// Public backing field of Connector; setting it to null makes the next read create a new
        /// connector and authenticate again.
        /// </summary>
        public static StorageConnector _connector = null;

        /// <summary>
        /// Поиск базы Mobile SMARTS для текущего приложения на данном ПК
        /// </summary>
        /// <returns>База Mobile SMARTS или null</returns>
        private static AppInstance SearchAppInstance()
        {
            // Если запуск был с указанием id приложения - то вернём его
            // Если запуск без id, но приложение одно - то вернём его
            // тогда же вернём соответствующий папке
            // в противном случае - ругаемся (в данном случае, кто запустил)

            try
            {
                AppsManager manager = new AppsManager();
                // только базы с локальными настройками
                var apps = manager.GetAppInstances(true);
                // An /id that matches no instance falls through to the folder lookup instead of
                // failing; without /id, a machine with exactly one local instance uses it
                // directly.
                if (!string.IsNullOrEmpty(ArgumentsAppInstanceId))
                {
                    var ai = apps.FindById(ArgumentsAppInstanceId);
                    if (ai != null)
                    {
                        return ai;
                    }
                }
                else
                {
                    if (apps.Count == 1)
                        return apps[0];
                }

                // выбираем из списка процессов или из папок
                var inst = manager.GetAppInstances(true).FindByFolder(AppDomain.CurrentDomain.BaseDirectory, true);
                // The instance list is fetched a second time and matched against the executable's
                // base directory; the selection dialog appears only when no folder matches.
                if (inst != null)
                    return inst;
                else
                {
                    var f = new Infrastructure.AppSelectForm();
                    var dlg = f.ShowDialog();
                    // Only OK returns the chosen instance; any other result gives null, which Main
                    // reports as a missing database.
                    if (dlg == System.Windows.Forms.DialogResult.OK)
                        return f.SelectedAppInstance;
                    else
                        return null;
                }
            }
            catch
            {
                // Any exception during the search gives null, the same as finding no instance.
                return null;
            }
        }

        /// <summary>
        /// The WPF application and the WinForms selection dialog both need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            // An exception that escapes startup or the run loop is swallowed and Main returns,
            // ending the process with no message.
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
                for (int i = 0; i < args.Length; i++)
                {
                    if (!string.IsNullOrEmpty(args[i]))
                    {
                        // Two forms set the id: "/id value" takes the next argument with spaces
                        // and quotes trimmed, and "/idvalue" takes all text after the first three
                        // characters untrimmed. For example "/id 'abc'" and "/idabc" both give
                        // abc, and a later /id overrides an earlier one.
                        if (args[i].ToLower() == "/id")
                        {
                            // A trailing "/id" with no value is ignored.
                            if (i == args.Length - 1)
                                break;
                            ArgumentsAppInstanceId = args[i + 1].Trim(' ', '\"', '\'');
                        }
                        else
                            if (args[i].ToLower().StartsWith("/id"))
                        {
                            ArgumentsAppInstanceId = args[i].Substring(3);
                        }
                        else
                            if (args[i].ToLower().StartsWith("/update"))
                        {
                            // The prefix test means any argument beginning with "/update", in any
                            // letter case, turns on update mode.
                            UpdateMode = true;
                        }
                    }
                }

                // The first read of Instance happens here, before App is created, so a selection
                // dialog opens before the WPF application exists.
                if (Instance == null)
                {
                    MessageBox.Show(
                        "Не указана база Mobile SMARTS, для которой запускается приложение!\r\nСкопируйте его в папку базы, или запускайте с параметром:\r\n" +
                        "/id идентификатор_приложения", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return;
                }
                // Add-ins load before App is constructed, so their connector namespaces are
                // registered before OnStartup reads settings.
                LoadAddins(Instance);
                App app = new App();
                // Exceptions on the UI thread go to this handler, which reports them and keeps the
                // application running.
                app.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(app_DispatcherUnhandledException);
                app.Run();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Loads every *.dll in the instance's "Control Panel\Addins" folder and adds it to
        /// StorageConnector.ExtensionAssemblies. The namespace of each type implementing IConnector
        /// goes into SerializationContext.TryOutNamespaces. If GetTypes throws, the assembly is
        /// already in the extension list but none of its namespaces is added; the error is logged
        /// and the remaining files still load.
        /// </summary>
        private static void LoadAddins(AppInstance instance)
        {
            var g = Path.Combine(instance.Folder, "Control Panel\\Addins");
            if (Directory.Exists(g))
            {
                foreach (var f in Directory.GetFiles(g, "*.dll"))
                {
                    try
                    {
                        var asm = Assembly.LoadFile(f);
                        StorageConnector.ExtensionAssemblies.Add(asm);                       
                        foreach (var type in asm.GetTypes())
                        {
                            if (typeof(IConnector).IsAssignableFrom(type))
                            {
                                // The check keeps one entry per namespace when several connector
                                // types share it.
                                if (!SerializationContext.TryOutNamespaces.Contains(type.Namespace))
                                    SerializationContext.TryOutNamespaces.Add(type.Namespace);
                            }
                        }

                        
                    }
                    catch (Exception err)
                    {
                        Log.Write("Ошибка при загрузке библиотеки "+ f, err);
                    }
                }
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The resolver is registered before base startup and the windows below, which may load
            // further assemblies.
            AssemblyCommonPathResolver.Register();
            base.OnStartup(e);
            // Class handlers act on every TextBox in the application: Enter moves focus forward
            // and gaining focus selects all text.
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.KeyDownEvent, new RoutedEventHandler(TextBox_KeyDown));
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));

            object startWizard = null;
            try
            {
                // Main has already returned when Instance is null, so Instance is set here.
                var settings = Instance.GetSettings();
                startWizard = settings.LocalGetValue("startWizard");
                if (!settings.RemoteServerMode)
                {
                    // The wizard opens when "startWizard" is missing or false, or in update mode;
                    // for example a stored true without /update skips it. A value that is not a
                    // bool makes the cast throw, and the catch below skips the wizard. In remote
                    // server mode the wizard never opens.
                    if (startWizard == null || !(bool)startWizard || UpdateMode)
                    {
                        // The wizard is the only window at this point; explicit shutdown mode
                        // stops its closing from ending the application before the main window
                        // exists.
                        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                        AppOptions.GetWizard(AppDescription).ShowDialog();
                    }
                }
            }
            catch { }

            var mainWindow = new MainWindow();
            // From here on, closing the main window ends the application.
            Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// Makes Enter act like Tab in single-line text boxes. Boxes that accept returns, or that
        /// look multi-line with a visible vertical scroll bar and wrapping, keep Enter for
        /// themselves. The check uses the original source, while focus moves from the handler's
        /// sender.
        /// </summary>
        private void TextBox_KeyDown(object sender, RoutedEventArgs e)
        {
            var keyArgs = e as KeyEventArgs;
            if (keyArgs == null)
                return;

            if (keyArgs.Key == Key.Enter || keyArgs.Key == Key.Return)
            {
                var textBox = e.OriginalSource as TextBox;
                if (textBox == null)
                    return;

                if (textBox.AcceptsReturn ||
                    (textBox.VerticalScrollBarVisibility == ScrollBarVisibility.Visible && textBox.TextWrapping == TextWrapping.Wrap))
                    return;

                (sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Текущий каталог запуска для базы
        /// </summary>
        public static string BaseDirectory
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Cache for AppDescription; a failed load leaves it null, so the next read tries again.
        /// </summary>
        private static AppDescription appDescr = null;
        /// <summary>
        /// Имя и версия базы обмена (приложения)
        /// </summary>
        public static AppDescription AppDescription
        {
            get
            {
                if (appDescr != null)
                    return appDescr;

                if (Instance == null)
                    return null;

                try
                {
                    // Errors while reading the description are swallowed, and null is returned.
                    appDescr = Instance.GetAppDescription();
                }
                catch
                {

                }
                return appDescr;
            }
        }

        /// <summary>
        /// Описание приложения с версией
        /// </summary>
        public static string AppDescriptionText
        {
            get
            {
                return GetAppDescription(true);
            }
        }

        /// <summary>
        /// Описание приложения без версии
        /// </summary>
        public static string AppDescriptionShortText
        {
            get
            {
                return GetAppDescription(false);
            }
        }

        /// <summary>
        /// Имя базы Mobile SMARTS
        /// </summary>
        public static string AppInstanceText
        {
            get
            {
                return GetInstanceDescription(false);
            }
        }

        /// <summary>
        /// Описание приложения (с версией или без)
        /// </summary>
        public static string GetAppDescription(bool withVersion)
        {
            // Example: name "Store" and version "2.1" give "Store, v.2.1" with the version and
            // "Store" without it.
            if (AppDescription == null)
                return "Неизвестное приложение";

            if (withVersion)
                return string.Format("{0}, v.{1}", AppDescription.AppName, AppDescription.AppVersion);

            return string.Format("{0}", AppDescription.AppName);
        }

        /// <summary>
        /// Описание базы Mobile SMARTS (с версией приложения или без)
        /// </summary>
        public static string GetInstanceDescription(bool withVersion)
        {
            if (Instance == null)
                return "Неизвестная база";

            var sb = new StringBuilder();
            sb.AppendFormat("База данных «{0}»", Instance.Name);
            // The version is appended only when requested and a description exists, giving for
            // example "База данных «Main», v. 2.1".
            if (withVersion && AppDescription != null)
                sb.AppendFormat(", v. {0}", AppDescription.AppVersion);

            return sb.ToString();
        }


        private static AppInstanceSettings appSettings = null;
        private static object lockAppSetingsObj = new object();
        /// <summary>
        /// Настройки для приложения
        /// </summary>
        public static AppInstanceSettings AppSettings
        {
            get
            {
                // The settings object is loaded once under the lock and shared until Refresh
                // clears it; null is returned and not cached while there is no instance.
                lock (lockAppSetingsObj)
                {
                    if (appSettings != null)
                        return appSettings;

                    if (Instance == null)
                        return null;

                    appSettings = Instance.GetSettings();
                    return appSettings;
                }
            }
        }

        private static OneCConnectionInfoObject oneCConInfoObject = null;
        /// <summary>
        /// Подключение к 1С
        /// </summary>
        public static OneCConnectionInfoObject GetOneCConnectionInfo(bool withUpdate)
        {
            // Without withUpdate the cached object is reused. With it, Refresh(true) may clear the
            // settings, and the object is rebuilt from AppSettings, which reloads them if they
            // were cleared.
            if (oneCConInfoObject != null && !withUpdate)
                return oneCConInfoObject;

            if (withUpdate)
                Refresh(true);

            oneCConInfoObject = new OneCConnectionInfoObject(AppSettings);
            return oneCConInfoObject;
        }

        private static DateTime lastRefresh = DateTime.MinValue;
        public static void Refresh(bool soft = true)
        {
            // A soft refresh does nothing when lastRefresh is no more than 3000 ms ago; for
            // example 2.5 s ago keeps the cached settings, while 3.5 s ago clears them. A hard
            // refresh always clears them.
            if (soft)
            {
                if ((DateTime.Now - lastRefresh).TotalMilliseconds <= 3000)
                    return;
            }
            // Only the settings cache is cleared; the cached connection info, description, users
            // and environment stay.
            appSettings = null;
        }

        public static event EventHandler OnRefresh;

        public static void RaiseOnRefresh()
        {
            // Handlers receive a null sender and null event arguments.
            if (OnRefresh != null)
                OnRefresh.Invoke(null, null);
        }

        public static string AdditionalBasesDefaultFolderName = "Базы 1С";

        public static string Get1CBaseFolder()
        {
            // Throws if Instance is null, because Folder is read directly.
            return Path.Combine(Instance.Folder, AdditionalBasesDefaultFolderName);
        }

        /// <summary>
        /// Признак режима работы с 1С
        /// </summary>
        public static bool OneCMode
        {
            get
            {
                try
                {
                    // Returns true only when the connection-string setting is non-empty and
                    // ExchangeType is "OneC".
                    string s = AppSettings.TryGetValue("ExchangeType", "") as string;
                    bool b = !string.IsNullOrEmpty(AppSettings.TryGetValue("ПодключеннаяБазаСтрокаСоединения", "") as string);
                    if (!b)
                        return false;

                    if (s != "OneC")
                        return false;

                    return true;
                }
                catch { }

                // Reached only when reading settings throws, for example when AppSettings is null;
                // in that case the flag is true.
                return true;
            }
        }

        /// <summary>
        /// Признак режима работы с xls/csv
        /// </summary>
        public static bool XlsCsvMode
        {
            get
            {
                try
                {
                    var s = AppSettings.TryGetValue("ExchangeType", "") as string;
                    // True for either of two exchange type values. This and the flags below return
                    // false when the type differs or reading the settings throws.
                    if (s == "XlsCsv" || s == "TXT_CSV")
                        return true;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Признак режима работы с Frontol
        /// </summary>
        public static bool FrontolMode
        {
            get
            {
                try
                {
                    var s = AppSettings.TryGetValue("ExchangeType", "") as string;
                    if (s == "FRONTOL")
                        return true;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Признак режима работы с БД 1СБитрикс
        /// </summary>
        public static bool BitrixMode
        {
            get
            {
                try
                {
                    var s = AppSettings.TryGetValue("ExchangeType", "") as string;
                    if (s == "BITRIX")
                        return true;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Признак режима работы с 1С через встроенный 1Сv8.3 через Com
        /// </summary>
        public static bool OleComMode
        {
            get
            {
                try
                {
                    var s = AppSettings.TryGetValue("ExchangeType", "") as string;
                    if (s == "OLE_COM")
                        return true;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Признак режима работы через REST
        /// </summary>
        public static bool RESTMode
        {
            get
            {
                try
                {
                    var s = AppSettings.TryGetValue("ExchangeType", "") as string;
                    if (s == "REST")
                        return true;
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Признак режима работы с собственной 1С'ой через Com
        /// </summary>
        public static bool SelfOneCMode
        {
            get
            {
                try
                {
                    var s = AppSettings.TryGetValue("ExchangeType", "") as string;
                    if (s == "SELF_ONEC")
                        return true;
                }
                catch { }
                return false;
            }
        }

        private static ResourceManager resourceManager = null;
        public static ResourceManager ResourceManager
        {
            get
            {
                try
                {
                    // The manager is created once, from "appres.resources" in the instance folder.
                    // If the file is missing or creation throws, it stays null and each later read
                    // logs and checks again.
                    if (resourceManager == null)
                    {
                        if (Instance != null)
                        {
                            var f = Path.Combine(Instance.Folder, "appres.resources");
                            Log.Write(string.Format("init Resource manager from {0}", Instance.Folder));
                            if (File.Exists(f))
                            {
                                resourceManager = ResourceManager.CreateFileBasedResourceManager(
                                    "appres", App.Instance.Folder, null);
                            }
                        }
                    }
                }
                catch { }
                return resourceManager;
            }
        }

        public static System.Drawing.Icon AppIcon
        {
            get
            {
                // Null when there are no resources or the "app" resource is not an Icon.
                if (ResourceManager == null)
                    return null;
                try
                {
                    return ResourceManager.GetObject("app") as System.Drawing.Icon;
                }
                catch (System.Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Картинка (logo) из ресурсов подключаемой базы или bitmap заглушка
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage LogoImage
        {
            get
            {
                // Every failure path returns an empty BitmapImage, so bindings get an image object
                // and not null.
                if (ResourceManager == null) return new System.Windows.Media.Imaging.BitmapImage();
                try
                {
                    var obj = ResourceManager.GetObject("logo") as System.Drawing.Image;
                    if (obj == null) return new System.Windows.Media.Imaging.BitmapImage();

                    var logoStream = new MemoryStream();
                    // The drawing image is re-encoded as PNG into memory because BitmapImage
                    // decodes from a stream.
                    obj.Save(logoStream, ImageFormat.Png);
                    // The stream is rewound so decoding starts at the first byte, not at the end
                    // where Save stopped.
                    logoStream.Position = 0;

                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.StreamSource = logoStream;
                    image.EndInit();

                    return image;
                }
                catch (System.Exception)
                {
                    return new System.Windows.Media.Imaging.BitmapImage();
                }
            }
        }

        /// <summary>
        /// Расширенная картинка (logo) из ресурсов подключаемой базы или bitmap заглушка
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage FullLogoImage
        {
            get
            {
                // Same conversion as LogoImage, applied to the "fulllogo" resource.
                if (ResourceManager == null) return new System.Windows.Media.Imaging.BitmapImage();
                try
                {
                    var obj = ResourceManager.GetObject("fulllogo") as System.Drawing.Image;
                    if (obj == null) return new System.Windows.Media.Imaging.BitmapImage();

                    var logoStream = new MemoryStream();
                    obj.Save(logoStream, ImageFormat.Png);
                    logoStream.Position = 0;

                    System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    image.StreamSource = logoStream;
                    image.EndInit();

                    return image;
                }
                catch (System.Exception)
                {
                    return new System.Windows.Media.Imaging.BitmapImage();
                }
            }
        }


        /// <summary>
        /// Признак поставки приложения с поддержкой online-обменов
        /// </summary>
        public static bool OnlineCallsSupportedByApp
        {
            get
            {
                // With no description, online calls are taken as supported.
                if (AppDescription == null)
                    return true;
                return AppDescription.OnlineCallsSupported;
            }
        }

        /// <summary>
        /// Признак наличия ссылки на версии приложения
        /// </summary>
        public static bool VersionsLinkAvaible
        {
            get
            {
                // True only when online calls are not supported and a versions link is set; with
                // no description it is false, because the first test already fails.
                return !OnlineCallsSupportedByApp &&
                       (AppDescription != null && !string.IsNullOrEmpty(AppDescription.AppVersionsLink));
            }
        }

        /// <summary>
        /// Открывает адрес в интернете
        /// </summary>
        public static void OpenPage(string url, string args = "")
        {
            try
            {
                System.Diagnostics.ProcessStartInfo ps = null;
                // Three cases: a path ending in "exe" is launched with args, which no other case
                // uses. Any other text not starting with "http" is quoted and handed to
                // explorer.exe, and the rest is started directly. Launch failures are ignored.
                if (url.EndsWith("exe"))
                {
                    ps = new System.Diagnostics.ProcessStartInfo(url, args);
                }
                else
                    if (!url.StartsWith("http"))
                {
                    url = "\"" + url + "\"";
                    ps = new System.Diagnostics.ProcessStartInfo("explorer.exe", url);
                }
                else
                    ps = new System.Diagnostics.ProcessStartInfo(url);
                System.Diagnostics.Process.Start(ps);
            }
            catch { }
        }

        public static void app_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (Alnotor.Log.IsInitialized)
                Log.Write("Необработанная ошибка", e.Exception);
            // Clears any cursor override so a busy cursor set before the error does not remain.
            Mouse.OverrideCursor = null;
            MessageBox.Show(string.Format("Неизвестная ошибка!\r\n{0}{1}", e.Exception.Message,
                (e.Exception.InnerException != null ? "\r\n" + e.Exception.InnerException.Message : "")), "Ошибка",
                MessageBoxButton.OK, MessageBoxImage.Stop);
            // Marking the exception handled keeps the dispatcher running after the message.
            e.Handled = true;
        }

        public static void RefreshData()
        {
            // The next read of Groups, Users or Environment reloads through Connector; the cache
            // in CommonData is not cleared here.
            groups = null;
            users = null;
            env = null;
        }

        private static UserGroupCollection groups = null;
        private static UserCollection users = null;

        public static UserGroupCollection Groups
        {
            get
            {
                // Groups and Users load together; if GetUsers fails, the field stays null and the
                // next read tries again.
                if (groups == null)
                    GetUsers();
                return groups;
            }
        }

        public static UserCollection Users
        {
            get
            {
                if (users == null)
                    GetUsers();
                return users;
            }
        }

        /// <summary>
        /// Reading Connector can trigger authentication on first use. If GetUsers throws after the
        /// groups are assigned, the groups stay loaded and users stays null, so the next Users read
        /// reloads both.
        /// </summary>
        private static void GetUsers()
        {
            try
            {
                var connector = Connector;
                groups = connector.GetUserGroups();
                users = connector.GetUsers();
            }
            catch (System.Exception)
            {
                return;
            }
        }

        private static Alnotor.Warehouse.Environment env = null;

        public static Alnotor.Warehouse.Environment Environment
        {
            get
            {
                if (env == null)
                    GetEnv();
                return env;
            }
        }

        public static WarehouseCollection Warehouses
        {
            get
            {
                // Null whenever the environment could not be loaded.
                if (Environment == null)
                    return null;
                return Environment.Warehouses;
            }
        }

        private static void GetEnv()
        {
            try
            {
                // Errors leave env null, so the next read of Environment tries again.
                env = Connector.GetEnvironment();
            }
            catch (System.Exception)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Holds an environment cache separate from App.Environment; App.RefreshData does not clear it.
    /// </summary>
    public class CommonData
    {
        private static Alnotor.Warehouse.Environment env = null;


        public static Alnotor.Warehouse.Environment GetEnv(bool updateAnyway)
        {
            try
            {
                // With updateAnyway the environment is fetched again even if cached. If that fetch
                // throws, the old value stays in the field for later calls, but this call returns
                // null.
                if (env == null || updateAnyway)
                {
                    env = App.Connector.GetEnvironment();
                }
                return env;
            }
            catch (System.Exception err)
            {
                Alnotor.Log.Write("Не удалось получить конфигурацию", err);
                return null;
            }
        }

        public static void ReleaseEnv()
        {
            // The next GetEnv call fetches the environment again through App.Connector.
            env = null;
        }
    }
}
