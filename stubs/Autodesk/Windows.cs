// Stand-in for the host's API (AdWindows: Autodesk.Windows ribbon). The command-line host has no
// ribbon, so ComponentManager.Ribbon is null unless a caller sets it; the ribbon classes hold what
// RibbonBuilder sets. Not Autodesk code.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static partial class ComponentManager
    {
        public static RibbonControl? Ribbon { get; set; }
    }

    public partial class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new();
    }

    public partial class RibbonTab
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Name { get; set; } = "";
        public ObservableCollection<RibbonPanel> Panels { get; } = new();
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public partial class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Text { get; set; } = "";
        public string Name { get; set; } = "";
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public ImageSource? Image { get; set; }
        public RibbonItemSize Size { get; set; }
        // Kept boxed: a field of a WPF value type would make this class unloadable where WPF has no runtime.
        private object? _orientacao;
        public Orientation Orientation { get => (Orientation)(_orientacao ?? default(Orientation)); set => _orientacao = value; }
        public double MinWidth { get; set; }
        public string Description { get; set; } = "";
        public object? ToolTip { get; set; }
    }

    public partial class RibbonPanelSource : RibbonItem
    {
        public string Title { get; set; } = "";
        public ObservableCollection<RibbonItem> Items { get; } = new();
    }

    public partial class RibbonRowPanel : RibbonItem
    {
        public ObservableCollection<RibbonItem> Items { get; } = new();
    }

    public partial class RibbonRowBreak : RibbonItem { }

    public partial class RibbonCommandItem : RibbonItem
    {
        public ICommand? CommandHandler { get; set; }
        public object? CommandParameter { get; set; }
    }

    public partial class RibbonButton : RibbonCommandItem { }

    public partial class RibbonToolTip
    {
        public string Title { get; set; } = "";
        public object? Content { get; set; }
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }
}
