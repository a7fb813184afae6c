/*
 * Dialog that downloads ServerPath into a temporary Alnotor.Downloads folder and shows a progress
 * bar. Loading the window starts an asynchronous WebClient download. On completion, success sets
 * DialogResult true, while an error is reported and gives false. The Cancel button or closing the
 * window cancels the download.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Загрузка файла ServerPath во временную папку с показом хода; DialogResult true - файл загружен в DownloadPath
	/// </summary>
	public partial class DownloadProgressForm : Window
	{
		private readonly WebClient client = new WebClient();

		public DownloadProgressForm()
		{
			InitializeComponent();
			client.DownloadProgressChanged += (s, e) => progressBar.Value = e.ProgressPercentage;
			client.DownloadFileCompleted += Client_DownloadFileCompleted;
			// закрытие окна отменяет загрузку
			Closed += (s, e) => client.CancelAsync();
		}

		public string ServerPath { get; set; }

		/// <summary>
		/// Имя загруженного файла (по умолчанию - из адреса)
		/// </summary>
		public string DownloadedFileName { get; set; }

		public string DownloadPath { get; private set; }

		public void SetHeaderText(string text)
		{
			headerText.Text = text;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				var uri = new Uri(ServerPath);
				var folder = Path.Combine(Path.GetTempPath(), "Alnotor.Downloads");
				Directory.CreateDirectory(folder);
				DownloadPath = Path.Combine(folder, string.IsNullOrEmpty(DownloadedFileName) ? Path.GetFileName(uri.LocalPath) : DownloadedFileName);
				client.DownloadFileAsync(uri, DownloadPath);
			}
			catch (Exception ex)
			{
				ConfigFormUtils.ProcessFormException("Ошибка загрузки обновления.", ex);
				DialogResult = false;
			}
		}

		private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			// A cancelled download leaves DialogResult alone, since Cancel_Click has already set
			// it or the window has already closed.
			if (e.Cancelled)
				return;
			if (e.Error != null)
				ConfigFormUtils.ProcessFormException("Ошибка загрузки обновления.", e.Error);
			DialogResult = e.Error == null;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			client.CancelAsync();
			DialogResult = false;
		}
	}
}
