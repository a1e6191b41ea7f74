// Stand-in for Eto.Forms (Rhino's UI toolkit; not served): only the members src/ calls, written from its callers.
// Controls keep their state and raise their events; nothing is drawn. Show/ShowModal list the window in
// Application.Instance.Windows; modal windows, file dialogs and message boxes are handed to Application.Instance.Driver
// (a test acting as the user), which answers them; with no driver they return as cancelled.
// WebView has no browser engine: setting Url raises DocumentLoading (cancellable) then DocumentLoaded; ExecuteScript
// records the script in Scripts.
using System.Reflection;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum DialogResult { None, Ok, Cancel, Yes, No }
    public enum MessageBoxType { Information, Warning, Error, Question }
    public enum MessageBoxButtons { OK, OKCancel, YesNo }
    public enum WrapMode { None, Word, Character }
    public enum WindowStyle { Default, None }

    public partial class Application
    {
        public static Application Instance { get; } = new();
        readonly List<Window> _windows = new();
        static readonly MethodInfo UiPost = Type.GetType("Rhino.RhinoApp, RhinoCommon")?.GetMethod("InvokeOnUiThread");

        public IEnumerable<Window> Windows { get { lock (_windows) return _windows.ToList(); } }

        /// <summary>The user, for the stand-in: gets each modal Dialog, OpenFileDialog, SelectFolderDialog and
        /// MessageBox shown, acts on it and returns the answer. Null: every one returns as cancelled.</summary>
        public Func<object, DialogResult> Driver { get; set; }

        /// <summary>Runs the action later on the UI thread (the host's, when RhinoCommon is loaded).</summary>
        public void AsyncInvoke(Action action)
        {
            if (UiPost != null) UiPost.Invoke(null, new object[] { action, Array.Empty<object>() });
            else action();
        }

        internal DialogResult Ask(object shown) => Driver?.Invoke(shown) ?? DialogResult.Cancel;
        internal void Add(Window w) { lock (_windows) if (!_windows.Contains(w)) _windows.Add(w); }
        internal bool Remove(Window w) { lock (_windows) return _windows.Remove(w); }
    }

    public partial class Control
    {
        public int Width { get; set; } = -1;
        public int Height { get; set; } = -1;
        bool _visible = true;
        /// <summary>Turning it back on raises Shown.</summary>
        public bool Visible { get => _visible; set { bool shown = value && !_visible; _visible = value; if (shown) Shown?.Invoke(this, EventArgs.Empty); } }
        public event EventHandler<EventArgs> Shown;
        /// <summary>This control and every control inside it, depth first.</summary>
        public IEnumerable<Control> Children => Kids().Where(c => c != null).SelectMany(c => c.Children.Prepend(c));
        protected virtual IEnumerable<Control> Kids() => Enumerable.Empty<Control>();
    }

    public partial class Panel : Control
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        protected override IEnumerable<Control> Kids() => new[] { Content };
    }

    public partial class Window : Panel
    {
        public string Title { get; set; }
        public bool Resizable { get; set; } = true;
        public Size MinimumSize { get; set; }
        public Size ClientSize { get; set; }
        public Icon Icon { get; set; }
        public Window Owner { get; set; }
        public event EventHandler<EventArgs> Closed;

        public void BringToFront() { }

        public void Close()
        {
            if (Application.Instance.Remove(this)) Closed?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class Form : Window
    {
        public WindowStyle WindowStyle { get; set; }
        public void Show() => Application.Instance.Add(this);
    }

    public partial class Dialog : Window
    {
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }

        public void ShowModal() => ShowModal(null);

        /// <summary>Listed while the driver answers it; returns once it is closed (no driver: cancelled).</summary>
        public void ShowModal(Control owner)
        {
            Application.Instance.Add(this);
            Application.Instance.Ask(this);
            Close();
        }
    }

    public partial class TextBox : Control { public string Text { get; set; } }
    public partial class TextArea : Control { public string Text { get; set; } }
    public partial class CheckBox : Control { public string Text { get; set; } public bool? Checked { get; set; } = false; }

    public partial class Label : Control
    {
        public string Text { get; set; }
        public Font Font { get; set; }
        public WrapMode Wrap { get; set; }
    }

    public partial class DropDown : Control
    {
        public List<string> Items { get; } = new();
        public int SelectedIndex { get; set; } = -1;
    }

    public partial class Button : Control
    {
        public string Text { get; set; }
        public event EventHandler<EventArgs> Click;
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public partial class DynamicLayout : Panel
    {
        readonly List<Control> _items = new();
        public Size DefaultSpacing { get; set; }
        public void Add(Control c) => _items.Add(c);
        public void AddRow(params Control[] cells) => _items.AddRange(cells ?? new Control[] { null });
        public void BeginVertical() { }
        public void EndVertical() { }
        protected override IEnumerable<Control> Kids() => _items;
    }

    public partial class TableRow
    {
        public TableRow(params Control[] cells) => Cells = cells ?? new Control[] { null };
        public Control[] Cells { get; }
    }

    public partial class TableLayout : Control
    {
        public List<TableRow> Rows { get; } = new();
        protected override IEnumerable<Control> Kids() => Rows.SelectMany(r => r.Cells);
    }

    public partial class FileFilter
    {
        public FileFilter(string name, params string[] extensions) { Name = name; Extensions = extensions; }
        public string Name { get; }
        public string[] Extensions { get; }
    }

    public partial class OpenFileDialog
    {
        public string Title { get; set; }
        public bool MultiSelect { get; set; }
        public List<FileFilter> Filters { get; } = new();
        public string FileName { get; set; }
        public DialogResult ShowDialog(Control parent) => Application.Instance.Ask(this);
    }

    public partial class SelectFolderDialog
    {
        public string Title { get; set; }
        public string Directory { get; set; }
        public DialogResult ShowDialog(Control parent) => Application.Instance.Ask(this);
    }

    /// <summary>What a message box shows; the driver receives it and answers.</summary>
    public sealed partial class MessageBox
    {
        MessageBox() { }
        public string Text { get; private set; }
        public string Caption { get; private set; }
        public MessageBoxType Type { get; private set; }
        public MessageBoxButtons Buttons { get; private set; }

        public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type)
            => Show(parent, text, caption, MessageBoxButtons.OK, type);

        public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type)
            => Application.Instance.Ask(new MessageBox { Text = text, Caption = caption, Type = type, Buttons = buttons });
    }

    public sealed class WebViewLoadingEventArgs : EventArgs
    {
        public WebViewLoadingEventArgs(Uri uri) => Uri = uri;
        public Uri Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class WebViewLoadedEventArgs : EventArgs
    {
        public WebViewLoadedEventArgs(Uri uri) => Uri = uri;
        public Uri Uri { get; }
    }

    public partial class WebView : Control
    {
        Uri _url;
        public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;
        public event EventHandler<WebViewLoadedEventArgs> DocumentLoaded;
        /// <summary>Every script run on the page, in order.</summary>
        public List<string> Scripts { get; } = new();

        public Uri Url
        {
            get => _url;
            set
            {
                var e = new WebViewLoadingEventArgs(value);
                DocumentLoading?.Invoke(this, e);
                if (e.Cancel) return;
                _url = value;
                DocumentLoaded?.Invoke(this, new WebViewLoadedEventArgs(value));
            }
        }

        public void ExecuteScript(string script) { lock (Scripts) Scripts.Add(script); }
    }
}
