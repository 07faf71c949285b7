// Stand-in for the DevExpress suite: ISaveFileDialogService of DevExpress.Mvvm and SaveFileDialogService of DevExpress.Mvvm.UI.
using System.IO;

namespace DevExpress.Mvvm
{
    /// <summary>
    /// Asks the user for the name of a file to save.
    /// </summary>
    public interface ISaveFileDialogService
    {
        string Filter { get; set; }

        string DefaultExt { get; set; }

        string DefaultFileName { get; set; }

        string InitialDirectory { get; set; }

        bool ShowDialog();

        string GetFullFileName();
    }
}

namespace DevExpress.Mvvm.UI
{
    /// <summary>
    /// Hands on to WPF's own save dialog.
    /// </summary>
    public class SaveFileDialogService : DevExpress.Mvvm.ISaveFileDialogService
    {
        private string _fileName;

        public string Filter { get; set; }

        public string DefaultExt { get; set; }

        public string DefaultFileName { get; set; }

        public string InitialDirectory { get; set; }

        /// <summary>
        /// True when the user chose a file; GetFullFileName then returns it.
        /// </summary>
        public bool ShowDialog()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = Filter,
                DefaultExt = DefaultExt,
                FileName = DefaultFileName,
                InitialDirectory = Directory.Exists(InitialDirectory) ? InitialDirectory : string.Empty
            };
            if (dialog.ShowDialog() == true)
            {
                _fileName = dialog.FileName;
                return true;
            }
            return false;
        }

        public string GetFullFileName()
        {
            return _fileName;
        }
    }
}
