/*
 * Add-files panel: a drop on the area passes the dropped data to the view model's add-files
 * command.
 */
using System.Windows.Controls;

namespace Brimeto.RefMan.View
{
    /// <summary>
    /// Interaction logic for AddFilesUserControl.xaml
    /// </summary>
    public partial class AddFilesUserControl : UserControl
    {
        public AddFilesUserControl() => InitializeComponent();

        /// <summary>
        /// If DataContext is not a DataEntry, the as cast gives null and nothing runs.
        /// </summary>
        private void Area_Drop(object sender, System.Windows.DragEventArgs e) => (DataContext as Brimeto.RefMan.ModelView.DataEntry)?.AddFilesDropCommand.Execute(e.Data);
    }
}
