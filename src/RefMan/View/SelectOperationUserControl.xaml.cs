using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for SelectOperationUserControl.xaml
    /// </summary>
    public partial class SelectOperationUserControl : UserControl
    {
        /// <summary>
        /// Builds the control from its XAML; all content is declared there.
        /// </summary>
        public SelectOperationUserControl() => InitializeComponent();
    }
}
