/*
 * Partial WPF user control class whose constructor loads its XAML content through
 * InitializeComponent.
 */
namespace Sg1000Reporter {
    
    /// <summary>
    /// Ts2ProgramCardChannel
    /// </summary>
    public partial class Ts2ProgramCardChannel : System.Windows.Controls.UserControl {
        
        public Ts2ProgramCardChannel() {
            InitializeComponent();
        }
    }
}
