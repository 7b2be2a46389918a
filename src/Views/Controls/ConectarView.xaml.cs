/*
 * Lists the Wi-Fi adapters found by WifiStatusService and stores the chosen one under the
 * "adapter" config key. Every two seconds it refreshes SSID, state, signal and a green or blue
 * camera-connection banner for that adapter. Detection runs at construction and on the detect
 * button, and the DispatcherTimer started in the constructor is stopped when the control unloads.
 * Every refresh goes through UpdateConnectionState, which runs the status query on a background
 * thread and lets only one query run at a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using Sysavan.Services;
using Sysavan.Views.Windows;

namespace Sysavan.Views.Controls
{
    public partial class ConectarView : UserControl
    {
        private DispatcherTimer _timer;
        /// <summary>
        /// The adapter that status queries target; null when only the placeholder entry is listed.
        /// </summary>
        private string _selectedAdapter;
        /// <summary>
        /// True while a status query is running; later calls return at once instead of waiting.
        /// </summary>
        private bool _isUpdatingConnection = false; // Flag para evitar race conditions

        public ConectarView()
        {
            InitializeComponent();
            DetectAdapters();
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(2);
            _timer.Tick += Timer_Tick;
            _timer.Start();
            this.Unloaded += ConectarView_Unloaded;
        }

        private void ConectarView_Unloaded(object sender, RoutedEventArgs e)
        {
            _timer?.Stop();
        }

        private void BtnDetectar_Click(object sender, RoutedEventArgs e)
        {
            DetectAdapters();
        }

        private void CmbAdaptadores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbAdaptadores.SelectedItem != null)
            {
                _selectedAdapter = CmbAdaptadores.SelectedItem.ToString();
                
                // The placeholder entry is never saved as the adapter.
                if (_selectedAdapter != "No se encontró adaptador")
                {
                    ConfigService.UpdateConfig("adapter", _selectedAdapter);
                }
                
                UpdateConnectionState();
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            UpdateConnectionState();
        }

        private void DetectAdapters()
        {
            // The handler is detached while the list is refilled, so clearing and reselecting
            // don't write to config or start extra queries. It is reattached in finally even if
            // detection throws.
            CmbAdaptadores.SelectionChanged -= CmbAdaptadores_SelectionChanged;
            CmbAdaptadores.Items.Clear();
            try
            {
                var adapters = WifiStatusService.DetectAdapters();
                if (adapters.Count > 0)
                {
                    foreach (var adapter in adapters)
                    {
                        CmbAdaptadores.Items.Add(adapter);
                    }
                    
                    // Cargar lo que estaba guardado en el config o seleccionar el primero
                    var savedAdapter = ConfigService.ReadConfig("adapter");
                    // A saved adapter is restored only if it is still detected; otherwise the
                    // first one is selected, and with the handler detached that choice is not
                    // written to config.
                    if (!string.IsNullOrEmpty(savedAdapter) && CmbAdaptadores.Items.Contains(savedAdapter))
                    {
                        CmbAdaptadores.SelectedItem = savedAdapter;
                        _selectedAdapter = savedAdapter;
                    }
                    else
                    {
                        CmbAdaptadores.SelectedIndex = 0;
                        _selectedAdapter = CmbAdaptadores.SelectedItem.ToString();
                    }
                }
                else
                {
                    CmbAdaptadores.Items.Add("No se encontró adaptador");
                    CmbAdaptadores.SelectedIndex = 0;
                    _selectedAdapter = null;
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al detectar adaptadores: " + ex.Message, "Sysavan", MessageBoxButton.OK, MessageBoxImage.None);
            }
            finally
            {
                CmbAdaptadores.SelectionChanged += CmbAdaptadores_SelectionChanged;
            }
            
            // Runs after both success and failure, so the display refreshes for whichever adapter
            // is now set.
            UpdateConnectionState();
        }

        /// <summary>
        /// Timer ticks that arrive while a query is still running are skipped, not queued.
        /// </summary>
        private async void UpdateConnectionState()
        {
            if (_isUpdatingConnection) return;
            _isUpdatingConnection = true;

            try
            {
                // The adapter is copied before the background call, so the query uses the value
                // current at the start even if the selection changes meanwhile. After the await,
                // execution resumes on the UI thread, so the controls can be set directly.
                var adapter = _selectedAdapter;
                var wifiInfo = await Task.Run(() => WifiStatusService.GetWifiStatus(adapter));
                
                TxtSSID.Text = wifiInfo.Ssid;
                LblEstado.Text = wifiInfo.State;
                LblSenal.Text = wifiInfo.Signal;
                
                if (wifiInfo.IsCameraConnected)
                {
                    BorderConnectionStatus.Background = new SolidColorBrush(Color.FromRgb(46, 165, 114)); // Verde
                    LblConnectionStatus.Text = "Conexión exitosa";
                }
                else
                {
                    BorderConnectionStatus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1B54BD")); // Azul
                    LblConnectionStatus.Text = "Desconectado";
                }
            }
            catch
            {
                // Ignorar errores de scan en background
            }
            finally
            {
                // Reset in finally so a failed query doesn't block all later refreshes.
                _isUpdatingConnection = false;
            }
        }
    }
}
