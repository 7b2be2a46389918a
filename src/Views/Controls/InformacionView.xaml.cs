/*
 * Shows the app version and the locally stored license (email, partly hidden serial, time left
 * before expiry) when the control loads, then starts an update check that is not awaited. The
 * background check and the button click share _cachedUpdateInfo. Once either finds a newer
 * version, the button turns green, and later clicks open UpdateModal straight from the cached data
 * without querying again. A click without a cached result disables the button, reports progress in
 * UpdateStatusPanel and re-enables the button in finally.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sysavan.Services;
using Sysavan.Views.Modals;

namespace Sysavan.Views.Controls
{
    public partial class InformacionView : UserControl
    {
        /// <summary>
        /// Stays null until a check finds a newer version and is never cleared afterwards, so a
        /// found update stays offered for the life of the control.
        /// </summary>
        private UpdateInfo _cachedUpdateInfo = null;

        public InformacionView()
        {
            InitializeComponent();
            // Loaded can fire again if the control is re-added to the visual tree, and each time
            // the fields are refilled and another background check starts.
            this.Loaded += InformacionView_Loaded;
        }

        private void InformacionView_Loaded(object sender, RoutedEventArgs e)
        {
            // 1. Mostrar la versión actual
            TxtVersion.Text = UpdateService.CurrentVersion;

            // 2. Cargar los datos locales de licencia activa
            var localLicense = ValidationService.LoadLocalState();
            if (localLicense != null)
            {
                TxtCorreo.Text = localLicense.Email;
                
                // Ocultar parte del serial por seguridad visual (ej. XXXX-****-****)
                if (!string.IsNullOrEmpty(localLicense.Serial) && localLicense.Serial.Length >= 4)
                {
                    // For example, serial "ABCD1234EFGH" becomes "ABCD-****-****"; a null, empty
                    // or shorter serial is shown unchanged.
                    TxtSerial.Text = localLicense.Serial.Substring(0, 4) + "-****-****";
                }
                else
                {
                    TxtSerial.Text = localLicense.Serial;
                }
                
                // Calcular caducidad restante
                if (DateTime.TryParse(localLicense.Expiracion, out DateTime exp))
                {
                    // Compared against local time, so a positive span means the license is still
                    // valid.
                    TimeSpan timeLeft = exp - DateTime.Now;
                    if (timeLeft.TotalSeconds > 0)
                    {
                        // With 30 hours left this shows "(1 días restantes)", because TotalDays is
                        // truncated by the int cast.
                        if (timeLeft.TotalDays >= 1)
                        {
                            TxtCaducidad.Text = $"{exp:dd/MM/yyyy HH:mm} ({(int)timeLeft.TotalDays} días restantes)";
                        }
                        else
                        {
                            // Under one day, whole hours plus the minute component are shown; 2 h
                            // 45 min left gives "2 horas y 45 min restantes".
                            TxtCaducidad.Text = $"{exp:dd/MM/yyyy HH:mm} ({(int)timeLeft.TotalHours} horas y {timeLeft.Minutes} min restantes)";
                        }
                    }
                    else
                    {
                        TxtCaducidad.Text = $"{exp:dd/MM/yyyy HH:mm} (Expirada)";
                        TxtCaducidad.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                    }
                }
                else
                {
                    // Any expiry text that does not parse as a date, including null or empty, is
                    // shown as permanent.
                    TxtCaducidad.Text = "Permanente";
                }
            }
            else
            {
                TxtCorreo.Text = "No registrado";
                TxtSerial.Text = "No disponible";
                TxtCaducidad.Text = "Desconocida";
            }

            // 3. Verificar actualizaciones automáticas en segundo plano sin bloquear
            _ = CheckUpdatesInBackgroundAsync();
        }

        /// <summary>
        /// All exceptions are swallowed, so a failed check leaves the button as it was and shows
        /// nothing. The code after the await sets button properties and so relies on resuming on
        /// the UI thread.
        /// </summary>
        private async Task CheckUpdatesInBackgroundAsync()
        {
            try
            {
                var info = await UpdateService.CheckForUpdatesAsync();
                if (info != null && UpdateService.IsNewerVersion(info.Version, UpdateService.CurrentVersion))
                {
                    _cachedUpdateInfo = info;
                    BtnBuscarActualizacion.Content = "¡Actualización Disponible!";
                    BtnBuscarActualizacion.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // emerald
                }
            }
            catch { }
        }

        /// <summary>
        /// Async void because it is a WPF event handler, so every failure must be caught here.
        /// </summary>
        private async void BtnBuscarActualizacion_Click(object sender, RoutedEventArgs e)
        {
            // A cached result skips the network and opens the modal directly.
            if (_cachedUpdateInfo != null)
            {
                var modal = new UpdateModal(_cachedUpdateInfo.Version, _cachedUpdateInfo.Changelog, _cachedUpdateInfo.DownloadUrl);
                modal.ShowDialog();
                return;
            }

            try
            {
                // Disabling the button prevents overlapping checks while the request is pending.
                BtnBuscarActualizacion.IsEnabled = false;
                UpdateStatusPanel.Visibility = Visibility.Visible;
                TxtUpdateStatus.Text = "Buscando actualizaciones...";
                TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 170, 0));

                var info = await UpdateService.CheckForUpdatesAsync();

                // A null result is treated as a connection failure rather than as "no update".
                if (info != null)
                {
                    if (UpdateService.IsNewerVersion(info.Version, UpdateService.CurrentVersion))
                    {
                        _cachedUpdateInfo = info;
                        // The status panel is hidden because the green button now signals the
                        // update.
                        UpdateStatusPanel.Visibility = Visibility.Collapsed;
                        BtnBuscarActualizacion.Content = "¡Actualización Disponible!";
                        BtnBuscarActualizacion.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                        var modal = new UpdateModal(info.Version, info.Changelog, info.DownloadUrl);
                        // ShowDialog blocks until the modal closes, so the finally block runs only
                        // afterwards.
                        modal.ShowDialog();
                    }
                    else
                    {
                        TxtUpdateStatus.Text = "El sistema está actualizado a la última versión.";
                        TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129)); // emerald
                    }
                }
                else
                {
                    TxtUpdateStatus.Text = "No se pudo conectar con el servidor de actualizaciones.";
                    TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // red
                }
            }
            catch (Exception ex)
            {
                TxtUpdateStatus.Text = $"Error: {ex.Message}";
                TxtUpdateStatus.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // red
            }
            finally
            {
                // Runs on every path, including exceptions, so the button is never left disabled.
                BtnBuscarActualizacion.IsEnabled = true;
            }
        }
    }
}
