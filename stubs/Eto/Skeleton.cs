// Stand-in for Eto.Forms (Rhino's UI toolkit; not served): controls keep their state and raise their events; nothing is drawn.
// The members are in Forms.cs and Drawing.cs.
namespace Eto.Forms {
    public partial class Control { }
    public partial class Window : Panel { }
    public partial class Form : Window { }
    public partial class WebView : Control { }
}
namespace Eto.Drawing { public partial class Bitmap { } }
