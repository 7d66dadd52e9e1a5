/*
 * Select-operation screen: the constructor only loads the XAML through InitializeComponent.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for SelectOperationScreenControl.xaml
    /// </summary>
    public partial class SelectOperationScreenControl : UserControl
    {
        public SelectOperationScreenControl() => InitializeComponent();
    }
}
