using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Описание версии из списка обновлений
	/// </summary>
	public partial class ShowDescriptionWindow : Window
	{
		public ShowDescriptionWindow()
		{
			InitializeComponent();
			// свойства задаются после конструктора
			Loaded += (s, e) => DataContext = this;
		}

		public CheckUpdate.SoftwareVersionDescription VersionInfo { get; set; }

		/// <summary>
		/// Версия установленной базы
		/// </summary>
		public string CurrentVersionInstance { get; set; }

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
