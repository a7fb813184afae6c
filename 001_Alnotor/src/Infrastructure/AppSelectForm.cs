/*
 * A picker for registered bases. The constructor lays out a list with OK and Cancel buttons and
 * fills the list from a freshly reread registry; the caller reads SelectedAppInstance after the
 * dialog returns OK.
 */
namespace Alnotor.Infrastructure
{
    using System.Windows.Forms;

    /// <summary>
    /// Выбор базы Mobile SMARTS из зарегистрированных на этом ПК
    /// </summary>
    public class AppSelectForm : Form
    {
        /// <summary>
        /// DisplayMember shows each base's Name while the list items stay AppInstance objects.
        /// </summary>
        private readonly ListBox list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };

        public AppSelectForm()
        {
            Text = "Выбор базы Mobile SMARTS";
            Width = 400;
            Height = 300;
            StartPosition = FormStartPosition.CenterScreen;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
            var cancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(list);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            // Setting DialogResult closes a modally shown form, so a double-click acts like the OK
            // button.
            list.DoubleClick += (s, e) => { DialogResult = DialogResult.OK; };
            // The list is loaded once, in the constructor; bases registered later do not appear
            // until a new form is created.
            foreach (var instance in new AppsManager().GetAppInstances(true))
                list.Items.Add(instance);
            // Preselecting the first item lets OK return a base at once; an empty registry leaves
            // no selection, so SelectedAppInstance is null.
            if (list.Items.Count > 0)
                list.SelectedIndex = 0;
        }

        /// <summary>
        /// Выбранная база (после OK)
        /// </summary>
        public AppInstance SelectedAppInstance
        {
            get { return list.SelectedItem as AppInstance; }
        }
    }
}
