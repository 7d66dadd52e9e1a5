using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for AddFilesScreenControl.xaml
    /// </summary>
    public partial class AddFilesScreenControl : UserControl
    {
        /// <summary>
        /// Builds the control from its XAML; everything it shows is declared there.
        /// </summary>
        public AddFilesScreenControl() => InitializeComponent();
    }
}
