/*
 * A WPF user control that lets the user run one of two mutually exclusive sharing services and
 * shows QR codes for them: a local Wi-Fi hotspot with a web server on port 8000, or Google Drive
 * sync with a Drive link. On load it reads the saved flags from ConfigService and restores the
 * checkboxes, the running services and the labels. The checkbox handlers write the flags back and
 * start or stop the services. _isChangingMode stops Changed events that the code raises itself
 * from being handled again, and _activationSessionId lets a stop cancel an asynchronous start that
 * is still running. Any of the three QR images can be saved as a PNG through one shared helper.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Sysavan.Services;
using Sysavan.Views.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Sysavan.Views.Controls
{
    public partial class QRView : UserControl
    {
        /// <summary>
        /// Created once in the constructor and used to generate all three QR images.
        /// </summary>
        private readonly QRService _qrService;
        /// <summary>
        /// When true, TxtDriveUrl_TextChanged ignores text edits instead of saving them and
        /// regenerating the Drive QR.
        /// </summary>
        private bool _isUpdatingDriveUi;
        /// <summary>
        /// Set while code assigns IsChecked or restores state, so the Checked/Unchecked handlers
        /// raised by those assignments return early instead of writing config or starting services
        /// a second time.
        /// </summary>
        private bool _isChangingMode;
        /// <summary>
        /// True from the start of ActivarServidorLocal until its current session finishes waiting
        /// or DesactivarServidorLocal runs; the preview handlers use it to refuse clicks while the
        /// hotspot is coming up.
        /// </summary>
        private bool _isStartingServer;
        /// <summary>
        /// Each start takes a new value and each stop increments it, so a start that finishes its
        /// awaits with an older value knows a newer action has replaced it.
        /// </summary>
        private int _activationSessionId;
        /// <summary>
        /// Counter of banner notices; only the most recent notice may hide the banner.
        /// </summary>
        private int _avisoId = 0;

        public QRView()
        {
            InitializeComponent();
            _qrService = new QRService();

            // Loaded can fire again whenever the control re-enters the visual tree, so
            // CargarConfiguracion re-syncs the UI with config every time.
            this.Loaded += QRView_Loaded;
            this.Unloaded += QRView_Unloaded;
        }

        private void QRView_Loaded(object sender, RoutedEventArgs e)
        {
            CargarConfiguracion();
        }

        private void QRView_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the banner and hides it after segundos. Example: a 4 s notice is followed 2 s
        /// later by a second one; when the first delay ends, _avisoId no longer matches, so the
        /// banner stays until the second notice's own delay ends.
        /// </summary>
        private async void MostrarAvisoTemporal(string mensaje, int segundos = 4)
        {
            LblAvisoServicio.Text = mensaje;
            BorderAvisoServicio.Visibility = Visibility.Visible;
            int currentId = ++_avisoId;
            await Task.Delay(segundos * 1000);
            if (currentId == _avisoId)
            {
                BorderAvisoServicio.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs before the checkbox toggles, and setting Handled cancels the click. Every click is
        /// refused while a start is in progress, and turning local on is refused while Drive is
        /// checked.
        /// </summary>
        private void ChkServidorLocal_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isStartingServer)
            {
                e.Handled = true;
                MostrarAvisoTemporal("Iniciando servidor local, espera unos segundos...", 3);
                return;
            }
            if (ChkServidorLocal.IsChecked != true)
            {
                if (ChkDrive.IsChecked == true)
                {
                    e.Handled = true;
                    MostrarAvisoTemporal("Solo puedes tener 1 servicio activo", 4);
                }
            }
        }

        /// <summary>
        /// Turning Drive on is refused while the local server is checked or still starting; turning
        /// Drive off is always allowed.
        /// </summary>
        private void ChkDrive_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ChkDrive.IsChecked != true)
            {
                if (ChkServidorLocal.IsChecked == true || _isStartingServer)
                {
                    e.Handled = true;
                    MostrarAvisoTemporal("Solo puedes tener 1 servicio activo", 4);
                }
            }
        }

        /// <summary>
        /// Flags count as on only when they equal "si", ignoring case; any other value, including
        /// null, means off. If both flags are on, the local server wins and the Drive checkbox is
        /// cleared. Runs with _isChangingMode set, so the IsChecked assignments here do not trigger
        /// the Changed handlers.
        /// </summary>
        private void CargarConfiguracion()
        {
            _isChangingMode = true;
            try
            {
                // 1. Cargar Estado del Servidor Local
                string strLocalOn = ConfigService.ReadConfig("servidor local");
                string strDriveOn = ConfigService.ReadConfig("sincronizar drive");

                bool localOn = string.Equals(strLocalOn, "si", StringComparison.OrdinalIgnoreCase);
                bool driveOn = string.Equals(strDriveOn, "si", StringComparison.OrdinalIgnoreCase);

                if (localOn)
                {
                    ChkServidorLocal.IsChecked = true;
                    ChkDrive.IsChecked = false;
                    PanelDriveContent.Visibility = Visibility.Collapsed;

                    // If the services are still running from an earlier load, only the UI is
                    // rebuilt instead of starting them again.
                    if (LocalWebServerService.IsRunning || WifiHotspotService.IsRunning())
                    {
                        ActivarServidorLocalUI();
                    }
                    else
                    {
                        // ActivarServidorLocal is async void and returns at its first await, so
                        // loading carries on while the hotspot starts.
                        ActivarServidorLocal();
                    }
                }
                else if (driveOn)
                {
                    ChkDrive.IsChecked = true;
                    ChkServidorLocal.IsChecked = false;
                    PanelDriveContent.Visibility = Visibility.Visible;

                    // Apagar el servidor local si quedó encendido
                    DesactivarServidorLocal();

                    // Asegurar que el servicio de sincronización arranque
                    DriveSyncService.Start();
                }
                else
                {
                    ChkServidorLocal.IsChecked = false;
                    ChkDrive.IsChecked = false;
                    PanelDriveContent.Visibility = Visibility.Collapsed;
                    DesactivarServidorLocal();
                }

                // 2. Cargar Datos de Google Drive
                string driveUrl = ConfigService.ReadConfig("Google Drive Url");
                // Falls back to the older "Drive Url" key when "Google Drive Url" is empty.
                if (string.IsNullOrWhiteSpace(driveUrl))
                {
                    driveUrl = ConfigService.ReadConfig("Drive Url");
                }

                if (!string.IsNullOrWhiteSpace(driveUrl))
                {
                    TxtDriveUrl.Text = driveUrl;
                    ActualizarQRDrive(driveUrl);
                }

                // 3. Cargar Carpeta Local de Drive
                string driveFolder = ConfigService.ReadConfig("Carpeta Drive Local");
                // A saved folder that no longer exists on disk is shown as no folder, but its
                // config value is left unchanged.
                if (!string.IsNullOrWhiteSpace(driveFolder) && Directory.Exists(driveFolder))
                {
                    LblCarpetaDrive.Text = driveFolder;
                    LblCarpetaDrive.Foreground = new SolidColorBrush(Color.FromRgb(0, 160, 231));
                    BtnLimpiarDriveFolder.Visibility = Visibility.Visible;
                }
                else
                {
                    LblCarpetaDrive.Text = "Ninguna carpeta local seleccionada";
                    LblCarpetaDrive.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                    BtnLimpiarDriveFolder.Visibility = Visibility.Collapsed;
                }
            }
            finally
            {
                // Reset in finally so a failing config read cannot leave every checkbox handler
                // disabled.
                _isChangingMode = false;
            }
        }

        /// <summary>
        /// Handles both checking and unchecking. Turning on writes both flags (local "si", Drive
        /// "no") to keep them exclusive. Reverting IsChecked happens while _isChangingMode is still
        /// set, so the resulting Unchecked event does not call DesactivarServidorLocal, and the
        /// early return still runs the finally block.
        /// </summary>
        private void ChkServidorLocal_Changed(object sender, RoutedEventArgs e)
        {
            // Events raised before the control is loaded, or by this class's own assignments, are
            // ignored.
            if (!this.IsLoaded || _isChangingMode) return;
            _isChangingMode = true;

            try
            {
                bool isChecked = ChkServidorLocal.IsChecked == true;

                if (isChecked)
                {
                    // Si Drive está activo, no se pueden tener ambos
                    if (ChkDrive.IsChecked == true)
                    {
                        ChkServidorLocal.IsChecked = false;
                        MostrarAvisoTemporal("Solo puedes tener 1 servicio activo", 4);
                        return;
                    }

                    ConfigService.UpdateConfig("servidor local", "si");
                    ConfigService.UpdateConfig("sincronizar drive", "no");
                    ActivarServidorLocal();
                }
                else
                {
                    ConfigService.UpdateConfig("servidor local", "no");
                    DesactivarServidorLocal();
                }
            }
            finally
            {
                _isChangingMode = false;
            }
        }

        /// <summary>
        /// Starts the hotspot on a worker thread, then the web server, then waits 3 s before
        /// showing the QR codes. The session id taken at entry is compared after the awaits to
        /// decide whether this run still owns the UI.
        /// </summary>
        private async void ActivarServidorLocal()
        {
            int sessionId = ++_activationSessionId;
            _isStartingServer = true;

            LblServerStatus.Text = "Iniciando red wifi local , por favor espera unos segundos ...";
            BorderServerStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D4A017")); // Naranja de espera

            string ssid = WifiHotspotService.DefaultSsid;
            string pass = WifiHotspotService.DefaultPassword;

            // Task.Run keeps the UI thread responsive while the hotspot starts; a false result
            // only produces a warning later.
            bool hotspotStarted = await Task.Run(() => WifiHotspotService.StartHotspot(ssid, pass));
            // The web server starts whether or not the hotspot started, on the same port that
            // ActivarServidorLocalUI puts into the gallery URL.
            LocalWebServerService.StartServer(8000);

            // Retraso intencional para darle tiempo a Windows de levantar la interfaz virtual
            await Task.Delay(3000);

            // A stop or newer start bumped the id; this run must not clear _isStartingServer or
            // touch the UI that the newer action owns. A stop that ran while the hotspot was still
            // starting found nothing to stop, so it runs again once the box is off.
            if (sessionId != _activationSessionId)
            {
                if (ChkServidorLocal.IsChecked != true) DesactivarServidorLocal();
                return;
            }

            // Only the current session clears the flag, so a stale run cannot unblock a newer
            // start.
            _isStartingServer = false;

            if (ChkServidorLocal.IsChecked == true)
            {
                ActivarServidorLocalUI();
                if (!hotspotStarted)
                {
                    // The warning is shown after the UI is activated, so the web server stays on
                    // even when the hotspot failed.
                    CustomMessageBox.Show("Advertencia: No se pudo iniciar el servicio de Wi-Fi Direct. Verifica que el adaptador inalámbrico esté encendido.", "Aviso de Red", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                // El usuario destildó el switch mientras esperábamos
                DesactivarServidorLocal();
            }
        }

        /// <summary>
        /// Builds the Wi-Fi join payload in the WIFI: QR format; for example, ssid A and password B
        /// give "WIFI:T:WPA;S:A;P:B;H:false;;". Each image is generated only while its Source is
        /// null, so later calls reuse the first images, while the text labels are rebuilt on every
        /// call with the current IP.
        /// </summary>
        private void ActivarServidorLocalUI()
        {
            string ssid = WifiHotspotService.DefaultSsid;
            string pass = WifiHotspotService.DefaultPassword;
            string ip = WifiHotspotService.GetActiveHotspotIp();
            string wifiPayload = $"WIFI:T:WPA;S:{ssid};P:{pass};H:false;;";

            if (ImgQRWifi.Source == null)
            {
                ImgQRWifi.Source = _qrService.GenerateQR(wifiPayload);
            }

            LblWifiSSID.Text = $"Red: {ssid}";
            LblWifiPass.Text = $"Contraseña: {pass}";

            // Port 8000 here must match LocalWebServerService.StartServer(8000) in
            // ActivarServidorLocal.
            string galleryUrl = $"http://{ip}:8000/function/index.html";
            if (ImgQRGaleria.Source == null)
            {
                ImgQRGaleria.Source = _qrService.GenerateQR(galleryUrl);
            }

            LblUrlGaleria.Text = $"http://{ip}:8000";

            GridQRs.Visibility = Visibility.Visible;
            BorderServerStatus.Background = new SolidColorBrush(Color.FromRgb(46, 165, 114));
            LblServerStatus.Text = "Servidor activo";
            // The Drive section moves up under the QR grid; DesactivarServidorLocal puts back the
            // larger top margin.
            BorderDriveSection.Margin = new Thickness(0, 15, 0, 10);
        }

        /// <summary>
        /// Also called from load and from turning Drive on when nothing may be running. Bumping the
        /// id makes any pending ActivarServidorLocal see a stale session after its delay, and
        /// clearing _isStartingServer at once unblocks the preview handlers.
        /// </summary>
        private void DesactivarServidorLocal()
        {
            // Invalida cualquier arranque en curso
            _activationSessionId++;
            _isStartingServer = false;

            WifiHotspotService.StopHotspot();
            LocalWebServerService.StopServer();

            GridQRs.Visibility = Visibility.Collapsed;
            BorderServerStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B54BD"));
            LblServerStatus.Text = "Servidor local apagado. Marca la casilla superior para iniciar la red.";
            BorderDriveSection.Margin = new Thickness(0, 60, 0, 10);
        }

        /// <summary>
        /// Clicking an image and clicking its save button both call GuardarQRImage with the same
        /// default name.
        /// </summary>
        private void ImgQRWifi_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GuardarQRImage(ImgQRWifi, "Wifi_qr");
        }

        private void BtnGuardarQRWifi_Click(object sender, RoutedEventArgs e)
        {
            GuardarQRImage(ImgQRWifi, "Wifi_qr");
        }

        private void ImgQRGaleria_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GuardarQRImage(ImgQRGaleria, "Galeria_qr");
        }

        private void BtnGuardarQRGaleria_Click(object sender, RoutedEventArgs e)
        {
            GuardarQRImage(ImgQRGaleria, "Galeria_qr");
        }

        private void ImgQRDrive_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GuardarQRImage(ImgQRDrive, "GoogleDrive_qr");
        }

        private void BtnGuardarQRDrive_Click(object sender, RoutedEventArgs e)
        {
            GuardarQRImage(ImgQRDrive, "GoogleDrive_qr");
        }

        /// <summary>
        /// Does nothing when the image has no BitmapSource, for example before its QR exists, or
        /// when the dialog is cancelled. Writes a single-frame PNG; FileMode.Create overwrites an
        /// existing file, and write errors are reported in a message box instead of being thrown.
        /// </summary>
        private void GuardarQRImage(Image imageControl, string defaultFileName)
        {
            if (imageControl.Source is BitmapSource bitmap)
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "Imagen PNG (*.png)|*.png",
                    FileName = defaultFileName + ".png",
                    Title = "Guardar Código QR como Imagen"
                };

                if (dialog.ShowDialog() == true)
                {
                    try
                    {
                        using (FileStream stream = new FileStream(dialog.FileName, FileMode.Create))
                        {
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmap));
                            encoder.Save(stream);
                        }
                        CustomMessageBox.Show($"Código QR guardado exitosamente en:\n{dialog.FileName}", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show($"Error al guardar la imagen: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Turning Drive on is refused while the local server is checked or starting; otherwise the
        /// local server is stopped, both flags are written, and sync is started and triggered at
        /// once. Turning it off writes only the Drive flag and stops sync.
        /// </summary>
        private void ChkDrive_Changed(object sender, RoutedEventArgs e)
        {
            if (!this.IsLoaded || _isChangingMode) return;
            _isChangingMode = true;

            try
            {
                bool isChecked = ChkDrive.IsChecked == true;
                if (isChecked)
                {
                    // Si Servidor Local está activo, o hay un arranque en progreso
                    if (ChkServidorLocal.IsChecked == true || _isStartingServer)
                    {
                        ChkDrive.IsChecked = false;
                        MostrarAvisoTemporal("Solo puedes tener 1 servicio activo", 4);
                        return;
                    }

                    // Called even though the local box is unchecked, so that any hotspot or server
                    // still left running is stopped before sync starts.
                    DesactivarServidorLocal();
                    ConfigService.UpdateConfig("sincronizar drive", "si");
                    ConfigService.UpdateConfig("servidor local", "no");
                    PanelDriveContent.Visibility = Visibility.Visible;
                    DriveSyncService.Start();
                    DriveSyncService.TriggerSyncNow();
                }
                else
                {
                    ConfigService.UpdateConfig("sincronizar drive", "no");
                    PanelDriveContent.Visibility = Visibility.Collapsed;
                    DriveSyncService.Stop();
                }
            }
            finally
            {
                _isChangingMode = false;
            }
        }

        /// <summary>
        /// Runs on every keystroke, so config is overwritten with partial URLs while typing and the
        /// QR is regenerated each time the text passes EsUrlValida.
        /// </summary>
        private void TxtDriveUrl_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!this.IsLoaded || _isUpdatingDriveUi) return;

            string url = TxtDriveUrl.Text?.Trim() ?? "";
            ConfigService.UpdateConfig("Google Drive Url", url);
            ActualizarQRDrive(url);
        }

        /// <summary>
        /// Setting Text also raises TextChanged, which does the same save and refresh when the
        /// control is loaded; the explicit calls also cover the case when it is not.
        /// </summary>
        private void BtnLimpiarUrl_Click(object sender, RoutedEventArgs e)
        {
            TxtDriveUrl.Text = "";
            ConfigService.UpdateConfig("Google Drive Url", "");
            ActualizarQRDrive("");
        }

        /// <summary>
        /// Three outcomes: a valid URL shows its QR; a valid URL whose generation throws hides the
        /// QR and shows an error; an invalid one hides the QR with a hint that depends on whether
        /// the text is empty. A URL without a scheme, such as "drive.google.com/x", is encoded
        /// exactly as typed.
        /// </summary>
        private void ActualizarQRDrive(string url)
        {
            if (EsUrlValida(url))
            {
                try
                {
                    ImgQRDrive.Source = _qrService.GenerateQR(url);
                    BorderDriveQR.Visibility = Visibility.Visible;
                    LblDriveUrlHelp.Text = "✓ Enlace de Google Drive reconocido. Código QR de la nube generado correctamente.";
                    LblDriveUrlHelp.Foreground = new SolidColorBrush(Color.FromRgb(46, 165, 114));
                }
                catch
                {
                    BorderDriveQR.Visibility = Visibility.Collapsed;
                    LblDriveUrlHelp.Text = "Error generando código QR para este enlace.";
                    LblDriveUrlHelp.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 107));
                }
            }
            else
            {
                BorderDriveQR.Visibility = Visibility.Collapsed;
                if (string.IsNullOrWhiteSpace(url))
                {
                    LblDriveUrlHelp.Text = "Pega la URL de tu carpeta de Google Drive para generar el código QR de la nube.";
                    LblDriveUrlHelp.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
                }
                else
                {
                    LblDriveUrlHelp.Text = "Ingresa una dirección web válida (ejemplo: https://drive.google.com/...)";
                    LblDriveUrlHelp.Foreground = new SolidColorBrush(Color.FromRgb(212, 160, 23));
                }
            }
        }

        private bool EsUrlValida(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;

            // Validar si es una URL completa http/https
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return Uri.TryCreate(url, UriKind.Absolute, out _);
            }

            // Damos flexibilidad si pega solo el dominio de Google Drive sin protocolo
            if (url.StartsWith("drive.google.com", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The saved path is written and a sync is triggered whether or not the Drive checkbox is
        /// on.
        /// </summary>
        private void BtnSeleccionarDrive_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                dialog.Title = "Seleccionar Carpeta Local Google Drive";

                var window = Window.GetWindow(this);
                // The owner handle makes the picker modal to the hosting window; IntPtr.Zero is
                // used when the control has no window.
                var hwnd = window != null ? new System.Windows.Interop.WindowInteropHelper(window).Handle : IntPtr.Zero;

                if (dialog.ShowDialog(hwnd) == CommonFileDialogResult.Ok)
                {
                    string path = dialog.FileName;
                    LblCarpetaDrive.Text = path;
                    LblCarpetaDrive.Foreground = new SolidColorBrush(Color.FromRgb(0, 160, 231));
                    BtnLimpiarDriveFolder.Visibility = Visibility.Visible;

                    ConfigService.UpdateConfig("Carpeta Drive Local", path);
                    DriveSyncService.TriggerSyncNow();
                }
            }
        }

        /// <summary>
        /// Clears only the label and the config value; unlike selecting a folder, it triggers no
        /// sync.
        /// </summary>
        private void BtnLimpiarDriveFolder_Click(object sender, RoutedEventArgs e)
        {
            LblCarpetaDrive.Text = "Ninguna carpeta local seleccionada";
            LblCarpetaDrive.Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            BtnLimpiarDriveFolder.Visibility = Visibility.Collapsed;
            ConfigService.UpdateConfig("Carpeta Drive Local", "");
        }

        private void BtnConfigPlantilla_Click(object sender, RoutedEventArgs e)
        {
            var modal = new Modals.PlantillaQRModal();
            // The owner ties the modal to the hosting window, and ShowDialog blocks until it
            // closes.
            modal.Owner = Window.GetWindow(this);
            modal.ShowDialog();
        }
    }
}
