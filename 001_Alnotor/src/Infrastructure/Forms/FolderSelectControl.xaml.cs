/*
 * Lets the user pick a folder path, kept in a string property that binds two-way, either through a
 * folder browser dialog or by typing it into a text box. Any change to the value, whether from the
 * dialog, the text box or a binding, reaches the static property callback. That callback raises
 * the control's FolderChanged event with the old and new values.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Логика взаимодействия для FolderSelectControl.xaml
    /// </summary>
    public partial class FolderSelectControl : UserControl
    {
        /// <summary>
        /// Registered with an empty string as default and with two-way binding by default, so a
        /// bound Folder is written back to its source without Mode=TwoWay.
        /// </summary>
        public static DependencyProperty FolderProperty = 
            DependencyProperty.RegisterAttached("Folder", typeof(string), typeof(FolderSelectControl), 
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFolderPropertyChanged ));
            
        public FolderSelectControl()
        {
            this.InitializeComponent();
        }

        public event DependencyPropertyChangedEventHandler FolderChanged;

        protected void OnFolderChanged(DependencyPropertyChangedEventArgs e)
        {
            if (this.FolderChanged != null)
                this.FolderChanged(this, e);
        }

        public string Folder
        {
            get
            {
                return GetValue(FolderProperty) as string;
            }
            set
            {
                // Null is stored as an empty string, so values set through this property never
                // read back as null.
                if(value == null) value = "";
                SetValue(FolderProperty, value);
            }
        }
        static void OnFolderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as FolderSelectControl).OnFolderChanged(e);
        }

        private void folderSelect_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = this.Folder;
            try
            {
                dlg.ShowDialog();
            }
            catch //ошибка в неверно указанного пути
            { }
            // The dialog result is not checked. After Cancel, SelectedPath still holds the
            // starting folder, so Folder is set to the value it already had.
            if(!string.IsNullOrEmpty(dlg.SelectedPath))
                this.Folder = dlg.SelectedPath;
        }

        private void tb_Keydown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox)) return;
            // Enter pushes the typed text to the binding source at once instead of waiting for the
            // text box to lose focus.
            if (e.Key == Key.Return)
            {
                var binding = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
                if (binding != null) binding.UpdateSource();
            }
        }
    }
}
