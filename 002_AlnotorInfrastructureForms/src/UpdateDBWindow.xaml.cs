/*
 * Offers the database bound as DataContext newer template versions of the same application, newest
 * first, and applies the selected one. Window_Loaded builds the list and picks the preselected or
 * newest entry. SetActiveUpdate must be called before the window loads to affect that choice.
 * Update_Click runs the update and reports the result. It closes the dialog with true only when
 * the update succeeds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Alnotor.Infrastructure.Forms
{
	/// <summary>
	/// Обновление базы (DataContext - AppInstance) более новым шаблоном того же приложения
	/// </summary>
	public partial class UpdateDBWindow : Window
	{
		private AppDescriptionTemplateReference activeUpdate;

		public UpdateDBWindow()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Выбрать обновление заранее
		/// </summary>
		public void SetActiveUpdate(AppDescriptionTemplateReference template)
		{
			activeUpdate = template;
		}

		private AppInstance Instance
		{
			get { return (AppInstance)DataContext; }
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				var current = Instance.GetAppDescription();
				// Only templates with the same AppId and a strictly higher AppVersion are kept.
				// The OrderByDescending puts the newest first, so FirstOrDefault below is the
				// newest one.
				var templates = new AppsManager().GetAppTemplateList()
					.Where(t => t.AppDescription.AppId == current.AppId && t.AppDescription.AppVersion > current.AppVersion)
					.OrderByDescending(t => t.AppDescription.AppVersion)
					.ToList();
				if (activeUpdate != null)
				{
					// If a listed template has the same version, that listed object becomes the
					// selection, because SelectedItem must be an item of ItemsSource. Example:
					// with 3.0 and 2.0 listed, a preselected 2.0 selects the listed 2.0, while a
					// preselected 2.5 is inserted at the top, above 3.0.
					var same = templates.FirstOrDefault(t => t.AppDescription.AppVersion == activeUpdate.AppDescription.AppVersion);
					if (same == null)
						templates.Insert(0, activeUpdate);
					activeUpdate = same ?? activeUpdate;
				}
				templatesList.ItemsSource = templates;
				templatesList.SelectedItem = activeUpdate ?? templates.FirstOrDefault();
			}
			catch (Exception ex)
			{
				ConfigFormUtils.ProcessFormException("Ошибка чтения описания базы.", ex);
			}
		}

		private void Update_Click(object sender, RoutedEventArgs e)
		{
			var template = templatesList.SelectedItem as AppDescriptionTemplateReference;
			if (template == null)
				return;
			string message;
			bool success;
			Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				success = template.UpdateByTemplate(Instance, true, false, null, out message);
			}
			catch (Exception ex)
			{
				ConfigFormUtils.ProcessFormException("Ошибка обновления базы.", ex);
				return;
			}
			finally
			{
				// Resetting in finally clears the wait cursor even when the update throws.
				Mouse.OverrideCursor = null;
			}
			MessageBox.Show(message, "Обновление базы данных Mobile SMARTS", MessageBoxButton.OK,
				success ? MessageBoxImage.Information : MessageBoxImage.Warning);
			// Setting DialogResult closes the dialog. After a failure the warning is shown and the
			// window stays open for another try.
			if (success)
				DialogResult = true;
		}
	}
}
