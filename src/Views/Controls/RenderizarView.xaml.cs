/*
 * Manages a batch of up to 20 video files that are rendered one at a time through FFmpegService,
 * and keeps the batch in a text file beside the application so it survives restarts. The
 * constructor restores that file into _batchList, which is bound to the item list. Each add,
 * remove, clear and per-video result writes the list back through SaveQueue. ActualizarVistaLista
 * recomputes the counter, the empty-state panel and which buttons are enabled from the count and
 * _isProcessing, and it runs after changes to the list. While a batch runs, _isProcessing makes
 * the add, remove and clear handlers return early, and _cancelRender stops the loop before the
 * next video.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Sysavan.Services;
using Sysavan.Views.Windows;

namespace Sysavan.Views.Controls
{
    /// <summary>
    /// Interaction logic for RenderizarView.xaml
    /// </summary>
    public partial class RenderizarView : UserControl
    {
        /// <summary>
        /// Stays true for the whole of BtnRenderizar_Click. While it is set the list must not
        /// change, because the render loop indexes _batchList by position up to a count taken when
        /// the batch starts.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Read only between videos, so a stop request lets the current render finish. It is
        /// cleared when a batch starts and again when the loop acts on it.
        /// </summary>
        private bool _cancelRender = false;
        private readonly FFmpegService _ffmpegService = new FFmpegService();
        private readonly System.Collections.ObjectModel.ObservableCollection<VideoBatchItem> _batchList = new System.Collections.ObjectModel.ObservableCollection<VideoBatchItem>();
        /// <summary>
        /// Holds one line per item in the form path|status, in the application's base directory.
        /// </summary>
        private string queueFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "render_queue.txt");

        public RenderizarView()
        {
            InitializeComponent();
            
            // Cargar cola persistida si existe
            bool colaLeida = LoadQueue();
            
            ItemsVideos.ItemsSource = _batchList;
            ActualizarVistaLista();
            // Saving right after loading rewrites the file with only the entries that were
            // restored, so skipped lines drop out of it. A file that could not be read is kept.
            if (colaLeida) SaveQueue();
        }

        /// <summary>
        /// Write errors are swallowed, so a failed save leaves the previous file unchanged and the
        /// UI carries on.
        /// </summary>
        private void SaveQueue()
        {
            try
            {
                var lines = new List<string>();
                foreach (var item in _batchList)
                {
                    lines.Add($"{item.FilePath}|{item.Status}");
                }
                System.IO.File.WriteAllLines(queueFilePath, lines);
            }
            catch { }
        }

        /// <summary>
        /// Returns false only when reading throws; a missing file counts as success with an empty
        /// list. A line is kept only when it splits into exactly two parts and the path still
        /// exists, so a line with an extra '|' or a file that has moved is dropped. The status is
        /// restored as written, e.g. "Completado".
        /// </summary>
        private bool LoadQueue()
        {
            try
            {
                if (System.IO.File.Exists(queueFilePath))
                {
                    var lines = System.IO.File.ReadAllLines(queueFilePath);
                    foreach (var line in lines)
                    {
                        var parts = line.Split('|');
                        if (parts.Length == 2 && System.IO.File.Exists(parts[0]))
                        {
                            var item = new VideoBatchItem
                            {
                                FilePath = parts[0],
                                FileSizeFormatted = FormatFileSize(parts[0])
                            };
                            item.Status = parts[1];
                            _batchList.Add(item);
                        }
                    }
                    ActualizarVistaLista();
                    SaveQueue();
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.LogError("Error leyendo la cola de renderizado", ex);
                return false;
            }
        }

        /// <summary>
        /// The 20-file cap and the processing flag both drive the buttons: at 20 items search is
        /// off, with no items render and clear are off, and during a batch all three are off. For
        /// example, 1 item gives "INICIAR RENDERIZADO (1 VIDEO)".
        /// </summary>
        private void ActualizarVistaLista()
        {
            int count = _batchList.Count;
            LblContador.Text = $"{count} / 20 archivos";
            PanelVacio.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ScrollItems.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Auto-bloqueo / desbloqueo de botones según estado y cantidad
            BtnRenderizar.IsEnabled = count > 0 && !_isProcessing;
            BtnLimpiar.IsEnabled = count > 0 && !_isProcessing;
            BtnBuscar.IsEnabled = count < 20 && !_isProcessing;

            TxtBtnRender.Text = count > 0 ? $"INICIAR RENDERIZADO ({count} {(count == 1 ? "VIDEO" : "VIDEOS")})" : "INICIAR RENDERIZADO";
        }

        /// <summary>
        /// Converts bytes to megabytes with one decimal, so 5,242,880 bytes gives 5.0 MB with the
        /// current culture's decimal separator. Returns an empty string if the file cannot be read.
        /// </summary>
        private static string FormatFileSize(string path)
        {
            try
            {
                var info = new FileInfo(path);
                double mb = info.Length / (1024.0 * 1024.0);
                return $"{mb:F1} MB";
            }
            catch { return ""; }
        }

        private void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing) return;

            int disponibles = 20 - _batchList.Count;
            if (disponibles <= 0)
            {
                CustomMessageBox.Show("Ya has alcanzado el límite máximo de 20 videos por tanda.\nProcesa los videos actuales o limpia la cola.", 
                    "Límite Alcanzado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Archivos de Video (*.mp4;*.avi;*.mov;*.m4v)|*.mp4;*.avi;*.mov;*.m4v|Todos los archivos (*.*)|*.*",
                Title = "Seleccionar Videos para la Tanda (Máximo 20)",
                Multiselect = true
            };

            // Carpeta sugerida: guardado (ya que es la de entrada)
            string savedDir = ConfigService.ReadConfig("Carpeta Guardado");
            if (!string.IsNullOrEmpty(savedDir) && Directory.Exists(savedDir))
            {
                openFileDialog.InitialDirectory = savedDir;
            }

            if (openFileDialog.ShowDialog() == true)
            {
                if (openFileDialog.FileNames != null && openFileDialog.FileNames.Length > 0)
                {
                    int agregados = 0;
                    bool limiteAlcanzado = false;

                    // Adds files in selection order until the list holds 20. A duplicate, matched
                    // by path ignoring case, is skipped without using a slot. The limit flag is
                    // set only when a file is still left after the list is full: with 18 queued
                    // and three new files picked, two are added and the third raises the notice.
                    foreach (var file in openFileDialog.FileNames)
                    {
                        if (_batchList.Count >= 20)
                        {
                            limiteAlcanzado = true;
                            break;
                        }

                        // Evitar duplicados por ruta
                        if (_batchList.Any(x => x.FilePath.Equals(file, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        _batchList.Add(new VideoBatchItem
                        {
                            FilePath = file,
                            FileSizeFormatted = FormatFileSize(file)
                        });
                        agregados++;
                    }

                    ActualizarVistaLista();
                    SaveQueue();
                    // Reports the new total, not the number added by this selection.
                    LblStatus.Text = $"{_batchList.Count} {(_batchList.Count == 1 ? "video cargado" : "videos cargados")} en la tanda. Listos para procesar.";
                    Sysavan.Services.LogService.LogInfo($"Usuario agregó {agregados} videos a la tanda de renderizado. Total actual: {_batchList.Count}/20.");

                    if (limiteAlcanzado)
                    {
                        CustomMessageBox.Show("Se alcanzó el límite máximo de 20 videos por tanda.\nLos archivos excedentes no fueron agregados.", 
                            "Límite de Tanda (Máximo 20)", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }

        private void BtnQuitarVideo_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing) return;
            var btn = sender as Button;
            if (btn != null)
            {
                var item = btn.Tag as VideoBatchItem;
                if (item != null)
                {
                    // The remove button's Tag carries its item, and the early return above keeps
                    // removal out of a running batch.
                    _batchList.Remove(item);
                    ActualizarVistaLista();
                    SaveQueue();
                    LblStatus.Text = _batchList.Count > 0 ? $"{_batchList.Count} videos restantes en la tanda." : "Selecciona hasta 20 videos para iniciar la tanda.";
                }
            }
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing) return;
            _batchList.Clear();
            ActualizarVistaLista();
            SaveQueue();
            LblStatus.Text = "Cola de videos vaciada.";
            LblProgresoNumerico.Text = "";
            PbRender.Visibility = Visibility.Hidden;
        }

        private void BtnCarpetaVideos_Click(object sender, RoutedEventArgs e)
        {
            string path = ConfigService.ReadConfig("Carpeta Editados");
            // Falls back to the default edited-videos folder when the configured one is empty or
            // missing. The path is quoted so that folders with spaces open correctly.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                path = ConfigService.GetDefaultEditedDir();
            }

            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                Process.Start("explorer.exe", $"\"{path}\"");
            }
            else
            {
                CustomMessageBox.Show("No se ha configurado la carpeta de videos editados o no existe.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnDetenerRender_Click(object sender, RoutedEventArgs e)
        {
            // Only sets the flag; the loop checks it before it starts the next video.
            if (_isProcessing)
            {
                _cancelRender = true;
                CustomMessageBox.Show("El proceso de renderización se detendrá después del video actual.", "Detener Renderización", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// An async void click handler: code after each await resumes on the WPF UI thread, so the
        /// loop updates controls directly. total is fixed here and is at least 1 because of the
        /// guard, so the percentage divisions never divide by zero.
        /// </summary>
        private async void BtnRenderizar_Click(object sender, RoutedEventArgs e)
        {
            if (_batchList.Count == 0 || _isProcessing) return;

            _isProcessing = true;
            _cancelRender = false;

            // UI elements state
            BtnBuscar.IsEnabled = false;
            BtnLimpiar.IsEnabled = false;
            BtnRenderizar.IsEnabled = false;
            PbRender.Visibility = Visibility.Visible;
            PbRender.Value = 0;

            int total = _batchList.Count;
            int completados = 0;
            int errores = 0;

            LogService.LogInfo($"========== INICIANDO TANDA DE RENDERIZADO MANUAL ({total} VIDEOS) ==========");

            // Renders every item in the list in turn, whatever status it was restored with.
            for (int i = 0; i < total; i++)
            {
                if (_cancelRender)
                {
                    _cancelRender = false;
                    break; // Stop queue cleanly
                }

                var item = _batchList[i];
                item.Status = "Procesando...";

                // Scroll suave para mantener visible el item actual
                try
                {
                    if (ScrollItems != null)
                    {
                        // Scrolls to the row before the current one in fixed steps of 60, so the
                        // first and second items both give offset 0.
                        ScrollItems.ScrollToVerticalOffset((i > 0 ? i - 1 : 0) * 60);
                    }
                }
                catch { }

                string conteoInfo = $"Video {i + 1} de {total}";
                // Shows progress before this video starts: with 4 videos, i = 1 shows 25%.
                double overallPercent = ((double)i / total) * 100.0;
                
                PbRender.Value = overallPercent;
                LblProgresoNumerico.Text = $"{conteoInfo} ({Math.Round(overallPercent)}%)";
                TxtBtnRender.Text = $"PROCESANDO {conteoInfo.ToUpper()}...";
                LblStatus.Text = $"Renderizando [{conteoInfo}]: {item.FileName} (Iniciando...)";

                bool exito = false;
                string errorDetalle = "";

                // The first callback receives a status and info, and Dispatcher.Invoke runs its
                // body on the UI thread whichever thread the service calls from. The last "Error"
                // info is kept for the log. A video counts as successful only if the completion
                // callback set exito before the await returned.
                await _ffmpegService.RenderizarVideoAsync(
                    item.FilePath,
                    (status, info) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (status == "Error")
                            {
                                errorDetalle = info;
                            }
                            else if (status == "Progreso")
                            {
                                LblStatus.Text = $"Renderizando [{conteoInfo}]: {item.FileName} - {info}";
                            }
                        });
                    },
                    () =>
                    {
                        exito = true;
                    }
                );

                // Saves the result at once, so a restart shows which files finished.
                if (exito)
                {
                    item.Status = "Completado";
                    SaveQueue();
                    completados++;
                }
                else
                {
                    item.Status = "Error";
                    SaveQueue();
                    errores++;
                    LogService.LogError($"Fallo al renderizar archivo #{i + 1} ({item.FileName}): {errorDetalle}", null);
                }

                // Actualizar barra de progreso global
                double overallCompleted = Math.Round((double)(i + 1) / total * 100.0);
                PbRender.Value = overallCompleted;
                LblProgresoNumerico.Text = $"{i + 1} de {total} completados ({overallCompleted}%)";
                LblStatus.Text = $"Completado video {i + 1} de {total}: {item.FileName}";
            }

            // Restore UI state
            _isProcessing = false;
            ActualizarVistaLista();
            SaveQueue();
            
            LblStatus.Text = $"Tanda completada: {completados} de {total} videos procesados con éxito.";
            LblProgresoNumerico.Text = $"{completados} de {total} completados ({Math.Round((double)completados / total * 100.0)}%)";
            TxtBtnRender.Text = "INICIAR RENDERIZADO";

            // Requests a sync after every batch, including one that was stopped.
            Sysavan.Services.DriveSyncService.TriggerSyncNow();

            // The warning icon and the error line appear only when at least one video failed.
            CustomMessageBox.Show($"Tanda de renderizado finalizada:\n\n• {completados} de {total} videos procesados exitosamente.\n" +
                (errores > 0 ? $"• {errores} videos presentaron errores (revisar la lista)." : ""), 
                "Tanda Finalizada", MessageBoxButton.OK, errores > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
