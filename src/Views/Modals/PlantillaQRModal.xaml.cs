/*
 * Lets the user pick a PNG or JPEG template, composes two QR codes onto it and saves the result as
 * a PNG. Choosing a file loads it, builds the composite with Componer, and keeps the composite in
 * _composicion. The preview shows that field and the save button writes it. The save button is
 * enabled after a composition succeeds. A failed load or composition is logged and reported, and
 * any earlier composite stays in place. Saving closes the window once the file is written.
 */
using Microsoft.Win32;
using Sysavan.Services;
using Sysavan.Views.Windows;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sysavan.Views.Modals
{
    /// <summary>
    /// Draws the Wi-Fi and gallery codes of the QR view on a template image and saves the result
    /// as a PNG.
    /// </summary>
    public partial class PlantillaQRModal : Window
    {
        private readonly QRService _qrService = new QRService();
        /// <summary>
        /// Last successful composite. It is null until a template has been composed, and
        /// GuardarBtn_Click returns early while it is null.
        /// </summary>
        private BitmapSource _composicion;

        public PlantillaQRModal()
        {
            InitializeComponent();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SeleccionarBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Title = "Seleccionar plantilla QR"
            };
            // Cancelling or closing the dialog gives false or null, and both end here without
            // touching the current composite.
            if (dialog.ShowDialog() != true) return;

            try
            {
                var plantilla = new BitmapImage();
                plantilla.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the image keeps no handle on
                // the file and read errors are raised inside this try.
                plantilla.CacheOption = BitmapCacheOption.OnLoad;
                plantilla.UriSource = new Uri(dialog.FileName);
                plantilla.EndInit();

                _composicion = Componer(plantilla);
                ImgPreview.Source = _composicion;
                GuardarBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                LogService.LogError("Error componiendo la plantilla QR", ex);
                CustomMessageBox.Show($"Error al cargar la plantilla: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The same payloads as QRView: the Wi-Fi code in the lower left corner and the gallery
        /// code in the lower right, each a third of the template's shorter side.
        /// </summary>
        private BitmapSource Componer(BitmapSource plantilla)
        {
            // The Wi-Fi code uses the WIFI:T:WPA;S:…;P:…;H:false;; text that phones read as a
            // network to join. The gallery code is a plain URL on port 8000 of the hotspot's
            // address.
            string ssid = WifiHotspotService.DefaultSsid;
            string pass = WifiHotspotService.DefaultPassword;
            string ip = WifiHotspotService.GetActiveHotspotIp();
            var qrWifi = _qrService.GenerateQR($"WIFI:T:WPA;S:{ssid};P:{pass};H:false;;");
            var qrGaleria = _qrService.GenerateQR($"http://{ip}:8000/function/index.html");

            int w = plantilla.PixelWidth;
            int h = plantilla.PixelHeight;
            // For a 1920×1080 template, lado is 1080 / 3 = 360 and margen is 36. The Wi-Fi code
            // then covers x 36–396 and the gallery code x 1524–1884, both at y 684–1044, leaving
            // 36 pixels to the bottom and outer edges.
            double lado = Math.Min(w, h) / 3.0;
            double margen = lado / 10.0;

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // The template is drawn at its pixel size in device-independent units. The target
                // below renders at 96 DPI, where one unit is one pixel, so the template fills the
                // output whatever DPI the file declares.
                dc.DrawImage(plantilla, new Rect(0, 0, w, h));
                dc.DrawImage(qrWifi, new Rect(margen, h - lado - margen, lado, lado));
                dc.DrawImage(qrGaleria, new Rect(w - lado - margen, h - lado - margen, lado, lado));
            }

            var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // Freezing makes the bitmap read-only, so the same object can serve both as the
            // preview source and as the encoder's frame.
            bitmap.Freeze();
            return bitmap;
        }

        private void GuardarBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_composicion == null) return;

            var dialog = new SaveFileDialog
            {
                Filter = "Imagen PNG (*.png)|*.png",
                FileName = "Plantilla_qr.png",
                Title = "Guardar Plantilla QR como Imagen"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                // FileMode.Create replaces any existing file with that name.
                using (FileStream stream = new FileStream(dialog.FileName, FileMode.Create))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(_composicion));
                    encoder.Save(stream);
                }
                CustomMessageBox.Show($"Plantilla QR guardada exitosamente en:\n{dialog.FileName}", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                // A save failure is shown but not logged, and the window stays open so another
                // path can be tried.
                CustomMessageBox.Show($"Error al guardar la imagen: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
