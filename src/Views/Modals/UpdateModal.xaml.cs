/*
 * Dialog that shows the new version number and its changelog. On request it passes the download
 * URL and version to UpdateService and shows the installer download percentage while it runs. Both
 * buttons stay disabled during the download; if it throws, they are re-enabled and the progress
 * panel is hidden.
 */
using Sysavan.Services;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Sysavan.Views.Modals
{
    public partial class UpdateModal : Window
    {
        private string _downloadUrl;
        private string _version;

        public UpdateModal(string version, List<string> changelog, string downloadUrl)
        {
            InitializeComponent();
            _downloadUrl = downloadUrl;
            _version = version;

            VersionText.Text = $"Nueva versión: v{version}";
            ChangelogList.ItemsSource = changelog;
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            // Without a URL the button does nothing.
            if (string.IsNullOrEmpty(_downloadUrl)) return;

            try
            {
                DownloadBtn.IsEnabled = false;
                CancelBtn.IsEnabled = false;
                ProgressPanel.Visibility = Visibility.Visible;
                ProgressBar.Value = 0;
                ProgressText.Text = "Descargando instalador: 0%";

                // Progress<int> is created on the UI thread, so reported percentages are posted
                // back to it and can update the bar directly.
                var progress = new Progress<int>(percent =>
                {
                    ProgressBar.Value = percent;
                    ProgressText.Text = $"Descargando instalador: {percent}%";
                });

                await UpdateService.DownloadAndInstallUpdateAsync(_downloadUrl, progress, _version);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al descargar la actualización: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                DownloadBtn.IsEnabled = true;
                CancelBtn.IsEnabled = true;
                ProgressPanel.Visibility = Visibility.Collapsed;
            }
        }
    }
}
