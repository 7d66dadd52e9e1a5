using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for UpdateAvailableScreenControl.xaml
    /// </summary>
    public partial class UpdateAvailableScreenControl : UserControl
    {
        /// <summary>
        /// Builds the control from its XAML; all content is declared there.
        /// </summary>
        public UpdateAvailableScreenControl() => InitializeComponent();
    }
}
