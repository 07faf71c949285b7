namespace Sg1000Reporter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Loads the group boxes from MainWindow.xaml; App assigns the data context afterwards.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
