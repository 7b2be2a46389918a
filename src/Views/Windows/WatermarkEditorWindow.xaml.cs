/*
 * Lets the user place and scale a watermark image over a canvas sized like a 1080x1920 or
 * 1920x1080 video frame, then stores the result in configuration. On Loaded, the canvas takes its
 * size from the orientation setting and the centre guide lines are laid out. The image is then
 * either restored from the saved Png W/H/X/Y values or fitted and centred. The zoom buttons scale
 * it about its centre, and the three mouse handlers share the drag flag and grab offset to move it
 * with snapping to the canvas centre. The save button writes back the same four keys that Loaded
 * reads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sysavan.Views.Windows
{
    public partial class WatermarkEditorWindow : Window
    {
        /// <summary>
        /// Only read in the Loaded handler, where it is turned into a Uri; a relative path makes
        /// that constructor throw, which the handler reports before closing the window.
        /// </summary>
        private string _imagePath;

        // Variables para el movimiento (arrastre)
        private bool _isDragging = false;
        /// <summary>
        /// Pointer position relative to the image's own top-left at mouse-down; subtracting it
        /// while moving keeps the grabbed spot under the pointer instead of jumping the image's
        /// corner to it.
        /// </summary>
        private Point _clickPosition;

        public WatermarkEditorWindow(string imagePath)
        {
            InitializeComponent();
            _imagePath = imagePath;

            // Cargamos la imagen cuando la ventana ya esté lista
            this.Loaded += WatermarkEditorWindow_Loaded;
        }

        private void WatermarkEditorWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Any exception thrown below, such as from building the Uri or decoding the image, is
            // shown in a message box and the window closes without saving anything.
            try
            {
                // --- LÓGICA DE ORIENTACIÓN ---
                string orientation = Services.ConfigService.ReadConfig("Orientación video") ?? "Vertical";
                // A missing setting defaults to Vertical; any other value than Vertical, compared
                // case-insensitively, gives the landscape frame.
                if (orientation.Equals("Vertical", StringComparison.OrdinalIgnoreCase)) {
                    VideoCanvas.Width = 1080; VideoCanvas.Height = 1920;
                } else {
                    VideoCanvas.Width = 1920; VideoCanvas.Height = 1080;
                }

                // 1. Configurar Líneas Guía
                GuideLineV.Height = VideoCanvas.Height;
                // Subtracting 2 before halving shifts the line one unit left of centre: on a
                // 1080-wide canvas it sits at left 539.
                Canvas.SetLeft(GuideLineV, (VideoCanvas.Width - 2) / 2);
                Canvas.SetTop(GuideLineV, 0);

                GuideLineH.Width = VideoCanvas.Width;
                Canvas.SetTop(GuideLineH, (VideoCanvas.Height - 2) / 2);
                Canvas.SetLeft(GuideLineH, 0);

                // 2. Cargar y Posicionar el Watermark
                var bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri(_imagePath));
                OverlayImage.Source = bitmap;

                // --- RESTAURAR POSICIÓN GUARDADA ---
                if (double.TryParse(Services.ConfigService.ReadConfig("Png W"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double savedW) &&
                    double.TryParse(Services.ConfigService.ReadConfig("Png H"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double savedH) &&
                    double.TryParse(Services.ConfigService.ReadConfig("Png X"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double savedX) &&
                    double.TryParse(Services.ConfigService.ReadConfig("Png Y"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double savedY) && savedW > 0)
                {
                    // Restoring happens only when all four keys parse as invariant-culture numbers
                    // and the saved width is positive. The saved height is not checked, and the
                    // values are in the canvas units of whatever orientation was active when they
                    // were saved.
                    OverlayImage.Width = savedW;
                    OverlayImage.Height = savedH;
                    Canvas.SetLeft(OverlayImage, savedX);
                    Canvas.SetTop(OverlayImage, savedY);
                }
                else
                {
                    // Ajustar tamaño inicial (cabiendo dentro del canvas)
                    double canvasRatio = VideoCanvas.Width / VideoCanvas.Height;
                    // Fits the image inside the canvas while keeping its aspect ratio: a
                    // wider-than-canvas ratio fills the width, otherwise the height. For example,
                    // a 2000x1000 image on the 1080x1920 canvas has ratio 2 > 0.5625, so it
                    // becomes 1080x540 and is centred at left 0, top 690.
                    double imgRatio = (double)bitmap.PixelWidth / bitmap.PixelHeight;

                    if (imgRatio > canvasRatio)
                    {
                        OverlayImage.Width = VideoCanvas.Width;
                        OverlayImage.Height = VideoCanvas.Width / imgRatio;
                    }
                    else
                    {
                        OverlayImage.Height = VideoCanvas.Height;
                        OverlayImage.Width = VideoCanvas.Height * imgRatio;
                    }

                    // Centrar
                    Canvas.SetLeft(OverlayImage, (VideoCanvas.Width - OverlayImage.Width) / 2);
                    Canvas.SetTop(OverlayImage, (VideoCanvas.Height - OverlayImage.Height) / 2);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error cargando la imagen: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }
        }

        // --- LÓGICA DE ZOOM ---

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            double scale = 1.1; // Aumentar un 10%

            // Calculamos el nuevo tamaño
            double newW = OverlayImage.Width * scale;
            double newH = OverlayImage.Height * scale;

            // Mantenemos el centro fijo (opcional, pero se ve mejor)
            double dx = (newW - OverlayImage.Width) / 2;
            double dy = (newH - OverlayImage.Height) / 2;

            // Aplicamos cambios
            OverlayImage.Width = newW;
            OverlayImage.Height = newH;
            // Half the growth in each dimension is taken off left and top so the centre stays put:
            // a 400x200 image grows to 440x220 and moves 20 left and 10 up.
            Canvas.SetLeft(OverlayImage, Canvas.GetLeft(OverlayImage) - dx);
            Canvas.SetTop(OverlayImage, Canvas.GetTop(OverlayImage) - dy);
        }

        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Dividing by 1.1 undoes a zoom-in apart from floating-point rounding; neither button
            // applies a size limit.
            double scale = 1.0 / 1.1; // Reducir un ~10% (inverso de 1.1)

            double newW = OverlayImage.Width * scale;
            double newH = OverlayImage.Height * scale;

            double dx = (OverlayImage.Width - newW) / 2;
            double dy = (OverlayImage.Height - newH) / 2;

            OverlayImage.Width = newW;
            OverlayImage.Height = newH;
            // Here half the lost size is added to left and top, moving the corner inward so the
            // centre stays fixed.
            Canvas.SetLeft(OverlayImage, Canvas.GetLeft(OverlayImage) + dx);
            Canvas.SetTop(OverlayImage, Canvas.GetTop(OverlayImage) + dy);
        }

        // --- ARRASTRE ---

        private void OverlayImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isDragging = true;
            _clickPosition = e.GetPosition(OverlayImage);
            // Capturing the mouse keeps move and up events coming to the image even when a fast
            // drag leaves its bounds, so the drag does not stall and the flag is reset on release.
            OverlayImage.CaptureMouse();
        }

        private void OverlayImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                Point canvasPosition = e.GetPosition(VideoCanvas);
                // The new top-left is the pointer in canvas coordinates minus the grab offset.
                double newLeft = canvasPosition.X - _clickPosition.X;
                double newTop = canvasPosition.Y - _clickPosition.Y;

                // --- LÓGICA DE SNAPPING (IMÁN AL CENTRO) ---
                double imgCenterX = newLeft + (OverlayImage.Width / 2);
                double imgCenterY = newTop + (OverlayImage.Height / 2);
                double canvasCenterX = VideoCanvas.Width / 2;
                double canvasCenterY = VideoCanvas.Height / 2;
                // Each axis is checked separately; within 25 units of the canvas centre, the image
                // jumps to exact centring on that axis and the matching guide shows. For example,
                // on a 1080-wide canvas, a 200-wide image dropped at left 455 has its centre at
                // 555, which is 15 from 540, so it snaps to left 440.
                double snapThreshold = 25; // Puntos de magnetismo

                bool showV = false;
                bool showH = false;

                if (Math.Abs(imgCenterX - canvasCenterX) < snapThreshold)
                {
                    newLeft = canvasCenterX - (OverlayImage.Width / 2);
                    showV = true;
                }

                if (Math.Abs(imgCenterY - canvasCenterY) < snapThreshold)
                {
                    newTop = canvasCenterY - (OverlayImage.Height / 2);
                    showH = true;
                }

                Canvas.SetLeft(OverlayImage, newLeft);
                Canvas.SetTop(OverlayImage, newTop);

                // Visibility is recomputed on every move, so a guide hides again as soon as the
                // image leaves the snap zone.
                GuideLineV.Visibility = showV ? Visibility.Visible : Visibility.Collapsed;
                GuideLineH.Visibility = showH ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OverlayImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _isDragging = false;
            OverlayImage.ReleaseMouseCapture();
            // Guides are hidden on release, while a snapped position is kept.
            GuideLineV.Visibility = Visibility.Collapsed;
            GuideLineH.Visibility = Visibility.Collapsed;
        }

        // --- CONFIRMAR Y CANCELAR ---

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Guardamos los valores finales en la configuración
            double w = OverlayImage.Width;
            double h = OverlayImage.Height;
            double x = Canvas.GetLeft(OverlayImage);
            double y = Canvas.GetTop(OverlayImage);

            // Values are written in invariant culture so the invariant-culture parse in Loaded
            // reads them back whatever the machine's locale; left and top are the canvas
            // coordinates of the image's top-left corner.
            Services.ConfigService.UpdateConfig("Png W", w.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Services.ConfigService.UpdateConfig("Png H", h.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Services.ConfigService.UpdateConfig("Png X", x.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Services.ConfigService.UpdateConfig("Png Y", y.ToString(System.Globalization.CultureInfo.InvariantCulture));

            // No dialog result is set, so a caller can only see the change by reading the four
            // keys back.
            this.Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Simplemente cerramos sin guardar
            this.Close();
        }
    }
}
