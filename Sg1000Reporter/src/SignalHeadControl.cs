/*
 * Defines a WPF user control whose constructor only builds its XAML-declared visual tree.
 */
namespace Sg1000Reporter {
    
    /// <summary>
    /// SignalHead
    /// </summary>
    public partial class SignalHead : System.Windows.Controls.UserControl {
        
        public SignalHead() {
            InitializeComponent();
        }
    }
}
