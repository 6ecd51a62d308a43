// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Windows, Autodesk.Windows): the palette set
// and the ribbon types as plain containers; the host has no screen, so nothing is drawn.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Windows
{
    [Flags] public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }
    [Flags] public enum PaletteSetStyles { ShowPropertiesMenu = 0x10, ShowAutoHideButton = 0x20, ShowCloseButton = 0x40, Snappable = 0x80, ShowTabForSingle = 0x100, UsePaletteNameAsTitleForSingle = 0x200 }

    public partial class PaletteSet
    {
        public PaletteSet(string name, Guid id) { Name = name; Id = id; }
        public string Name { get; set; }
        public Guid Id { get; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public PaletteSetStyles Style { get; set; }
        public bool Visible { get; set; }
        public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(300, 400);
        public System.Drawing.Size MinimumSize { get; set; }
        public List<KeyValuePair<string, System.Windows.Forms.Control>> Palettes { get; } = new List<KeyValuePair<string, System.Windows.Forms.Control>>();
        public void Add(string name, System.Windows.Forms.Control control) => Palettes.Add(new KeyValuePair<string, System.Windows.Forms.Control>(name, control));
    }
}

namespace Autodesk.Windows
{
    public partial class RibbonItemEventArgs : EventArgs { }

    public static partial class ComponentManager
    {
        /// <summary>The ribbon control; null while no ribbon is shown (the host has none).</summary>
        public static RibbonControl Ribbon { get; set; }
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
    }

    public partial class RibbonControl { public List<RibbonTab> Tabs { get; } = new List<RibbonTab>(); }
    public partial class RibbonTab { public string Title { get; set; } public string Id { get; set; } public bool IsActive { get; set; } public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>(); }
    public partial class RibbonPanel { public RibbonPanelSource Source { get; set; } }
    public partial class RibbonPanelSource { public string Title { get; set; } public List<RibbonItem> Items { get; } = new List<RibbonItem>(); }
    public partial class RibbonItem { public string Text { get; set; } public bool ShowText { get; set; } public bool ShowImage { get; set; } }
    public partial class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public object CommandParameter { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface { public enum TransientDrawingMode { DirectShortTerm = 0, Highlight = 1, DirectTopmost = 2, Main = 3 } }
namespace Autodesk.AutoCAD.GraphicsSystem { public enum RenderMode { Wireframe2D = 0, Wireframe3D = 1, Hidden = 2 } }
