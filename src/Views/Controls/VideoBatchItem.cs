/*
 * A bindable row model for a batch of video files that holds a path, a preformatted size and a
 * status string. The status setter raises change notifications for itself and for the brush and
 * icon derived from it, so bound UI updates all three together. The brushes are shared by all
 * items and frozen once.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Sysavan.Services;
using Sysavan.Views.Windows;
using Newtonsoft.Json;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Sysavan.Views.Controls
{
    public class VideoBatchItem : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every item and frozen in the static constructor, which makes them immutable
        /// and usable from any thread.
        /// </summary>
        private static readonly Brush BrushGray = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888888"));
        private static readonly Brush BrushYellow = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFD600"));
        private static readonly Brush BrushGreen = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00E676"));
        private static readonly Brush BrushRed = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF5252"));

        static VideoBatchItem()
        {
            BrushGray.Freeze();
            BrushYellow.Freeze();
            BrushGreen.Freeze();
            BrushRed.Freeze();
        }

        public string FilePath { get; set; }
        /// <summary>
        /// Derived from FilePath on each read; setting FilePath raises no PropertyChanged, so a
        /// bound name does not refresh by itself.
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(FilePath);
        public string FileSizeFormatted { get; set; }

        /// <summary>
        /// "Pendiente" matches no case in the switches below, so a new item shows the gray brush
        /// and the default icon.
        /// </summary>
        private string _status = "Pendiente";
        public string Status
        {
            get => _status;
            set
            {
                // Notifications are raised only when the value actually changes; assigning the
                // same status again is silent.
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                    OnPropertyChanged("StatusColorBrush");
                    OnPropertyChanged("StatusIcon");
                }
            }
        }

        public Brush StatusColorBrush
        {
            get
            {
                // Status text is matched exactly and case-sensitively; any other string falls
                // through to gray.
                switch (Status)
                {
                    case "Completado": return BrushGreen;
                    case "Procesando...": return BrushYellow;
                    case "Error": return BrushRed;
                    default: return BrushGray;
                }
            }
        }

        public string StatusIcon
        {
            get
            {
                switch (Status)
                {
                    case "Completado": return "\uE73E"; // Check
                    case "Procesando...": return "\uE768"; // Reproducir / Cargando
                    case "Error": return "\uE783"; // Error
                    default: return "\uE823"; // Paquete normal
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
