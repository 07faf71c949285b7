namespace Sg1000Reporter
{
    using System;
    using System.Windows.Input;
    using Peek.Common.Commands;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        private readonly EventHandler _requerySuggested;

        /// <summary>
        /// Loads the group boxes from MainWindow.xaml; App assigns the data context afterwards.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The relay commands do not listen to WPF's CommandManager, so its requery suggestions
            // (after input and focus changes) are passed on to them; the field keeps the weakly
            // held handler alive.
            _requerySuggested = (s, e) => WpfHelper.TriggerInvalidateRequerySuggestedOnUiThread();
            CommandManager.RequerySuggested += _requerySuggested;
        }
    }
}
