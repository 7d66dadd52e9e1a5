using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for ProcessProgressUserControl.xaml
    /// </summary>
    public partial class ProcessProgressUserControl : UserControl
    {
        /// <summary>
        /// Builds the control from its XAML; all content is declared there.
        /// </summary>
        public ProcessProgressUserControl() => InitializeComponent();
    }
}
