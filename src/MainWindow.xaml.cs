/*
 * Drives the application's main window: it loads branding images, keeps a home panel of media and
 * folder settings in sync with values stored through ConfigService, and swaps child views into
 * ActiveViewControl when the user navigates. On load it makes sure a default configuration exists
 * and refreshes every settings row. It then starts a repeating license check and runs a one-time
 * update check. Each settings row follows the same cycle: a picker writes a path to a config key,
 * an ActualizarEstado method reads it back and shows or hides the row, and the marker "vacio"
 * stands for no file. Closing stops the hotspot, local web server and drive sync services.
 */
using System;
using System.Windows;
using Sysavan.Services;
using Sysavan.Views.Controls;
using Microsoft.Win32;
using Sysavan.Views.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Sysavan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in MainWindow_Loaded, so it stays null until the window has loaded; the license
        /// check null-checks it before stopping it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _licenseCheckTimer;

        // Lazy-loaded views - only created when first accessed
        private GrabacionView _cachedGrabacionView;
        /// <summary>
        /// These cached instances are reused on every visit and keep their state between
        /// navigations, whereas the connection, camera, gallery, information and effects views are
        /// built anew on each click.
        /// </summary>
        private QRView _cachedQRView;
        /// <summary>
        /// Filled on the first BtnRender_Click and kept for the life of the window.
        /// </summary>
        private RenderizarView _cachedRenderizarView;

        /// <summary>
        /// Images are loaded right after InitializeComponent because they assign to named XAML
        /// elements such as ImgLogo, which are only set once the markup has been built; the
        /// config-dependent work waits for Loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            LoadImagesAndIcons();
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// Looks only in the application's base directory, so the images must be deployed next to
        /// the executable.
        /// </summary>
        private void LoadImagesAndIcons()
        {
            // Any failure while reading or decoding an image is swallowed, leaving the logo and
            // window icon as the XAML set them.
            try
            {
                string appDomain = AppDomain.CurrentDomain.BaseDirectory;

                // Load sidebar logo (Assets/Images/sysavan-logo2.png; fallback to resources/sysavan-logo2.png; fallback icon.png)
                string[] logoPaths = new[]
                {
                    Path.Combine(appDomain, "Assets", "Images", "sysavan-logo2.png"),
                    Path.Combine(appDomain, "resources", "sysavan-logo2.png"),
                    Path.Combine(appDomain, "Assets", "Images", "icon.png")
                };

                // Paths are tried in order and the first existing one wins; if none exists,
                // ImgLogo keeps its current source.
                foreach (var logoPath in logoPaths)
                {
                    if (File.Exists(logoPath))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole image during EndInit, so the file is not kept
                        // open after loading.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new System.Uri(logoPath, System.UriKind.Absolute);
                        bmp.EndInit();
                        // Freezing makes the bitmap read-only, so WPF does not need to track
                        // changes to it.
                        bmp.Freeze();
                        ImgLogo.Source = bmp;
                        break;
                    }
                }

                // Load window icon
                string iconPath = Path.Combine(appDomain, "Assets", "Images", "app_icon.png");
                // The PNG icon is preferred; the .ico beside the executable is checked only when
                // the PNG is missing, and if neither exists the icon is left unchanged.
                if (!File.Exists(iconPath))
                {
                    iconPath = Path.Combine(appDomain, "app_icon.ico");
                }
                if (File.Exists(iconPath))
                {
                    this.Icon = BitmapFrame.Create(new System.Uri(iconPath, System.UriKind.Absolute));
                }
            }
            catch { }
        }

        /// <summary>
        /// Order matters: defaults must exist before the ActualizarEstado methods read their keys,
        /// and the update check starts only after the first license check has been awaited.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ConfigService.EnsureDefaultConfig();
            LogService.CleanupOldLogs(7);

            ActualizarEstadoAudio();
            ActualizarEstadoPng();
            ActualizarEstadoVideoEntrada();
            ActualizarEstadoVideoSalida();
            ActualizarEstadoCarpetas();

            // The timer starts before the first check is awaited, so its 30-second cadence begins
            // while the initial check may still be running; if a check finds the license invalid,
            // it stops the timer.
            InitializeLicenseCheckTimer();
            await PerformLicenseCheckAsync();
            
            // Check for updates at startup
            await CheckForUpdatesBadgeAsync();
        }

        private void InitializeLicenseCheckTimer()
        {
            _licenseCheckTimer = new System.Windows.Threading.DispatcherTimer();
            _licenseCheckTimer.Interval = System.TimeSpan.FromSeconds(30); // 30 seconds interval
            // The async lambda runs on the UI thread; the timer does not wait for it to finish and
            // simply fires the next tick on schedule.
            _licenseCheckTimer.Tick += async (s, args) => await PerformLicenseCheckAsync();
            _licenseCheckTimer.Start();
        }

        /// <summary>
        /// The sync is awaited before IsLocallyValid is consulted, so the check runs after the sync
        /// completes; a valid result returns without any side effect.
        /// </summary>
        private async Task PerformLicenseCheckAsync()
        {
            await ValidationService.SyncSilentAsync();
            if (!ValidationService.IsLocallyValid())
            {
                // Stopping the timer keeps later ticks from starting more checks and stacking more
                // warnings while the app is closing.
                if (_licenseCheckTimer != null)
                    _licenseCheckTimer.Stop();

                // Schedule automatic shutdown after 30 seconds
                _ = System.Threading.Tasks.Task.Delay(30000).ContinueWith(_ =>
                {
                    // The continuation runs on a thread-pool thread, so the shutdown is marshalled
                    // back to the UI thread with Dispatcher.Invoke.
                    this.Dispatcher.Invoke(() =>
                    {
                        // Shutdown asks WPF to close the application; Environment.Exit then ends
                        // the process with code 0 immediately, without waiting for the rest of the
                        // shutdown.
                        System.Windows.Application.Current.Shutdown();
                        System.Environment.Exit(0);
                    });
                });

                // Two paths end the process. When Show returns, the lines below shut down at once.
                // Independently, the delayed task started above shuts down after 30000 ms, so the
                // app also closes if the box is still open after 30 seconds, provided the
                // dispatcher processes the invoke.
                Views.Windows.CustomMessageBox.Show("La fecha de caducidad ha llegado a su fin y/o existe un problema con su serial.\nEl software se cerrará por seguridad en 30 segundos.", "Atención: Licencia Inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                System.Windows.Application.Current.Shutdown();
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// Runs on every close attempt. All three stops share one try, so if one throws, the ones
        /// after it are skipped and the window still closes.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                Services.WifiHotspotService.StopHotspot();
                Services.LocalWebServerService.StopServer();
                Services.DriveSyncService.Stop();
            }
            catch { }
        }
        
        // Desmarcar menú lateral
        private void DesmarcarMenuLateral()
        {
            // Each sidebar radio button is unchecked separately; the handlers for views without a
            // sidebar entry call this so that no item stays highlighted.
            if (RbInicio != null) RbInicio.IsChecked = false;
            if (RbConexion != null) RbConexion.IsChecked = false;
            if (RbCamara != null) RbCamara.IsChecked = false;
            if (RbQR != null) RbQR.IsChecked = false;
            if (RbGaleria != null) RbGaleria.IsChecked = false;
        }

        /// <summary>
        /// Unlike the other handlers, it null-checks both hosts and changes nothing if either is
        /// missing. Clearing Content drops the host's reference to the shown view, so a non-cached
        /// view can be released.
        /// </summary>
        private void BtnInicio_Click(object sender, RoutedEventArgs e) 
        {
            if (RbInicio != null) RbInicio.IsChecked = true;
            if (ActiveViewControl != null && GridMenuPrincipal != null)
            {
                ActiveViewControl.Visibility = Visibility.Collapsed;
                ActiveViewControl.Content = null;
                GridMenuPrincipal.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Every click builds a new ConectarView, so any state held by the previous instance is
        /// lost.
        /// </summary>
        private void BtnConexion_Click(object sender, RoutedEventArgs e) 
        {
            if (RbConexion != null) RbConexion.IsChecked = true;
            GridMenuPrincipal.Visibility = Visibility.Collapsed;
            ActiveViewControl.Content = new ConectarView();
            ActiveViewControl.Visibility = Visibility.Visible;
        }
        private void BtnCamara_Click(object sender, RoutedEventArgs e) 
        {
            if (RbCamara != null) RbCamara.IsChecked = true;
            GridMenuPrincipal.Visibility = Visibility.Collapsed;
            ActiveViewControl.Content = new CamaraView();
            ActiveViewControl.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Reuses the cached QRView, which is created only on the first click.
        /// </summary>
        private void BtnQR_Click(object sender, RoutedEventArgs e) 
        {
            if (RbQR != null) RbQR.IsChecked = true;
            GridMenuPrincipal.Visibility = Visibility.Collapsed;
            if (_cachedQRView == null) _cachedQRView = new QRView();
            ActiveViewControl.Content = _cachedQRView;
            ActiveViewControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Public so that code outside this window can switch to the gallery; it marks the gallery
        /// button and builds a fresh GaleriaView each time.
        /// </summary>
        public void NavigateToGaleria()
        {
            if (RbGaleria != null) RbGaleria.IsChecked = true;
            GridMenuPrincipal.Visibility = Visibility.Collapsed;
            ActiveViewControl.Content = new GaleriaView();
            ActiveViewControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The sidebar gallery button delegates here, so both paths show the gallery the same way.
        /// </summary>
        private void BtnGaleria_Click(object sender, RoutedEventArgs e) => NavigateToGaleria();
        /// <summary>
        /// This view has no sidebar entry, so every sidebar button is cleared first.
        /// </summary>
        private void BtnInfo_Click(object sender, RoutedEventArgs e) 
        {
            DesmarcarMenuLateral();
            GridMenuPrincipal.Visibility = Visibility.Collapsed;
            ActiveViewControl.Content = new InformacionView();
            ActiveViewControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Called once, from MainWindow_Loaded; it only toggles the badge's visibility.
        /// </summary>
        private async Task CheckForUpdatesBadgeAsync()
        {
            try
            {
                // Comprobar actualizaciones para mostrar u ocultar la insignia
                var info = await UpdateService.CheckForUpdatesAsync();
                // The badge is shown only when a result came back and its version is newer than
                // the running one; a null result or an equal or older version hides it.
                if (info != null && UpdateService.IsNewerVersion(info.Version, UpdateService.CurrentVersion))
                {
                    BtnUpdateBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    BtnUpdateBadge.Visibility = Visibility.Collapsed;
                }
            }
            catch 
            { 
                // Any exception from the check hides the badge instead of showing an error.
                BtnUpdateBadge.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Clicking the badge opens the same information view as the Info button.
        /// </summary>
        private void BtnUpdateBadge_Click(object sender, RoutedEventArgs e)
        {
            BtnInfo_Click(sender, e);
        }

        /// <summary>
        /// Picking an MP3 stores its path, resets the trim range and opens the trimmer on the new
        /// file.
        /// </summary>
        private void BtnMp3_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Audio Files (*.mp3)|*.mp3",
                Title = "Seleccionar Archivo MP3"
            };
            // ShowDialog returns a nullable bool; comparing it with true treats both cancel
            // (false) and null as no selection.
            if (openFileDialog.ShowDialog(this) == true)
            {
                ConfigService.UpdateConfig("Audio mp3", openFileDialog.FileName);
                // Start and End are reset to "0" so that a trim range saved for the previous file
                // is not applied to the new one.
                ConfigService.UpdateConfig("Mp3 Start", "0");
                ConfigService.UpdateConfig("Mp3 End", "0");
                // The label is refreshed before the modal trimmer opens, so the new file name
                // already shows behind it.
                ActualizarEstadoAudio();
                var trimmer = new Sysavan.Views.Windows.AudioTrimmerWindow(openFileDialog.FileName);
                trimmer.Owner = this;
                trimmer.ShowDialog();
            }
        }

        /// <summary>
        /// Writes the "vacio" marker rather than an empty string; ActualizarEstadoAudio treats both
        /// the marker and a blank value as no audio.
        /// </summary>
        private void BtnQuitarAudio_Click(object sender, RoutedEventArgs e)
        {
            Services.ConfigService.UpdateConfig("Audio mp3", "vacio");
            Services.ConfigService.UpdateConfig("Mp3 Start", "0");
            Services.ConfigService.UpdateConfig("Mp3 End", "0");
            ActualizarEstadoAudio();
        }

        /// <summary>
        /// When a file is set, shows its name with the full path as tooltip; otherwise it collapses
        /// the row. The file's existence is not checked here.
        /// </summary>
        private void ActualizarEstadoAudio()
        {
            try
            {
                string audioPath = Services.ConfigService.ReadConfig("Audio mp3");
                // The marker comparison ignores case, so "Vacio" or "VACIO" also count as no file.
                if (!string.IsNullOrWhiteSpace(audioPath) && !string.Equals(audioPath, "vacio", StringComparison.OrdinalIgnoreCase))
                {
                    string fileName = System.IO.Path.GetFileName(audioPath);
                    LblAudioNombre.Text = fileName;
                    LblAudioNombre.ToolTip = audioPath;
                    BorderAudioInfo.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderAudioInfo.Visibility = Visibility.Collapsed;
                    LblAudioNombre.Text = "";
                    LblAudioNombre.ToolTip = null;
                }
            }
            catch
            {
                BorderAudioInfo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reopens the trimmer on the stored audio only if that file still exists on disk;
        /// otherwise the click does nothing.
        /// </summary>
        private void LblAudioNombre_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string audioPath = Services.ConfigService.ReadConfig("Audio mp3");
            if (!string.IsNullOrWhiteSpace(audioPath) && !string.Equals(audioPath, "vacio", StringComparison.OrdinalIgnoreCase) && File.Exists(audioPath))
            {
                var trimmer = new Sysavan.Views.Windows.AudioTrimmerWindow(audioPath);
                trimmer.Owner = this;
                trimmer.ShowDialog();
            }
        }

        /// <summary>
        /// Same flow as the MP3 picker, but for the overlay image, which opens in the watermark
        /// editor.
        /// </summary>
        private void BtnPng_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Image Files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Title = "Seleccionar Marco / Imagen"
            };
            if (openFileDialog.ShowDialog(this) == true)
            {
                Services.ConfigService.UpdateConfig("Plantilla png", openFileDialog.FileName);
                // Width, height and position are all reset to "0" before the editor opens, so
                // placement from the previous image is not carried over.
                Services.ConfigService.UpdateConfig("Png W", "0");
                Services.ConfigService.UpdateConfig("Png H", "0");
                Services.ConfigService.UpdateConfig("Png X", "0");
                Services.ConfigService.UpdateConfig("Png Y", "0");
                ActualizarEstadoPng();
                
                var editor = new Sysavan.Views.Windows.WatermarkEditorWindow(openFileDialog.FileName);
                editor.Owner = this;
                editor.ShowDialog();
            }
        }

        /// <summary>
        /// Only the path is cleared; the stored Png W, H, X and Y values are left as they are.
        /// </summary>
        private void BtnQuitarPng_Click(object sender, RoutedEventArgs e)
        {
            Services.ConfigService.UpdateConfig("Plantilla png", "vacio");
            ActualizarEstadoPng();
        }

        /// <summary>
        /// Applies the same display rule as ActualizarEstadoAudio to the overlay image row.
        /// </summary>
        private void ActualizarEstadoPng()
        {
            try
            {
                string pngPath = Services.ConfigService.ReadConfig("Plantilla png");
                if (!string.IsNullOrWhiteSpace(pngPath) && !string.Equals(pngPath, "vacio", StringComparison.OrdinalIgnoreCase))
                {
                    string fileName = System.IO.Path.GetFileName(pngPath);
                    LblPngNombre.Text = fileName;
                    LblPngNombre.ToolTip = pngPath;
                    BorderPngInfo.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderPngInfo.Visibility = Visibility.Collapsed;
                    LblPngNombre.Text = "";
                    LblPngNombre.ToolTip = null;
                }
            }
            catch
            {
                BorderPngInfo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the editor on the stored image only when one is set and it still exists on disk.
        /// </summary>
        private void LblPngNombre_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string pngPath = Services.ConfigService.ReadConfig("Plantilla png");
            if (!string.IsNullOrWhiteSpace(pngPath) && !string.Equals(pngPath, "vacio", StringComparison.OrdinalIgnoreCase) && File.Exists(pngPath))
            {
                var editor = new Sysavan.Views.Windows.WatermarkEditorWindow(pngPath);
                editor.Owner = this;
                editor.ShowDialog();
            }
        }

        /// <summary>
        /// Stores the intro video path and confirms it with a message that shows only the file
        /// name, via SafeFileName.
        /// </summary>
        private void BtnVideoEntrada_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Video Files (*.mp4;*.mov;*.webm)|*.mp4;*.mov;*.webm",
                Title = "Seleccionar Video de Entrada (Intro)"
            };
            if (openFileDialog.ShowDialog(this) == true)
            {
                Services.ConfigService.UpdateConfig("Plantilla video inicial", openFileDialog.FileName);
                ActualizarEstadoVideoEntrada();
                Views.Windows.CustomMessageBox.Show($"Video de entrada seleccionado:\n{openFileDialog.SafeFileName}", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnQuitarVideoEntrada_Click(object sender, RoutedEventArgs e)
        {
            // Both keys are cleared because the status row falls back to "Plantilla video" when
            // "Plantilla video inicial" is empty; clearing only the first would leave the older
            // value showing.
            Services.ConfigService.UpdateConfig("Plantilla video inicial", "vacio");
            Services.ConfigService.UpdateConfig("Plantilla video", "vacio");
            ActualizarEstadoVideoEntrada();
        }

        private void ActualizarEstadoVideoEntrada()
        {
            try
            {
                string path = Services.ConfigService.ReadConfig("Plantilla video inicial");
                // Example of the fallback: with "Plantilla video inicial" set to "vacio" and
                // "Plantilla video" holding "C:\clips\intro.mp4", path takes that value and the
                // row shows "intro.mp4".
                if (string.IsNullOrWhiteSpace(path) || string.Equals(path, "vacio", StringComparison.OrdinalIgnoreCase))
                {
                    string combined = Services.ConfigService.ReadConfig("Plantilla video");
                    if (!string.IsNullOrWhiteSpace(combined) && !string.Equals(combined, "vacio", StringComparison.OrdinalIgnoreCase))
                    {
                        path = combined;
                    }
                }

                // After the fallback, the row is shown only if one of the two keys yielded a
                // usable path.
                if (!string.IsNullOrWhiteSpace(path) && !string.Equals(path, "vacio", StringComparison.OrdinalIgnoreCase))
                {
                    string fileName = System.IO.Path.GetFileName(path);
                    LblVideoEntradaNombre.Text = fileName;
                    LblVideoEntradaNombre.ToolTip = path;
                    BorderVideoEntradaInfo.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderVideoEntradaInfo.Visibility = Visibility.Collapsed;
                    LblVideoEntradaNombre.Text = "";
                    LblVideoEntradaNombre.ToolTip = null;
                }
            }
            catch
            {
                BorderVideoEntradaInfo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same as the intro picker, but it writes "Plantilla video final", which has no fallback
        /// key.
        /// </summary>
        private void BtnVideoSalida_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Video Files (*.mp4;*.mov;*.webm)|*.mp4;*.mov;*.webm",
                Title = "Seleccionar Video de Salida (Outro)"
            };
            if (openFileDialog.ShowDialog(this) == true)
            {
                Services.ConfigService.UpdateConfig("Plantilla video final", openFileDialog.FileName);
                ActualizarEstadoVideoSalida();
                Views.Windows.CustomMessageBox.Show($"Video de salida seleccionado:\n{openFileDialog.SafeFileName}", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnQuitarVideoSalida_Click(object sender, RoutedEventArgs e)
        {
            // A single key backs the outro, so clearing it is enough to hide the row.
            Services.ConfigService.UpdateConfig("Plantilla video final", "vacio");
            ActualizarEstadoVideoSalida();
        }

        private void ActualizarEstadoVideoSalida()
        {
            try
            {
                string path = Services.ConfigService.ReadConfig("Plantilla video final");
                if (!string.IsNullOrWhiteSpace(path) && !string.Equals(path, "vacio", StringComparison.OrdinalIgnoreCase))
                {
                    string fileName = System.IO.Path.GetFileName(path);
                    LblVideoSalidaNombre.Text = fileName;
                    LblVideoSalidaNombre.ToolTip = path;
                    BorderVideoSalidaInfo.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderVideoSalidaInfo.Visibility = Visibility.Collapsed;
                    LblVideoSalidaNombre.Text = "";
                    LblVideoSalidaNombre.ToolTip = null;
                }
            }
            catch
            {
                BorderVideoSalidaInfo.Visibility = Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// RenderizarView is cached, so returning to it shows the same instance with its earlier
        /// state.
        /// </summary>
        private void BtnRender_Click(object sender, RoutedEventArgs e) 
        {
            DesmarcarMenuLateral();
            GridMenuPrincipal.Visibility = Visibility.Collapsed;
            if (_cachedRenderizarView == null) _cachedRenderizarView = new RenderizarView();
            ActiveViewControl.Content = _cachedRenderizarView;
            ActiveViewControl.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// GrabacionView is cached in the same way; the sidebar selection is cleared because this
        /// view has no sidebar entry.
        /// </summary>
        private void BtnGrabacion_Click(object sender, RoutedEventArgs e) 
        {
            DesmarcarMenuLateral();
            GridMenuPrincipal.Visibility = Visibility.Collapsed;
            if (_cachedGrabacionView == null) _cachedGrabacionView = new GrabacionView();
            ActiveViewControl.Content = _cachedGrabacionView;
            ActiveViewControl.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unlike the media rows, the folder rows treat only a blank value as unset: there is no
        /// "vacio" check, and the folder's existence is not checked.
        /// </summary>
        private void ActualizarEstadoCarpetas()
        {
            try
            {
                // Carpeta Original
                string originalPath = ConfigService.ReadConfig("Carpeta Guardado");
                if (!string.IsNullOrWhiteSpace(originalPath))
                {
                    // Trailing separators are trimmed so that GetFileName returns the last folder:
                    // "D:\Videos\Bodas\" gives "Bodas".
                    string displayName = System.IO.Path.GetFileName(originalPath.TrimEnd('\\', '/'));
                    // A drive root yields no name: "C:\" trims to "C:", GetFileName returns an
                    // empty string, and the full "C:\" is shown instead.
                    if (string.IsNullOrEmpty(displayName)) displayName = originalPath;
                    
                    LblFolderOriginalRuta.Text = $"Ruta:/ {displayName}";
                    LblFolderOriginalRuta.ToolTip = originalPath;
                    BorderFolderOriginalInfo.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderFolderOriginalInfo.Visibility = Visibility.Collapsed;
                }

                // Carpeta Editados
                string editedPath = ConfigService.ReadConfig("Carpeta Editados");
                if (!string.IsNullOrWhiteSpace(editedPath))
                {
                    string displayName = System.IO.Path.GetFileName(editedPath.TrimEnd('\\', '/'));
                    if (string.IsNullOrEmpty(displayName)) displayName = editedPath;
                    
                    LblFolderEditadosRuta.Text = $"Ruta:/ {displayName}";
                    LblFolderEditadosRuta.ToolTip = editedPath;
                    BorderFolderEditadosInfo.Visibility = Visibility.Visible;
                }
                else
                {
                    BorderFolderEditadosInfo.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // The null checks let this handler run without a further exception even when the
                // failure came from a missing element.
                if (BorderFolderOriginalInfo != null) 
                    BorderFolderOriginalInfo.Visibility = Visibility.Collapsed;
                if (BorderFolderEditadosInfo != null) 
                    BorderFolderEditadosInfo.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Uses the Windows API Code Pack dialog in folder-picker mode; the using block disposes it
        /// once a choice has been made.
        /// </summary>
        private void BtnFolderOriginal_Click(object sender, RoutedEventArgs e)
        {
            using (var folderDialog = new CommonOpenFileDialog())
            {
                folderDialog.IsFolderPicker = true;
                folderDialog.Title = "Seleccionar Carpeta de Video Original";
                
                string currentPath = ConfigService.ReadConfig("Carpeta Guardado");
                // The dialog starts in the current folder only if that folder still exists;
                // otherwise it opens at its default location.
                if (!string.IsNullOrEmpty(currentPath) && Directory.Exists(currentPath))
                {
                    folderDialog.InitialDirectory = currentPath;
                }

                // Passing the window handle makes the native dialog owned by this window; only an
                // Ok result saves the choice.
                if (folderDialog.ShowDialog(new System.Windows.Interop.WindowInteropHelper(this).Handle) == CommonFileDialogResult.Ok)
                {
                    ConfigService.UpdateConfig("Carpeta Guardado", folderDialog.FileName);
                    ActualizarEstadoCarpetas();
                    Views.Windows.CustomMessageBox.Show($"Carpeta original seleccionada:\n{folderDialog.FileName}", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Same as BtnFolderOriginal_Click, but for the "Carpeta Editados" key.
        /// </summary>
        private void BtnFolderEditados_Click(object sender, RoutedEventArgs e)
        {
            using (var folderDialog = new CommonOpenFileDialog())
            {
                folderDialog.IsFolderPicker = true;
                folderDialog.Title = "Seleccionar Carpeta de Videos Editados";
                
                string currentPath = ConfigService.ReadConfig("Carpeta Editados");
                if (!string.IsNullOrEmpty(currentPath) && Directory.Exists(currentPath))
                {
                    folderDialog.InitialDirectory = currentPath;
                }

                if (folderDialog.ShowDialog(new System.Windows.Interop.WindowInteropHelper(this).Handle) == CommonFileDialogResult.Ok)
                {
                    ConfigService.UpdateConfig("Carpeta Editados", folderDialog.FileName);
                    ActualizarEstadoCarpetas();
                    Views.Windows.CustomMessageBox.Show($"Carpeta de editados seleccionada:\n{folderDialog.FileName}", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Opens Explorer on the saved folder; if the folder is unset or missing, a warning is
        /// shown instead.
        /// </summary>
        private void BtnAbrirFolderOriginal_Click(object sender, RoutedEventArgs e)
        {
            string path = ConfigService.ReadConfig("Carpeta Guardado");
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
            else
            {
                Views.Windows.CustomMessageBox.Show("La carpeta de videos originales no existe o no ha sido seleccionada.", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Applies the same check and behaviour to the edited-videos folder.
        /// </summary>
        private void BtnAbrirFolderEditados_Click(object sender, RoutedEventArgs e)
        {
            string path = ConfigService.ReadConfig("Carpeta Editados");
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                System.Diagnostics.Process.Start("explorer.exe", path);
            }
            else
            {
                Views.Windows.CustomMessageBox.Show("La carpeta de videos editados no existe o no ha sido seleccionada.", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds a new EfectosView on every click and clears the sidebar selection, since this
        /// view has no sidebar entry.
        /// </summary>
        private void BtnEfectos_Click(object sender, RoutedEventArgs e)
        {
            DesmarcarMenuLateral();
            GridMenuPrincipal.Visibility = Visibility.Collapsed;
            ActiveViewControl.Content = new EfectosView();
            ActiveViewControl.Visibility = Visibility.Visible;
        }
    }
}
