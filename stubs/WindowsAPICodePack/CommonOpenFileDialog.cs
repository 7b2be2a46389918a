// Replacement for Microsoft.WindowsAPICodePack.Dialogs, which NuGet does not serve: only the
// members that MainWindow and QRView call, picking a folder through
// System.Windows.Forms.FolderBrowserDialog.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog _dialog = new FolderBrowserDialog();

        /// <summary>
        /// This stub ignores IsFolderPicker and always picks a folder, whereas the library's dialog
        /// picks files when it is false.
        /// </summary>
        public bool IsFolderPicker { get; set; }
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            _dialog.Description = Title;
            _dialog.ShowNewFolderButton = true;
            if (!string.IsNullOrEmpty(InitialDirectory)) _dialog.SelectedPath = InitialDirectory;

            DialogResult result = ownerWindowHandle == IntPtr.Zero
                ? _dialog.ShowDialog()
                : _dialog.ShowDialog(new Owner(ownerWindowHandle));
            if (result != DialogResult.OK) return CommonFileDialogResult.Cancel;

            FileName = _dialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void Dispose()
        {
            _dialog.Dispose();
        }

        private class Owner : IWin32Window
        {
            public Owner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
