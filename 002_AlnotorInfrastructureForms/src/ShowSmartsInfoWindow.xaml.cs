/*
 * Builds a text listing of the Mobile SMARTS platform version and of its platform, templates, logs
 * and licence folders, then shows it in the window's text block.
 */
using System.Text;
using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Текстовая информация; по умолчанию - версия и папки платформы
	/// </summary>
	public partial class ShowSmartsInfoWindow : Window
	{
		public ShowSmartsInfoWindow(Window owner)
		{
			InitializeComponent();
			Owner = owner;
			var sb = new StringBuilder();
			sb.AppendLine("Версия платформы Mobile SMARTS: " + FolderInfo.PlatformVersion);
			sb.AppendLine("Папка платформы: " + FolderInfo.PlatformDir);
			sb.AppendLine("Папка шаблонов: " + FolderInfo.GetPlatformTemplatesDir());
			sb.AppendLine("Папка логов: " + FolderInfo.GetPlatformLogsDir());
			sb.AppendLine("Папка лицензий: " + FolderInfo.GetPlatformLicenseDir());
			Info = sb.ToString();
		}

		/// <summary>
		/// Info reads and writes the text block directly. Setting it after construction replaces
		/// the whole default listing.
		/// </summary>
		public string Info
		{
			get { return infoText.Text; }
			set { infoText.Text = value; }
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
