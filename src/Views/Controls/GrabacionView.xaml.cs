/*
 * Runs one capture cycle of a camera booth from a WPF control: a button starts a three-second
 * countdown, the camera records for a configured number of seconds, and the clip is then stopped,
 * downloaded, measured and queued for rendering. The video list, the rendered counter and a
 * one-slot semaphore are static, so every instance of the control shows the same rows and renders
 * run one at a time across all of them. While the control is loaded, a DispatcherTimer polls the
 * Wi-Fi camera status every two seconds. Which buttons are enabled and which message is shown
 * depend on _isRecording, _isDownloading, the countdown timer's IsEnabled and the Estado strings
 * of the rows.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Sysavan.Services;
using Sysavan.Views.Windows;

namespace Sysavan.Views.Controls
{
    public partial class GrabacionView : UserControl
    {
        // Variables Estáticas para compartir la lista de grabaciones y procesos en curso entre pestañas
        private static readonly ObservableCollection<VideoItem> _sharedListaVideos = new ObservableCollection<VideoItem>();
        /// <summary>
        /// Counts renders finished since startup or since the last clear. Only ProcessRenderAsync
        /// increments it, after a successful render, and BtnLimpiar_Click resets it.
        /// </summary>
        private static int _sharedVideosRenderizadosCount = 0;
        /// <summary>
        /// With an initial and maximum count of 1, only one ProcessRenderAsync runs FFmpeg at a
        /// time. Later calls wait in WaitAsync while their rows show 'En cola'.
        /// </summary>
        private static readonly SemaphoreSlim _renderLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Every instance returns the same static collection, so a row added in one instance
        /// appears in all of them.
        /// </summary>
        public ObservableCollection<VideoItem> ListaVideos => _sharedListaVideos;
        private readonly CameraControlService _cameraControlService = new CameraControlService();
        private readonly FFmpegService _ffmpegService = new FFmpegService();

        /// <summary>
        /// Ticks once per second during the countdown. Other handlers check its IsEnabled to tell
        /// whether a countdown is in progress.
        /// </summary>
        private DispatcherTimer _countdownTimer;
        /// <summary>
        /// Ticks every 200 ms during recording to advance _recordingElapsed and the progress bar.
        /// </summary>
        private DispatcherTimer _recordingTimer;
        private DispatcherTimer _statusMonitorTimer;
        /// <summary>
        /// Counted in seconds from timer ticks rather than read from a clock: each tick adds 0.2.
        /// </summary>
        private double _recordingElapsed = 0;
        /// <summary>
        /// Replaced from configuration each time a recording starts, so 10 only holds before the
        /// first recording.
        /// </summary>
        private double _recordingDuration = 10;
        private int _countdownTime = 3;
        private bool _isRecording = false;
        private bool _isDownloading = false;
        /// <summary>
        /// Stops two polls from overlapping when a Wi-Fi query takes longer than the two-second
        /// tick.
        /// </summary>
        private bool _isUpdatingStatus = false;

        /// <summary>
        /// The grid is bound to the shared list, and the configured camera state is shown at once,
        /// before the first Wi-Fi poll replaces it.
        /// </summary>
        public GrabacionView()
        {
            InitializeComponent();
            GridVideos.ItemsSource = _sharedListaVideos;
            this.Loaded += GrabacionView_Loaded;
            this.Unloaded += GrabacionView_Unloaded;
            LoadCameraStatus();
            ActualizarEstadoDesdeLista();
        }

        /// <summary>
        /// Runs each time the control enters the visual tree. Returning to this view therefore
        /// resumes polling and rereads the shared list state, which another instance or a
        /// background render may have changed.
        /// </summary>
        private void GrabacionView_Loaded(object sender, RoutedEventArgs e)
        {
            StartStatusMonitor();
            ActualizarEstadoDesdeLista();
        }

        /// <summary>
        /// Rebuilds the counters and button state from the shared list alone. While any row is
        /// 'Renderizando...' or 'En cola', both buttons are disabled. Otherwise they are enabled
        /// only when this instance is neither recording nor downloading, and in that idle case the
        /// info message is left as it is.
        /// </summary>
        private void ActualizarEstadoDesdeLista()
        {
            if (LblCola != null)
                LblCola.Text = $"Videos en cola: {_sharedListaVideos.Count}";
            if (LblRenderizados != null)
                LblRenderizados.Text = $"Videos renderizados: {_sharedVideosRenderizadosCount}";

            // These two Estado literals mark active work and must match the strings written in
            // DetenerYProcesarGrabacionAsync and ProcessRenderAsync.
            bool hayProcesos = _sharedListaVideos.Any(v => v.Estado == "Renderizando..." || v.Estado == "En cola");
            if (hayProcesos)
            {
                if (LblInfoMessage != null)
                {
                    LblInfoMessage.Text = "Renderizando videos en segundo plano...";
                    LblInfoMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xC0, 0xFF));
                }
                if (PbGeneral != null)
                {
                    PbGeneral.Visibility = Visibility.Visible;
                    PbGeneral.IsIndeterminate = true;
                }
                if (BtnGrabar != null) BtnGrabar.IsEnabled = false;
                if (BtnDetener != null) BtnDetener.IsEnabled = false;
            }
            else
            {
                if (!_isRecording && !_isDownloading)
                {
                    if (PbGeneral != null)
                    {
                        PbGeneral.Visibility = Visibility.Hidden;
                        PbGeneral.IsIndeterminate = false;
                    }
                    if (BtnGrabar != null) BtnGrabar.IsEnabled = true;
                    if (BtnDetener != null) BtnDetener.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Only the poll timer stops here; a countdown, recording or render already running keeps
        /// going.
        /// </summary>
        private void GrabacionView_Unloaded(object sender, RoutedEventArgs e)
        {
            StopStatusMonitor();
        }

        /// <summary>
        /// The timer is created once and reused on later loads, so Tick is subscribed a single
        /// time. The first poll starts immediately, without being awaited, instead of after two
        /// seconds.
        /// </summary>
        private void StartStatusMonitor()
        {
            if (_statusMonitorTimer == null)
            {
                _statusMonitorTimer = new DispatcherTimer();
                _statusMonitorTimer.Interval = TimeSpan.FromSeconds(2);
                _statusMonitorTimer.Tick += StatusMonitorTimer_Tick;
            }
            _statusMonitorTimer.Start();
            UpdateStatusAsync();
        }

        private void StopStatusMonitor()
        {
            if (_statusMonitorTimer != null)
            {
                _statusMonitorTimer.Stop();
            }
        }

        /// <summary>
        /// Any exception from the poll is swallowed inside UpdateStatusAsync, so this async void
        /// handler does not throw.
        /// </summary>
        private async void StatusMonitorTimer_Tick(object sender, EventArgs e)
        {
            await UpdateStatusAsync();
        }

        /// <summary>
        /// Only the constructor calls this. The mode defaults to 'gopro'. For 'iphone' or
        /// 'android', the state comes from that device's own key and the signal label gets a fixed
        /// Wi-Fi text. Any state other than 'conectado', in any letter case, shows the warning
        /// message.
        /// </summary>
        private void LoadCameraStatus()
        {
            string estado = ConfigService.ReadConfig("estado") ?? "Desconectado";
            string señal = ConfigService.ReadConfig("sign") ?? "Sin señal";
            var modo = ConfigService.ReadConfig("tipo de camara")?.ToLower() ?? "gopro";

            if (modo == "iphone")
            {
                estado = ConfigService.ReadConfig("iphone_estado") ?? "Desconectado";
                señal = "WIFI (iPhone)";
            }
            else if (modo == "android")
            {
                estado = ConfigService.ReadConfig("android_estado") ?? "Desconectado";
                señal = "WIFI (Android)";
            }
            LblEstadoCamara.Text = estado;
            LblSenalCamara.Text = señal;

            ActualizarColorEstado(estado);

            if (!estado.Equals("conectado", StringComparison.OrdinalIgnoreCase))
            {
                LblInfoMessage.Text = "Por favor, verifica la conexión de tu cámara";
                LblInfoMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x78, 0x78));
            }
        }

        /// <summary>
        /// Runs the Wi-Fi query on a thread-pool thread, then writes the labels after the await,
        /// back on the UI context. The info message is touched only when idle, meaning no
        /// recording, download, running countdown or active row. A disconnected camera always sets
        /// the warning. A connected camera replaces only the two disconnection messages, so other
        /// text such as 'Lista limpiada' stays.
        /// </summary>
        private async Task UpdateStatusAsync()
        {
            // A tick that arrives while the previous query is still running is dropped, not
            // queued.
            if (_isUpdatingStatus) return;
            _isUpdatingStatus = true;

            try
            {
                var status = await Task.Run(() => WifiStatusService.GetWifiStatus());
                // From here on, the labels depend only on the Wi-Fi status, whatever camera mode
                // LoadCameraStatus used.
                string nuevoEstado = status.IsCameraConnected ? "Conectado" : "Desconectado";
                string nuevaSeñal = status.Signal;

                LblEstadoCamara.Text = nuevoEstado;
                LblSenalCamara.Text = nuevaSeñal;

                ActualizarColorEstado(nuevoEstado);

                if (!_isRecording && !_isDownloading &&
                    (_countdownTimer == null || !_countdownTimer.IsEnabled))
                {
                    bool hayVideosActivos = _sharedListaVideos.Any(v => v.Estado == "Renderizando..." || v.Estado == "En cola");
                    if (!hayVideosActivos)
                    {
                        if (status.IsCameraConnected)
                        {
                            if (LblInfoMessage.Text == "Por favor, verifica la conexión de tu cámara" ||
                                LblInfoMessage.Text.StartsWith("Cámara desconectada", StringComparison.OrdinalIgnoreCase))
                            {
                                LblInfoMessage.Text = "Listo para iniciar captura en la cabina 360°";
                                LblInfoMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xC0, 0xFF));
                            }
                        }
                        else
                        {
                            LblInfoMessage.Text = "Por favor, verifica la conexión de tu cámara";
                            LblInfoMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x78, 0x78));
                        }
                    }
                }
            }
            catch
            {
                // Silently ignore errors in background polling
            }
            finally
            {
                _isUpdatingStatus = false;
            }
        }

        /// <summary>
        /// Green for 'conectado', 'conexión exitosa' or 'conexion exitosa' in any letter case; red
        /// for anything else, including null.
        /// </summary>
        private void ActualizarColorEstado(string estado)
        {
            if (estado != null && (estado.Equals("conectado", StringComparison.OrdinalIgnoreCase) || estado.Equals("conexión exitosa", StringComparison.OrdinalIgnoreCase) || estado.Equals("conexion exitosa", StringComparison.OrdinalIgnoreCase)))
            {
                var greenColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xE6, 0x76));
                LblEstadoCamara.Foreground = greenColor;
                LblSenalCamara.Foreground = greenColor;
            }
            else
            {
                var redColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x6E, 0x6E));
                LblEstadoCamara.Foreground = redColor;
                LblSenalCamara.Foreground = redColor;
            }
        }

        /// <summary>
        /// Ignored while a recording, download or countdown is running. Readiness is judged from
        /// the status label text that LoadCameraStatus and the poller keep updated, trimmed and
        /// lower-cased, then compared with the same three accepted values.
        /// </summary>
        private void BtnGrabar_Click(object sender, RoutedEventArgs e)
        {
            if (_isRecording || _isDownloading || (_countdownTimer != null && _countdownTimer.IsEnabled)) return;

            string estado = LblEstadoCamara.Text?.Trim().ToLower() ?? "";
            if (estado != "conectado" && estado != "conexión exitosa" && estado != "conexion exitosa")
            {
                LblInfoMessage.Text = "Por favor, verifica la conexión de tu cámara";
                LblInfoMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x78, 0x78));

                CustomMessageBox.Show("No se detecta conexión a la red Wi-Fi de la cámara.\nPor favor, verifica que tu equipo esté conectado a la red Wi-Fi.", "Error de Conexión", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The label shows 3 now, and ticks at one, two and three seconds show 2, 1 and then
            // start the camera. Recording therefore begins about three seconds after the click.
            BtnGrabar.IsEnabled = false;
            _countdownTime = 3;
            LblInfoMessage.Text = $"Grabación en {_countdownTime}";
            LblInfoMessage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xC0, 0xFF));

            // Created on the first click and reused afterwards, so CountdownTimer_Tick is
            // subscribed only once.
            if (_countdownTimer == null)
            {
                _countdownTimer = new DispatcherTimer();
                _countdownTimer.Interval = TimeSpan.FromSeconds(1);
                _countdownTimer.Tick += CountdownTimer_Tick;
            }
            _countdownTimer.Start();
        }

        /// <summary>
        /// At zero, the timer stops before the camera call, so no later tick can start a second
        /// recording during the await. A false result is turned into an exception, so one catch
        /// block both restores the button and reports the error by camera mode.
        /// </summary>
        private async void CountdownTimer_Tick(object sender, EventArgs e)
        {
            _countdownTime--;
            if (_countdownTime > 0)
            {
                LblInfoMessage.Text = $"Grabación en {_countdownTime}";
            }
            else
            {
                _countdownTimer.Stop();
                LblInfoMessage.Text = "Iniciando cámara...";
                try
                {
                    bool success = await _cameraControlService.StartRecordingAsync();
                    if (success)
                    {
                        // Invariant culture is tried first, without thousands separators, so "12.5"
                        // gives 12.5. Then the current culture is tried, which can accept "12,5".
                        // Failing both, or a value below 1, gives 10 seconds.
                        string durStr = ConfigService.ReadConfig("Duración") ?? ConfigService.ReadConfig("Duración final") ?? "10";
                        if (!double.TryParse(durStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _recordingDuration))
                        {
                            if (!double.TryParse(durStr, out _recordingDuration))
                                _recordingDuration = 10.0;
                        }
                        if (_recordingDuration < 1.0) _recordingDuration = 10.0;

                        // Set only after the camera confirms the start, so Detener and the poller
                        // see a recording only once the start call succeeded.
                        _isRecording = true;
                        _recordingElapsed = 0;

                        PbGeneral.Visibility = Visibility.Visible;
                        PbGeneral.IsIndeterminate = false;
                        PbGeneral.Minimum = 0;
                        // The bar range is in seconds, matching the 0.2 added per tick: with a
                        // duration of 10, it fills after about 50 ticks.
                        PbGeneral.Maximum = _recordingDuration;
                        PbGeneral.Value = 0;

                        LblInfoMessage.Text = $"Grabando video: 0.0s / {_recordingDuration:0}s";

                        if (_recordingTimer == null)
                        {
                            _recordingTimer = new DispatcherTimer();
                            _recordingTimer.Interval = TimeSpan.FromMilliseconds(200);
                            _recordingTimer.Tick += RecordingTimer_Tick;
                        }
                        _recordingTimer.Start();
                    }
                    else
                    {
                        throw new Exception("La cámara no respondió a la orden de inicio.");
                    }
                }
                catch (Exception ex)
                {
                    // The catch logs the error, re-enables Grabar and hides the bar. The dialog
                    // text depends on the mode: 'android' or 'iphone' get the phone message, and
                    // anything else gets the GoPro message.
                    LogService.LogError("Error al iniciar grabación: " + ex.Message);
                    BtnGrabar.IsEnabled = true;
                    PbGeneral.Visibility = Visibility.Hidden;
                    LblInfoMessage.Text = "Error en la conexión con la cámara";

                    string modo = ConfigService.ReadConfig("tipo de camara")?.ToLower() ?? "gopro";
                    string errorMsg = modo == "android" || modo == "iphone"
                        ? "Error en la conexión con la cámara del teléfono móvil.\nPor favor, verifica tu conexión y la aplicación en el dispositivo."
                        : "Error en la conexión con la cámara GoPro.\nPor favor, verifica tu conexión y que la cámara esté encendida.";

                    CustomMessageBox.Show(errorMsg, "Error de Cámara", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// The shown time is capped at the duration, so the last tick never displays more than the
        /// total. Once the elapsed time reaches the duration, the timer stops first, and then the
        /// stop, download and render queueing follow.
        /// </summary>
        private async void RecordingTimer_Tick(object sender, EventArgs e)
        {
            _recordingElapsed += 0.2;
            PbGeneral.Value = Math.Min(_recordingElapsed, _recordingDuration);

            LblInfoMessage.Text = $"Grabando video: {Math.Min(_recordingElapsed, _recordingDuration):0.0}s / {_recordingDuration:0}s";

            if (_recordingElapsed >= _recordingDuration)
            {
                _recordingTimer.Stop();
                await DetenerYProcesarGrabacionAsync();
            }
        }

        /// <summary>
        /// There are three cases. During the countdown it cancels without contacting the camera.
        /// During a recording it stops the camera, waits four seconds and returns to ready without
        /// downloading, so that take is never added to the list. Otherwise it only explains why
        /// there is nothing to stop.
        /// </summary>
        private async void BtnDetener_Click(object sender, RoutedEventArgs e)
        {
            if (_countdownTimer != null && _countdownTimer.IsEnabled)
            {
                _countdownTimer.Stop();
                BtnGrabar.IsEnabled = true;
                LblInfoMessage.Text = "Grabación cancelada.";
                return;
            }

            if (_isRecording)
            {
                _recordingTimer?.Stop();
                // Cleared before the await, so other handlers and the poller treat the recording
                // as over while the camera stops.
                _isRecording = false;

                LblInfoMessage.Text = "Deteniendo cámara y preparando para nueva toma...";
                PbGeneral.IsIndeterminate = true;
                PbGeneral.Visibility = Visibility.Visible;
                BtnGrabar.IsEnabled = false;
                BtnDetener.IsEnabled = false;

                try
                {
                    await _cameraControlService.StopRecordingAsync();

                    LblInfoMessage.Text = "Cámara preparada para nueva grabación (espera un momento)...";
                    // The fixed four-second pause keeps both buttons disabled while the message
                    // asks the user to wait.
                    await Task.Delay(4000);
                }
                catch (Exception ex)
                {
                    LogService.LogError("Error al detener grabación manualmente: " + ex.Message);
                }
                finally
                {
                    // Runs on success and failure alike, so a failed stop still leaves the view
                    // ready for a new take.
                    PbGeneral.Visibility = Visibility.Hidden;
                    PbGeneral.IsIndeterminate = false;
                    BtnGrabar.IsEnabled = true;
                    BtnDetener.IsEnabled = true;
                    LblInfoMessage.Text = "Listo para iniciar captura en la cabina 360°";
                }
            }
            else
            {
                if (_isDownloading)
                {
                    LblInfoMessage.Text = "Descargando video, por favor espera...";
                }
                else
                {
                    LblInfoMessage.Text = "No hay ninguna grabación en curso.";
                }
            }
        }

        /// <summary>
        /// Called when the timed recording ends. It stops the camera and downloads the newest clip
        /// into 'Carpeta Guardado', or into the default folder when that setting is blank or the
        /// folder is missing. It then reads size, FPS, resolution and duration, adds an 'En cola'
        /// row and hands the file to ProcessRenderAsync. On success the buttons stay disabled, and
        /// ProcessRenderAsync re-enables them once no row is active.
        /// </summary>
        private async Task DetenerYProcesarGrabacionAsync()
        {
            _isRecording = false;
            _isDownloading = true;

            BtnGrabar.IsEnabled = false;
            BtnDetener.IsEnabled = false;
            LblInfoMessage.Text = "Deteniendo cámara...";
            PbGeneral.IsIndeterminate = true;
            PbGeneral.Visibility = Visibility.Visible;

            try
            {
                await _cameraControlService.StopRecordingAsync();

                LblInfoMessage.Text = "Descargando video de la cámara (espera un momento)...";
                string dir = ConfigService.ReadConfig("Carpeta Guardado");
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                {
                    dir = ConfigService.GetDefaultOriginalDir();
                }

                // Progress comes through the callback and goes through Dispatcher.Invoke, so the
                // bar can be updated from whatever thread the service reports on.
                string savedFile = await _cameraControlService.DownloadLastVideoAsync(dir, (read, total) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // When total is unknown (0), the bar stays indeterminate and the division
                        // below is skipped. For example, read 5,242,880 of total 10,485,760 bytes
                        // shows '5.0 / 10.0 MB (50%)'.
                        if (total > 0)
                        {
                            PbGeneral.IsIndeterminate = false;
                            PbGeneral.Maximum = total;
                            PbGeneral.Value = read;
                            double readMb = read / (1024.0 * 1024.0);
                            double totalMb = total / (1024.0 * 1024.0);
                            LblInfoMessage.Text = $"Descargando video: {readMb:0.0} / {totalMb:0.0} MB ({(read * 100 / total)}%)";
                        }
                    });
                });

                // Cleared before the row is added. From this point the 'En cola' row, not this
                // flag, keeps the buttons disabled.
                _isDownloading = false;

                // Recopila metadatos del video para añadir a la lista
                var fi = new FileInfo(savedFile);
                double fps = _ffmpegService.GetVideoFps(savedFile);
                var (ow, oh) = _ffmpegService.GetVideoResolution(savedFile);
                double dur = _ffmpegService.GetVideoDuration(savedFile);

                var item = new VideoItem
                {
                    Nombre = Path.GetFileName(savedFile),
                    Peso = string.Format("{0:0.0} MB", fi.Length / (1024.0 * 1024.0)),
                    FPS = string.Format("{0:0}", fps),
                    Resolucion = string.Format("{0}x{1}", ow, oh),
                    Duracion = string.Format("{0:0.0}s", dur),
                    Estado = "En cola" // Arranca directo en cola a la espera del semáforo de renderizado
                };

                // Adding to the shared collection updates the grid of every instance. A failed
                // ScrollIntoView is ignored because the row is already in the list.
                _sharedListaVideos.Add(item);
                try { GridVideos.ScrollIntoView(item); } catch { }
                if (LblCola != null) LblCola.Text = $"Videos en cola: {_sharedListaVideos.Count}";

                LblInfoMessage.Text = "Video descargado. Procesando renderizado...";

                // Dispara renderizado en segundo plano sin bloquear la UI
                _ = ProcessRenderAsync(savedFile, item);
            }
            catch (Exception ex)
            {
                // A failure here comes from the stop, download or metadata steps. No row is added,
                // and the view returns to ready with both buttons enabled.
                _isDownloading = false;
                BtnGrabar.IsEnabled = true;
                BtnDetener.IsEnabled = true;
                PbGeneral.Visibility = Visibility.Hidden;
                LblInfoMessage.Text = "Falla al detener o descargar video de la cámara";
                LogService.LogError("Error en DetenerYProcesarGrabacionAsync: " + ex.Message);

                CustomMessageBox.Show("Se completó la grabación, pero falló al transferir el archivo al equipo:\n" + ex.Message, "Error de Descarga", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Waits for the single render slot, marks the row 'Renderizando...' and runs FFmpeg,
        /// showing each step message in the info label. Every UI change goes through
        /// Dispatcher.Invoke. Success sets 'Listo', increments the shared counter and calls
        /// DriveSyncService.TriggerSyncNow; any exception sets 'Error'. The slot is released in
        /// finally, so the next waiting row can start even after an error.
        /// </summary>
        private async Task ProcessRenderAsync(string inputVideo, VideoItem item)
        {
            await _renderLock.WaitAsync();
            try
            {
                // Actualiza estado a renderizando y muestra barra de progreso genérica durante el proceso
                Dispatcher.Invoke(() =>
                {
                    item.Estado = "Renderizando...";
                    // Items.Refresh makes the grid re-read its rows, so the new Estado is
                    // displayed.
                    try { GridVideos.Items.Refresh(); } catch { }
                    if (LblInfoMessage != null) LblInfoMessage.Text = "Renderizando " + item.Nombre + "...";
                    if (PbGeneral != null)
                    {
                        PbGeneral.Visibility = Visibility.Visible;
                        PbGeneral.IsIndeterminate = true;
                    }

                    if (BtnGrabar != null) BtnGrabar.IsEnabled = false;
                    if (BtnDetener != null) BtnDetener.IsEnabled = false;
                });

                // Set only by the completion callback, so a render that returns without calling it
                // counts as failed.
                bool completado = false;
                await _ffmpegService.RenderizarVideoAsync(
                    inputVideo,
                    (step, msg) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (LblInfoMessage != null) LblInfoMessage.Text = "Renderizando: " + msg;
                        });
                    },
                    () => { completado = true; }
                );
                // The service reports a failure through "Error" without calling onComplete.
                if (!completado) throw new Exception("el renderizado no se completó");

                // The static counter is shared by all instances and is incremented before the
                // dispatcher block that displays it.
                _sharedVideosRenderizadosCount++;

                Dispatcher.Invoke(() =>
                {
                    item.Estado = "Listo";
                    try { GridVideos.Items.Refresh(); } catch { }
                    if (LblRenderizados != null) LblRenderizados.Text = $"Videos renderizados: {_sharedVideosRenderizadosCount}";
                    if (LblCola != null) LblCola.Text = $"Videos en cola: {_sharedListaVideos.Count}";

                    DriveSyncService.TriggerSyncNow();

                    // Si no hay más procesos en ejecución ni pendientes de renderizar, libera la UI
                    bool hayVideosActivos = _sharedListaVideos.Any(v => v.Estado == "Renderizando..." || v.Estado == "En cola");
                    // Only the render that leaves no active row releases the UI. Earlier
                    // completions keep the buttons disabled while other rows are still 'En cola'.
                    if (!hayVideosActivos && !_isRecording && !_isDownloading)
                    {
                        if (LblInfoMessage != null) LblInfoMessage.Text = "¡Video generado correctamente!";
                        if (PbGeneral != null) PbGeneral.Visibility = Visibility.Hidden;
                        if (BtnGrabar != null) BtnGrabar.IsEnabled = true;
                        if (BtnDetener != null) BtnDetener.IsEnabled = true;
                    }
                });
            }
            catch (Exception ex)
            {
                LogService.LogError("Error en renderizado automático de " + item.Nombre + ": " + ex.Message);
                Dispatcher.Invoke(() =>
                {
                    item.Estado = "Error";
                    try { GridVideos.Items.Refresh(); } catch { }
                    if (LblInfoMessage != null) LblInfoMessage.Text = "Error al renderizar video";
                    if (PbGeneral != null) PbGeneral.Visibility = Visibility.Hidden;
                    if (BtnGrabar != null) BtnGrabar.IsEnabled = true;
                    if (BtnDetener != null) BtnDetener.IsEnabled = true;
                });
            }
            finally
            {
                // Released on every path, so one failed render cannot block the renders waiting
                // behind it.
                _renderLock.Release();
            }
        }

        /// <summary>
        /// Navigation happens only when the control is hosted in a MainWindow; otherwise the click
        /// does nothing.
        /// </summary>
        private void BtnGaleria_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow parent)
            {
                parent.NavigateToGaleria();
            }
        }

        /// <summary>
        /// Clears the shared list for every instance and resets the rendered counter to zero. A
        /// render already running is not stopped.
        /// </summary>
        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            _sharedListaVideos.Clear();
            _sharedVideosRenderizadosCount = 0;
            if (LblCola != null) LblCola.Text = "Videos en cola: 0";
            if (LblRenderizados != null) LblRenderizados.Text = "Videos renderizados: 0";
            if (LblInfoMessage != null) LblInfoMessage.Text = "Lista limpiada";
            try { GridVideos.Items.Refresh(); } catch { }
        }

        private void BtnCarpetaEditados_Click(object sender, RoutedEventArgs e)
        {
            // If the folder setting is blank or the folder does not exist, a warning is shown
            // instead of opening Explorer.
            string path = ConfigService.ReadConfig("Carpeta Editados");
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                // The path is quoted so that a folder name with spaces reaches Explorer as one
                // argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
                return;
            }

            CustomMessageBox.Show("No se ha configurado la carpeta de videos editados o no existe.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
