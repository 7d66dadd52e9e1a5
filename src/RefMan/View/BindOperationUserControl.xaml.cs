/*
 * Bind-operation panel: it fills Resources through NORRALINResources before InitializeComponent,
 * so those resources exist when the XAML loads.
 */
using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for BindOperationUserControl.xaml
    /// </summary>
    public partial class BindOperationUserControl : UserControl
    {
        public BindOperationUserControl()
        {
            Brimeto.AuthAPI.View.NORRALINResources.InitialiseResources(this.Resources);

            InitializeComponent();
        }
    }
}
