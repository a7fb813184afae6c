// Stand-in for the platform's sign-in (Alnotor.Warehouse.Com.Security): a plain Windows Forms sign-in
// against the users of the database's storage file whose group has the asked role.
namespace Alnotor.Warehouse.Com.Security
{
    using System.Linq;
    using System.Windows.Forms;
    using Alnotor.Security;

    public class UserAuthFileForm : Form
    {
        private readonly ComboBox userBox = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name" };
        private readonly TextBox passwordBox = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true };

        /// <summary>
        /// folder - папка базы, в файле хранилища которой записаны пользователи
        /// </summary>
        public UserAuthFileForm(string folder)
        {
            Text = "Вход: " + folder;
            Width = 360;
            Height = 160;
            StartPosition = FormStartPosition.CenterScreen;
            var ok = new Button { Text = "Войти", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(ok);
            Controls.Add(passwordBox);
            Controls.Add(new Label { Text = "Пароль", Dock = DockStyle.Top });
            Controls.Add(userBox);
            Controls.Add(new Label { Text = "Пользователь", Dock = DockStyle.Top });
            AcceptButton = ok;
        }

        /// <summary>
        /// Вход пользователя с ролью role; allowWithoutUsers - пропустить, если таких пользователей нет.
        /// false - вход отменен
        /// </summary>
        public bool Authenticate(StorageConnector connector, RoleUserGroup role, bool allowWithoutUsers)
        {
            var groups = connector.GetUserGroups().Where(g => g.Role == role).Select(g => g.Id).ToList();
            var users = connector.GetUsers().Where(u => groups.Contains(u.GroupId)).ToArray();
            if (users.Length == 0)
                return allowWithoutUsers;
            userBox.Items.AddRange(users);
            userBox.SelectedIndex = 0;
            while (ShowDialog() == DialogResult.OK)
            {
                var user = (User)userBox.SelectedItem;
                if ((user.Password ?? "") == passwordBox.Text)
                    return true;
                MessageBox.Show("Неверный пароль", "Вход", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return false;
        }
    }
}
