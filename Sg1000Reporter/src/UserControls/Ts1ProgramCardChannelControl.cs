/*
 * Partial WPF user control whose constructor builds its XAML-declared content, so named child
 * elements are set only afterwards.
 */
namespace Sg1000Reporter.UserControls {
    
    /// <summary>
    /// Ts1ProgramCardChannel
    /// </summary>
    public partial class Ts1ProgramCardChannel : System.Windows.Controls.UserControl {
        
        public Ts1ProgramCardChannel() {
            InitializeComponent();
        }
    }
}
