/*
 * Partial WPF window whose constructor loads its XAML-defined layout through InitializeComponent.
 */
namespace Sg1000Reporter.Views {
    
    /// <summary>
    /// EventLog
    /// </summary>
    public partial class EventLog : System.Windows.Window {
        
        public EventLog() {
            InitializeComponent();
        }
    }
}
