/*
 * Rename-operation panel: it fills Resources through NORRALINResources before InitializeComponent,
 * so the XAML finds those resources when it loads.
 */
using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for RenameOperationUserControl.xaml
    /// </summary>
    public partial class RenameOperationUserControl : UserControl
    {
        public RenameOperationUserControl()
        {
            Brimeto.AuthAPI.View.NORRALINResources.InitialiseResources(this.Resources);

            InitializeComponent();
        }
    }
}
