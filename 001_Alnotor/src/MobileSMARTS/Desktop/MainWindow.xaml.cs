/*
 * Fills the window from App state and keeps it current: Reload reads everything again on first
 * load and on every App.OnRefresh. The wizard, the refresh button and a finished Excel/CSV
 * conversion all raise OnRefresh. The Frontol and Excel/CSV tabs appear only in their exchange
 * modes. Their work runs on background threads whose callbacks are marshalled back through the
 * Dispatcher before touching controls.
 */
namespace Alnotor.MobileSMARTS.Desktop
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;
    using Alnotor.MobileSMARTS.Desktop.Frontol;

    /// <summary>
    /// Главное окно панели управления базы: база и приложение, устройства, пользователи и склады, обмен по режиму
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Подсчет товаров Frontol вернулся: до этого его запрос занимает соединение, и загрузку товаров начинать нельзя
        /// </summary>
        private bool productsCounted;

        public MainWindow()
        {
            InitializeComponent();
            // Reload goes through Dispatcher.Invoke so it runs on the window's thread whichever
            // thread raises OnRefresh.
            App.OnRefresh += (s, e) => Dispatcher.Invoke(Reload);
            // данные (и вход через App.Connector) читаются, когда окно показано, то есть после App.OnStartup
            Loaded += (s, e) => Reload();
        }

        private static Visibility VisibleIf(bool visible)
        {
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Reload()
        {
            App.Refresh(false);
            App.RefreshData();
            var description = App.AppDescription;
            logoImage.Source = App.LogoImage;
            fullLogoImage.Source = App.FullLogoImage;
            var icon = App.AppIcon;
            // Without an app icon, the window keeps its default icon.
            if (icon != null)
                Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            instanceText.Text = App.AppInstanceText;
            appText.Text = App.AppDescriptionText;
            versionsLink.Visibility = VisibleIf(App.VersionsLinkAvaible);
            exchangeText.Text = "Режим обмена: " + ExchangeModeText();

            // Unsupported platforms become null and are dropped before the join. With Android and
            // Windows supported, the text ends in "Android, Windows".
            var platforms = new[]
            {
                AppOptions.AndroidSupported(description) ? "Android" : null,
                AppOptions.WinCESupported(description) ? "Windows CE" : null,
                AppOptions.WinSupported(description) ? "Windows" : null
            };
            platformsText.Text = "Поддерживаемые платформы устройств: " + string.Join(", ", platforms.Where(p => p != null));
            androidLinks.Visibility = VisibleIf(AppOptions.AndroidSupported(description));

            usersList.ItemsSource = App.Users;
            groupsList.ItemsSource = App.Groups;
            warehousesList.ItemsSource = App.Warehouses;

            frontolTab.Visibility = VisibleIf(App.FrontolMode);
            xlsCsvTab.Visibility = VisibleIf(App.XlsCsvMode);
            if (App.FrontolMode)
            {
                var frontol = FrontolHelper.Instance;
                frontolConnectionText.Text = (frontol.Connected ? "Подключено к базе Frontol: " : "Нет подключения к базе Frontol: ") + frontol.GetconnectString();
                // Once the count has arrived, GetProductsInfoString returns the cached text at
                // once and does not call the callback again. productsCounted, set by the first
                // count, then keeps the button usable on later reloads.
                frontolProductsText.Text = frontol.Connected
                    ? frontol.GetProductsInfoString(() => Dispatcher.Invoke(() =>
                    {
                        // The info string is already stored when this callback runs, so passing a
                        // null callback here only reads it.
                        frontolProductsText.Text = frontol.GetProductsInfoString(null);
                        productsCounted = true;
                        grabProductsButton.IsEnabled = true;
                    }))
                    : "";
                // The button is disabled while not connected, even if an earlier count succeeded.
                grabProductsButton.IsEnabled = frontol.Connected && productsCounted;
            }
        }

        /// <summary>
        /// Режим обмена по признакам App: для 1С - строка соединения или что база не подключена, для своей 1С - папка базы
        /// </summary>
        private static string ExchangeModeText()
        {
            // The checks run in this order and the first true one wins, so 1С connection mode
            // takes precedence over every other flag. The second check covers ExchangeType set to
            // OneC while OneCMode is false.
            if (App.OneCMode)
                return "1С, строка соединения: " + App.GetOneCConnectionInfo(true).ConnectionString;
            if (App.AppSettings.TryGetValue("ExchangeType", "") as string == ConnectionType.OneC.ToString())
                return "1С, база 1С не подключена";
            if (App.SelfOneCMode)
                return "собственная база 1С в папке " + App.Get1CBaseFolder();
            if (App.OleComMode)
                return "1С через OLE/COM";
            if (App.RESTMode)
                return "REST";
            if (App.BitrixMode)
                return "1С-Битрикс";
            if (App.FrontolMode)
                return "Frontol";
            if (App.XlsCsvMode)
                return "файлы Excel и CSV";
            return "не выбран";
        }

        private void Versions_Click(object sender, RoutedEventArgs e)
        {
            App.OpenPage(App.AppDescription.AppVersionsLink);
        }

        private void PlayLink_Click(object sender, RoutedEventArgs e)
        {
            App.OpenPage(AppOptions.GetPlayLink(App.AppDescription));
        }

        private void ApkLink_Click(object sender, RoutedEventArgs e)
        {
            App.OpenPage(AppOptions.GetSiteApkLink(App.AppDescription));
        }

        private void Wizard_Click(object sender, RoutedEventArgs e)
        {
            AppOptions.GetWizard(App.AppDescription).ShowDialog();
            App.RaiseOnRefresh();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            App.RaiseOnRefresh();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void GrabProducts_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole run; only the end-of-processing callback
            // enables it again, after success or failure.
            grabProductsButton.IsEnabled = false;
            frontolLog.Clear();
            FrontolHelper.Instance.GrabProducts(
                message => Dispatcher.Invoke(() => frontolLog.AppendText(message + "\r\n")),
                () => Dispatcher.Invoke(() => grabProductsButton.IsEnabled = true));
        }

        private void XlsCsv_Click(object sender, RoutedEventArgs e)
        {
            xlsCsvLog.Clear();
            // The callbacks are set before BeginConversion because the worker calls them. When the
            // work finishes, it raises OnRefresh, which reloads this window.
            XlsCsvHelper.LogAction = message => Dispatcher.Invoke(() => xlsCsvLog.AppendText(message + "\r\n"));
            XlsCsvHelper.WorkEnded = () => Dispatcher.Invoke(() => App.RaiseOnRefresh());
            XlsCsvHelper.BeginConversion();
        }
    }
}
