/*
 * Partial WPF window whose constructor builds its XAML-declared content through
 * InitializeComponent.
 */
namespace Sg1000Reporter.Views {
    
    /// <summary>
    /// SummaryLog
    /// </summary>
    public partial class SummaryLog : System.Windows.Window {
        
        public SummaryLog() {
            InitializeComponent();
        }
    }
}
