/*
 * Dialog that adds a database in one of three ways, chosen by the selected tab: a new one from a
 * template, an existing folder, or a connection to a remote server. Each path builds an
 * AppInstance and its settings and ends in Done, which publishes them with any template callbacks
 * and closes with DialogResult true. Leaving a path early shows a warning, or does nothing, and
 * keeps the window open. The attach path also uses the public static helpers
 * LoadSettingsOrCreateNew and CheckTemplateRules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Добавление базы: новая по шаблону, существующая папка или подключение к удаленному серверу.
	/// ResultAppInstance и ResultSettings - null при отмене
	/// </summary>
	public partial class AddNewWindow : Window
	{
		private readonly AppsManager manager = new AppsManager();

		public AddNewWindow()
		{
			InitializeComponent();
			templatesList.ItemsSource = manager.GetAppTemplateList();
		}

		public AppInstance ResultAppInstance { get; private set; }

		public AppInstanceSettings ResultSettings { get; private set; }

		/// <summary>
		/// Действия шаблона после установки
		/// </summary>
		public TemplateInstallCallbacks Tic { get; private set; }

		private void Template_Selected(object sender, SelectionChangedEventArgs e)
		{
			var template = templatesList.SelectedItem as AppDescriptionTemplateReference;
			if (template == null)
				return;
			// Suggests a name that is unique among databases, built from the template's app name,
			// and a folder of that name under the default bases folder.
			nameBox.Text = manager.GenerateUniqueAppInstanceName(template.AppDescription.AppName);
			newFolderSelect.Folder = Path.Combine(FolderInfo.GetDefaultBasesDir(), nameBox.Text);
		}

		private void Add_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Tab 0 is the template path, tab 1 the existing folder, and any other index the
				// remote connection. An exception from any path, including a failed requirement
				// check, is logged and shown once here.
				if (tabs.SelectedIndex == 0)
					AddByTemplate();
				else if (tabs.SelectedIndex == 1)
					AddExistingFolder();
				else
					AddRemoteConnection();
			}
			catch (Exception ex)
			{
				ConfigFormUtils.ProcessFormException("Ошибка добавления базы.", ex);
			}
		}

		private void AddByTemplate()
		{
			var template = templatesList.SelectedItem as AppDescriptionTemplateReference;
			if (template == null || string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(newFolderSelect.Folder))
			{
				MessageBox.Show("Выберите шаблон, укажите название и папку базы.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			AppInstanceSettings settings;
			var instance = AppInstance.CreateFromTemplate(manager, template, out settings);
			// The name and folder typed in the form replace the ones the template produced.
			instance.Name = nameBox.Text;
			instance.Folder = newFolderSelect.Folder;
			// Without an installed server the database switches to NoServer mode; with one, its
			// ports are moved off busy ports before installing.
			if (PlatformComponents.IsServerInstalled)
				settings.ServerSettings.ValidateServersPorts();
			else
				settings.Mode = AppInstanceMode.NoServer;

			TemplateInstallCallbacks callbacks;
			bool installed;
			// The progress window runs on its own thread while this thread installs, and the
			// finally closes it even if installation throws.
			ProgressForm.OpenInThread(true);
			try
			{
				installed = template.InstallByTemplate(instance, settings, ProgressForm.InstallationProcessCallBack, out callbacks);
			}
			finally
			{
				ProgressForm.CloseInThread();
			}
			if (!installed)
			{
				MessageBox.Show("Установка отменена правилами шаблона.\r\nПодробнее см. в логе", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			Done(instance, settings, callbacks);
		}

		private void AddExistingFolder()
		{
			var folder = existingFolderSelect.Folder;
			if (string.IsNullOrWhiteSpace(folder))
				return;
			// A folder already attached to a database is refused, and the message names that
			// database.
			var same = manager.GetAppInstances(true).FindByFolder(folder, false);
			if (same != null)
			{
				MessageBox.Show(string.Format("Папка {0} уже подключена к базе {1}", folder, same.Name), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			var description = AppDescription.LoadFromFolder(folder);
			AppInstance.CheckRequirements(description);
			string error;
			// With createIfMissing true, a folder without a settings file gets new settings. Null
			// therefore means reading existing settings failed, and the error has already been
			// shown.
			var settings = LoadSettingsOrCreateNew(true, folder, false, null, true, description, out error);
			if (settings == null)
				return;
			settings.ServerSettings?.ValidateServersPorts();
			var instance = new AppInstance
			{
				Id = Guid.NewGuid().ToString(),
				AppId = description.AppId,
				Name = manager.GenerateUniqueAppInstanceName(description.AppName),
				Folder = folder
			};
			bool cancelled = false;
			// The lambda sets cancelled when the template rules refuse the database; the returned
			// callbacks are then null.
			var callbacks = CheckTemplateRules(instance, settings, description, manager.GetAppTemplateList(), () => cancelled = true);
			if (cancelled)
			{
				MessageBox.Show("Добавление отменено правилами шаблона.\r\nПодробнее см. в логе", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			Done(instance, settings, callbacks);
		}

		private void AddRemoteConnection()
		{
			var instance = new AppInstance
			{
				Id = Guid.NewGuid().ToString(),
				Name = manager.GenerateUniqueAppInstanceName(string.IsNullOrWhiteSpace(remoteNameBox.Text) ? "Удаленная база" : remoteNameBox.Text)
			};
			// папка кэша подключения
			instance.Folder = Path.Combine(FolderInfo.PlatformDir, "Cache", instance.Id);
			string error;
			// The cache folder named by the new Id gets fresh settings in RemoteServer mode
			// pointing at the typed address, unless it already holds a settings file.
			var settings = LoadSettingsOrCreateNew(true, instance.Folder, true, serverAddressBox.Text, true, null, out error);
			if (settings == null)
				return;
			settings.ServerAppInstanceId = serverIdBox.Text;
			// The description is saved from the server before AppId is read from the instance's
			// description.
			AppDescription.SaveFromServer(instance.Folder, settings.MSServerAddress, settings.ServerAppInstanceId);
			instance.AppId = instance.GetAppDescription().AppId;
			Done(instance, settings, null);
		}

		private void Done(AppInstance instance, AppInstanceSettings settings, TemplateInstallCallbacks callbacks)
		{
			ResultAppInstance = instance;
			ResultSettings = settings;
			Tic = callbacks;
			// Setting DialogResult closes the dialog; the caller then reads ResultAppInstance,
			// ResultSettings and Tic.
			DialogResult = true;
		}

		/// <summary>
		/// Настройки из папки базы или, если их нет и createIfMissing, новые (remoteServer - подключение к serverAddress).
		/// null - ошибка, её текст в errorMessage (showError - показать)
		/// </summary>
		public static AppInstanceSettings LoadSettingsOrCreateNew(bool createIfMissing, string folder, bool remoteServer, string serverAddress,
			bool showError, AppDescription description, out string errorMessage)
		{
			// An existing settings file always wins and is loaded. Otherwise, with
			// createIfMissing, new settings are returned: RemoteServer with serverAddress,
			// NoServer when no server is installed, or the default mode. Without createIfMissing,
			// errorMessage names the folder and the app name, which is empty for a null
			// description. Every null result comes with a non-empty errorMessage.
			errorMessage = "";
			try
			{
				if (File.Exists(Path.Combine(folder, AppInstanceSettings.FileName)))
					return AppInstanceSettings.LoadFromFolder(folder);
				if (createIfMissing)
				{
					var settings = new AppInstanceSettings();
					if (remoteServer)
					{
						settings.Mode = AppInstanceMode.RemoteServer;
						settings.MSServerAddress = serverAddress;
					}
					else if (!PlatformComponents.IsServerInstalled)
						settings.Mode = AppInstanceMode.NoServer;
					return settings;
				}
				errorMessage = string.Format("В папке {0} нет настроек базы «{1}».", folder, description?.AppName);
			}
			catch (Exception ex)
			{
				errorMessage = string.Format("Ошибка чтения настроек базы из папки {0}: {1}", folder, ex.Message);
				Log.Write(errorMessage, ex);
			}
			if (showError)
				MessageBox.Show(errorMessage, "Настройки базы", MessageBoxButton.OK, MessageBoxImage.Error);
			return null;
		}

		/// <summary>
		/// Проверяет правила шаблона приложения (установленного шаблона той же версии, иначе самого описания):
		/// при отказе вызывает onCancel и возвращает null, иначе - действия шаблона после установки
		/// </summary>
		public static TemplateInstallCallbacks CheckTemplateRules(AppInstance instance, AppInstanceSettings settings, AppDescription description,
			IEnumerable<AppDescriptionTemplateReference> templates, Action onCancel)
		{
			// A template applies only when both AppId and AppVersion equal the description's; for
			// example, a version 2 template is ignored for a version 1 description, whose own
			// requirements are then checked.
			var template = templates.FirstOrDefault(t => t.AppDescription.AppId == description.AppId && t.AppDescription.AppVersion == description.AppVersion);
			var rules = template?.AppDescription ?? description;
			try
			{
				AppInstance.CheckRequirements(rules);
			}
			catch (Exception ex)
			{
				// A refused check is logged as a warning instead of thrown, and onCancel lets the
				// caller report it.
				Log.Write(string.Format("Добавление базы «{0}» отменено правилами шаблона", instance.Name), ex, Log.LogType.Warn);
				onCancel();
				return null;
			}
			return TemplateInstallCallbacks.FromDescription(rules);
		}
	}
}
