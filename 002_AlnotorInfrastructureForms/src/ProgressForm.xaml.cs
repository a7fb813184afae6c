using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Окно хода установки в своем потоке, пока основной поток занят установкой
	/// </summary>
	public partial class ProgressForm : Window
	{
		private static ProgressForm form;

		public ProgressForm()
		{
			InitializeComponent();
		}

		public static void OpenInThread(bool topmost)
		{
			var shown = new ManualResetEvent(false);
			var thread = new Thread(() =>
			{
				form = new ProgressForm { Topmost = topmost };
				form.Show();
				shown.Set();
				Dispatcher.Run();
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			shown.WaitOne();
		}

		/// <summary>
		/// Закрывает окно; повторный вызов ничего не делает
		/// </summary>
		public static void CloseInThread()
		{
			var current = Interlocked.Exchange(ref form, null);
			if (current == null)
				return;
			current.Dispatcher.Invoke(() =>
			{
				current.Close();
				Dispatcher.CurrentDispatcher.InvokeShutdown();
			});
		}

		/// <summary>
		/// Ход установки по шаблону: процент и текущий файл
		/// </summary>
		public static void InstallationProcessCallBack(int percent, string message)
		{
			var current = form;
			current?.Dispatcher.Invoke(() =>
			{
				current.progressBar.Value = percent;
				current.messageText.Text = message;
			});
		}
	}
}
