namespace Alnotor.MobileSMARTS.Desktop
{
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;
    using Alnotor.MobileSMARTS.Desktop.Frontol;
    using Alnotor.MobileSMARTS.Desktop.ViewModels;
    using Alnotor.Warehouse;
    using Microsoft.Win32;

    /// <summary>
    /// Главное окно панели управления базы: база и приложение, устройства, пользователи и склады, обмен по режиму
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            App.OnRefresh += (s, e) => Dispatcher.Invoke(Reload);
            Reload();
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
            if (icon != null)
                Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            instanceText.Text = App.AppInstanceText;
            appText.Text = App.AppDescriptionText;
            versionsLink.Visibility = VisibleIf(App.VersionsLinkAvaible);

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
                frontolProductsText.Text = frontol.Connected
                    ? frontol.GetProductsInfoString(() => Dispatcher.Invoke(() => frontolProductsText.Text = frontol.GetProductsInfoString(null)))
                    : "";
                grabProductsButton.IsEnabled = frontol.Connected;
            }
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
            grabProductsButton.IsEnabled = false;
            frontolLog.Clear();
            FrontolHelper.Instance.GrabProducts(
                message => Dispatcher.Invoke(() => frontolLog.AppendText(message + "\r\n")),
                () => Dispatcher.Invoke(() => grabProductsButton.IsEnabled = true));
        }

        private void XlsCsv_Click(object sender, RoutedEventArgs e)
        {
            xlsCsvLog.Clear();
            XlsCsvHelper.LogAction = message => Dispatcher.Invoke(() => xlsCsvLog.AppendText(message + "\r\n"));
            XlsCsvHelper.WorkEnded = () => Dispatcher.Invoke(() => App.RaiseOnRefresh());
            XlsCsvHelper.BeginConversion();
        }
    }
}
