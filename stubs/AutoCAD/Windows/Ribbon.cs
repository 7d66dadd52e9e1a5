// Stand-in for AutoCAD's ribbon API (Autodesk.Windows): the ribbon as plain objects, without WPF,
// so that it loads where WPF does not exist (Mono). Clicking a button runs its CommandHandler.
using System.Collections.Generic;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public class RibbonControl
    {
        readonly List<RibbonTab> _tabs = new List<RibbonTab>();

        public List<RibbonTab> Tabs
        {
            get { return _tabs; }
        }
    }

    public class RibbonTab
    {
        readonly List<RibbonPanel> _panels = new List<RibbonPanel>();

        public string Id { get; set; }
        public string Title { get; set; }

        public List<RibbonPanel> Panels
        {
            get { return _panels; }
        }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        readonly List<RibbonItem> _items = new List<RibbonItem>();

        public string Title { get; set; }

        public List<RibbonItem> Items
        {
            get { return _items; }
        }
    }

    public enum RibbonItemSize
    {
        Standard,
        Large,
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        // In AutoCAD these are ImageSource (WPF); here any image object, or null for none.
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public bool ShowImage { get; set; }

        /// <summary>What a click on the button runs (Execute, with the button as parameter).</summary>
        public ICommand CommandHandler { get; set; }
    }
}
