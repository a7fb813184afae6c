/*
 * Entry point of the database manager: it parses the command line into StartupInfo, keeps a plain
 * start to a single instance, and runs MainWindow. A second plain start posts a registered
 * broadcast message, so a running manager can show itself, and then exits. Starts with /template,
 * /attach or /update skip that check. Unhandled dispatcher exceptions go to the Mobile SMARTS
 * desktop app's handler, and OpenPage forwards there too.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Запуск менеджера баз. Командная строка (по образцу /id панели управления):
	/// /template путь - новая база по шаблону; /attach папка - подключить существующую папку;
	/// /update путь /id идентификатор - обновить базу по шаблону; /silent - без вопросов;
	/// /afterinstall exit - завершить после установки; /mode NoServer|ConnectionSettings|RemoteServer;
	/// /remote - подключение к удаленному серверу; /OneCconfigId, /OneCconfigName, /OneCconfigVersion, /TsdConnectionType значение.
	/// </summary>
	public class App : Application
	{
		public enum ManagerStartupType
		{
			Normal,
			NewAppByTemplate,
			AttachExistingFolder,
			UpdateDBByTemplate
		}

		public enum AfterInstallAction
		{
			None,
			Exit
		}

		public class ManagerStartupInfo
		{
			public ManagerStartupType StartupType { get; set; }
			public string TemplatePath { get; set; }
			public string ExistingFolder { get; set; }
			public string InstanceId { get; set; }
			public bool IsSilentInstallTemplate { get; set; }
			public AfterInstallAction AfterInstall { get; set; }
			public bool HasNewAppMode { get; set; }
			public AppInstanceMode NewAppMode { get; set; }
			public bool NewAppIsRemoteServer { get; set; }
			public string OneCconfigId { get; set; }
			public string OneCconfigName { get; set; }
			public string OneCconfigVersion { get; set; }
			public string TsdConnectionType { get; set; }
		}

		public static class NativeMethods
		{
			public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
			/// <summary>
			/// RegisterWindowMessage returns the same id for the same string in every process, so
			/// separate manager processes agree on this message.
			/// </summary>
			public static readonly int WM_SHOWME = RegisterWindowMessage("WM_SHOWME_ALNOTOR_INFRASTRUCTURE_FORMS");

			[DllImport("user32")]
			public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

			[DllImport("user32")]
			public static extern int RegisterWindowMessage(string message);
		}

		/// <summary>
		/// Replaced once in Main before any window is created.
		/// </summary>
		public static ManagerStartupInfo StartupInfo { get; private set; } = new ManagerStartupInfo();

		/// <summary>
		/// Held in a static field so the mutex stays referenced while the process runs.
		/// </summary>
		private static Mutex singleInstance;

		[STAThread]
		public static void Main(string[] args)
		{
			StartupInfo = ParseArguments(args);
			if (StartupInfo.StartupType == ManagerStartupType.Normal)
			{
				bool createdNew;
				// The first process creates and owns the named mutex; createdNew false means
				// another process created it earlier.
				singleInstance = new Mutex(true, "Alnotor.Infrastructure.Forms.SingleInstance", out createdNew);
				if (!createdNew)
				{
					// уже запущен: показываем его окно
					NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
					return;
				}
			}
			var app = new App();
			// необработанная ошибка в окне показывается, как в панели управления, и программа работает дальше
			app.DispatcherUnhandledException += Alnotor.MobileSMARTS.Desktop.App.app_DispatcherUnhandledException;
			var window = new MainWindow();
			// MainWindow is constructed before this check, so with /afterinstall exit its
			// constructor still runs, but no message loop starts and the process ends.
			if (StartupInfo.AfterInstall == AfterInstallAction.Exit)
				return;
			app.Run(window);
		}

		private static ManagerStartupInfo ParseArguments(string[] args)
		{
			var info = new ManagerStartupInfo();
			for (int i = 0; i < args.Length; i++)
			{
				if (!args[i].StartsWith("/"))
					continue;
				// Switch names are lowercased, so /Template and /TEMPLATE both match. Unknown
				// switches are ignored, and a repeated switch keeps its last value.
				var name = args[i].Substring(1).ToLower();
				// A value is the next argument only if it does not start with "/", trimmed of
				// spaces and quotes; the loop then skips it because it lacks a slash. Example:
				// /update "C:\t" /id 7 /silent gives TemplatePath C:\t, InstanceId "7" and silent
				// set, with no value for /silent.
				var value = i + 1 < args.Length && !args[i + 1].StartsWith("/") ? args[i + 1].Trim(' ', '\"', '\'') : null;
				switch (name)
				{
					case "template":
						info.StartupType = ManagerStartupType.NewAppByTemplate;
						info.TemplatePath = value;
						break;
					case "attach":
						info.StartupType = ManagerStartupType.AttachExistingFolder;
						info.ExistingFolder = value;
						break;
					case "update":
						info.StartupType = ManagerStartupType.UpdateDBByTemplate;
						info.TemplatePath = value;
						break;
					case "id":
						info.InstanceId = value;
						break;
					case "silent":
						info.IsSilentInstallTemplate = true;
						break;
					case "afterinstall":
						if (string.Equals(value, "exit", StringComparison.OrdinalIgnoreCase))
							info.AfterInstall = AfterInstallAction.Exit;
						break;
					case "mode":
						info.HasNewAppMode = true;
						// The parse ignores case, so "/mode noserver" gives NoServer.
						info.NewAppMode = (AppInstanceMode)Enum.Parse(typeof(AppInstanceMode), value, true);
						break;
					// /remote counts as a mode choice through HasNewAppMode but leaves NewAppMode
					// unchanged.
					case "remote":
						info.HasNewAppMode = true;
						info.NewAppIsRemoteServer = true;
						break;
					case "onecconfigid":
						info.OneCconfigId = value;
						break;
					case "onecconfigname":
						info.OneCconfigName = value;
						break;
					case "onecconfigversion":
						info.OneCconfigVersion = value;
						break;
					case "tsdconnectiontype":
						info.TsdConnectionType = value;
						break;
				}
			}
			return info;
		}

		/// <summary>
		/// Открывает адрес, папку или программу (как в панели управления)
		/// </summary>
		public static void OpenPage(string url, string args)
		{
			Alnotor.MobileSMARTS.Desktop.App.OpenPage(url, args);
		}
	}
}
