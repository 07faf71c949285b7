/*
 * Declares a WPF user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
namespace Sg1000Reporter {
    
    /// <summary>
    /// CompatibleChannel
    /// </summary>
    public partial class CompatibleChannel : System.Windows.Controls.UserControl {
        
        public CompatibleChannel() {
            InitializeComponent();
        }
    }
}
