/*
 * Lets the user pick a start and end time inside an audio file and saves them as the "Mp3 Start"
 * and "Mp3 End" config values. On load it opens the file once to get its length and clamp any
 * saved range to it. It then scans a second reader in the background to collect one peak per
 * buffer, draws those peaks as a line sized by the zoom slider, and places the two drag thumbs
 * over it. Changes to the range go through UpdateUI, which refreshes the labels and thumb
 * positions from _startTime, _endTime and _totalDuration. Drag handlers clamp the range to at
 * least _effectiveMinDuration, saving refuses anything shorter, and closing the window releases
 * the player and the reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using NAudio.Wave;
using Sysavan.Services;

namespace Sysavan.Views.Windows
{
    public partial class AudioTrimmerWindow : Window
    {
        /// <summary>
        /// Source file for the whole window; the reader opened from it feeds the duration and
        /// playback, and the waveform scan opens a reader of its own.
        /// </summary>
        private string _audioPath;
        /// <summary>
        /// Opened in Loaded and kept for the window's life; playback seeks and plays from it, and
        /// Closed disposes it.
        /// </summary>
        private AudioFileReader _audioReader;
        /// <summary>
        /// Created on the first play and reused afterwards; null until then.
        /// </summary>
        private WaveOutEvent _outputDevice;

        /// <summary>
        /// Length of the file in seconds; it is the divisor in every pixel-to-time and
        /// time-to-pixel conversion, so it must be set before the thumbs are positioned or dragged.
        /// </summary>
        private double _totalDuration = 0;
        /// <summary>
        /// Selection bounds in seconds; UpdateThumbsPosition maps them onto the drawn width.
        /// </summary>
        private double _startTime = 0;
        private double _endTime = 0;
        /// <summary>
        /// Multiplies the viewport width to give the drawn waveform width; it takes the zoom
        /// slider's value.
        /// </summary>
        private double _zoomFactor = 1.0;

        /// <summary>
        /// Minimum read from config; shown to the user and quoted in the save warning.
        /// </summary>
        private double _minRequiredDuration = 10.0;
        /// <summary>
        /// The minimum actually enforced: the configured minimum capped at the file length, so a 6
        /// s file with a 10 s minimum enforces 6 s.
        /// </summary>
        private double _effectiveMinDuration = 10.0;
        /// <summary>
        /// One absolute peak per scanned buffer, in file order; ProcessWaveformAsync fills it and
        /// DrawWaveform reads it.
        /// </summary>
        private List<float> _waveformPeaks = new List<float>();

        public AudioTrimmerWindow(string audioPath)
        {
            InitializeComponent();
            _audioPath = audioPath;
            // File work waits for Loaded so the named controls exist and the scroll viewer has a
            // measured width.
            this.Loaded += AudioTrimmerWindow_Loaded;
            this.Closed += AudioTrimmerWindow_Closed;
        }

        private async void AudioTrimmerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any failure opening or reading the file lands in the catch below, which reports
                // it and closes the window.
                _audioReader = new AudioFileReader(_audioPath);
                _totalDuration = _audioReader.TotalTime.TotalSeconds;

                // Leer duración mínima requerida (por defecto 10s)
                _minRequiredDuration = ConfigService.GetDuracionFinalVideoEstimada();
                LblMinRequired.Text = _minRequiredDuration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";

                // Minimum duration to allow trimming cannot exceed total file duration
                _effectiveMinDuration = Math.Min(_minRequiredDuration, _totalDuration);
                LblDurationHint.Text = "Mínimo requerido: " + _effectiveMinDuration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";

                // Cargar start/end existentes desde config. Si no existen o son inválidos, usar total.
                if (double.TryParse(ConfigService.ReadConfig("Mp3 Start"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s) && s < _totalDuration && s >= 0)
                {
                    // A saved start is kept only if it parses with the invariant culture that
                    // saving uses and lies in [0, total).
                    _startTime = s;
                }
                else
                {
                    _startTime = 0;
                }

                // A saved end must parse, must not pass the file length and must come after the
                // chosen start; otherwise the selection runs to the end of the file.
                if (double.TryParse(ConfigService.ReadConfig("Mp3 End"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double eTime) && eTime <= _totalDuration && eTime > _startTime)
                {
                    _endTime = eTime;
                }
                else
                {
                    _endTime = _totalDuration;
                }

                // Validar que la selección inicial sea al menos _effectiveMinDuration
                if ((_endTime - _startTime) < _effectiveMinDuration)
                {
                    // Widens a short selection by moving the end forward, or, if that would
                    // overrun the file, pins the end to the file length and pulls the start back.
                    // Example: total 60 s, minimum 10 s, saved 55–58 s gives 55 + 10 = 65 > 60, so
                    // the range becomes 50–60 s.
                    if (_startTime + _effectiveMinDuration <= _totalDuration)
                    {
                        _endTime = _startTime + _effectiveMinDuration;
                    }
                    else
                    {
                        _endTime = _totalDuration;
                        _startTime = Math.Max(0, _endTime - _effectiveMinDuration);
                    }
                }

                // Procesar waveform
                await ProcessWaveformAsync();
                // Drawing waits for the scan so the peak list is complete, and it sets
                // WaveContainer.Width, which the thumb positioning in UpdateUI needs.
                DrawWaveform();
                UpdateUI();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error cargando el audio: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.Close();
            }
        }

        private async Task ProcessWaveformAsync()
        {
            // Task.Run keeps the full-file read off the UI thread; the await resumes on the UI
            // thread for drawing.
            await Task.Run(() =>
            {
                // Playback and closing the window use _audioReader, so the scan reads its own.
                using var scanReader = new AudioFileReader(_audioPath);
                // SampleRate × Channels interleaved floats is one second of audio, so each peak
                // covers one second, and the last read may be shorter. Example: 44,100 Hz stereo
                // reads 88,200 samples per pass, and a 3-minute file yields about 180 peaks.
                int bufferSize = scanReader.WaveFormat.SampleRate * scanReader.WaveFormat.Channels;
                float[] scratchBuffer = new float[bufferSize];
                int samplesRead;

                while ((samplesRead = scanReader.Read(scratchBuffer, 0, scratchBuffer.Length)) > 0)
                {
                    float peak = 0;
                    // Only the first samplesRead entries are valid; the rest of the buffer can
                    // still hold data from the previous pass.
                    for (int i = 0; i < samplesRead; i++)
                    {
                        float val = Math.Abs(scratchBuffer[i]);
                        if (val > peak) peak = val;
                    }
                    _waveformPeaks.Add(peak);
                }
            });
        }

        /// <summary>
        /// Rebuilds the waveform from scratch at the current zoom: it clears the canvas, sets the
        /// container to viewport width × zoom and adds a single polyline.
        /// </summary>
        private void DrawWaveform()
        {
            WaveCanvas.Children.Clear();
            if (_waveformPeaks.Count == 0) return;

            double viewportWidth = WaveScrollViewer.ActualWidth;
            double totalWidth = viewportWidth * _zoomFactor;
            WaveContainer.Width = totalWidth;

            double containerHeight = 200;
            // Horizontal step between peaks; example: an 800 px viewport at zoom 2 gives 1,600 px,
            // and 160 peaks give 10 px per peak.
            double barWidth = totalWidth / _waveformPeaks.Count;

            var polyline = new System.Windows.Shapes.Polyline
            {
                Stroke = new SolidColorBrush(Color.FromRgb(0, 192, 255)), // Celeste brillante
                StrokeThickness = 2.5,
                StrokeLineJoin = PenLineJoin.Round
            };

            for (int i = 0; i < _waveformPeaks.Count; i++)
            {
                double x = i * barWidth;
                // Each peak becomes a vertical stroke centred on the 200 px height; a peak of 0.5
                // is 100 px tall and runs from y = 50 to y = 150. The single polyline joins the
                // bottom of one stroke to the top of the next, which draws the zigzag outline.
                double height = _waveformPeaks[i] * containerHeight;
                double y1 = (containerHeight - height) / 2.0;
                double y2 = y1 + height;

                polyline.Points.Add(new Point(x, y1));
                polyline.Points.Add(new Point(x, y2));
            }

            WaveCanvas.Children.Add(polyline);

            // Actualizar posición de los thumbs y rectángulos
            UpdateThumbsPosition();
        }

        /// <summary>
        /// Formats times as mm:ss.f; TimeSpan's f specifier truncates, so 75.36 s shows as 01:15.3.
        /// </summary>
        private void UpdateUI()
        {
            LblStartTime.Text = TimeSpan.FromSeconds(_startTime).ToString(@"mm\:ss\.f");
            LblEndTime.Text = TimeSpan.FromSeconds(_endTime).ToString(@"mm\:ss\.f");
            double selectedDuration = _endTime - _startTime;
            LblDuration.Text = "Duración: " + TimeSpan.FromSeconds(selectedDuration).ToString(@"mm\:ss\.f");

            if (LblDurationHint != null)
            {
                LblDurationHint.Text = "Mínimo requerido: " + _effectiveMinDuration.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s";
            }

            UpdateThumbsPosition();
        }

        private void UpdateThumbsPosition()
        {
            // WPF reports an unset Width as NaN, so nothing moves until DrawWaveform has sized the
            // container.
            if (WaveContainer.Width == 0 || double.IsNaN(WaveContainer.Width)) return;

            double totalWidth = WaveContainer.Width;
            // Times map linearly onto the drawn width; example: a start of 30 s in a 120 s file on
            // 1,600 px gives leftX = 400.
            double leftX = (_startTime / _totalDuration) * totalWidth;
            double rightX = (_endTime / _totalDuration) * totalWidth;

            // Thumb inicio
            ThumbStart.Margin = new Thickness(leftX, 0, 0, 0);

            // Thumb final
            ThumbEnd.Margin = new Thickness(0, 0, totalWidth - rightX, 0);

            // Rectángulos sombreados
            RectUnselectedLeft.Width = leftX;
            // The shaded rectangles cover the parts outside the selection, from each edge of the
            // container to the nearer thumb.
            RectUnselectedRight.Width = totalWidth - rightX;
        }

        private void ThumbStart_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (WaveContainer.Width <= 0) return;
            double totalWidth = WaveContainer.Width;
            // Converts the pixels dragged into seconds at the current zoom; example: 16 px on a
            // 1,600 px container over 120 s is 1.2 s, so zooming in gives finer control.
            double deltaTime = (e.HorizontalChange / totalWidth) * _totalDuration;

            double newStart = _startTime + deltaTime;
            if (newStart < 0) newStart = 0;
            
            // Validar que el inicio no esté más allá de (endTime - minDuration)
            double maxStart = _endTime - _effectiveMinDuration;
            // The upper clamp runs last, so it wins over the zero clamp and the selection never
            // drops below the enforced minimum while dragging.
            if (newStart > maxStart) newStart = maxStart;

            _startTime = newStart;
            UpdateUI();
        }

        private void ThumbEnd_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (WaveContainer.Width <= 0) return;
            double totalWidth = WaveContainer.Width;
            double deltaTime = (e.HorizontalChange / totalWidth) * _totalDuration;

            double newEnd = _endTime + deltaTime;
            // The end stays within the file and at least the minimum past the current start; the
            // minimum check runs last, so it wins when both apply.
            if (newEnd > _totalDuration) newEnd = _totalDuration;

            // Validar que el final respete el inicio + minDuration
            double minEnd = _startTime + _effectiveMinDuration;
            if (newEnd < minEnd) newEnd = minEnd;

            _endTime = newEnd;
            UpdateUI();
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            if (SliderZoom.Value < SliderZoom.Maximum)
            {
                // Steps the slider by one; the slider's ValueChanged handler does the redraw.
                SliderZoom.Value += 1.0;
            }
        }

        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            if (SliderZoom.Value > SliderZoom.Minimum)
            {
                SliderZoom.Value -= 1.0;
            }
        }

        private void SliderZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _zoomFactor = e.NewValue;
            // Skips redrawing while the XAML is still loading and before the scan has produced
            // peaks.
            if (WaveContainer != null && _waveformPeaks.Count > 0)
            {
                DrawWaveform();
            }
        }

        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: a playing device is stopped, and otherwise playback starts from
            // the selection start.
            if (_outputDevice != null && _outputDevice.PlaybackState == PlaybackState.Playing)
            {
                _outputDevice.Stop();
                BtnPlay.Content = "\uE768"; // Play icon
            }
            else
            {
                if (_outputDevice == null)
                {
                    _outputDevice = new WaveOutEvent();
                    // Subscribed once, when the device is created; Dispatcher.Invoke runs the icon
                    // reset on the UI thread whichever thread raises the event.
                    _outputDevice.PlaybackStopped += (s, args) =>
                    {
                        this.Dispatcher.Invoke(() => BtnPlay.Content = "\uE768");
                    };
                }

                // Rewinds and then seeks the shared reader to the selection start before the
                // device is initialised with it.
                _audioReader.Position = 0;
                _audioReader.CurrentTime = TimeSpan.FromSeconds(_startTime);
                _outputDevice.Init(_audioReader);
                _outputDevice.Play();
                BtnPlay.Content = "\uE769"; // Stop icon
            }
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // Saving is refused when the selection is more than 0.05 s below the enforced minimum;
            // the margin absorbs rounding from the drag arithmetic.
            double selectedDuration = _endTime - _startTime;

            // Validar tiempo mínimo
            if (selectedDuration < (_effectiveMinDuration - 0.05))
            {
                CustomMessageBox.Show(
                    $"La selección de audio ({selectedDuration:F1}s) no puede ser menor a la duración final establecida para el video ({_minRequiredDuration:F1}s).\n\nPor favor amplía la selección para que cubra la duración total del video.",
                    "Duración de audio insuficiente",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Guardar en config global
            ConfigService.UpdateConfig("Mp3 Start", _startTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Written with the invariant culture so Loaded can parse the values back under any
            // system locale.
            ConfigService.UpdateConfig("Mp3 End", _endTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
            this.Close();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void AudioTrimmerWindow_Closed(object sender, EventArgs e)
        {
            // The null-conditional calls cover a window closed after a failed load or before
            // anything was played; the device is stopped and disposed before the reader it plays
            // from.
            _outputDevice?.Stop();
            _outputDevice?.Dispose();
            _audioReader?.Dispose();
        }
    }
}
