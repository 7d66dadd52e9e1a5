/*
 * Files screen: shared resources go into Resources before InitializeComponent, so they are in
 * place when the XAML loads.
 */
using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for FilesScreenControl.xaml
    /// </summary>
    public partial class FilesScreenControl : UserControl
    {
        public FilesScreenControl()
        {
            Brimeto.AuthAPI.View.NORRALINResources.InitialiseResources(this.Resources);

            InitializeComponent();
        }
    }
}
