/*
 * Dialog that edits the mode and server settings of the AppInstance set as DataContext. On load it
 * fills the controls from Settings, taking them from the instance when none were passed in. OK
 * checks the name and folder, then writes the chosen mode and its fields back into the same
 * Settings object. It closes with DialogResult true.
 */
using System.IO;
using System.Windows;
using Alnotor.Configuration;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Настройки базы (DataContext - AppInstance): название, комментарий, папка, режим и сервер
	/// </summary>
	public partial class SettingsWindow : Window
	{
		private AppDescription appDescr;

		public SettingsWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Создание новой базы: папка не должна содержать другую базу
		/// </summary>
		public bool NewDBMode { get; set; }

		public AppDescription AppDescr
		{
			get { return appDescr; }
			set
			{
				appDescr = value;
				// Shown as "AppName, v.AppVersion"; null clears the label.
				appText.Text = value == null ? "" : string.Format("{0}, v.{1}", value.AppName, value.AppVersion);
			}
		}

		/// <summary>
		/// Настройки базы; если не заданы - загружаются из базы DataContext. После OK - измененные настройки
		/// </summary>
		public AppInstanceSettings Settings { get; set; }

		public bool ModeSelectionAvaible
		{
			get { return modePanel.Visibility == Visibility.Visible; }
			set { modePanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
		}

		public void AllowEditFolder()
		{
			folderSelect.IsEnabled = true;
		}

		private AppInstance Instance
		{
			get { return (AppInstance)DataContext; }
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			if (Settings == null)
				Settings = Instance.GetSettings();
			// Without server settings, the defaults of a new MainServerSettings are shown (data
			// 10501, print 10502). They are stored only if local server mode is confirmed.
			var server = Settings.ServerSettings ?? new MainServerSettings();
			noServerMode.IsChecked = !Settings.ServerMode;
			localServerMode.IsChecked = Settings.LocalServerMode;
			remoteServerMode.IsChecked = Settings.RemoteServerMode;
			dataPortBox.Text = server.DataService.Port.ToString();
			httpsBox.IsChecked = server.DataService.UseHttps;
			printEnabledBox.IsChecked = server.PrintService.Enabled;
			printPortBox.Text = server.PrintService.Port.ToString();
			serverAddressBox.Text = Settings.MSServerAddress;
			serverIdBox.Text = Settings.ServerAppInstanceId;
		}

		private void Ok_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrWhiteSpace(Instance.Name) || string.IsNullOrWhiteSpace(Instance.Folder))
			{
				MessageBox.Show("Укажите название и папку базы.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			// For a new database, a folder that already holds an AppDescription file is rejected.
			if (NewDBMode && File.Exists(Path.Combine(Instance.Folder, AppDescription.FileName)))
			{
				MessageBox.Show("В папке уже есть база Mobile SMARTS. Укажите другую папку.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			if (localServerMode.IsChecked == true)
			{
				int dataPort, printPort;
				// Both boxes must parse as integers even when printing is off, so an empty print
				// port box blocks OK.
				if (!int.TryParse(dataPortBox.Text, out dataPort) || !int.TryParse(printPortBox.Text, out printPort))
				{
					MessageBox.Show("Неверный номер порта.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
				// A local server is stored as ConnectionSettings mode, and server settings are
				// created if missing before the ports are copied in.
				Settings.Mode = AppInstanceMode.ConnectionSettings;
				Settings.ServerSettings = Settings.ServerSettings ?? new MainServerSettings();
				Settings.ServerSettings.DataService.Port = dataPort;
				Settings.ServerSettings.DataService.UseHttps = httpsBox.IsChecked == true;
				Settings.ServerSettings.PrintService.Enabled = printEnabledBox.IsChecked == true;
				Settings.ServerSettings.PrintService.Port = printPort;
			}
			else if (remoteServerMode.IsChecked == true)
			{
				if (!Settings.RemoteServerMode)
					Settings.Mode = AppInstanceMode.RemoteServer;
				Settings.MSServerAddress = serverAddressBox.Text;
				Settings.ServerAppInstanceId = serverIdBox.Text;
			}
			else
				Settings.Mode = AppInstanceMode.NoServer;
			// Settings has been changed in place, so a caller that passed in its own object
			// already holds the edits.
			DialogResult = true;
		}
	}
}
