// Stand-in for MaterialDesignExtensions.Controls.MaterialWindow (the package is not served here):
// a plain WPF Window, so the views compile and open as ordinary windows.
namespace MaterialDesignExtensions.Controls
{
    public class MaterialWindow : System.Windows.Window
    {
    }
}
