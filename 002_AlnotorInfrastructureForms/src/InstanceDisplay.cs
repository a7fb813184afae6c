/*
 * View-model types for the manager's database tree: groups of InstanceDisplay items, a command
 * wrapper and an error helper. InstanceDisplay wraps an AppInstance together with its load error
 * and derives server flags from the instance's cached settings. It raises PropertyChanged for the
 * update and support fields, so bound views refresh when those fields are filled in later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Группа баз в дереве менеджера
	/// </summary>
	public class InstanceGroup
	{
		public string Name { get; set; }

		public List<InstanceDisplay> AppInstances { get; set; }
	}

	/// <summary>
	/// База в дереве менеджера
	/// </summary>
	public class InstanceDisplay : INotifyPropertyChanged
	{
		private CheckUpdate.SoftwareVersionDescription newVersionInfo;
		private bool updateAvailable;
		private DateTime supportUntilDate;
		private bool supportExpired;

		public InstanceDisplay(AppInstance instance, string error)
		{
			Instance = instance;
			Error = error;
		}

		public AppInstance Instance { get; private set; }

		/// <summary>
		/// Ошибка загрузки настроек базы или null
		/// </summary>
		public string Error { get; private set; }

		public bool IsError
		{
			get { return Error != null; }
		}

		public bool IsServer
		{
			// IsError is checked first, so CacheSettings is not read for a database whose settings
			// failed to load.
			get { return !IsError && Instance.CacheSettings.LocalServerMode; }
		}

		public bool IsRemoteServer
		{
			get { return !IsError && Instance.CacheSettings.RemoteServerMode; }
		}

		public CheckUpdate.SoftwareVersionDescription NewVersionInfo
		{
			get { return newVersionInfo; }
			// This setter and the three below raise PropertyChanged even when the value is
			// unchanged.
			set { newVersionInfo = value; OnPropertyChanged("NewVersionInfo"); }
		}

		public bool UpdateAvailable
		{
			get { return updateAvailable; }
			set { updateAvailable = value; OnPropertyChanged("UpdateAvailable"); }
		}

		public DateTime SupportUntilDate
		{
			get { return supportUntilDate; }
			set { supportUntilDate = value; OnPropertyChanged("SupportUntilDate"); }
		}

		public bool SupportExpired
		{
			get { return supportExpired; }
			set { supportExpired = value; OnPropertyChanged("SupportExpired"); }
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}

	/// <summary>
	/// Команда над действием
	/// </summary>
	public class UserCommand : ICommand
	{
		private readonly Action<object> action;

		public UserCommand(Action<object> action)
		{
			this.action = action;
		}

		public event EventHandler CanExecuteChanged;

		/// <summary>
		/// Always executable; this class never raises CanExecuteChanged.
		/// </summary>
		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			// Runs the action on the calling thread with the binding's parameter, which can be
			// null.
			action(parameter);
		}
	}

	public static class ConfigFormUtils
	{
		/// <summary>
		/// Пишет ошибку в лог и показывает её
		/// </summary>
		public static void ProcessFormException(string message, Exception ex)
		{
			// Logs the full exception first, then shows the user only its message text.
			Log.Write(message, ex);
			MessageBox.Show(message + "\r\n" + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}
}
