/*
 * Shows a startup window that steps through status messages and checks the license, then opens
 * either the main window or the validation window and closes itself. The logo loads in the
 * constructor, and the license checks run once the window has loaded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Sysavan.Services;

namespace Sysavan.Views.Windows
{
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();
            LoadLogoImage();
            this.Loaded += SplashScreenWindow_Loaded;
        }

        /// <summary>
        /// Tries the candidate paths in order and uses the first that exists; OnLoad reads the
        /// whole file at EndInit, and Freeze makes the image read-only. If no file exists the logo
        /// stays empty, and errors are only logged.
        /// </summary>
        private void LoadLogoImage()
        {
            try
            {
                string basePath = AppDomain.CurrentDomain.BaseDirectory;
                string[] paths = {
                    System.IO.Path.Combine(basePath, "Assets", "Images", "sysavan-logo2.png"),
                    System.IO.Path.Combine(basePath, "Assets", "Images", "icon.png"),
                    System.IO.Path.Combine(basePath, "resources", "sysavan-logo2.png")
                };

                foreach (var path in paths)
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
            }
            catch (Exception ex)
            {
                LogService.LogError("No se pudo cargar imagen del Splash: " + ex.Message);
            }
        }

        private async void SplashScreenWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LblStatus.Text = "Iniciando componentes del sistema...";
                // The fixed delays keep each status text visible, about 4.2 seconds in all plus
                // any sync time.
                await Task.Delay(1500); // Darle tiempo a que se muestre

                LblStatus.Text = "Verificando licencia y credenciales...";
                
                // Leer estado local + sincronizar si es necesario
                bool isValid = ValidationService.IsLocallyValid();
                
                // Si no es válida localmente, pero existe licencia, intentar sincronizar
                if (!isValid && ValidationService.LoadLocalState() != null)
                {
                    // A sync is attempted only when a local license record exists, and validity is
                    // checked again afterwards.
                    LblStatus.Text = "Sincronizando estado de activación...";
                    await ValidationService.SyncSilentAsync();
                    isValid = ValidationService.IsLocallyValid();
                }

                await Task.Delay(1200);
                LblStatus.Text = "Cargando entorno de trabajo 360°...";
                await Task.Delay(1500);

                if (isValid)
                {
                    // A valid license goes straight to the main window, and anything else goes to
                    // the validation window.
                    var main = new MainWindow();
                    main.Show();
                }
                else
                {
                    var validation = new ValidationWindow();
                    validation.Show();
                }

                // The next window is shown before this one closes.
                this.Close();
            }
            catch (Exception ex)
            {
                // Any error in the checks or delays falls back to the validation window, not the
                // main window.
                LogService.LogError("Error en SplashScreen: " + ex.Message);
                // Fallback seguro: abrir ventana de validación
                var validation = new ValidationWindow();
                validation.Show();
                this.Close();
            }
        }
    }
}
