using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for WaitingScreenControl.xaml
    /// </summary>
    public partial class WaitingScreenControl : UserControl
    {
        /// <summary>
        /// Builds the control from its XAML; all content is declared there.
        /// </summary>
        public WaitingScreenControl() => InitializeComponent();
    }
}
