/*
 * Starts the WPF application and connects the saved project settings to an Sg1000Device. The
 * constructor reads the assembly's company attribute into the static brandName. Startup then
 * builds Sg1000Settings, chooses the title text from the brand and adds the four-field entry
 * version, and merges the brand's resource dictionary. It then shows a MainWindow whose
 * DataContext is the device. When the window closes, the device's connection address, port and
 * transport are written back to the settings, the settings are saved, and the connection is
 * closed.
 */
namespace Sg1000Reporter
{
    using Galtetia.Communications;
    using Galtetia.Communications.Sg1000;
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using log4net;
    using log4net.Appender;
    using Properties;
    using DevExpress.Xpf.Core;

    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        /// <summary>
        /// Startup always replaces this value with the brand-based title plus the version.
        /// </summary>
        public static string Title = "MMU Reporter";

        public static string brandName = "Galtetia";

        readonly ILog _logger = LogManager.GetLogger(typeof(App));

        /// <summary>
        ///     The constructor
        /// </summary>
        public App()
        {
            _logger.Info("MmuReporter Startup");
            // The constructor runs before App_OnStartup, so ApplyBrandResources sees this value;
            // with no company attribute the brand stays "Galtetia".
            brandName = (Assembly.GetExecutingAssembly()?.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false).FirstOrDefault()
                 as AssemblyCompanyAttribute)?.Company ?? "Galtetia";
        }

        /// <summary>
        /// The app start
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            var sg1000Device = new Sg1000Device(FromProjectSettings());
            
            string assemblyTitle = "SG-1000 Reporter";

            #region Brand Check
            if (brandName == "Velvavex")
            {
                assemblyTitle = "MMU Reporter";
            }
            #endregion Brand Check
            Title = assemblyTitle + " " + GetVersionString(Assembly.GetEntryAssembly(), 4);
            // This runs before the main window is constructed, so the window's XAML loads with the
            // brand resources already in place.
            ApplyBrandResources(); 
            var mainWindow = new MainWindow {DataContext = sg1000Device};
            mainWindow.Closing += MainWindow_Closing;
            // When main window closes app ends
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
        }

        private void ApplyBrandResources()
        {
            var app = Current as App;
            ApplicationThemeHelper.ApplicationThemeName = "Office2019Colorful";
            // The brand name selects the dictionary, so brand "Galtetia" loads
            // "/App.Galtetia.xaml".
            var themeDictionary = new ResourceDictionary() { Source = new Uri("/App." + brandName + ".xaml", UriKind.Relative) };
            foreach (var rd in themeDictionary.MergedDictionaries)
            {
                app.Resources.MergedDictionaries.Add(rd);
            }

            // Top-level entries overwrite any application resource with the same key, so brand
            // values take precedence.
            foreach (var key in themeDictionary.Keys)
            {
                app.Resources[key] = themeDictionary[key];
            }
        }

        /// <summary>
        ///     Creates an instance of <see cref="Sg1000Settings" /> from the project settings
        /// </summary>
        /// <returns>A settings class created from the project settings</returns>
        public static Sg1000Settings FromProjectSettings()
        {
            // Each setting is turned into a string and parsed, and any value that fails to parse
            // falls back to a fixed default, here port 10001.
            if (!int.TryParse(Settings.Default.DefaultIpPort.ToString(), out var ipPortInt))
            {
                ipPortInt = 10001;
            }

            if (!int.TryParse(Settings.Default.MessageTimeoutSeconds.ToString(), out var timeoutInt))
            {
                timeoutInt = 2;
            }

            if (!bool.TryParse(Settings.Default.CommsDebugMode.ToString(), out var debugModeOn))
            {
                debugModeOn = false;
            }

            // The match ignores case; an unknown name gives the enum's default value.
            if (!Enum.TryParse(Settings.Default.DefaultTransport.ToString(), true, out TransportType transport))
            {
                transport = default(TransportType);
            }

            var dataFolder = Settings.Default.DataFolder.ToString();
            if (string.IsNullOrEmpty(dataFolder))
            {
                dataFolder = @"C:\ProgramData\MMUReporter\Data\";
            }
            // This guarantees a trailing separator, so "D:\Data" becomes "D:\Data\".
            if (!dataFolder.EndsWith(@"\"))
            {
                dataFolder += @"\";
            }

            return new Sg1000Settings
            {
                DefaultIpAddress = Settings.Default.DefaultIpAddress,
                DefaultIpPort = ipPortInt,
                MessageTimeoutSeconds = timeoutInt,
                CommsDebugModeOn = debugModeOn,
                DefaultTransportType = transport,
                DataFolder = dataFolder
            };
        }

        #region Helper Methods
        /// <summary>
        ///     Saves any relevant settings before the app closes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Application.MainWindow refers to the first window shown, which is the one created in
            // App_OnStartup.
            var model = MainWindow.DataContext as Sg1000Device;
            if (model != null)
            {
                Settings.Default.DefaultIpAddress = model.Connection.IpAddress;
                Settings.Default.DefaultIpPort    = model.Connection.IpPort;
                Settings.Default.DefaultTransport = model.Connection.Transport.ToString();
            }

            // Settings are saved even when the DataContext is not a device, and they are saved
            // before the connection is closed.
            Settings.Default.Save();
            model?.CloseConnectionIfOpen();
        }

        /// <summary>
        /// Returns the version string of a given assembly
        /// </summary>
        /// <param name="assembly">The assembly who's version is requested</param>
        /// <param name="fieldCount">The number of version fields to include in the output (default 3)</param>
        /// <returns></returns>
        public static string GetVersionString(Assembly assembly, int fieldCount = 3)
        {
            var version = assembly?.GetName().Version ?? new Version(0, 0, 0, 0);
            return version.ToString(fieldCount);
        }

        public static string GetCopyrightString()
        {
            return (Assembly.GetExecutingAssembly()
               .GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)
               .FirstOrDefault() as AssemblyCopyrightAttribute).Copyright;
        }
        #endregion
    }
}
