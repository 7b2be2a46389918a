/*
 * Edits a ten-segment speed curve for a clip, along with render settings, and keeps both in step
 * with stored configuration. Each segment has a vertical slider whose position maps to a playback
 * speed between 0.2x and 3.0x. Moving a slider recolours that segment's badge, status text, reset
 * button and timeline block, then recomputes the segment's output duration and the clip's total.
 * The constructor builds the combo items and the slider columns before loading settings and the
 * curve, because loading selects combo items and writes slider values that must already exist. The
 * curve is stored as plain-text "start end speed" lines, and import and export use the same
 * format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sysavan.Services;
using Sysavan.Views.Windows;
using Microsoft.Win32;

namespace Sysavan.Views.Controls
{
    public partial class EfectosView : UserControl
    {
        /// <summary>
        /// These parallel lists are filled in the same order by GenerateSliders, so index i in
        /// every list belongs to segment i. Handlers read that index from a control's Tag and use
        /// it to reach the matching controls in all seven lists.
        /// </summary>
        private readonly List<Slider> _sliders = new List<Slider>();
        private readonly List<Border> _badges = new List<Border>();
        private readonly List<TextBlock> _speedLabels = new List<TextBlock>();
        private readonly List<TextBlock> _statusLabels = new List<TextBlock>();
        private readonly List<TextBlock> _durationLabels = new List<TextBlock>();
        private readonly List<Button> _segmentButtons = new List<Button>();
        private readonly List<Border> _timelineBlocks = new List<Border>();

        // Modern Colors
        private static readonly SolidColorBrush BrushFastText = new SolidColorBrush(Color.FromRgb(0, 229, 255));
        /// <summary>
        /// Each speed state has a text, background and border brush. Slider_ValueChanged swaps the
        /// whole set on the badge, speed label and status label, and reuses the text brush to
        /// colour the segment's timeline block.
        /// </summary>
        private static readonly SolidColorBrush BrushFastBg = new SolidColorBrush(Color.FromRgb(16, 43, 62));
        private static readonly SolidColorBrush BrushFastBorder = new SolidColorBrush(Color.FromRgb(0, 160, 231));

        private static readonly SolidColorBrush BrushNormalText = new SolidColorBrush(Color.FromRgb(224, 224, 224));
        private static readonly SolidColorBrush BrushNormalBg = new SolidColorBrush(Color.FromRgb(42, 42, 42));
        private static readonly SolidColorBrush BrushNormalBorder = new SolidColorBrush(Color.FromRgb(68, 68, 68));

        private static readonly SolidColorBrush BrushSlowText = new SolidColorBrush(Color.FromRgb(255, 82, 82));
        private static readonly SolidColorBrush BrushSlowBg = new SolidColorBrush(Color.FromRgb(58, 23, 29));
        private static readonly SolidColorBrush BrushSlowBorder = new SolidColorBrush(Color.FromRgb(255, 82, 82));

        public EfectosView()
        {
            InitializeComponent();
            // Order matters here: combo items must exist before LoadConfig selects among them, and
            // the sliders must exist before LoadEffects writes their values.
            PopulateComboBoxes();
            GenerateSliders();
            LoadConfig();
            LoadEffects();
        }

        /// <summary>
        /// Items are plain strings. SetComboValue matches stored config against this exact text and
        /// BtnGuardar saves the same text back, so rewording an item makes previously saved values
        /// stop matching.
        /// </summary>
        private void PopulateComboBoxes()
        {
            CmbCompresion.Items.Add("Más rápido, menos compresión");
            CmbCompresion.Items.Add("Balanceado");
            CmbCompresion.Items.Add("Más lento, mejor compresión");

            CmbCRF.Items.Add("Muy alta");
            CmbCRF.Items.Add("Alta");
            CmbCRF.Items.Add("Normal");
            CmbCRF.Items.Add("Media");
            CmbCRF.Items.Add("Baja");
            CmbCRF.Items.Add("Muy baja");

            CmbBitrate.Items.Add("Extrema");
            CmbBitrate.Items.Add("Muy alta");
            CmbBitrate.Items.Add("Alta");
            CmbBitrate.Items.Add("Buena");
            CmbBitrate.Items.Add("Media");
            CmbBitrate.Items.Add("Baja");
            CmbBitrate.Items.Add("Muy baja");
        }

        /// <summary>
        /// Clears both grids and all seven lists first, so running this again rebuilds the columns
        /// instead of duplicating them. TryFindResource returns null for a missing style, which
        /// leaves the default look.
        /// </summary>
        private void GenerateSliders()
        {
            GridSliders.Children.Clear();
            GridTimelineBar.Children.Clear();
            _sliders.Clear();
            _badges.Clear();
            _speedLabels.Clear();
            _statusLabels.Clear();
            _durationLabels.Clear();
            _segmentButtons.Clear();
            _timelineBlocks.Clear();

            var sliderStyle = TryFindResource("ModernVerticalSliderStyle") as Style;
            var resetBtnStyle = TryFindResource("SegmentResetBtnStyle") as Style;

            // The count of ten is repeated elsewhere: ApplyPreset, the divisor in the duration
            // methods, the loop in UpdateFinalDuration and the 0.1 fractions written to the curve
            // file all assume ten segments.
            for (int i = 0; i < 10; i++)
            {
                // Create a segment column
                Border container = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(37, 37, 38)),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(4, 10, 4, 10),
                    Margin = new Thickness(3, 0, 3, 0),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51)),
                    BorderThickness = new Thickness(1)
                };

                StackPanel panel = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Stretch
                };

                // 1. Speed Badge / Multiplier display
                Border badge = new Border
                {
                    Width = 56,
                    Height = 26,
                    CornerRadius = new CornerRadius(6),
                    Background = BrushNormalBg,
                    BorderBrush = BrushNormalBorder,
                    BorderThickness = new Thickness(1.5),
                    Padding = new Thickness(2)
                };

                TextBlock speedText = new TextBlock
                {
                    Text = "1.00x",
                    Foreground = BrushNormalText,
                    FontWeight = FontWeights.Bold,
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.Child = speedText;

                // 2. Status label (Normal, Rápida, Lenta, etc.)
                TextBlock statusText = new TextBlock
                {
                    Text = "Normal",
                    Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                    FontSize = 9.5,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 4, 0, 8)
                };

                // 3. Vertical Slider
                Slider slider = new Slider
                {
                    Orientation = Orientation.Vertical,
                    Minimum = -100,
                    Maximum = 100,
                    Value = 0,
                    Height = 125,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Style = sliderStyle,
                    Tag = i
                };
                // The handler is attached after Value is set in the initializer, so building a
                // column raises no change event. The column starts with its hard-coded "1.00x",
                // "Normal" and "1.0s" texts until LoadEffects refreshes the durations.
                slider.ValueChanged += Slider_ValueChanged;

                // 4. Estimated duration in seconds for this segment
                TextBlock durText = new TextBlock
                {
                    Text = "1.0s",
                    Foreground = new SolidColorBrush(Color.FromRgb(136, 136, 136)),
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 4)
                };

                // 5. Individual reset button
                Button resetBtn = new Button
                {
                    Content = $"{i + 1}",
                    Style = resetBtnStyle,
                    Tag = i,
                    ToolTip = $"Segmento {i + 1}: Clic para restablecer a 1.00x"
                };
                // The button's Tag holds the same segment index as the slider, so the click
                // handler can find the slider to reset.
                resetBtn.Click += BtnResetSingleSegment_Click;

                panel.Children.Add(badge);
                panel.Children.Add(statusText);
                panel.Children.Add(slider);
                panel.Children.Add(durText);
                panel.Children.Add(resetBtn);

                container.Child = panel;

                // Column i of both grids holds segment i, which keeps each slider column lined up
                // above its timeline block.
                Grid.SetColumn(container, i);
                GridSliders.Children.Add(container);

                // 6. Timeline Bar Segment
                Border timelineSeg = new Border
                {
                    Height = 4,
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(1, 0, 1, 0),
                    Background = new SolidColorBrush(Color.FromRgb(102, 102, 102))
                };
                Grid.SetColumn(timelineSeg, i);
                GridTimelineBar.Children.Add(timelineSeg);

                // All seven lists are appended together so their indices stay aligned.
                _sliders.Add(slider);
                _badges.Add(badge);
                _speedLabels.Add(speedText);
                _statusLabels.Add(statusText);
                _durationLabels.Add(durText);
                _segmentButtons.Add(resetBtn);
                _timelineBlocks.Add(timelineSeg);
            }
        }

        // ------------------------------------------------
        // Piecewise linear mapping: Slider [-100, 100] <-> Speed [0.2, 3.0]
        // ------------------------------------------------
        private double GetSpeedFromSlider(double sliderVal)
        {
            // Two linear pieces meet at slider 0, which gives 1.0x. The positive half covers 2.0
            // of speed and the negative half covers 0.8. For example, 50 gives 1 + 2*0.5 = 2.00x,
            // and −50 gives 1 − 0.8*0.5 = 0.60x. Rounding to two decimals makes small moves near
            // zero read as exactly 1.00x, since 0.2 gives 1.004.
            double speed;
            if (sliderVal >= 0)
            {
                // Positive side: 0 -> 1.0, 100 -> 3.0
                speed = 1.0 + (2.0 * (sliderVal / 100.0));
            }
            else
            {
                // Negative side: 0 -> 1.0, -100 -> 0.2
                speed = 1.0 + (0.8 * (sliderVal / 100.0));
            }

            // Round to two decimals
            speed = Math.Round(speed, 2);
            // After rounding, the clamp keeps the result within 0.20 to 3.00 even if a value
            // outside ±100 is passed in.
            if (speed < 0.20) speed = 0.20;
            if (speed > 3.00) speed = 3.00;

            return speed;
        }

        private double GetSliderFromSpeed(double speed)
        {
            // This inverts GetSpeedFromSlider without clamping. For example, 2.0 gives 50 and 0.62
            // gives −47.5. A speed of 5.0 gives 200, which the WPF Slider coerces to its Maximum
            // of 100, so out-of-range speeds end up at 3.0x or 0.2x once assigned.
            if (speed >= 1.0)
                return ((speed - 1.0) / 2.0) * 100.0;
            else
                return ((speed - 1.0) / 0.8) * 100.0;
        }

        // ------------------------------------------------
        // Event Handlers
        // ------------------------------------------------
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The Tag index set in GenerateSliders selects which segment's controls to update. A
            // sender without a valid index is ignored.
            if (sender is Slider slider && slider.Tag is int index && index >= 0 && index < _sliders.Count)
            {
                double speed = GetSpeedFromSlider(slider.Value);

                _speedLabels[index].Text = $"{speed:F2}x";

                // The branches compare the rounded speed, so only an exact 1.00 counts as Normal.
                // Anything above uses the fast colours and anything below uses the slow ones.
                if (speed > 1.0)
                {
                    // Rapid / Adelantado
                    _badges[index].Background = BrushFastBg;
                    _badges[index].BorderBrush = BrushFastBorder;
                    _speedLabels[index].Foreground = BrushFastText;
                    // At 2.0x and above the segment is labelled "Muy Rápida". Between 1.01x and
                    // 1.99x it is "Rápida".
                    _statusLabels[index].Text = speed >= 2.0 ? "Muy Rápida" : "Rápida";
                    _statusLabels[index].Foreground = BrushFastText;

                    _segmentButtons[index].Background = new SolidColorBrush(Color.FromRgb(0, 92, 158));
                    _segmentButtons[index].BorderBrush = BrushFastBorder;
                    _segmentButtons[index].Foreground = Brushes.White;

                    _timelineBlocks[index].Background = BrushFastText;
                }
                else if (speed < 1.0)
                {
                    // Slow / Retardado
                    _badges[index].Background = BrushSlowBg;
                    _badges[index].BorderBrush = BrushSlowBorder;
                    _speedLabels[index].Foreground = BrushSlowText;
                    // At 0.5x and below the segment is labelled "Muy Lenta". Between 0.51x and
                    // 0.99x it is "Lenta".
                    _statusLabels[index].Text = speed <= 0.5 ? "Muy Lenta" : "Lenta";
                    _statusLabels[index].Foreground = BrushSlowText;

                    _segmentButtons[index].Background = new SolidColorBrush(Color.FromRgb(122, 26, 36));
                    _segmentButtons[index].BorderBrush = BrushSlowBorder;
                    _segmentButtons[index].Foreground = Brushes.White;

                    _timelineBlocks[index].Background = BrushSlowText;
                }
                else
                {
                    // Neutral / Normal
                    _badges[index].Background = BrushNormalBg;
                    _badges[index].BorderBrush = BrushNormalBorder;
                    _speedLabels[index].Foreground = BrushNormalText;
                    _statusLabels[index].Text = "Normal";
                    _statusLabels[index].Foreground = new SolidColorBrush(Color.FromRgb(140, 140, 140));

                    _segmentButtons[index].Background = new SolidColorBrush(Color.FromRgb(45, 45, 48));
                    _segmentButtons[index].BorderBrush = BrushNormalBorder;
                    _segmentButtons[index].Foreground = new SolidColorBrush(Color.FromRgb(170, 170, 170));

                    _timelineBlocks[index].Background = new SolidColorBrush(Color.FromRgb(102, 102, 102));
                }

                // The segment's own label is refreshed first, then the clip total, which reads
                // every slider again.
                UpdateSegmentDuration(index, speed);
                UpdateFinalDuration();
            }
        }

        private void UpdateSegmentDuration(int index, double speed)
        {
            // Each segment covers a tenth of the clip's length, and playing it at a given speed
            // divides that time. For a 10 s clip the slice is 1.0 s, so speed 2.0 shows "0.5s" and
            // speed 0.2 shows "5.0s". If SldDuracion is missing, 10 s is assumed.
            if (index < 0 || index >= _durationLabels.Count) return;

            double totalDuration = SldDuracion != null ? SldDuracion.Value : 10.0;
            double baseSlice = totalDuration / 10.0;
            double outputDuration = speed > 0 ? baseSlice / speed : baseSlice;

            _durationLabels[index].Text = $"{outputDuration:F1}s";
        }

        private void BtnResetSingleSegment_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int index && index >= 0 && index < _sliders.Count)
            {
                // Setting the value to 0 raises ValueChanged, which restores the Normal look and
                // 1.00x. If the slider is already at 0, no event fires and nothing changes.
                _sliders[index].Value = 0;
            }
        }

        private void ApplyPreset(double[] speeds)
        {
            // A preset must hold exactly ten speeds. Any other length is ignored without changing
            // the sliders.
            if (speeds == null || speeds.Length != 10) return;

            for (int i = 0; i < 10; i++)
            {
                if (i < _sliders.Count)
                {
                    // Each assignment raises ValueChanged when the value actually changes, so the
                    // visuals and the total refresh segment by segment.
                    _sliders[i].Value = GetSliderFromSpeed(speeds[i]);
                }
            }
        }

        private void BtnPresetClasico_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(new double[] { 0.98, 1.00, 1.64, 3.00, 0.62, 0.20, 1.00, 2.00, 2.50, 3.00 });
        }

        private void BtnPresetLenta_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(new double[] { 0.93, 0.81, 0.40, 0.40, 0.20, 0.74, 0.93, 1.15, 1.48, 3.00 });
        }

        private void BtnPresetRapido_Click(object sender, RoutedEventArgs e)
        {
            // Every segment is set to 2.0x, which is slider 50. With a 10 s clip the total becomes
            // 10 × 1.0 / 2.0 = 5.0 s.
            ApplyPreset(new double[] { 2.00, 2.00, 2.00, 2.00, 2.00, 2.00, 2.00, 2.00, 2.00, 2.00 });
        }

        private void BtnPresetRampa_Click(object sender, RoutedEventArgs e)
        {
            ApplyPreset(new double[] { 0.30, 0.50, 0.80, 1.00, 1.30, 1.60, 2.00, 2.30, 2.60, 3.00 });
        }

        private void BtnPresetNormal_Click(object sender, RoutedEventArgs e)
        {
            // Every segment is set to 1.0x, which is slider 0.
            ApplyPreset(new double[] { 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0, 1.0 });
        }

        // ------------------------------------------------
        // Configuration and Persistence
        // ------------------------------------------------
        private void LoadConfig()
        {
            // The duration is parsed with the current culture, unlike the curve file. An
            // unparsable value leaves the slider at its existing value.
            string duracionStr = ConfigService.ReadConfig("Duración") ?? "10";
            if (double.TryParse(duracionStr, out double dur))
            {
                SldDuracion.Value = dur;
            }

            // The default text is used only when the stored value is missing or empty. A stored
            // value that matches no item selects the first item instead.
            SetComboValue(CmbCompresion, ConfigService.ReadConfig("Compresión de video"), "Balanceado");
            SetComboValue(CmbCRF, ConfigService.ReadConfig("Calidad de compresión"), "Normal");
            SetComboValue(CmbBitrate, ConfigService.ReadConfig("Calidad de video"), "Alta");
            SetComboValue(CmbOrientacion, ConfigService.ReadConfig("Orientación video"), "Vertical");
            SetComboValue(CmbInterpolacion, ConfigService.ReadConfig("Interpolación"), "Suave");

            // The boomerang flag is stored as "1"/"0" and GPU rendering as "si"/"no". These must
            // match what BtnGuardar writes.
            string booStr = ConfigService.ReadConfig("Efecto boomerang") ?? "0";
            ChkBoomerang.IsChecked = (booStr == "1");

            string gpuStr = ConfigService.ReadConfig("render gpu") ?? "no";
            ChkGPU.IsChecked = (gpuStr == "si");

            string codecStr = ConfigService.ReadConfig("Codec") ?? "libx264";
            // Codec names map to CmbCodec positions 0 to 3, and BtnGuardar uses the same mapping
            // in reverse. An unrecognised name falls back to position 0.
            if (codecStr == "libx264") CmbCodec.SelectedIndex = 0;
            else if (codecStr == "h264_nvenc") CmbCodec.SelectedIndex = 1;
            else if (codecStr == "h264_amf") CmbCodec.SelectedIndex = 2;
            else if (codecStr == "h264_qsv") CmbCodec.SelectedIndex = 3;
            else CmbCodec.SelectedIndex = 0;
        }

        private void LoadEffects()
        {
            string[] linesToRead = null;
            try
            {
                // The file in the Personal-folder location is read only when the config directory
                // has no efectos.json.
                string path = Path.Combine(ConfigService.GetConfigDir(), "efectos.json");
                if (!File.Exists(path))
                {
                    string personalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), @"Zalrevia 360 Software\config\efectos.json");
                    if (File.Exists(personalPath)) path = personalPath;
                }

                if (File.Exists(path))
                {
                    linesToRead = File.ReadAllLines(path);
                    // Line i sets segment i, and lines beyond the tenth are ignored. Only the
                    // third token, the speed, is used; the start and end tokens are not checked.
                    // Blank or malformed lines leave that slider where it is.
                    for (int i = 0; i < linesToRead.Length && i < _sliders.Count; i++)
                    {
                        string line = linesToRead[i].Trim();
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        string[] sp = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // Parsing with invariant culture matches the format SaveEffects writes, so
                        // "1.64" reads correctly even on a locale that uses a comma for decimals.
                        if (sp.Length >= 3 && double.TryParse(sp[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double speedVal))
                        {
                            _sliders[i].Value = GetSliderFromSpeed(speedVal);
                        }
                    }
                }
                else
                {
                    // Blank defaults
                    foreach (var s in _sliders) s.Value = 0;
                }
            }
            catch (Exception ex)
            {
                // Errors are only written to the console. Sliders set before the failure keep
                // their new values.
                Console.WriteLine("[EfectosView] Error cargando efectos.json: " + ex.Message);
            }

            // These calls run after the try/catch in every case, replacing the hard-coded "1.0s"
            // texts. They also cover sliders whose value did not change and so raised no event.
            UpdateAllSegmentDurations();
            UpdateFinalDuration();
        }

        /// <summary>
        /// Writes one plain-text line per segment, "start end speed", despite the .json name. Start
        /// and end are fractions of the clip from 0.0 to 1.0, and all numbers use invariant culture
        /// so the file reads the same on any locale. The file is overwritten each time. Returns false
        /// when the file could not be written.
        /// </summary>
        private bool SaveEffects()
        {
            try
            {
                string path = Path.Combine(ConfigService.GetConfigDir(), "efectos.json");
                using (StreamWriter sw = new StreamWriter(path, false, Encoding.UTF8))
                {
                    for (int i = 0; i < _sliders.Count; i++)
                    {
                        // i * 0.1 can carry floating-point error, such as 0.30000000000000004 for
                        // i = 3. The F1 format prints it as 0.3.
                        double origS = i * 0.1;
                        double origE = (i + 1) * 0.1;
                        // The speed is recomputed from the slider, so the file holds the same
                        // two-decimal value the badge shows.
                        double speed = GetSpeedFromSlider(_sliders[i].Value);
                        sw.WriteLine($"{origS.ToString("F1", CultureInfo.InvariantCulture)} {origE.ToString("F1", CultureInfo.InvariantCulture)} {speed.ToString("F2", CultureInfo.InvariantCulture)}");
                    }
                }
                // True is returned only after the using block has flushed and closed the writer.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[EfectosView] Error guardando efectos.json: " + ex.Message);
                LogService.LogError("Error guardando efectos.json", ex);
                // Returning false lets BtnGuardar show its error message instead of the success
                // message.
                return false;
            }
        }

        /// <summary>
        /// Handles both plain-string items added in code and ComboBoxItem entries, comparing the
        /// latter by their Content text. The first match wins.
        /// </summary>
        private void SetComboValue(ComboBox cb, string val, string defaultVal)
        {
            string targetVal = string.IsNullOrEmpty(val) ? defaultVal : val;
            foreach (var item in cb.Items)
            {
                if (item is string str && str == targetVal)
                {
                    cb.SelectedItem = item;
                    return;
                }
                if (item is ComboBoxItem cbi && cbi.Content.ToString() == targetVal)
                {
                    cb.SelectedItem = item;
                    return;
                }
            }
            // This fallback selects the first item, not defaultVal, when the target text matches
            // nothing.
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
        }

        private void SldDuracion_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (LblDuracionVal != null)
            {
                // The label shows whole seconds, but the segment and total durations use the
                // unrounded slider value. For example, 12.4 shows "12s" while each slice is 1.24
                // s.
                int rounded = (int)Math.Round(SldDuracion.Value);
                LblDuracionVal.Text = $"{rounded}s";
                UpdateAllSegmentDurations();
                UpdateFinalDuration();
            }
        }

        private void OnConfigChanged(object sender, RoutedEventArgs e)
        {
            // Used for options that change the total without touching any slider, such as the
            // boomerang checkbox.
            UpdateFinalDuration();
        }

        private void UpdateAllSegmentDurations()
        {
            for (int i = 0; i < _sliders.Count; i++)
            {
                double speed = GetSpeedFromSlider(_sliders[i].Value);
                UpdateSegmentDuration(i, speed);
            }
        }

        private void UpdateFinalDuration()
        {
            // Returns early when the sliders have not been built or the result label is
            // unavailable.
            if (_sliders == null || _sliders.Count == 0 || LblDuracionFinal == null) return;

            double totalDur = SldDuracion.Value;
            double baseSlice = totalDur / 10.0;
            double finalDur = 0.0;

            // The loop runs over a fixed ten, matching the ten sliders GenerateSliders creates.
            for (int i = 0; i < 10; i++)
            {
                double speed = GetSpeedFromSlider(_sliders[i].Value);
                // Each segment contributes baseSlice / speed. For example, the Rampa preset on a
                // 10 s clip sums 1/0.3 + 1/0.5 + … + 1/3.0 ≈ 10.63, which is shown as 10.6 s.
                finalDur += (baseSlice / speed);
            }

            bool boo = ChkBoomerang.IsChecked == true;
            if (boo)
            {
                // Boomerang doubles the total, so in that example 21.26 s is shown as 21.3.
                finalDur *= 2.0;
            }

            double rounded = Math.Round(finalDur, 1);
            LblDuracionFinal.Text = $"{rounded.ToString("0.0", CultureInfo.InvariantCulture)} seg {(boo ? "• Con Boomerang (x2)" : "• Sin Boomerang")}";

            // "Duración final" is written to configuration on every recalculation, including
            // during slider drags and construction, without waiting for the save button.
            ConfigService.UpdateConfig("Duración final", rounded.ToString(CultureInfo.InvariantCulture));
        }

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // The duration is stored as whole seconds, which LoadConfig later parses back.
            int rDur = (int)Math.Round(SldDuracion.Value);
            ConfigService.UpdateConfig("Duración", rDur.ToString());

            // Only string items are saved for these three boxes, and ComboBoxItem content for
            // orientation and interpolation, mirroring how SetComboValue matches them on load.
            if (CmbCompresion.SelectedItem is string sc)
                ConfigService.UpdateConfig("Compresión de video", sc);
            if (CmbCRF.SelectedItem is string sq)
                ConfigService.UpdateConfig("Calidad de compresión", sq);
            if (CmbBitrate.SelectedItem is string sb)
                ConfigService.UpdateConfig("Calidad de video", sb);
            if (CmbOrientacion.SelectedItem is ComboBoxItem co)
                ConfigService.UpdateConfig("Orientación video", co.Content.ToString());
            if (CmbInterpolacion.SelectedItem is ComboBoxItem ci)
                ConfigService.UpdateConfig("Interpolación", ci.Content.ToString());

            ConfigService.UpdateConfig("Efecto boomerang", ChkBoomerang.IsChecked == true ? "1" : "0");
            ConfigService.UpdateConfig("render gpu", ChkGPU.IsChecked == true ? "si" : "no");

            // If no item is selected or the index is above 3, no codec is written and the
            // previously stored value stays.
            if (CmbCodec.SelectedIndex == 0) ConfigService.UpdateConfig("Codec", "libx264");
            else if (CmbCodec.SelectedIndex == 1) ConfigService.UpdateConfig("Codec", "h264_nvenc");
            else if (CmbCodec.SelectedIndex == 2) ConfigService.UpdateConfig("Codec", "h264_amf");
            else if (CmbCodec.SelectedIndex == 3) ConfigService.UpdateConfig("Codec", "h264_qsv");

            // The config keys above are already written before the curve is saved. A failed curve
            // write shows an error and skips the success message.
            if (!SaveEffects())
            {
                CustomMessageBox.Show("No se pudo guardar la curva de tiempos (efectos.json). Verifica que la carpeta de configuración se pueda escribir.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            CustomMessageBox.Show("Configuración de render y curva de tiempos guardada correctamente.", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "Archivo de Efectos (*.json)|*.json|Archivo de Texto (*.txt)|*.txt",
                FileName = "efectos_360.json",
                Title = "Exportar Curva de Velocidad"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Uses the same "start end speed" format as SaveEffects and overwrites the
                    // chosen file. The stored efectos.json is left untouched.
                    using (StreamWriter sw = new StreamWriter(dlg.FileName, false, Encoding.UTF8))
                    {
                        for (int i = 0; i < _sliders.Count; i++)
                        {
                            double origS = i * 0.1;
                            double origE = (i + 1) * 0.1;
                            double speed = GetSpeedFromSlider(_sliders[i].Value);
                            sw.WriteLine($"{origS.ToString("F1", CultureInfo.InvariantCulture)} {origE.ToString("F1", CultureInfo.InvariantCulture)} {speed.ToString("F2", CultureInfo.InvariantCulture)}");
                        }
                    }
                    CustomMessageBox.Show("Curva de efectos exportada exitosamente.", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    // Any write failure, such as a locked or read-only file, is reported with its
                    // exception message.
                    CustomMessageBox.Show($"Error exportando: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Archivos de Efectos (*.json;*.txt)|*.json;*.txt",
                Title = "Importar Curva de Velocidad"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    string[] lines = File.ReadAllLines(dlg.FileName);
                    // Parsing follows LoadEffects: line i sets segment i, and sliders without a
                    // usable line keep their current value. Nothing is persisted until the save
                    // button is used.
                    for (int i = 0; i < lines.Length && i < _sliders.Count; i++)
                    {
                        string line = lines[i].Trim();
                        if (string.IsNullOrWhiteSpace(line)) continue;

                        string[] sp = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (sp.Length >= 3 && double.TryParse(sp[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double speedVal))
                        {
                            _sliders[i].Value = GetSliderFromSpeed(speedVal);
                        }
                    }

                    // The explicit refresh covers imports where no slider value changed and so no
                    // ValueChanged event updated the labels.
                    UpdateAllSegmentDurations();
                    UpdateFinalDuration();
                    CustomMessageBox.Show("Curva de efectos importada correctamente.", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show($"Error importando: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
