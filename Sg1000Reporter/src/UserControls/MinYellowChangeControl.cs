/*
 * Partial WPF user control whose constructor calls InitializeComponent to build its XAML-defined
 * elements before use.
 */
namespace Sg1000Reporter.UserControls {
    
    /// <summary>
    /// MinYellowChange
    /// </summary>
    public partial class MinYellowChange : System.Windows.Controls.UserControl {
        
        public MinYellowChange() {
            InitializeComponent();
        }
    }
}
