// Stand-in for AutoCAD's ribbon API (Autodesk.Windows.ComponentManager). Ribbon is null until the
// host creates the ribbon; its setter is host-facing (the host program or a test sets it).
namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }
    }
}
