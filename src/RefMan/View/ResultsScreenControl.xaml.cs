/*
 * Results screen: shared resources are added to Resources first, then InitializeComponent loads
 * the XAML, which can then resolve them.
 */
using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for ResultsScreenControl.xaml
    /// </summary>
    public partial class ResultsScreenControl : UserControl
    {
        public ResultsScreenControl()
        {
            Brimeto.AuthAPI.View.NORRALINResources.InitialiseResources(this.Resources);
                        
            InitializeComponent();
        }
    }
}
