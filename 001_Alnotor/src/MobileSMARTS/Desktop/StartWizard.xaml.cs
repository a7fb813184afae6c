/*
 * Window that records a database's exchange type and, for FRONTOL, the Frontol connection fields.
 * The constructor fills the controls from App.AppSettings, and changing the selection shows or
 * hides the Frontol panel. Done_Click validates the input, writes the values into the settings
 * from App.Instance.GetSettings, saves them, refreshes the app and closes the dialog.
 * StartWizardExpress only prefixes the hint text.
 */
namespace Alnotor.MobileSMARTS.Desktop
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Мастер настройки базы: тип обмена (имя ConnectionType в значении ExchangeType), для Frontol - подключение к его базе
    /// </summary>
    public partial class StartWizard : Window
    {
        public StartWizard()
        {
            InitializeComponent();
            // Unknown is left out of the list, so it can never be chosen or saved.
            exchangeTypeBox.ItemsSource = Enum.GetValues(typeof(ConnectionType)).Cast<ConnectionType>().Where(t => t != ConnectionType.Unknown);
            var settings = App.AppSettings;
            ConnectionType current;
            // ExchangeType is saved as the enum name, so TryParse restores the selection; a
            // missing or unparsable value leaves nothing selected.
            if (Enum.TryParse(settings.TryGetValue("ExchangeType", "") as string, out current))
                exchangeTypeBox.SelectedItem = current;
            // The box's current text is the fallback, so a database without saved values keeps the
            // form's default host and login.
            frontolHostBox.Text = settings.TryGetValue("frontolHostAndPort", frontolHostBox.Text) as string;
            frontolFileBox.Text = settings.TryGetValue("frontolDatabaseFile", "") as string;
            frontolLoginBox.Text = settings.TryGetValue("frontolDatabaseLogin", frontolLoginBox.Text) as string;
        }

        private ConnectionType? SelectedType
        {
            get { return exchangeTypeBox.SelectedItem as ConnectionType?; }
        }

        private void ExchangeType_Changed(object sender, SelectionChangedEventArgs e)
        {
            frontolPanel.Visibility = SelectedType == ConnectionType.FRONTOL ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Done_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedType == null)
            {
                MessageBox.Show("Выберите тип обмена.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // подключение к Frontol читает сервер как «адрес:порт»
            if (SelectedType == ConnectionType.FRONTOL && !frontolHostBox.Text.Contains(":"))
            {
                // Only the presence of a colon is checked: "srv" is rejected, while "srv:1" passes
                // and is saved as typed.
                MessageBox.Show("Укажите сервер базы Frontol с портом: адрес:порт.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var settings = App.Instance.GetSettings();
            settings.SetValue("ExchangeType", SelectedType.ToString());
            // Frontol fields are written only for FRONTOL; choosing another type leaves earlier
            // Frontol values in the settings as they were.
            if (SelectedType == ConnectionType.FRONTOL)
            {
                settings.SetValue("frontolHostAndPort", frontolHostBox.Text);
                settings.SetValue("frontolDatabaseFile", frontolFileBox.Text);
                settings.SetValue("frontolDatabaseLogin", frontolLoginBox.Text);
                settings.SetValue("frontolDatabasePassword", frontolPasswordBox.Password);
            }
            settings.SetValue("startWizard", true);
            App.Instance.SaveSettings(settings);
            App.Refresh(false);
            DialogResult = true;
        }
    }

    /// <summary>
    /// Мастер настройки продуктов Express
    /// </summary>
    public class StartWizardExpress : StartWizard
    {
        public StartWizardExpress()
        {
            // The base constructor has already run InitializeComponent, so hintText holds its
            // initial text here and the Express sentence is put in front of it.
            hintText.Text = "Mobile SMARTS Express работает на устройствах Android. " + hintText.Text;
        }
    }
}
