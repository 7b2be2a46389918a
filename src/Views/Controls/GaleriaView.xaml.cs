/*
 * Shows the newest-first `.mp4` files from the configured edited-videos folder as a paged grid of
 * cards, with thumbnails made by a bundled ffmpeg. Clicking a card opens an overlay player that
 * loops, and can show two QR codes. CargarGaleria fills allFiles, and RenderCurrentPage builds the
 * cards for currentPage. The previous and next buttons move currentPage and render again. Renders
 * share renderVersion, so a render that is still waiting on a thumbnail stops once a newer one has
 * started. VideoItem is a separate record of display strings that raises change notifications.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Sysavan.Services;
using System.Windows.Controls;
using System.ComponentModel;

namespace Sysavan.Views.Controls
{
    public partial class GaleriaView : UserControl
    {
        /// <summary>
        /// Page number counted from 1. RenderCurrentPage clamps it into 1..totalPages before using
        /// it.
        /// </summary>
        private int currentPage = 1;
        /// <summary>
        /// With 12 cards per page, 25 files make 3 pages, and the last page holds 1 card.
        /// </summary>
        private int pageSize = 12;
        /// <summary>
        /// Starts as an empty array rather than null, so the Length checks work before the first
        /// load.
        /// </summary>
        private string[] allFiles = new string[0];
        /// <summary>
        /// Each render increments this and keeps its own copy, so an older render can tell it has
        /// been superseded.
        /// </summary>
        private int renderVersion = 0;

        public GaleriaView()
        {
            InitializeComponent();
            // Loaded can fire again when the control re-enters the visual tree, and each time the
            // folder is read afresh.
            Loaded += (s, e) => CargarGaleria();
        }

        private void BtnActualizar_Click(object sender, RoutedEventArgs e)
        {
            // Rereads the folder and returns to page 1.
            CargarGaleria();
        }

        private void CargarGaleria()
        {
            // An empty setting or a missing folder clears the list and shows the empty panel
            // instead of throwing.
            string folder = ConfigService.ReadConfig("Carpeta Editados");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                allFiles = new string[0];
                RenderCurrentPage();
                return;
            }

            // Only files directly in the folder are listed; subfolders are not searched.
            allFiles = Directory.GetFiles(folder, "*.mp4");
            // Sort by creation time, newest first
            Array.Sort(allFiles, (a, b) => File.GetCreationTime(b).CompareTo(File.GetCreationTime(a)));
            // The list may have changed size, so paging restarts at the first page.
            currentPage = 1;
            RenderCurrentPage();
        }

        /// <summary>
        /// async void so each missing thumbnail can be awaited in turn; the page fills card by
        /// card, and a second call before the first finishes makes the first one stop adding
        /// cards.
        /// </summary>
        private async void RenderCurrentPage()
        {
            // Captured before anything is awaited, so the check after each thumbnail compares
            // against the value this call started with.
            int version = ++renderVersion;
            WpGaleria.Children.Clear();
            var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromSeconds(0.25) };
            // Restarting the fade on every render makes each page appear from transparent.
            WpGaleria.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            if (allFiles.Length == 0)
            {
                PanelVacio.Visibility = Visibility.Visible;
                WpGaleria.Visibility = Visibility.Collapsed;
                LblPaginacion.Text = "Página 1 de 1";
                LblTotalVideos.Text = "Total: 0 videos";
                BtnAnterior.IsEnabled = false;
                BtnSiguiente.IsEnabled = false;
                return;
            }

            PanelVacio.Visibility = Visibility.Collapsed;
            WpGaleria.Visibility = Visibility.Visible;

            // Cannot be zero here because an empty list returned above. For example, 13 files / 12
            // = 1.08, rounded up to 2 pages.
            int totalPages = (int)Math.Ceiling(allFiles.Length / (double)pageSize);
            // Covers a list that shrank on refresh while a later page was selected.
            if (currentPage > totalPages) currentPage = totalPages;
            if (currentPage < 1) currentPage = 1;

            LblPaginacion.Text = $"Página {currentPage} de {totalPages}";
            LblTotalVideos.Text = $"Total: {allFiles.Length} {(allFiles.Length == 1 ? "video" : "videos")}";
            BtnAnterior.IsEnabled = currentPage > 1;
            BtnSiguiente.IsEnabled = currentPage < totalPages;

            // The thumbnail cache lives in the user's temp folder and persists between runs, keyed
            // by the video's file name.
            string tempDir = Path.Combine(Path.GetTempPath(), "SysavanThumbnails");
            if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

            // Page 2 skips 12 files and takes the next 12, which are files 13 to 24.
            var filesToRender = allFiles.Skip((currentPage - 1) * pageSize).Take(pageSize).ToArray();

            foreach (var file in filesToRender)
            {
                string fileName = Path.GetFileNameWithoutExtension(file) + "_thumb.jpg";
                string thumbPath = Path.Combine(tempDir, fileName);
                
                // Only an existing thumbnail file is trusted; a thumbnail left half-written by an
                // interrupted run fails to load below and is deleted so the next load makes it again.
                if (!File.Exists(thumbPath))
                {
                    // Generate in thread so we don't freeze UI
                    await System.Threading.Tasks.Task.Run(() => {
                        // Any failure here, such as a missing ffmpeg or an unreadable video, is
                        // swallowed. The card then falls back to the placeholder icon below.
                        try {
                            var ffmpeg = new FFmpegService();
                            double durMax = ffmpeg.GetVideoDuration(file);
                            // Seeks to the middle of the video. A 90 s video gives 00:00:45.000,
                            // and a zero or negative duration falls back to half a second.
                            string timeStr = durMax > 0 ? TimeSpan.FromSeconds(durMax / 2.0).ToString(@"hh\:mm\:ss\.fff") : TimeSpan.FromSeconds(0.5).ToString(@"hh\:mm\:ss\.fff");
                            
                            System.Diagnostics.Process p = new System.Diagnostics.Process();
                            // `-y` overwrites any existing file. `-ss` placed before `-i` seeks
                            // the input. One frame is written, scaled to 300 px wide with its
                            // aspect ratio kept.
                            p.StartInfo = new System.Diagnostics.ProcessStartInfo {
                                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "ffmpeg", "ffmpeg.exe"),
                                Arguments = $"-y -ss {timeStr} -i \"{file}\" -vframes 1 -vf \"scale=300:-1\" -q:v 2 \"{thumbPath}\"",
                                UseShellExecute = false,
                                CreateNoWindow = true
                            };
                            p.Start();
                            // Blocks only the thread-pool thread, not the UI thread.
                            p.WaitForExit();
                            p.Dispose();
                        } catch {}
                    });
                    // A newer page load cleared the grid while this thumbnail was made.
                    if (version != renderVersion) return;
                }

                // Tag carries the video path, which the click handler reads back.
                var card = new Border
                {
                    Background = Brushes.Transparent,
                    CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(10),
                    Width = 180, Height = 285,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ClipToBounds = true,
                    Tag = file
                };

                Grid card_grid = new Grid();
                card_grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                
                bool thumbLoaded = false;
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                if (File.Exists(thumbPath))
                {
                    bi.BeginInit();
                    bi.UriSource = new Uri(thumbPath);
                    // OnLoad reads the whole image during EndInit and does not hold the file open.
                    // This lets the thumbnail be deleted or regenerated later.
                    bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    try
                    {
                        bi.EndInit();
                        thumbLoaded = true;
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError("Miniatura dañada, se volverá a generar: " + thumbPath, ex);
                        // If the delete fails, the card still shows the placeholder, and loading
                        // is tried again on the next render.
                        try { File.Delete(thumbPath); } catch { }
                    }
                }
                if (thumbLoaded)
                {
                    var img = new Image
                    {
                        Source = bi,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    Grid.SetRow(img, 0);
                    card_grid.Children.Add(img);
                }
                else
                {
                    // Placeholder icon shown when no thumbnail could be loaded.
                    var err = new TextBlock {
                        Text = "\uE714", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 40, 
                        Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetRow(err, 0);
                    card_grid.Children.Add(err);
                }

                card.Child = card_grid;

                // Opens the overlay and starts the clicked video. The QR panels are then shown or
                // hidden for this video.
                card.MouseLeftButtonUp += (s, ev) => {
                    string video_path = ((Border)s).Tag.ToString();
                    VideoOverlay.Visibility = Visibility.Visible;
                    Player.Source = new Uri(video_path);
                    Player.Play();
                    
                    // Verificamos si el servidor local está activo
                    if (ConfigService.ReadConfig("servidor local") == "si" || LocalWebServerService.IsRunning)
                    {
                        // Reached when the "servidor local" setting is exactly "si" or the server
                        // reports itself running.
                        var qr = new QRService();
                        
                        // Wi-Fi Config
                        string ssid = WifiHotspotService.DefaultSsid;
                        string pass = WifiHotspotService.DefaultPassword;
                        // Builds a Wi-Fi QR payload for a WPA network, so scanning it offers to
                        // join the hotspot.
                        string wifiConfiguration = $"WIFI:S:{ssid};T:WPA;P:{pass};;";
                        
                        string activeIp = WifiHotspotService.GetActiveHotspotIp();
                        // The web gallery is expected on port 8000 at the hotspot's current
                        // address.
                        string webUrl = $"http://{activeIp}:8000";

                        ImgQR1.Source = qr.GenerateQR(wifiConfiguration);
                        TxtWifiInfo.Text = $"Red: {ssid}\nClave: {pass}";
                        PanelQR1.Visibility = Visibility.Visible;
                        
                        ImgQR2.Source = qr.GenerateQR(webUrl);
                        TxtWebInfo.Text = "Ingresa a la galería\ny descarga tu video";
                        PanelQR2.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        PanelQR1.Visibility = Visibility.Collapsed;
                        PanelQR2.Visibility = Visibility.Collapsed;
                    }
                };

                // Each card is added only after its thumbnail step finishes, so the page fills one
                // card at a time.
                WpGaleria.Children.Add(card);
            }
        }

        private void BtnAnterior_Click(object sender, RoutedEventArgs e)
        {
            // Guard against going below page 1 if the button is clicked while still enabled.
            if (currentPage > 1)
            {
                currentPage--;
                RenderCurrentPage();
            }
        }

        private void BtnSiguiente_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same page count formula as RenderCurrentPage.
            int totalPages = (int)Math.Ceiling(allFiles.Length / (double)pageSize);
            if (currentPage < totalPages)
            {
                currentPage++;
                RenderCurrentPage();
            }
        }

        private void BtnCerrarVideo_Click(object sender, RoutedEventArgs e)
        {
            Player.Stop();
            // Clearing Source releases the media as well as stopping it before the overlay is
            // hidden.
            Player.Source = null;
            VideoOverlay.Visibility = Visibility.Collapsed;
            PanelQR1.Visibility = Visibility.Collapsed;
            PanelQR2.Visibility = Visibility.Collapsed;
        }

        private void Player_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding and playing again makes the open video loop until the overlay is closed.
            Player.Position = TimeSpan.Zero;
            Player.Play();
        }
    }

    /// <summary>
    /// Each setter raises PropertyChanged with its property's name, even when the value is
    /// unchanged, so bound views refresh on every assignment.
    /// </summary>
    public class VideoItem : INotifyPropertyChanged
    {
        private string _nombre;
        public string Nombre { get => _nombre; set { _nombre = value; OnPropertyChanged("Nombre"); } }
        
        private string _peso;
        public string Peso { get => _peso; set { _peso = value; OnPropertyChanged("Peso"); } }
        
        private string _fps;
        public string FPS { get => _fps; set { _fps = value; OnPropertyChanged("FPS"); } }
        
        private string _resolucion;
        public string Resolucion { get => _resolucion; set { _resolucion = value; OnPropertyChanged("Resolucion"); } }
        
        private string _duracion;
        public string Duracion { get => _duracion; set { _duracion = value; OnPropertyChanged("Duracion"); } }
        
        private string _estado;
        public string Estado { get => _estado; set { _estado = value; OnPropertyChanged("Estado"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional call makes raising the event harmless when nothing is subscribed.
        /// </summary>
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
