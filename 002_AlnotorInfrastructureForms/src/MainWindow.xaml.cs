/*
 * Runs the main window of a desktop manager for application databases (instances). At construction
 * it carries out whichever command-line startup action is requested: adding a template, attaching
 * an existing folder, or updating a database by template. It then binds the window to itself, so
 * the tree, the selection flags and the commands all come from this class. The tree is a list of
 * InstanceGroup objects built lazily from AppsManager and rebuilt by clearing treeContent and
 * raising TreeContent; every change to SelectedInstance re-announces a set of flags derived from
 * it. Once the window has loaded, a background thread checks for platform and per-instance updates
 * every two minutes and posts its results to the UI thread through the dispatcher. Choices to hide
 * update notices are stored under one per-user registry key, and settings changes that affect the
 * server launch an external requirements utility.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Navigation;
using Gma.QrCodeNet.Encoding.Windows.Render;
using Microsoft.Win32;
using Alnotor.Configuration;
using Alnotor.Licensing;
using Alnotor.Windows.Controls;
using Alnotor.Warehouse;
using Gma.QrCodeNet.Encoding;
using System.Drawing.Imaging;
using System.Text;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Backing fields for the bound update-banner properties. The update-check thread writes
		/// them only through the dispatcher, while the hide handlers write them on the UI thread.
		/// </summary>
		private bool newVersionAvaible = false;
		private bool upgradeVersionAvaible = false;
		private bool updateExpired = false;
		private CheckUpdate.SoftwareVersionDescription newVersionInfo;
		private CheckUpdate.SoftwareVersionDescription upgradeVersionInfo;
		/// <summary>
		/// Single source of instances and templates for every operation in this window. It is
		/// created before the command-line actions run because they all use it.
		/// </summary>
		private AppsManager manager;
		/// <summary>
		/// A null value means the tree must be rebuilt. The TreeContent getter fills it on demand,
		/// and several handlers set it to null and raise TreeContent to force a reload.
		/// </summary>
		private ObservableCollection<InstanceGroup> treeContent;
		/// <summary>
		/// Remembered selection; ItemContainerGenerator_ItemsChanged uses it to re-select the
		/// matching tree item after containers are regenerated.
		/// </summary>
		private InstanceDisplay selectedInstance = null;

		/// <summary>
		/// Time in milliseconds that RunRequirementsApp blocks waiting for the utility to exit:
		/// 20000 ms is 20 s. After that the window carries on while the process may still be
		/// running.
		/// </summary>
		private const int REQUIRMENTS_WAIT_TIMEOUT = 20000;

		/// <summary>
		/// Each startup action has its own try block, so a failure in one is logged and shown
		/// without stopping the others or the window. Each action returns at once unless its
		/// startup type or arguments select it. The order matters because
		/// AddTemplateFromCommandLine and AttachExistingFolder register instances with the manager
		/// before the tree is first built.
		/// </summary>
		public MainWindow()
		{
			this.manager = new AppsManager();

			try
			{
				AddTemplateFromCommandLine();
			}
			catch (Exception ex)
			{
				Log.Write("Ошибка при добавлении шаблона Mobile SMARTS", ex, Log.LogType.Error);
				MessageBox.Show("Произошла ошибка при добавлении шаблона: " + ex.Message, "Добавление шаблона Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			try
			{
				AttachExistingFolder();
			}
			catch (Exception ex)
			{
				Log.Write("Ошибка при добавлении существующей базы Mobile SMARTS", ex, Log.LogType.Error);
				MessageBox.Show("Произошла ошибка при добавлении существующей базы: " + ex.Message, "Добавление существующей базы Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			try
			{
				UpdateDBByTemplate();
			}
			catch (Exception ex)
			{
				Log.Write("Ошибка при обновлении базы Mobile SMARTS по шаблону", ex, Log.LogType.Error);
				MessageBox.Show("Произошла ошибка при обновлении базы: " + ex.Message, "Обновление базы Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
			}

			// When the installer asked to exit afterwards, Close is requested here, before the
			// rest of the construction finishes.
			if (App.StartupInfo.AfterInstall == App.AfterInstallAction.Exit)
				Close();

			// These command properties raise no change notification, so they are assigned before
			// InitializeComponent creates the bindings that read them.
			DescriptionCommand = new UserCommand(ShowDescription);
			InstallInstanceUpdateCommand = new UserCommand(InstallInstanceUpdate);
			DisableInstanceUpdateCommand = new UserCommand(DisableInstanceUpdate);
			this.DataContext = this;

			InitializeComponent();
			// Re-applies the remembered selection whenever the tree's item containers change, for
			// example after a rebuild, because newly generated TreeViewItems start unselected.
			this.appsView.ItemContainerGenerator.ItemsChanged += ItemContainerGenerator_ItemsChanged;
		}

		public bool NewVersionAvaible
		{
			get => this.newVersionAvaible;

			set
			{
				this.newVersionAvaible = value;
				this.OnPropertyChanged("NewVersionAvaible");
			}
		}

		public bool UpgradeVersionAvaible
		{
			get => this.upgradeVersionAvaible;

			set
			{
				this.upgradeVersionAvaible = value;
				this.OnPropertyChanged("UpgradeVersionAvaible");
			}
		}

		/// <summary>
		/// Unlike the other banner flags, this one raises PropertyChanged only when the value
		/// actually changes.
		/// </summary>
		public bool UpdateExpired
		{
			get => this.updateExpired;
			set
			{
				if (this.updateExpired != value)
				{
					this.updateExpired = value;
					this.OnPropertyChanged("UpdateExpired");
				}
			}
		}
		
		/// <summary>
		/// Target of DescriptionCommand. The parameter must be an InstanceDisplay whose
		/// NewVersionInfo is set; any other object is ignored. The description window is modeless
		/// and shows the instance's current version next to the offered one.
		/// </summary>
		private void ShowDescription(object vrDesc)
		{
			InstanceDisplay iDisp = vrDesc as InstanceDisplay;

			if(iDisp != null)
			{
				ShowDescriptionWindow window = new ShowDescriptionWindow
				{
					Title = $"Обновление {iDisp.NewVersionInfo.ProductName}",
					CurrentVersionInstance = iDisp.Instance.GetAppDescription().AppVersion.ToString(),
					VersionInfo = iDisp.NewVersionInfo
				};
				window.Show();
			}
		}
		
		public ICommand DescriptionCommand { get; set; }

		public ICommand InstallInstanceUpdateCommand { get; set; }

		public ICommand DisableInstanceUpdateCommand { get; set; }


		public CheckUpdate.SoftwareVersionDescription NewVersionInfo
		{
			get => this.newVersionInfo;
			set
			{
				this.newVersionInfo = value;
				OnPropertyChanged("NewVersionInfo");
			}
		}

		public CheckUpdate.SoftwareVersionDescription UpgradeVersionInfo
		{
			get => this.upgradeVersionInfo;
			set
			{
				this.upgradeVersionInfo = value;
				OnPropertyChanged("UpgradeVersionInfo");
			}
		}

		/// <summary>
		/// The window handle exists only from this point on, so the message hook is attached here
		/// rather than in the constructor.
		/// </summary>
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			var source = PresentationSource.FromVisual(this) as HwndSource;
			source.AddHook(WndProc);
		}

		/// <summary>
		/// Brings the window to the front when another process sends WM_SHOWME, restoring it first
		/// if it is minimized. Exceptions are swallowed and handled stays false, so every message
		/// still reaches default processing.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			try
			{
				if (msg == App.NativeMethods.WM_SHOWME)
				{
					if (this.WindowState == WindowState.Minimized)
						this.WindowState = WindowState.Normal;
					this.Activate();
				}

			}
			catch
			{ }
			return IntPtr.Zero;
		}

		
		
		/// <summary>
		/// Returns a new three-element array on each read.
		/// </summary>
		public string[] OpenButtons
		{
			get
			{
				return new string[] {"One","Two","Three"};
			}
		}

		/// <summary>
		/// Scans the installed Windows services for an exact, case-sensitive service name. It
		/// returns false when none match.
		/// </summary>
		private bool IsLocalMSServerInstalled()
		{
			ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
			foreach (ServiceController service in services)
			{
				if (service.ServiceName == "Mobilesmartsserver")
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Builds a temporary instance and its settings from the template, adjusts them with
		/// startup options, optionally shows the settings dialog, and then installs under a
		/// progress form. The instance is registered with the manager only when InstallByTemplate
		/// returns true.
		/// </summary>
		private void CreateNewDatabaseByTemplate(AppDescriptionTemplateReference adtrNew)
		{
			AppInstanceSettings settings;
			var tempApp = AppInstance.CreateFromTemplate(this.manager, adtrNew, out settings);
			
			// Server ports are validated before any dialog or the install sees the settings.
			if (settings != null &&
			    settings.ServerSettings != null)
			{
				settings.ServerSettings.ValidateServersPorts();
			}

			SettingsWindow win = new SettingsWindow();
			win.NewDBMode = true;
			win.AppDescr = adtrNew.AppDescription;
			win.Title = "Создание базы данных";
			
			// A mode passed on the command line overrides the template's mode. A remote-server
			// request becomes a connection-only setup with its server settings removed.
			if (App.StartupInfo.HasNewAppMode)
			{
				if (App.StartupInfo.NewAppIsRemoteServer)
				{
					win.Title = "Добавление подключения к базе данных";
					settings.Mode = AppInstanceMode.ConnectionSettings;
					settings.ServerSettings = null;
				}
				else
				{
					settings.Mode = App.StartupInfo.NewAppMode;
				}
			}

			// The OneCconfig values from the command line are stored in the settings, where
			// CreateParams and CheckAppsUpdate read OneCconfigId later.
			if (!string.IsNullOrEmpty(App.StartupInfo.OneCconfigId))
			{
				settings.SetValue("OneCconfigId", App.StartupInfo.OneCconfigId);
				settings.SetValue("OneCconfigName", App.StartupInfo.OneCconfigName);
				settings.SetValue("OneCconfigVersion", App.StartupInfo.OneCconfigVersion);
			}

			// Local server mode falls back to NoServer when the server service is not installed on
			// this machine.
			if (settings.LocalServerMode && !IsLocalMSServerInstalled())
				settings.Mode = AppInstanceMode.NoServer;
			
			win.AllowEditFolder();
			win.DataContext = tempApp;
			win.Settings = settings;

			// When a TSD connection type is given, the dialog appears only for WireRemote, with
			// mode selection locked to RemoteServer. Wire and the two NoWire types set the mode
			// silently, and an unknown type keeps the current mode with no dialog. Without a
			// connection type the dialog is always shown. In both cases, cancelling the dialog
			// ends the method before anything is installed.
			if (!string.IsNullOrEmpty(App.StartupInfo.TsdConnectionType))
			{
				settings.SetValue("TsdConnectionType", App.StartupInfo.TsdConnectionType);

				switch (App.StartupInfo.TsdConnectionType)
				{
					case "Wire":
						settings.Mode = AppInstanceMode.NoServer;
						break;

					case "WireRemote":
						settings.Mode = AppInstanceMode.RemoteServer;
						win.ModeSelectionAvaible = false;
						if (win.ShowDialog() != true)
							return;
						break;
					
					case "NoWireOffline":
						settings.Mode = AppInstanceMode.ConnectionSettings;
						break;
					
					case "NoWireOnline":
						settings.Mode = AppInstanceMode.ConnectionSettings;
						break;
						
					default:
						break;
				}
			}
			else
			{
				if (win.ShowDialog() != true)
					return;
			}

			// The progress form runs on its own thread. The finally block closes it on every path,
			// including exceptions thrown during the install.
			ProgressForm.OpenInThread(true);
			try
			{
				TemplateInstallCallbacks callbacks;
				// Requirements are processed before the instance is added and its settings are
				// saved. OnAfterInstall runs last, and only when the template supplied callbacks.
				if (adtrNew.InstallByTemplate(tempApp, settings, ProgressForm.InstallationProcessCallBack, out callbacks))
				{
					this.ProcessRequirements(tempApp);
					manager.AddInstance(tempApp);
					tempApp.SaveSettings(settings);
					
					if (callbacks != null)
						callbacks.OnAfterInstall(tempApp, settings, false);
				}
				else
				{
					ProgressForm.CloseInThread();
					MessageBox.Show("Установка отменена правилами шаблона.\r\nПодробнее см. в логе", "Установка базы MobileSMARTS", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
			}
			finally
			{
				ProgressForm.CloseInThread();
			}
		}

		private AppDescriptionTemplateReference GetSameInstalledTemplate(AppDescriptionTemplateReference adtrNew)
		{
			return GetSameInstalledTemplate(adtrNew.AppDescription.AppId, adtrNew.AppDescription.AppVersion, adtrNew.AppDescription.AppName);
		}

		/// <summary>
		/// Matches on AppId and exact Version first. An empty appName accepts any name; otherwise
		/// the name must match as well. Returns the first match in the manager's list order, or
		/// null.
		/// </summary>
		private AppDescriptionTemplateReference GetSameInstalledTemplate(string appId, Version appVersion, string appName="")
		{
			foreach (var template in this.manager.GetAppTemplateList())
			{
				if (appId != template.AppDescription.AppId ||
				    appVersion != template.AppDescription.AppVersion)
					continue;
				
				if(string.IsNullOrEmpty(appName) ||
				   appName == template.AppDescription.AppName)
					return template;
			}

			return null;
		}
		
		private string CopyTemplate(string templatePath, Version version)
		{
			var templatesPath = this.manager.GetTemplatesPath();
			var filename = string.Format("{0}_{1}.mstmpl", Path.GetFileNameWithoutExtension(templatePath), version.ToString());
			var tmpPath = Path.Combine(templatesPath, filename);
			File.Copy(templatePath, tmpPath, true);
			return tmpPath;
		}
		
		/// <summary>
		/// Registers a folder that already holds a database. It throws when the folder is already
		/// attached (the path comparison ignores case), when its description cannot be loaded, or
		/// when template rules reject it. The constructor catches these exceptions and shows their
		/// message.
		/// </summary>
		private void AttachExistingFolder()
		{
			AppDescription appDescr = null;
			
			if (App.StartupInfo.StartupType != App.ManagerStartupType.AttachExistingFolder)
				return;
			
			var folder = App.StartupInfo.ExistingFolder;
			// Quotes left over from the command line are stripped before the folder is compared or
			// loaded.
			folder = folder.Replace("\"", "");
			
			// нужен прямой вызов метода получения в обход кэша. После обновления кэш не сбрасывается
			AppsManager m = new AppsManager();

			var defInst = m.GetAppInstances(true).Where(q => q.Folder.ToLower() == folder.ToLower()).FirstOrDefault();
			if (defInst != null)
				throw new Exception(string.Format("Фолдер {0} уже подключен к базе {1}", folder, defInst.Name));

			try
			{
				appDescr = AppDescription.LoadFromFolder(folder);
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Ошибка подключения существующей базы: не могу загрузить описание из {0}", folder), ex);
			}

			AppInstance.CheckRequirements(appDescr);

			var tempApp = new AppInstance();
			//MS-65309 Исправление бага с неправильным идентификатором так как приложения при установке создают новый tempApp и  неправильный Id
			tempApp.Id = Guid.NewGuid().ToString();
			if (appDescr != null)
			{
				tempApp.AppId = appDescr.AppId;
				// The name defaults to a unique name derived from the app name. The folder's own
				// name replaces it when no instance uses that name yet; for example, a folder
				// ending in Store1 is named Store1 unless an instance called Store1 already
				// exists.
				tempApp.Name = m.GenerateUniqueAppInstanceName(appDescr.AppName);
			}
			
			tempApp.Folder = folder;

			var dirName = new DirectoryInfo(folder).Name;
			if (!string.IsNullOrEmpty(dirName) && m.GetAppInstances(true).FindByName(dirName).Count == 0)
				tempApp.Name = dirName;
			
			string errorMessage = "";
			// A null result ends the attach with no message; errorMessage is not shown here.
			var settings = AddNewWindow.LoadSettingsOrCreateNew(true, folder, false, null, false, appDescr, out errorMessage);
			if (settings == null)
			{
				return;
			}
			
			if (settings.ServerSettings != null)
			{
				settings.ServerSettings.ValidateServersPorts();
			}
			
			// The callback runs when template rules reject the instance. Throwing from it aborts
			// the attach before any settings are saved.
			AddNewWindow.CheckTemplateRules(tempApp, settings, appDescr, m.GetAppTemplateList(), () =>
			{
				throw new Exception("Добавление отменено правилами шаблона.\r\nПодробнее см. в логе");
			});

			try
			{
				tempApp.SaveSettings(settings);
			}
			catch (Exception ex)
			{
				Log.Write("Ошибка при сохранении настроек!", ex);
				throw;
			}

			// Requirements run only for a connection-settings instance that has server settings
			// and either runs a local server or has the print service enabled. Add_Click uses the
			// same condition.
			if (settings.Mode == AppInstanceMode.ConnectionSettings &&
			    settings.HasServerSettings &&
			    (settings.LocalServerMode || settings.ServerSettings.PrintService.Enabled))
				 ProcessRequirements(tempApp);			

			manager.AddInstance(tempApp);
		}
		
		/// <summary>
		/// Installs a template passed on the command line. An installed template with the same id,
		/// version and name is reused; otherwise the file is first copied into the templates
		/// folder. Every local instance of the same app with an older version is offered an update.
		/// A new database is created only when no update was accepted, after confirmation unless
		/// the install is silent.
		/// </summary>
		private void AddTemplateFromCommandLine()
		{
			if (App.StartupInfo.StartupType != App.ManagerStartupType.NewAppByTemplate)
				return;
			
			var t = new AppDescriptionTemplateReference(App.StartupInfo.TemplatePath);
			var sameTemplate = GetSameInstalledTemplate(t);
			if (sameTemplate == null)
				t = new AppDescriptionTemplateReference(this.CopyTemplate(App.StartupInfo.TemplatePath, t.AppDescription.AppVersion));
			
			var appId = t.AppDescription.AppId;
			
			var sameInstances = manager.GetAppInstances(new[] { appId });
			var sameInst = 0;
			
			if (sameInstances.Count > 0)
			{
				foreach (var inst in sameInstances)
				{
					// Remote connections are skipped because their database lives on another
					// machine.
					if (inst.CacheSettings.RemoteServerMode)
						continue;
					
					var instanceAppVers = inst.GetAppDescription().AppVersion;
					var templateVers = t.AppDescription.AppVersion;
					// Because of short-circuit evaluation, the question is asked only when the
					// instance is older than the template.
					if (instanceAppVers < templateVers &&
					    MessageBox.Show(string.Format("Найдена база '{0}, версия {1}'! Обновить её до версии '{2}'?",
						                              inst.Name,
						                              instanceAppVers,
						                              templateVers),
						                "",
						                MessageBoxButton.YesNo,
						                MessageBoxImage.Information) == MessageBoxResult.Yes
					   )
					{
						this.UpdateDBByTemplate(t, inst);
						sameInst++;
					}
				}
			}
			
			if (sameInst == 0)
			{
				if (sameTemplate != null)
				{
					if (!App.StartupInfo.IsSilentInstallTemplate)
					{
						if (MessageBox.Show(string.Format("'{0}, версия {1}' уже был установлен ранее! Создать новую базу на основании шаблона?",
						                                  t.AppDescription.AppName,
						                                  t.AppDescription.AppVersion),
						                    "",
						                    MessageBoxButton.YesNo,
						                    MessageBoxImage.Information) != MessageBoxResult.Yes)
							return;
					}
					// The already installed template is used instead of the file just loaded, so
					// no second copy is made.
					t = sameTemplate;
				}
				else
				{
					if (!App.StartupInfo.IsSilentInstallTemplate)
					{
						if (MessageBox.Show(string.Format("'{0}, версия {1}' установлен! Создать новую базу?",
						                                  t.AppDescription.AppName,
						                                  t.AppDescription.AppVersion),
						                    "",
						                    MessageBoxButton.YesNo,
						                    MessageBoxImage.Information) != MessageBoxResult.Yes)
							return;
					}
				}
				
				this.CreateNewDatabaseByTemplate(t);
			}			
		}

		/// <summary>
		/// Called without arguments from the constructor, it acts only when the startup type asks
		/// for it, and it takes the template path and instance id from the command line. Called
		/// with arguments from AddTemplateFromCommandLine, it skips those lookups. Errors about a
		/// missing or unknown id are shown only when the install is not silent, but the result box
		/// is always shown.
		/// </summary>
		private void UpdateDBByTemplate(AppDescriptionTemplateReference adtr = null, AppInstance instance = null)
		{
			if ((adtr == null) && (App.StartupInfo.StartupType != App.ManagerStartupType.UpdateDBByTemplate))
				return;
			if (adtr == null)
				adtr = new AppDescriptionTemplateReference(App.StartupInfo.TemplatePath);
			
			if (instance == null)
			{
				if (string.IsNullOrEmpty(App.StartupInfo.InstanceId))
				{
					if (!App.StartupInfo.IsSilentInstallTemplate)
						MessageBox.Show("Идентификатор базы для обновления не передан в коммандную строку!", "Обновление базы Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				instance = this.manager.GetAppInstances(true).Where(i => i.Id == App.StartupInfo.InstanceId).FirstOrDefault();
				if (instance == null)
				{
					if (!App.StartupInfo.IsSilentInstallTemplate)
						MessageBox.Show(string.Format("База с идентификатором '{0}' не найдена для обновления!", App.StartupInfo.InstanceId), "Обновление базы Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
			}
			
			string resultMessage = "";
			// The wait cursor is reset in finally even if UpdateByTemplate throws. The exception
			// then propagates to whichever caller started the update.
			Mouse.OverrideCursor = Cursors.Wait;
			bool success;
			try
			{
				success = adtr.UpdateByTemplate(instance, true, false, null, out resultMessage);
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
			
			if (success)
				MessageBox.Show(string.Format("База данных Mobile SMARTS обновлена!\r\n{0}", resultMessage), "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Information);
			else
				MessageBox.Show(string.Format("База данных Mobile SMARTS НЕ обновлена!\r\n{0}", resultMessage), "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void ItemContainerGenerator_ItemsChanged(object sender, ItemsChangedEventArgs e)
		{
			// Nothing to restore when no instance has been selected yet.
			if (this.selectedInstance == null)
				return;
			TreeViewItem item = FindItem(appsView, selectedInstance);
			if (item != null)
			{
				// The selected state is set only when it is off, which avoids raising a redundant
				// selection change.
				if (!(bool) item.GetValue(TreeViewItem.IsSelectedProperty))
				{
					item.SetValue(TreeViewItem.IsSelectedProperty, true);
				}
			}
		}
		
		/// <summary>
		/// The first read builds the tree. After a handler clears treeContent and raises this
		/// property, the binding's next read rebuilds it.
		/// </summary>
		public ObservableCollection<InstanceGroup> TreeContent
		{
			get
			{
				if (treeContent == null)
					FillTree();
				return treeContent;
			}
		}

		public bool IsSelected
		{
			get
			{
				return SelectedInstance != null;
			}
		}
		
		public bool IsSelectedServer
		{
			get
			{
				return SelectedInstance != null && (SelectedInstance.IsServer || SelectedInstance.IsRemoteServer);
			}
		}

		/// <summary>
		/// Stores the value, selects the matching TreeViewItem if its container has been generated,
		/// and re-raises every property derived from the selection, since none of those properties
		/// raise notifications themselves.
		/// </summary>
		public InstanceDisplay SelectedInstance
		{
			get {
				return selectedInstance;
			}
			set
			{
				selectedInstance = value;
				if (value != null)
				{
					TreeViewItem item = FindItem(appsView, value);
					if (item != null)
					{
						if (!(bool) item.GetValue(TreeViewItem.IsSelectedProperty))
						{
							item.SetValue(TreeViewItem.IsSelectedProperty, true);
						}
					}
				}
				OnPropertyChanged("IsSelected");
				OnPropertyChanged("IsSelectedServer");
				OnPropertyChanged("SelectedInstance");
				OnPropertyChanged("QRConnectionString");
				OnPropertyChanged("AppInstanceSelected");
				OnPropertyChanged("AnyInstanceSelected");
				OnPropertyChanged("IsControlPanelAvaible");
			}
		}
		
		public string QRConnectionString
		{ get 
			{ 
				if (SelectedInstance == null || SelectedInstance.Instance == null)
					return ""; 
				string connectionString = SelectedInstance.Instance.ConnectionString;
				string qrString = connectionString;
			
				try
				{
					if(!connectionString.StartsWith("zhttp") && !connectionString.StartsWith("http"))
					{
						connectionString = "http://" + connectionString;
					}
				
					Uri u = new Uri(connectionString);
				
					string listIP = string.Join(",", MainServerSettings.HostIpByName(u.Host, 10).ToArray());
				
					// если инстанса несколько в строке могут быт несколько ИП
					if (!string.IsNullOrEmpty(listIP))
					{
						qrString += "?altip="+listIP;
					}
				
				}
				catch (Exception)
				{ }
					
				return qrString;
			} 
		}
		
		/// <summary>
		/// Finds the display entry by instance Id across all groups. It sets null when the tree is
		/// not built or nothing matches. Matching by Id rather than by reference lets it re-select
		/// after a rebuild has created new InstanceDisplay objects.
		/// </summary>
		private void SelectInstance(AppInstance inst)
		{
			if (treeContent == null)
			{
				SelectedInstance = null;
				return;
			}

			foreach (var group in treeContent)
			{
				foreach (var instD in group.AppInstances)
				{
					if (instD.Instance.Id == inst.Id)
					{
						SelectedInstance = instD;
						return;
					}
				}
			}
			SelectedInstance = null;			
		}

		
		/// <summary>
		/// Depth-first search through generated item containers. Only containers that have already
		/// been realized are searched, so the method returns null when the branch holding the item
		/// has none yet.
		/// </summary>
		TreeViewItem FindItem(ItemsControl root, object val)
		{
			var cont = root.ItemContainerGenerator.ContainerFromItem(val);
			if (cont != null)
				return cont as TreeViewItem;
			for (int i = 0; i < root.Items.Count; i++)
			{
				var item = root.ItemContainerGenerator.ContainerFromItem(root.Items[i]) as ItemsControl;
				if (item != null)
				{
					var res = FindItem(item, val);
					if (res != null)
						return res;
				}
			}
			return null;
		}
		
		
		private delegate bool SelectCustomInstance(AppInstance inst, AppInstanceSettings instSettings);
		
		/// <summary>
		/// Returns a new InstanceDisplay for each instance the rule accepts. An instance whose
		/// settings fail to load is added to errorInstances only once, matched by reference,
		/// because FillTree calls this method three times with the same list.
		/// </summary>
		private List<InstanceDisplay> GetCustomInstances(AppInstanceCollection instances, SelectCustomInstance selectRule, List<InstanceDisplay> errorInstances)
		{
			List<InstanceDisplay> result = new List<InstanceDisplay>();
			
			foreach (AppInstance inst in instances)
			{
				try
				{
					var instSettings = inst.GetSettings();
					
					if (!selectRule(inst, instSettings))
						continue;

					result.Add(new InstanceDisplay(inst, null));
				}
				catch (Exception ex)
				{
					if (errorInstances.Find(err => err.Instance == inst) == null)
						errorInstances.Add(new InstanceDisplay(inst, ex.Message));
					Log.Write(string.Format("Ошибка загрузки настроек базы данных '{0}'.", inst.Name), ex);
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Groups the instances by mode in a fixed order: no server, local server, remote
		/// connection, then those that failed to load. Empty groups are left out. An instance
		/// accepted by more than one rule appears in each of those groups. refresh is passed to
		/// GetAppInstances to bypass its cache.
		/// </summary>
		private void FillTree(bool refresh=false)
		{
			treeContent = new ObservableCollection<InstanceGroup>();
			
			var instances = this.manager.GetAppInstances(refresh);
			List<InstanceDisplay> errorInstances = new List<InstanceDisplay>();

			var instList = GetCustomInstances(instances, (inst, instSettings) => !instSettings.ServerMode, errorInstances);
			if (instList.Count > 0)
				treeContent.Add(new InstanceGroup { Name = "Без сервера", AppInstances = instList });

			instList = GetCustomInstances(instances, (inst, instSettings) => instSettings.LocalServerMode, errorInstances);
			if (instList.Count > 0)
				treeContent.Add(new InstanceGroup { Name = "Локальный сервер", AppInstances = instList });

			instList = GetCustomInstances(instances, (inst, instSettings) => instSettings.RemoteServerMode, errorInstances);
			if (instList.Count > 0)
				treeContent.Add(new InstanceGroup { Name = "Удаленное подключение", AppInstances = instList });

			if (errorInstances.Count > 0)
				treeContent.Add(new InstanceGroup { Name = "Загруженные с ошибками", AppInstances = errorInstances });
		}

		public bool AppInstanceSelected
		{
			get
			{
				return (SelectedInstance != null && !SelectedInstance.IsError);
			}
		}

		public bool AnyInstanceSelected
		{
			get
			{
				return (SelectedInstance != null);
			}
		}

		/// <summary>
		/// After removal, clearing treeContent and raising TreeContent makes the binding call the
		/// getter, which rebuilds the tree. The selection itself is not cleared here.
		/// </summary>
		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (SelectedInstance == null)
					return;
				if (MessageBox.Show(string.Format("Отключить базу данных '{0}'?", SelectedInstance.Instance.Name),
				                    "Удаление базы данных",
									MessageBoxButton.YesNo, 
									MessageBoxImage.Question) == MessageBoxResult.Yes)
				{
					manager.RemoveInstance(SelectedInstance.Instance);
					treeContent = null;
					OnPropertyChanged("TreeContent");
				}
			}
			catch (Exception ex) {
				ConfigFormUtils.ProcessFormException("Ошибка отключения базы данных.", ex);
			}
		}

		/// <summary>
		/// What opens depends on the app description. With no main module, a desktop utility is
		/// tried, and the method ends if it ran. A main module that is a directory is opened as is.
		/// A main module file is started with "/id &lt;instance id&gt;", and the window then
		/// closes. In every other case, including an unreadable description, the open popup menu is
		/// shown instead.
		/// </summary>
		private void Open_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedInstance == null)
				return;
			if (SelectedInstance.IsError)
				return;
			
			AppDescription appDes = null;
			try
			{
				appDes = SelectedInstance.Instance.GetAppDescription();
			}
			catch
			{ }
			
			string fullPath = "";
			if (appDes != null)
			{
				if (string.IsNullOrEmpty(appDes.MainModule))
				{
					// установка на устройство.
					if (PlatformComponents.RunDesktopUtility(SelectedInstance.Instance))
						return;
				} 
				else 
				{
					fullPath = System.IO.Path.Combine(SelectedInstance.Instance.Folder, appDes.MainModule);
				}
			}
			
			try
			{
				// fullPath is empty when there is no main module. Directory.Exists then returns
				// false, and the check below falls through to the popup.
				if (System.IO.Directory.Exists(fullPath))
				{
					App.OpenPage(fullPath, "");
					return;
				}
			} catch {}
			
			if (String.IsNullOrEmpty(fullPath) || !System.IO.File.Exists(fullPath))
			{
				openPopupBox.OpenContextMenu();
				return;
			}
			
			App.OpenPage(fullPath, String.Format("/id {0}", SelectedInstance.Instance.Id));
			
			this.Close();
		}

		private void UploadBase_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (SelectedInstance == null)
					return;
				// The cursor is reset in both the catch and the finally block, so it is already
				// restored before the error box appears.
				Mouse.OverrideCursor = Cursors.Wait;

				StorageConnector storageConnector = new StorageConnector();
				storageConnector.SelectCurrentApp(SelectedInstance.Instance.Id);
				storageConnector.UploadBase();
			}
			catch (Exception ex)
			{
				Log.Write("Не удалась прямая выгрузка базы на ТСД", ex);
				Mouse.OverrideCursor = null;
				MessageBox.Show(string.Format("Не удалась выгрузка базы на устройство!\r\n{0}", ex.Message), "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
		}

		private void Instance_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			SelectedInstance = e.NewValue as InstanceDisplay;
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		/// <summary>
		/// The dialog edits a clone, so a cancelled dialog leaves the real instance untouched. On
		/// OK the settings are saved to the real instance, and its id, name and comment are copied
		/// back from the clone.
		/// </summary>
		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				AppInstance settedInstance = SelectedInstance.Instance;
				SettingsWindow win = new SettingsWindow();
				AppInstance tempApp = SelectedInstance.Instance.Clone();
				try
				{
					win.AppDescr = tempApp.GetAppDescription();
				}
				catch
				{ }
				win.DataContext = tempApp;


				if (win.ShowDialog() != true)
					return;
				AppInstanceSettings resultSettings = win.Settings;

				var oldSettings = SelectedInstance.Instance.CacheSettings;
				bool needRequirements = false;
				// A change in the print service's state or port, or in the data service's HTTPS
				// flag or port, requires the requirements utility to run again. Null-conditional
				// access lets a missing ServerSettings on either side compare as null, so adding
				// or removing server settings counts as a change.
				if (oldSettings.ServerSettings?.PrintService.Enabled != resultSettings.ServerSettings?.PrintService.Enabled ||
				    oldSettings.ServerSettings?.PrintService.Port != resultSettings.ServerSettings?.PrintService.Port ||
				    oldSettings.ServerSettings?.DataService.UseHttps != resultSettings.ServerSettings?.DataService.UseHttps ||
				    oldSettings.ServerSettings?.DataService.Port != resultSettings.ServerSettings?.DataService.Port)
				{
					needRequirements = true;
				}

				if (resultSettings != null)
				{
					SelectedInstance.Instance.SaveSettings(resultSettings);
				}
				
				SelectedInstance.Instance.Id = tempApp.Id;
				SelectedInstance.Instance.Name = tempApp.Name;
				SelectedInstance.Instance.Comment = tempApp.Comment;
				
				if (needRequirements)
				{
					// tempApp carries the edited id and name, so the utility receives the new
					// data.
					this.ProcessRequirements(tempApp);
				}

				// Saves the instance list, rebuilds the tree at once, then re-selects by the
				// original reference, whose Id now holds the edited value.
				manager.SaveAppInstances();
				this.treeContent = null;
				FillTree();
				OnPropertyChanged("TreeContent");
				SelectInstance(settedInstance);
			}
			catch (UnauthorizedAccessException uae)
			{
				Log.Write("UnauthorizedAccessException", uae);
				this.OnAuthErrorAskRequirements();
			}
			catch (Exception ex)
			{
				Log.Write("Edit_Click", ex);
				MessageBox.Show("Ошибка редактирования настроек.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// The window is disabled for the whole flow and re-enabled in finally. Settings are saved
		/// before the instance is added, and each kind of save failure returns without adding it.
		/// An access error offers the requirements utility, while a proxy cache error is only
		/// logged.
		/// </summary>
		private void Add_Click(object sender, RoutedEventArgs e)
		{
			IsEnabled = false;
			try
			{
				AddNewWindow win = new AddNewWindow();
				win.ShowDialog();

				var resInstance = win.ResultAppInstance;
				var resultSettings = win.ResultSettings;

				if (resInstance == null || resultSettings == null)
					return;

				try
				{
					resInstance.SaveSettings(resultSettings);
				}
				catch (UnauthorizedAccessException ex)
				{
					Log.Write("Ошибка при сохранении настроек!", ex);
					this.OnAuthErrorAskRequirements();
					return;
				}
				catch (SaveSettingsProxyCacheException ex)
				{
					Log.Write("Ошибка при сохранении настроек!", ex);
					return;
				}
				catch (Exception)
				{
					MessageBox.Show("Ошибка при сохранении настроек!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}

				// For a remote connection, the description is fetched from the server only when
				// the local copy cannot be read.
				if (resultSettings.RemoteServerMode)
				{
					try
					{
						resInstance.GetAppDescription();
					}
					catch
					{
						AppDescription.SaveFromServer(resInstance.Folder, resultSettings.MSServerAddress, resultSettings.ServerAppInstanceId);
					}
				}
				
				if (resultSettings.Mode == AppInstanceMode.ConnectionSettings &&
				    resultSettings.HasServerSettings &&
				    (resultSettings.LocalServerMode || resultSettings.ServerSettings.PrintService.Enabled))
					 ProcessRequirements(resInstance);
				
				manager.AddInstance(resInstance);

				// Tic is an after-install hook supplied by the add dialog. It runs only after the
				// instance has been added to the manager.
				if (win.Tic != null)
				{
					win.Tic.OnAfterInstall(resInstance, resultSettings, false);
				}
				
				treeContent = null;
				FillTree();
				OnPropertyChanged("TreeContent");
				SelectInstance(resInstance);
			}
			catch (UnauthorizedAccessException uae)
			{
				Log.Write("UnauthorizedAccessException", uae);
				this.OnAuthErrorAskRequirements();

			}
			catch (Exception ex)
			{
				Log.Write("Edit_Click", ex);
				MessageBox.Show("Ошибка добавления базы.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				IsEnabled = true;
			}
		}

		/// <summary>
		/// Offers the requirements utility when settings could not be written. The "try again"
		/// message appears after the utility has exited or the wait has timed out, whatever the
		/// utility's result.
		/// </summary>
		private void OnAuthErrorAskRequirements()
		{
			if (MessageBox.Show("Ошибка записи настроек. Недостаточно прав.\r\nЗапустить утилиту получения прав?",
			                    "Нет доступа",
			                    MessageBoxButton.YesNo,
			                    MessageBoxImage.Error) != MessageBoxResult.Yes)
				return;
			ProcessBaseFolderRequirements();
			MessageBox.Show("Работа утилиты завершена. Повторите попытку.\r\nЕсли операция снова завершается с ошибкой, возможно, требуется ручное редактирование прав.");
		}

		private void ProcessBaseFolderRequirements()
		{
			RunRequirementsApp("/s /validate_common_folders");
		}

		/// <summary>
		/// Serializes the instance to tempApp.xml in the platform infrastructure folder and passes
		/// that path to the utility together with createCert=1. Any failure is swallowed, so
		/// callers continue as if it had succeeded.
		/// </summary>
		private void ProcessRequirements(AppInstance resInstance)
		{
			try
			{
				string platformInfrastructureDir = FolderInfo.GetPlatformInfrastructureDir();
				string fileName = Path.Combine(platformInfrastructureDir, "tempApp.xml");
				string appSettings = AppsManager.SaveObjectToString(resInstance);
				File.WriteAllText(fileName, appSettings);
				string parameters = "/temp path=\"" + fileName + "\" createCert=1";
				
				this.RunRequirementsApp(parameters);
			}
			catch
			{ }
		}

		/// <summary>
		/// Starts the utility from this assembly's folder and blocks the calling thread for up to
		/// REQUIRMENTS_WAIT_TIMEOUT. A missing executable or a failure to start is ignored.
		/// </summary>
		private void RunRequirementsApp(string parameters)
		{
			try
			{
				string s = System.IO.Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
				                                  "Alnotor.Requirements.exe");
				var p = Process.Start(s, parameters);
				p.WaitForExit(REQUIRMENTS_WAIT_TIMEOUT);
			}
			catch
			{ }
		}
		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		public bool IsServerInstalled
		{
			get
			{
				return PlatformComponents.IsServerInstalled;
			}
		}

		private void ServerAdmin_Click(object sender, RoutedEventArgs e)
		{
			var platformServerAdminExe = FolderInfo.GetPlatformServerAdminExe();
			if (!File.Exists(platformServerAdminExe))
				return;
			App.OpenPage(platformServerAdminExe, "");
		}

		
		/// <summary>
		/// Enabled only for an instance that loaded without errors and has a control panel path
		/// set.
		/// </summary>
		public bool IsControlPanelAvaible
		{
			get
			{
				if (SelectedInstance == null || SelectedInstance.IsError)
					return false;

				if(!string.IsNullOrEmpty(SelectedInstance.Instance.Folders.FavoriteControlPanelExePath))
				{
					return true;
				}
				
				return false;
			}
		}
		
		private void ControlPanel_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedInstance == null || SelectedInstance.IsError)
				return;
			string controlPanelExePath = SelectedInstance.Instance.Folders.FavoriteControlPanelExePath;
			if (!string.IsNullOrEmpty(controlPanelExePath))
			{
				App.OpenPage(controlPanelExePath, String.Format("/id {0}", SelectedInstance.Instance.Id));
			}			
		}

		
		private void OpenInstall_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedInstance == null || SelectedInstance.IsError)
				return;
			
			string installExePath = SelectedInstance.Instance.Folders.FavoriteClientInstallExePath;
			if (string.IsNullOrEmpty(installExePath))
			{
				MessageBox.Show("Программа установки клиента на ТСД не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			App.OpenPage(installExePath, String.Format("/id {0}", SelectedInstance.Instance.Id));
		}

		private void OpenWinclient_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedInstance == null || SelectedInstance.IsError)
				return;
			// A false result from the launcher is treated as the client not being installed.
			if (!PlatformComponents.RunWinClient(SelectedInstance.Instance))
			{
				MessageBox.Show("Клиент Mobile SMARTS для ПК не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
	
		private void UpdateDB_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedInstance == null || SelectedInstance.IsError)
				return;
			
			// Updates are refused for remote connections, because the database lives on another
			// machine.
			if (SelectedInstance.Instance.CacheSettings.RemoteServerMode)
			{
				MessageBox.Show("Для удаленного подключения к базе обновление недоступно! Проведите процедуру обновления непосредственно на ПК, где база реально расположена!", "Обновление невозможно", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			
			// предупреждение если в праздники или выходные
			if (!CanUpdate())
			{
				// On days CanUpdate flags as risky, the update proceeds only if the warning is
				// confirmed with OK.
				if (MessageBox.Show(GetWarningUpdate(), "Предупреждение", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
					return;
			}
		
			this.UpdateDB(SelectedInstance);
		}
		
		/// <summary>
		/// When adtr is given, it is preselected in the dialog. GetSettings is called again after
		/// the modal dialog closes, because the update may have changed the instance.
		/// </summary>
		private void UpdateDB(InstanceDisplay instance, AppDescriptionTemplateReference adtr = null)
		{
			if (instance == null || instance.IsError)
				return;
			UpdateDBWindow win = new UpdateDBWindow();
			win.DataContext = instance.Instance;
			if (adtr != null)
				win.SetActiveUpdate(adtr);
			win.ShowDialog();
			instance.Instance.GetSettings();
		}
		
		
		private void OpenLicManager_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedInstance == null || SelectedInstance.IsError)
				return;
			if (!PlatformComponents.RunLicenseManager(SelectedInstance.Instance))
			{
				MessageBox.Show("Менеджер лицензий не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		private void OpenFolder_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedInstance == null || String.IsNullOrEmpty(SelectedInstance.Instance.Folder))
				return;

			App.OpenPage(SelectedInstance.Instance.Folder, "");
		}

		private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
		{
			App.OpenPage(FolderInfo.GetPlatformLogsDir(), "");
		}
		
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			BeginCheckUpdates();
		}

		/// <summary>
		/// True when the runtime's major version is 3 or lower.
		/// </summary>
		private static bool Is3Framework()
		{
			return System.Environment.Version.Major <= 3;
		}
		
		/// <summary>
		/// Cached result of the registry lookup, shared by all windows. Null means not read yet.
		/// </summary>
		private static bool? is46available;
		
		/// <summary>
		/// Reads Release under the NDP v4 Full key once and caches the result. A missing key or
		/// value counts as false; otherwise Release must be at least 394254.
		/// </summary>
		private static bool Is461PlusAvaliableFromRegistry()
		{
			if (is46available.HasValue == false)
			{
				using (var ndpKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
				{
					if (ndpKey == null || ndpKey.GetValue("Release") == null)
					{
						is46available = false;
					}
					else
					{
						is46available = (int) ndpKey.GetValue("Release") >= 394254;
					}
				}
			}
			return is46available.Value;
		}

		/// <summary>
		/// Calendar cache for hollyDays; built on first use.
		/// </summary>
		private HollyDays hd;
		
		/// <summary>
		/// Loads the embedded calendar for the current year, named after this class's namespace
		/// plus ".calendarYYYY.xml", and decodes it as UTF-8. Returns null when the resource is
		/// missing or reading fails.
		/// </summary>
		private string GetHolyDayResource()
		{
			try
			{
				var curAssembly = Assembly.GetExecutingAssembly();
				var st = DateTime.Today;
				int year = st.Year;
				
				// AppManager.calendarXXXX.xml
				string resourceName = this.GetType().Namespace + String.Format(".calendar{0}.xml", year);
				Stream sr = curAssembly.GetManifestResourceStream(resourceName);
				if (sr == null)
				{
					Log.Write($"GetHolyDayResource, не найден ресурс '{resourceName}'");
					return null;
				}

				sr.Position = 0;
				byte[] encodedText = new byte[sr.Length];
				sr.Read(encodedText, 0, encodedText.Length);
				sr.Close();
        		return System.Text.Encoding.UTF8.GetString(encodedText);	
			}
			catch (Exception ex)
			{
				Log.Write("GetHolyDayResource", ex);
			}
			return null;
		}

		/// <summary>
		/// Built once per window. When no resource is found, HollyDays receives null, and the
		/// lookup is not retried.
		/// </summary>
		private HollyDays hollyDays
		{
			get
			{
				if (hd == null)
				{
					string h = GetHolyDayResource();
					hd = new HollyDays(h);
				}
				
				return hd;
			}
		}
		
		/// <summary>
		/// Returns false in December from the 20th on, or when the calendar reports today or
		/// tomorrow as a weekend day, or the day after tomorrow as a holiday. An exception, for
		/// example from the calendar, results in true, so updates are not blocked.
		/// </summary>
		private bool CanUpdate()
		{
			try
			{
				var st = DateTime.Today;
				// не в предновогодние дни
				if ((st.Month == 12) && (st.Day >= 20))
					return false;
				
				var hd = this.hollyDays;
				if (hd.IsWeekEnd(st) || hd.IsWeekEnd(st.AddDays(1)) || hd.IsHollyDay(st.AddDays(2)))
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				Log.Write("CanUpdate", ex);
			}
			return true;
		}
		
		/// <summary>
		/// Picks the message in priority order: year end, a holiday tomorrow or the day after, a
		/// weekend tomorrow, and otherwise the generic weekend text. A weekend today is not tested
		/// on its own and falls through to the last text.
		/// </summary>
		private string GetWarningUpdate(DateTime toDay)
		{
			if ((toDay.Month == 12) && (toDay.Day >= 20))
				return "Скоро новый год!\r\n" +
				       "Техническая поддержка Selrolin не работает в новогодние праздники.\r\n" +
				       "Вполне вероятно, что и ваши собственные специалисты тоже.\r\n" +
				       "Вы точно хотите обновиться перед новогодними праздниками (со всеми вытекающими)?";
			
			var hd = this.hollyDays;
			if (hd.IsHollyDay(toDay.AddDays(1)) || hd.IsHollyDay(toDay.AddDays(2)))
			{
				return "Впереди праздники!\r\n" +
				       "Почти наверняка техническая поддержка Selrolin не будет работать в праздники.\r\n" +
				       "Вполне вероятно, что и ваши собственные специалисты тоже.\r\n" +
				       "Вы точно хотите обновиться перед праздниками (со всеми вытекающими)?";
			}
			
			if (hd.IsWeekEnd(toDay.AddDays(1)))
			{
				return "Впереди выходные!\r\n" +
				       "Техническая поддержка Selrolin не работает по выходным.\r\n" +
				       "Вполне вероятно, что и ваши собственные специалисты тоже.\r\n" +
				       "Вы точно хотите обновиться перед выходными (со всеми вытекающими)?";
			}
			
			return "Техническая поддержка Selrolin не работает по выходным.\r\n" +
			       "Вполне вероятно, что и ваши собственные специалисты тоже.\r\n" +
			       "Вы точно хотите обновиться в выходные (со всеми вытекающими)?";
		}
		
		private string GetWarningUpdate()
		{
			var st = DateTime.Today;
			return GetWarningUpdate(st);
		}

		
		/// <summary>
		/// Ensures at most one checker thread is started per window.
		/// </summary>
		Thread checkUpdateThread = null;

		/// <summary>
		/// Checking is skipped entirely on days CanUpdate flags as risky, and when
		/// HideAllUpdateInformation is above 0 in the per-user key.
		/// </summary>
		private void BeginCheckUpdates()
		{
			if (!this.CanUpdate())
				return;
			
			var keyGlobal = Registry.CurrentUser.OpenSubKey(@"Software\Alnotor Soft\Mobile SMARTS\");
			if (keyGlobal != null)
			{
				int hideGlobal = (int)keyGlobal.GetValue("HideAllUpdateInformation", 0);
				keyGlobal.Close();
				if (hideGlobal > 0)
					return;
			}
			
			
			if (checkUpdateThread == null)
			{
				// After a 3 s delay, the thread computes support expiry once. Then, every 120 s,
				// it checks for a platform update (until one has been shown) and for per-instance
				// updates. If a platform update exists but is neither ShowForAll nor allowed by
				// valid support, the loop breaks and the thread ends, which also stops the
				// instance checks. Exceptions within one pass are logged and the loop continues.
				checkUpdateThread = new Thread(() =>
				                               {
				                               	Thread.Sleep(3000);
				                               	var e = this.CheckSupportDate(DateTime.Now);
				                               	UpdateExpired = !e;
				                               	while (true)
				                               	{
				                               		try
				                               		{
				                               			if (!NewVersionAvaible)
				                               			{
				                               				// сначала смотрим информацию по самому продукту
				                               				var v = CheckUpdate.IsPlatformUpdateAvailable();
				                               				if (v != null)
				                               				{
				                               					if (v.ShowForAll || e)
				                               					{
				                               						// проверяем только что не скрыто
				                               						string hideVer = "";
				                               						var key = Registry.CurrentUser.OpenSubKey(@"Software\Alnotor Soft\Mobile SMARTS\");
				                               						if (key != null)
				                               						{
				                               							hideVer = (string)key.GetValue("HideUpdateForVersion", "");
				                               							key.Close();
				                               						}
				                               						// A version hidden with No in CloseUpdate_Click is
				                               						// compared as text with the offered version, so only
				                               						// that exact version is suppressed.
				                               						if (hideVer != v.Version.ToString())
				                               						{
				                               							// в версии 4-го NET обновления включены в эту информацию
				                               							// и не надо проверять частностные обновления
				                               							if (Is3Framework() && Is461PlusAvaliableFromRegistry())
				                               							{
				                               								// When both framework checks pass, a second, upgrade
				                               								// description is requested. With it, both banners
				                               								// are set; without it, only the update banner is
				                               								// set.
				                               								var v4 = CheckUpdate.IsPlatformUpdateAvailable4();
				                               								if (v4 != null)
				                               								{
				                               // приходится диспатчить иначе при первом обновлении не обновляется окно до конца сессии
				                               
				                               									Application.Current.Dispatcher.Invoke(() =>
				                               									                                      {
				                               									                                      	this.NewVersionInfo = v;
				                               									                                      	this.NewVersionAvaible = true;
				                               									                                      	this.UpgradeVersionInfo = v4;
				                               									                                      	this.UpgradeVersionAvaible = true;
				                               									                                      }
				                               									                                     );
				                               								}
				                               								else
				                               								{
				                               									Application.Current.Dispatcher.Invoke(() =>
				                               									                                      {
				                               									                                      	this.NewVersionInfo = v;
				                               									                                      	this.NewVersionAvaible = true;
				                               									                                      }
				                               									                                     );
				                               								}
				                               							}
				                               							else
				                               							{
				                               								Application.Current.Dispatcher.Invoke(() =>
				                               								                                      {
				                               								                                      	this.NewVersionInfo = v;
				                               								                                      	this.NewVersionAvaible = true;
				                               								                                      }
				                               								                                     );
				                               							}
				                               						}
				                               					}
				                               					else
				                               					{
				                               						break;
				                               					}
				                               				}
				                               			}
				                               			
				                               			CheckAppsUpdate();
				                               		}
				                               		catch (Exception ex)
				                               		{
				                               			Log.Write(ex);
				                               		}
				                               		// Background thread, so sleeping here does not block
				                               		// the UI. The thread dies with the process.
				                               		Thread.Sleep(120000);
				                               	}
				                               }
				                              );
				checkUpdateThread.IsBackground = true;
				checkUpdateThread.Start();
			}
		}


		
		/// <summary>
		/// If a template with the app id and the new version is already installed, the update runs
		/// from it. Otherwise the file is downloaded. A downloaded .mstmpl is copied into the
		/// templates folder and applied through UpdateDB. Any other download is started as an
		/// installer with CreateParams arguments, and the window closes.
		/// </summary>
		private void InstallInstanceUpdate(object obj)
		{
			var inst = obj as InstanceDisplay;
			if (inst != null && inst.NewVersionInfo != null && !string.IsNullOrEmpty(inst.NewVersionInfo.FilePath))
			{
				var ad = inst.Instance.GetAppDescription();
				var tmpl = this.GetSameInstalledTemplate(ad.AppId, inst.NewVersionInfo.Version);
				if (tmpl == null)
				{
					DownloadProgressForm dform = new DownloadProgressForm();
					if (inst.NewVersionInfo != null)
						dform.ServerPath = inst.NewVersionInfo.FilePath;
					string fName = inst.NewVersionInfo.FilePath;
					// The saved name swaps .zip for .mstmpl; for example, shop_2.0.zip is saved as
					// shop_2.0.mstmpl.
					if (Path.GetExtension(inst.NewVersionInfo.FilePath) == ".zip")
						fName = fName.Replace(".zip", ".mstmpl");
					dform.DownloadedFileName = Path.GetFileName(fName);
					dform.SetHeaderText("Загрузка " + inst.Instance.GetAppDescription().AppName);

					if (dform.ShowDialog() == true)
					{
						if (Path.GetExtension(dform.DownloadPath)==".mstmpl")
						{
							AppDescriptionTemplateReference t = new AppDescriptionTemplateReference(dform.DownloadPath);
							this.CopyTemplate(dform.DownloadPath, t.AppDescription.AppVersion);
							this.UpdateDB(inst, t);
							inst.UpdateAvailable = false;
						}
						else
						{
							App.OpenPage(dform.DownloadPath, CreateParams(inst.Instance));
							this.Close();
						}
					}
				}
				else
				{
					this.UpdateDB(inst, tmpl);
					inst.UpdateAvailable = false;
				}
			}
		}
		
		/// <summary>
		/// Builds installer arguments: OneCconfigId and TsdConnectionType from the settings when
		/// they are set, then "-App N" by product, with defaults filled in for the Express
		/// editions. For example, an ExpressMini instance with neither value stored yields "
		/// -OneCconfigId 0 -TsdConnectionType NoWireOffline -App 1". An app id not listed here gets
		/// no -App argument.
		/// </summary>
		private string CreateParams(AppInstance instance)
		{
			string dParams = "";
			var settings = instance.GetSettings();
			
			var onecId = settings.GetValue("OneCconfigId") ?? "";
			
			bool isConfig = false;
			bool isTypeconnect = false;
			if (!string.IsNullOrEmpty(onecId.ToString()))
			{
				dParams += " -OneCconfigId " + onecId;
				isConfig = true;
			}

			var typeConnect = settings.GetValue("TsdConnectionType") ?? "";
			if (!string.IsNullOrEmpty(typeConnect.ToString()))
			{
				dParams += " -TsdConnectionType " + typeConnect;
				isTypeconnect = true;
			}

			if (instance.AppId == Apps.RetailMini.Id || instance.AppId == Apps.ExpressMini.Id)
			{
				if (instance.AppId == Apps.ExpressMini.Id)
				{
					dParams = CheckDefaultStringParam(dParams, isConfig, isTypeconnect);
				}
				
				dParams += " -App " + 1;
			}
			else if (instance.AppId == Apps.RetailBase.Id || instance.AppId == Apps.ExpressBase.Id)
			{
				if (instance.AppId == Apps.ExpressBase.Id)
				{
					dParams = CheckDefaultStringParam(dParams, isConfig, isTypeconnect);
				}
				
				dParams += " -App " + 2;
			}
			else if (instance.AppId == Apps.RetailFull.Id)
			{
				dParams += " -App " + 3;
			}
			else if (instance.AppId == Apps.RetailAdv.Id || instance.AppId == Apps.ExpressAdv.Id)
			{
				if (instance.AppId == Apps.ExpressAdv.Id)
				{
					dParams = CheckDefaultStringParam(dParams, isConfig, isTypeconnect);
				}
				
				dParams += " -App " + 4;
			}

			return dParams;
		}

		/// <summary>
		/// Appends a default only for a value the caller did not already add, so no argument
		/// appears twice.
		/// </summary>
		private string CheckDefaultStringParam(string line, bool isConfig, bool isTypeconnect)
		{
			string result = line;
			if (!isConfig)
			{
				result += " -OneCconfigId 0";
			}

			if (!isTypeconnect)
			{
				result += " -TsdConnectionType NoWireOffline";
			}

			return result;
		}
		
		/// <summary>
		/// Runs on the checker thread over the current tree. Entries already flagged as having an
		/// update are skipped. The update id is UpdatesPath, or AppId when UpdatesPath is empty.
		/// Errors for one entry are swallowed so the others are still checked.
		/// </summary>
		private void CheckAppsUpdate()
		{
			foreach (var distr in treeContent)
			{
				foreach (var instdisp in distr.AppInstances)
				{
					try
					{
						if (instdisp != null && instdisp.Instance!=null)
						{
							// проверку ведем только если это не было ранее проверено/установлено
							if (instdisp.UpdateAvailable)
								continue;
						
							var appdescr = instdisp.Instance.GetAppDescription();
							var appVer = appdescr.AppVersion;
							// обновление Мини баз
							var appUpdId = appdescr.UpdatesPath;
							if (string.IsNullOrEmpty(appdescr.UpdatesPath))
							{
								// обратная совместимость, иначе невозможно обновить старые базы Mini
								appUpdId = appdescr.AppId;
							}
							
							if (!string.IsNullOrEmpty(appUpdId))
							{
								object oneCconfigId = instdisp.Instance.CacheSettings.GetValue("OneCconfigId") ?? "";
								string oneCconfIdString = oneCconfigId.ToString(); 
								
								CheckUpdate.SoftwareVersionDescription upd = CheckUpdate.IsUpdateAvailableFullInfo(appUpdId, appVer, appdescr.AppName, oneCconfIdString);
								if (upd != null)
								{
									// A per-instance HideUpdateDB_<id> value hides any update
									// whose version is not above it. A value that cannot be parsed
									// hides nothing.
									var key = Registry.CurrentUser.OpenSubKey(@"Software\Alnotor Soft\Mobile SMARTS\");

									if (key != null)
									{
										// если указана специальная информация - только для отдельной базы
										string hideVer = (string)key.GetValue($"HideUpdateDB_{instdisp.Instance.Id}", "");
										key.Close();
										Version hideVersion = null;
										if (!string.IsNullOrEmpty(hideVer))
										{
											try
											{
												hideVersion = new Version(hideVer);
											}
											catch
											{ }
											
											// запись, видимо, испорчена? 
											// не выполняем никакие действия по записанным вариантам
										}
										if ((hideVersion != null) && (hideVersion >= upd.Version))
											continue;
									}
									
									// Display entries are bound to the UI, so they are changed on
									// the dispatcher thread.
									Application.Current.Dispatcher.Invoke(() =>
									                                      {
									                                      	instdisp.NewVersionInfo = upd;
									                                      	instdisp.UpdateAvailable = true;
									                                      }
									                                     );
								}
							}
						}
					}
					catch
					{ }
				}
			}
		}
		
		/// <summary>
		/// Returns false if any local instance has licensed devices whose earliest support date is
		/// set and already past. Along the way it stores that date, and the expired flag, on the
		/// matching display entry. Remote entries, unreadable descriptions and instances with no
		/// licensed devices are skipped.
		/// </summary>
		private bool CheckSupportDate(DateTime dateForCheck)
		{
			var rez = true;
			foreach (var distr in treeContent)
			{
				foreach (var instdisp in distr.AppInstances)
				{
					try
					{
						if (instdisp != null && instdisp.Instance != null)
						{
							if (instdisp.Instance.CacheSettings.RemoteServerMode)
								continue;
							
							AppDescription appdescr = null;
							try
							{
								appdescr = instdisp.Instance.GetAppDescription();
							}
							catch
							{ continue; }
								
							if (appdescr == null)
								continue;
							
							var reques = Alnotor.Licensing.LicenseManager.GetLicensedDevices(new[]
							                                               {
							                                               	instdisp.Instance.Folders.LicenseFolder,
							                                               	FolderInfo.GetPlatformLicenseDir()
							                                               },
							                                               appdescr.AppId,
							                                               Alnotor.Licensing.LicenseManager.DeviceType.AllClients
							                                              );
							if (reques.Count == 0)
								continue;

							// The minimum over all devices is used, so one expired device marks
							// the whole instance. DateTime.MinValue is treated as not expired.
							var suportUntilDate = reques.Min(d => d.SupportUntilDate);
							// ненужно показывать карточке инстанца
							instdisp.SupportUntilDate = suportUntilDate;
							if ((suportUntilDate != DateTime.MinValue) && (suportUntilDate < DateTime.Now))
							{
								rez = false;
								instdisp.SupportExpired = true;
							}
						}
					}
					catch
					{
					}
				}
			}
			return rez;
		}

		/// <summary>
		/// Refresh passes true, so instances are read again rather than served from the manager's
		/// cache.
		/// </summary>
		private void Refresh_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			this.treeContent = null;
			FillTree(true);
			OnPropertyChanged("TreeContent");
		}
		
		private void Refresh_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
			e.Handled = true;
		}
		
		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}
		
		/// <summary>
		/// Downloads the platform update and starts it. The window closes only when the download
		/// dialog returns true.
		/// </summary>
		private void Update_Click(object sender, RoutedEventArgs e)
		{
			DownloadProgressForm dform = new DownloadProgressForm();
			if (NewVersionInfo != null)
				dform.ServerPath = NewVersionInfo.FilePath;
			if (dform.ShowDialog() == true)
			{
				App.OpenPage(dform.DownloadPath, "");
				this.Close();
			}
		}
		
		private void Upgrade_Click(object sender, RoutedEventArgs e)
		{
			DownloadProgressForm dform = new DownloadProgressForm();
			if (UpgradeVersionInfo != null)
				dform.ServerPath = UpgradeVersionInfo.FilePath;
			if (dform.ShowDialog() == true)
			{
				App.OpenPage(dform.DownloadPath, "");
				this.Close();
			}
		}

		private void ShowDescription_Click(object sender, RoutedEventArgs e)
		{
			ShowDescriptionWindow window = new ShowDescriptionWindow
			{
				VersionInfo = NewVersionInfo
			};
			window.Show();
		}

		private void OpenXlsCsv_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedInstance == null || SelectedInstance.IsError)
				return;
			if (!PlatformComponents.RunXlsCsvUtility(SelectedInstance.Instance))
			{
				MessageBox.Show("Утилита Excel и CSV обмена не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}
		
		/// <summary>
		/// Encodes QRConnectionString with medium error correction, renders it to JPEG in memory,
		/// scales it to 200x200 and saves it as &lt;AppId&gt;.png in the temp folder, overwriting
		/// any earlier file. The file is then opened with its default handler.
		/// </summary>
		private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (SelectedInstance == null || SelectedInstance.Instance == null)
				return;
		
		
			var encoder = new QrEncoder(ErrorCorrectionLevel.M);
			QrCode code;
			
			encoder.TryEncode(QRConnectionString, out code); 			
			
			DrawingBrushRenderer renderer = new DrawingBrushRenderer(
				new FixedModuleSize(2, QuietZoneModules.Two), 
				Brushes.Black, 
				Brushes.White);
			
			DrawingBrush brush = renderer.DrawBrush(code.Matrix);
			
			System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle();
			r.Width = 150;
			r.Height = 150;
			r.Fill = brush;
			
			MemoryStream memoryStream = new MemoryStream();
			renderer.WriteToStream(code.Matrix, Gma.QrCodeNet.Encoding.Windows.Render.ImageFormatEnum.JPEG, memoryStream, new Point(96,96));
			
			var image = System.Drawing.Image.FromStream(memoryStream);
			System.Drawing.Bitmap Bmp = new System.Drawing.Bitmap(image, new System.Drawing.Size(200, 200));
			
			var fileName = Path.Combine(Path.GetTempPath(), SelectedInstance.Instance.AppId+".png");
			
			Bmp.Save(fileName, ImageFormat.Png);
			Bmp.Dispose();
			image.Dispose();
			memoryStream.Dispose();
			
			// отдаем как файл
			Process.Start(new ProcessStartInfo(fileName));
		}
		

		/// <summary>
		/// Yes hides all platform and product notices by writing HideAllUpdateInformation=1, which
		/// BeginCheckUpdates reads on the next start. No stores the current version in
		/// HideUpdateForVersion, so only that version is suppressed. Both hide the banners at once;
		/// Cancel, or closing the box, changes nothing.
		/// </summary>
		private void CloseUpdate_Click(object sender, RoutedEventArgs e)
		{
			var res = MessageBox.Show("Больше никогда не показывать информацию об обновлениях?\r\n\r\nДа - информация об обновлениях платформы и продуктов больше никогда не будет показана\r\nНет - будет скрыта информация только о текущем обновлении", "Обновление", MessageBoxButton.YesNoCancel);
			switch (res)
			{
				case MessageBoxResult.None:
					break;
				case MessageBoxResult.Cancel:
					break;
				case MessageBoxResult.Yes:
					this.NewVersionAvaible = false;
					this.UpgradeVersionAvaible = false;
					try
					{
						var key = Registry.CurrentUser.CreateSubKey(@"Software\Alnotor Soft\Mobile SMARTS\");

						if (key != null)
						{
							key.SetValue("HideAllUpdateInformation", 1, RegistryValueKind.DWord);
							key.Flush();
							key.Close();
						}
					}
					catch (Exception ex)
					{
						Log.Write("Не удалось отключить информацию об обновлениях", ex, Log.LogType.Warn);
					}					
					
					NewVersionInfo = null;
					break;
				case MessageBoxResult.No:
					this.NewVersionAvaible = false;
					this.UpgradeVersionAvaible = false;
					if (NewVersionInfo != null)
					{
						try
						{
							var key = Registry.CurrentUser.CreateSubKey(@"Software\Alnotor Soft\Mobile SMARTS\");

							if (key != null)
							{
								key.SetValue("HideUpdateForVersion", NewVersionInfo.Version.ToString(), RegistryValueKind.String);
								key.Flush();
								key.Close();
							}
						}
						catch (Exception ex)
						{
							Log.Write("Не удалось отключить информацию об обновлениях", ex, Log.LogType.Warn);
						}					
					}
					NewVersionInfo = null;
					break;
			}
		}

		/// <summary>
		/// Yes stores 9999.9999.9999.9999 under HideUpdateDB_&lt;id&gt;, so CheckAppsUpdate hides
		/// every offered version not above it. No stores the offered version, so only later
		/// versions appear. Cancel returns before anything is written.
		/// </summary>
		private void DisableInstanceUpdate(object obj)
		{
			var inst = obj as InstanceDisplay;
			if (inst != null && inst.NewVersionInfo != null && !string.IsNullOrEmpty(inst.NewVersionInfo.FilePath))
			{
				var res = MessageBox.Show($"Больше никогда не показывать информацию об обновлениях для базы \"{inst.Instance.Name}\"?\r\n\r\nДа - информация об обновлении больше никогда не будет показана\r\nНет - будет скрыта информация только о текущем обновлении", "Обновление", MessageBoxButton.YesNoCancel);
				string hideValue = "";
				switch (res)
				{
					case MessageBoxResult.Yes:
						hideValue = "9999.9999.9999.9999";
						break;
					case MessageBoxResult.No:
						hideValue = inst.NewVersionInfo.Version.ToString();
						break;
					default:
						return;
				}
				
				try
				{
					var key = Registry.CurrentUser.CreateSubKey(@"Software\Alnotor Soft\Mobile SMARTS\");

					if (key != null)
					{
						string keyName = $"HideUpdateDB_{inst.Instance.Id}";
						key.SetValue(keyName, hideValue, RegistryValueKind.String);
						key.Flush();
						key.Close();
					}
				}
				catch (Exception ex)
				{
					Log.Write("Не удалось отключить информацию об обновлениях", ex, Log.LogType.Warn);
				}
				
				// The banner is cleared even if writing to the registry failed. In that case the
				// notice can return on a later check.
				inst.UpdateAvailable = false;
			}
		}
		
		
		private void Info_Click(object sender, RoutedEventArgs e)
		{
			ShowSmartsInfoWindow info = new ShowSmartsInfoWindow(this);
			info.Show();
		}

		/// <summary>
		/// Lists every connection string of the selected instance, one per line, under a heading.
		/// </summary>
		private void ConnectionString_More(object sender, RoutedEventArgs e)
		{
			ShowSmartsInfoWindow info = new ShowSmartsInfoWindow(this);
			info.Title = "Строки подключения";
			var sb = new StringBuilder();
			sb.AppendLine("Варианты строки подключения:");
			foreach (var s in SelectedInstance.Instance.GetAllConnectionStrings())
			{
				sb.AppendLine(s);
			}
			info.Info = sb.ToString();
			info.Show();
		}

		private void openPopupBox_Loaded(object sender, RoutedEventArgs e)
		{
		}

	}
}
