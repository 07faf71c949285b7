namespace Sg1000Reporter
{
    /// <summary>
    /// Interaction logic for CommStatsControl.xaml
    /// </summary>
    public partial class CommStatsControl
    {
        /// <summary>
        /// Loads the layout from CommStatsControl.xaml, which declares only an empty grid.
        /// </summary>
        public CommStatsControl()
        {
            InitializeComponent();
        }
    }
}
