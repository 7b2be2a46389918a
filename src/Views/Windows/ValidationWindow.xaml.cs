/*
 * Handles license activation before the main window opens. The constructor loads the logo and
 * icon, then checks the stored license. A valid license, or one made valid by a silent sync, opens
 * the main window at once; otherwise the stored email and serial are filled in and the reason for
 * rejection is shown. Messages appear in an in-window overlay, and its OK button opens the main
 * window only after a success message, which is how a successful activation moves on.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sysavan.Services;
using Sysavan.Views;

namespace Sysavan.Views.Windows
{
    public partial class ValidationWindow : Window
    {
        /// <summary>
        /// Set by every ShowModernMessage call; true only while a success message is showing.
        /// </summary>
        private bool _isSuccess = false;

        public ValidationWindow()
        {
            InitializeComponent();
            
            // Cargar logo PNG profesional y el icono dinámico
            LoadImagesAndIcons();
            
            // Intentar cargar licencia local guardada
            CheckLocalLicense();
        }

        /// <summary>
        /// Uses the same first-existing search as the splash screen, but tries the resources copy
        /// before icon.png. The window icon uses app_icon.png and falls back to app_icon.ico beside
        /// the executable; any error is ignored and the defaults remain.
        /// </summary>
        private void LoadImagesAndIcons()
        {
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                
                // Ruta de la imagen profesional (sysavan-logo2.png) o png estándar
                string[] imagePaths = new string[]
                {
                    System.IO.Path.Combine(basePath, "Assets", "Images", "sysavan-logo2.png"),
                    System.IO.Path.Combine(basePath, "resources", "sysavan-logo2.png"),
                    System.IO.Path.Combine(basePath, "Assets", "Images", "icon.png")
                };

                foreach (var path in imagePaths)
                {
                    if (System.IO.File.Exists(path))
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.UriSource = new Uri(path, UriKind.Absolute);
                        bitmap.EndInit();
                        bitmap.Freeze();
                        ImgLogo.Source = bitmap;
                        break;
                    }
                }

                // Cargar ícono de la ventana (app_icon.png o ico)
                string icoPath = System.IO.Path.Combine(basePath, "Assets", "Images", "app_icon.png");
                if (!System.IO.File.Exists(icoPath))
                {
                    icoPath = System.IO.Path.Combine(basePath, "app_icon.ico");
                }

                if (System.IO.File.Exists(icoPath))
                {
                    this.Icon = BitmapFrame.Create(new Uri(icoPath, UriKind.Absolute));
                }
            }
            catch { }
        }

        /// <summary>
        /// Called from the constructor; as an async void method it runs synchronously until its
        /// first await, so an already valid license opens the main window during construction.
        /// </summary>
        private async void CheckLocalLicense()
        {
            if (ValidationService.IsLocallyValid())
            {
                // Si ya es local y válida, abrir de inmediato
                OpenMainWindow();
                return;
            }

            // Si hay cache local (aunque sea inválida), mostrar y sincronizar
            var localState = ValidationService.LoadLocalState();
            // Captured before the sync and used as fallbacks if the record cannot be read
            // afterwards.
            string lastEmail = localState?.Email ?? "";
            string lastSerial = localState?.Serial ?? "";
            string lastExp = localState?.Expiracion ?? "";

            if (localState != null)
            {
                // Sincronización silenciosa
                await ValidationService.SyncSilentAsync();
                
                // Volver a intentar
                if (ValidationService.IsLocallyValid())
                {
                    OpenMainWindow();
                    return;
                }
            }

            // Read again because the sync may have rewritten the stored record.
            localState = ValidationService.LoadLocalState();
            string emailToDisplay = localState?.Email ?? lastEmail;
            string serialToDisplay = localState?.Serial ?? lastSerial;
            string expToDisplay = localState?.Expiracion ?? lastExp;

            TxtEmail.Text = emailToDisplay;
            TxtSerial.Text = serialToDisplay;

            // Mostrar motivo de invalidez real
            if (!string.IsNullOrEmpty(expToDisplay) && DateTime.TryParse(expToDisplay, out DateTime exp))
            {
                // An expiry date that parses with the current culture decides the message: a past
                // date means expired, and otherwise the license is treated as revoked. Without a
                // parseable date, a serial alone gives the not-found message, and with neither
                // field no message is shown.
                if (DateTime.Now > exp)
                {
                    ShowModernMessage("Licencia Expirada", "Su licencia ha llegado a su fecha de caducidad. Por favor, contacte a soporte para renovarla.", false);
                }
                else
                {
                    ShowModernMessage("Licencia Inválida", "La licencia registrada ha sido revocada o desactivada por un administrador.", false);
                }
            }
            else if (!string.IsNullOrEmpty(serialToDisplay))
            {
                ShowModernMessage("Licencia Inválida", "La licencia registrada no existe o ha sido desactivada.", false);
            }
        }

        private void ShowModernMessage(string title, string text, bool success = false)
        {
            // Records the outcome so the OK button knows whether to continue into the main window.
            _isSuccess = success;
            ModernMessageTitle.Text = title;
            ModernMessageText.Text = text;

            if (success)
            {
                ModernMessageTitle.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)); // Emerald green
            }
            else
            {
                ModernMessageTitle.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68)); // Modern red
            }

            ModernMessageOverlay.Visibility = Visibility.Visible;
        }

        private void ModernMessageOkBtn_Click(object sender, RoutedEventArgs e)
        {
            // Hides the overlay; after a success message this is the step that leaves the
            // validation window.
            ModernMessageOverlay.Visibility = Visibility.Collapsed;
            if (_isSuccess)
            {
                OpenMainWindow();
            }
        }

        private async void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string email = TxtEmail.Text.Trim();
            string serial = TxtSerial.Text.Trim();

            // Both fields are trimmed first, so input made only of whitespace counts as empty.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(serial))
            {
                ShowModernMessage("Atención", "Por favor ingrese correo y serial.", false);
                return;
            }

            // Disabled while the request runs so a second activation cannot be sent.
            BtnActivate.IsEnabled = false;
            BtnActivate.Content = "Validando...";

            try
            {
                var state = await ValidationService.ActivateLicenseAsync(serial, email);
                
                // Only a returned state whose Estado is exactly "activada" counts as success; it
                // shows the success overlay, whose OK button opens the main window.
                if (state != null && state.Estado == "activada")
                {
                    // Mostrar mensaje de éxito elegante en vez de MessageBox de windows
                    ShowModernMessage("Validación Exitosa", $"¡Licencia validada correctamente!\n\nBienvenido a Sysavan Windows.", true);
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                // Drops the 11-character "API_REJECT:" prefix so only the text after it is shown.
                if (msg.StartsWith("API_REJECT:")) msg = msg.Substring(11);

                ShowModernMessage("Error de Activación", msg, false);
                // After a failure the button is restored so the user can correct the input and
                // retry.
                BtnActivate.IsEnabled = true;
                BtnActivate.Content = "Activar Licencia";
            }
        }

        /// <summary>
        /// Shows the main window before closing this one.
        /// </summary>
        private void OpenMainWindow()
        {
            var mainWindow = new MainWindow();
            mainWindow.Show();
            this.Close();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this window.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
