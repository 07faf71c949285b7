using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Sg1000Reporter.Views
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog
    {
        public SettingsDialog()
        {
            InitializeComponent();
            TitleLabel.Content = App.Title;
            CopyrightLabel.Content = App.GetCopyrightString();
        }

        private void UpdateSettings(object sender, RoutedEventArgs e)
        {
            // Saves whatever values Properties.Settings.Default currently holds, then confirms on
            // screen; nothing is validated first.
            Properties.Settings.Default.Save();
            lblUpdated.Content = "Settings Updated";
        }

        private void BrowseFolder(object sender, RoutedEventArgs e)
        {
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.SelectedPath = DataFolderName.Text;
            folderDialog.Description = "Select the folder where log files are saved." + Environment.NewLine + "The current folder is: " + DataFolderName.Text;
            // The dialog result is ignored; SelectedPath is copied back either way, so a cancel
            // leaves the preset path in the box.
            folderDialog.ShowDialog();
            DataFolderName.Text = folderDialog.SelectedPath; 
        }

        private void ShowEula(object sender, RoutedEventArgs e)
        {
            try
            {
                // Starting a process on a PDF path relies on the shell opening it with the
                // associated viewer; any failure, including a missing file, shows the expected
                // path instead.
                var process = new Process();
                var path = Path.Combine(Directory.GetCurrentDirectory(), "docs\\MmuReporterEula.pdf");
                process.StartInfo.FileName = path;
                process.Start();
            }
            catch
            {
                MessageBox.Show(Path.Combine(Directory.GetCurrentDirectory(), "docs\\MmuReporterEula.pdf"),
                    "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void OpenDataButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Only a permission error is caught here, so other creation failures such as an
            // invalid path propagate out of the handler.
            if (!Directory.Exists(DataFolderName.Text))
            {
                try
                {
                    Directory.CreateDirectory(DataFolderName.Text);
                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show(DataFolderName.Text + " Directory cannot be created. You do not have permission!");
                }
            }

            // Checked again after the create attempt, so a folder that could not be made ends in
            // the "does not exist" message rather than launching Explorer.
            if (Directory.Exists(DataFolderName.Text))
            {
                Process.Start(new ProcessStartInfo() { Arguments = DataFolderName.Text, FileName = "explorer.exe" });
            }
            else
            {
                MessageBox.Show($"{DataFolderName.Text} Directory does not exist!");
            }
        }
    }
}
