/*
 * Shows a modal message dialog; the static Show builds one and blocks until it closes.
 */
using System.Windows;

namespace Sysavan.Views.Windows
{
    public partial class CustomMessageBox : Window
    {
        public CustomMessageBox(string message, string title)
        {
            InitializeComponent();
            TxtMessage.Text = message;
            TxtTitle.Text = string.IsNullOrEmpty(title) ? "Sysavan" : title;

            // The owner is set only when the main window exists and is visible, because WPF
            // rejects an owner window that has not been shown.
            if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                this.Owner = Application.Current.MainWindow;
            }
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        public static void Show(string message, string title = "Sysavan", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        {
            var dlg = new CustomMessageBox(message, title);
            dlg.ShowDialog();
        }
    }
}
