/*
 * Lets the user pick a GoPro camera model, resolution, frame rate and field of view from four
 * linked combo boxes, and saves the choice through ConfigService. Choices cascade: the model
 * decides which resolutions are listed, and model plus resolution decide which FPS and FOV entries
 * are listed. Each rebuild keeps the previous or requested value if it is still listed, and
 * otherwise falls back to a default. On construction the saved values are applied in model,
 * resolution, then FPS/FOV order while _isInitializing keeps the change handlers idle. FOV is
 * stored as an English token but shown as a Spanish label, mapped both ways.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Sysavan.Services;
using Sysavan.Views.Windows;

namespace Sysavan.Views.Controls
{
    public partial class CamaraView : UserControl
    {
        /// <summary>
        /// Set only while LoadConfigurations applies saved values; both selection handlers return
        /// early while it is true, so selections made in code don't start extra cascades.
        /// </summary>
        private bool _isInitializing = false;

        public CamaraView()
        {
            InitializeComponent();
            LoadConfigurations();
        }

        private void CmbGoProModelo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check on CmbGoProResolucion keeps the handler from running before the
            // dependent combo box is assigned; an empty model selection is ignored.
            if (_isInitializing || CmbGoProResolucion == null || CmbGoProModelo.SelectedItem == null) return;
            UpdateSettingsByModel();
        }

        private void CmbGoProResolucion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same guard for the FPS and FOV boxes, which the rebuild writes to.
            if (_isInitializing || CmbGoProFPS == null || CmbGoProFOV == null) return;
            UpdateFpsFovByResolution();
        }

        /// <summary>
        /// Rebuilds the resolution list for the selected model, then cascades into the FPS/FOV
        /// rebuild. Gopro 6 and Gopro 7 Hero black get 720p and 1080p; every other model gets only
        /// 1080p.
        /// </summary>
        private void UpdateSettingsByModel(string targetResolution = null)
        {
            if (CmbGoProModelo.SelectedItem == null) return;

            string modelo = GetSelectedItemContent(CmbGoProModelo);
            // A resolution passed by the caller wins over the current selection, and it has to be
            // read before the Clear below empties the selection. Example: with model Gopro 6 Hero
            // black and a requested 720p, 720p stays selected; with any other model 1080p is
            // selected whatever was requested.
            string currentRes = targetResolution ?? GetSelectedItemContent(CmbGoProResolucion);

            CmbGoProResolucion.Items.Clear();

            if (modelo == "Gopro 6 Hero black" || modelo == "Gopro 7 Hero black")
            {
                CmbGoProResolucion.Items.Add("720p");
                CmbGoProResolucion.Items.Add("1080p");
                
                // Preserving current selection
                if (!string.IsNullOrEmpty(currentRes) && (currentRes == "720p" || currentRes == "1080p"))
                {
                    CmbGoProResolucion.SelectedItem = currentRes;
                }
                else
                {
                    CmbGoProResolucion.SelectedItem = "1080p";
                }
            }
            else
            {
                CmbGoProResolucion.Items.Add("1080p");
                CmbGoProResolucion.SelectedItem = "1080p";
            }

            // Called with no targets, so it keeps the FPS/FOV already selected if still valid;
            // during load the caller reapplies the saved values right after this.
            UpdateFpsFovByResolution();
        }

        /// <summary>
        /// Rebuilds the FPS and FOV lists from model and resolution. Only 720p narrows the default
        /// 60/120/240 FPS set: Gopro 6 offers 60 and Gopro 7 offers 240. Every branch lists the
        /// same two FOV entries.
        /// </summary>
        private void UpdateFpsFovByResolution(string targetFps = null, string targetFov = null)
        {
            string modelo = GetSelectedItemContent(CmbGoProModelo);
            string resolucion = GetSelectedItemContent(CmbGoProResolucion);

            // Store current selections before clearing
            string currentFps = targetFps ?? GetSelectedItemContent(CmbGoProFPS);
            // Selections are captured before clearing because the Clear calls drop them.
            string currentFov = targetFov ?? GetSelectedItemContent(CmbGoProFOV);

            CmbGoProFPS.Items.Clear();
            CmbGoProFOV.Items.Clear();

            if (modelo == "Gopro 6 Hero black")
            {
                if (resolucion == "720p")
                {
                    CmbGoProFPS.Items.Add("60");
                    CmbGoProFOV.Items.Add("Gran angular");
                    CmbGoProFOV.Items.Add("Lineal");
                }
                else
                {
                    CmbGoProFPS.Items.Add("60");
                    CmbGoProFPS.Items.Add("120");
                    CmbGoProFPS.Items.Add("240");
                    CmbGoProFOV.Items.Add("Gran angular");
                    CmbGoProFOV.Items.Add("Lineal");
                }
            }
            else if (modelo == "Gopro 7 Hero black")
            {
                if (resolucion == "720p")
                {
                    CmbGoProFPS.Items.Add("240");
                    CmbGoProFOV.Items.Add("Gran angular");
                    CmbGoProFOV.Items.Add("Lineal");
                }
                else
                {
                    CmbGoProFPS.Items.Add("60");
                    CmbGoProFPS.Items.Add("120");
                    CmbGoProFPS.Items.Add("240");
                    CmbGoProFOV.Items.Add("Gran angular");
                    CmbGoProFOV.Items.Add("Lineal");
                }
            }
            else
            {
                CmbGoProFPS.Items.Add("60");
                CmbGoProFPS.Items.Add("120");
                CmbGoProFPS.Items.Add("240");
                CmbGoProFOV.Items.Add("Gran angular");
                CmbGoProFOV.Items.Add("Lineal");
            }

            // Restore selections if they exist in the new lists
            if (!string.IsNullOrEmpty(currentFps) && CmbGoProFPS.Items.Contains(currentFps))
            {
                // The previous or requested value is restored only if the new list contains it;
                // otherwise the first entry is chosen. Example: Gopro 7 at 720p lists only 240, so
                // a requested 60 becomes 240.
                CmbGoProFPS.SelectedItem = currentFps;
            }
            else if (CmbGoProFPS.Items.Count > 0)
            {
                CmbGoProFPS.SelectedIndex = 0;
            }

            if (!string.IsNullOrEmpty(currentFov) && CmbGoProFOV.Items.Contains(currentFov))
            {
                CmbGoProFOV.SelectedItem = currentFov;
            }
            else if (CmbGoProFOV.Items.Count > 0)
            {
                CmbGoProFOV.SelectedIndex = 0;
            }
        }

        private void LoadConfigurations()
        {
            // The guard covers the whole load and is reset in finally even if reading the config
            // throws. Order matters: the model must be selected before resolutions can be listed,
            // and resolutions before FPS/FOV. The FPS/FOV step is repeated with the saved values
            // because the rebuild inside UpdateSettingsByModel has no saved targets.
            _isInitializing = true;
            try
            {
                // Missing keys fall back to Gopro 7 Hero black, 1080p, 60 FPS and Wide.
                string savedModelo = ConfigService.ReadConfig("Modelo") ?? "Gopro 7 Hero black";
                string savedResolucion = ConfigService.ReadConfig("Resolución") ?? "1080p";
                string savedFps = ConfigService.ReadConfig("FPS") ?? "60";
                string savedFov = ConfigService.ReadConfig("FOV") ?? "Wide";

                // Maps the stored FOV token to its label: Superview and Linear get their own
                // labels, and Wide or any other value becomes Gran angular.
                string savedFovLabel = savedFov == "Superview" ? "Super gran angular" : savedFov == "Linear" ? "Lineal" : "Gran angular";

                // Set Model
                SetComboValue(CmbGoProModelo, savedModelo);
                
                // Update Resolution based on saved Model
                UpdateSettingsByModel(savedResolucion);
                
                // Update FPS/FOV based on saved Resolution
                UpdateFpsFovByResolution(savedFps, savedFovLabel);
            }
            finally
            {
                _isInitializing = false;
            }
        }

        /// <summary>
        /// Reads the four current selections, converts the FOV label back to its token and writes
        /// each key separately. Any exception is reported in an error box instead of the
        /// confirmation.
        /// </summary>
        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var modelo = GetSelectedItemContent(CmbGoProModelo);
                var resolucion = GetSelectedItemContent(CmbGoProResolucion);
                var fps = GetSelectedItemContent(CmbGoProFPS);
                var fovLabel = GetSelectedItemContent(CmbGoProFOV);

                // Reverse of the load mapping; an empty or unrecognised label is saved as Wide.
                string fovValue = fovLabel == "Super gran angular" ? "Superview" : fovLabel == "Lineal" ? "Linear" : "Wide";

                // The camera type is always recorded as gopro alongside the settings.
                ConfigService.UpdateConfig("tipo de camara", "gopro");
                ConfigService.UpdateConfig("Modelo", modelo);
                ConfigService.UpdateConfig("Resolución", resolucion);
                ConfigService.UpdateConfig("FPS", fps);
                ConfigService.UpdateConfig("FOV", fovValue);

                CustomMessageBox.Show("Configuración de cámara guardada correctamente.", "Sysavan", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al guardar: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the Content of a ComboBoxItem or the text of a plain item, such as the strings
        /// added in code. A null box or no selection gives an empty string, which matches none of
        /// the model or resolution names compared against.
        /// </summary>
        private string GetSelectedItemContent(ComboBox cb)
        {
            if (cb == null || cb.SelectedItem == null) return string.Empty;
            if (cb.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? string.Empty;
            }
            return cb.SelectedItem.ToString();
        }

        /// <summary>
        /// Selects the first item whose text equals value ignoring case, so a saved "gopro 7 hero
        /// black" still matches "Gopro 7 Hero black". An empty value or empty list leaves the
        /// selection as it is; no match selects index 0.
        /// </summary>
        private void SetComboValue(ComboBox cb, string value)
        {
            if (string.IsNullOrEmpty(value) || cb.Items.Count == 0) return;

            for (int i = 0; i < cb.Items.Count; i++)
            {
                var current = cb.Items[i];
                string text = current is ComboBoxItem item ? item.Content?.ToString() : current.ToString();
                if (string.Equals(text, value, StringComparison.OrdinalIgnoreCase))
                {
                    cb.SelectedIndex = i;
                    return;
                }
            }
            // If not found, select first item
            cb.SelectedIndex = 0;
        }
    }
}
