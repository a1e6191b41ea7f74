// Stand-in for Eto.Forms (Rhino's UI toolkit; not served): controls keep their state and raise their events; nothing is drawn.
namespace Eto.Forms {
    public partial class Control { }
    public partial class Window : Control { }
    public partial class Form : Window { public string Title { get; set; } }
    public partial class WebView : Control { }
}
namespace Eto.Drawing { public partial class Bitmap { } }
