// Stand-in for RhinoCommon (a CAD system's SDK; not served): the application, plug-ins, commands, input,
// panels and command aliases. Only the members that src/ and the host example call, written from those callers.
// The host's main thread plays Rhino's UI thread: it calls RhinoApp.Wait() in its loop, which drains the
// InvokeOnUiThread queue, raises Idle and runs the command lines sent with SendKeystrokes.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static readonly ConcurrentQueue<Action> UiQueue = new();
        private static readonly BlockingCollection<string> Lines = new();
        private static readonly Queue<string> MacroTokens = new();
        private static bool _inputClosed;

        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void InvokeOnUiThread(Delegate method, params object[] args) => UiQueue.Enqueue(() => method.DynamicInvoke(args));

        /// <summary>No native main window in the stand-in host.</summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;

        /// <summary>Queues a command line as if typed (null: the input has ended).</summary>
        public static void SendKeystrokes(string characters, bool appendReturn)
        {
            if (characters == null) { _inputClosed = true; Lines.CompleteAdding(); return; }
            // appendReturn is ignored: each call queues one whole command line, while Rhino types
            // the characters and presses Enter only when appendReturn is true.
            if (!Lines.IsAddingCompleted) Lines.Add(characters);
        }

        /// <summary>One turn of the UI loop: queued calls, Idle, pending command lines.</summary>
        public static void Wait()
        {
            while (UiQueue.TryDequeue(out var a))
            {
                try { a(); } catch (Exception ex) { WriteLine("[RhinoHost] " + ex.Message); }
            }
            Idle?.Invoke(null, EventArgs.Empty);
            if (Lines.TryTake(out var line)) RunScript(line, true);
        }

        public static bool InputClosed => _inputClosed && Lines.Count == 0;

        /// <summary>Runs a macro: each token naming a command (prefixes _ ! - allowed, or an alias) runs it;
        /// the tokens after it are its input (RhinoGet).</summary>
        public static bool RunScript(string script, bool echo)
        {
            // The echo argument is not used in this stub; in Rhino it decides whether the script's
            // commands are echoed to the command line.
            var saved = MacroTokens.ToArray();
            MacroTokens.Clear();
            foreach (var t in Tokenize(script)) MacroTokens.Enqueue(t);
            bool ok = true;
            try
            {
                while (MacroTokens.Count > 0)
                {
                    var tok = MacroTokens.Dequeue();
                    var name = tok.TrimStart('!', ' ', '_', '-');
                    if (name.Length == 0 || name.Equals("Enter", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!tok.StartsWith("_") && !tok.StartsWith("-") && ApplicationSettings.CommandAliasList.GetMacro(name) is string macro)
                    {
                        var rest = MacroTokens.ToArray();
                        MacroTokens.Clear();
                        foreach (var t in Tokenize(macro).Concat(rest)) MacroTokens.Enqueue(t);
                        continue;
                    }
                    var cmd = Command.Find(name);
                    if (cmd == null) { WriteLine("Unknown command: " + name); ok = false; continue; }
                    ok &= cmd.Run(RhinoDoc.ActiveDoc) == Result.Success;
                }
            }
            finally
            {
                MacroTokens.Clear();
                foreach (var t in saved) MacroTokens.Enqueue(t);
            }
            return ok;
        }

        /// <summary>Next input token: from the running macro, else the next command line.</summary>
        internal static string NextInput()
        {
            if (MacroTokens.Count > 0) return MacroTokens.Dequeue();
            while (!Lines.IsCompleted)
            {
                if (Lines.TryTake(out var l, 10)) return l;
                while (UiQueue.TryDequeue(out var a)) a();
            }
            return null;
        }

        private static IEnumerable<string> Tokenize(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                if (char.IsWhiteSpace(s[i])) { i++; continue; }
                if (s[i] == '"')
                {
                    int j = s.IndexOf('"', i + 1);
                    if (j < 0) j = s.Length;
                    yield return s.Substring(i + 1, j - i - 1);
                    i = j + 1;
                    continue;
                }
                int k = i;
                while (k < s.Length && !char.IsWhiteSpace(s[k])) k++;
                yield return s.Substring(i, k - i);
                i = k;
            }
        }

        /// <summary>Quits: every loaded plug-in gets OnShutdown.</summary>
        public static void Exit() => PlugIn.ShutdownAll();
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }
    public enum LoadPlugInResult { Success, ErrorUnknown }

    public abstract partial class PlugIn
    {
        private static readonly List<PlugIn> Loaded = new();
        private PersistentSettings _settings;

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        public Guid Id => GetType().GUID;
        public string Name => GetType().Assembly.GetName().Name;
        public PersistentSettings Settings => _settings ??= new PersistentSettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "McNeel", "Rhinoceros", "8.0", "Plug-ins", Name, "settings.json"));

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        /// <summary>Loads the assembly, creates its PlugIn and Command classes, then calls OnLoad.</summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            var asm = Assembly.LoadFrom(Path.GetFullPath(path));
            var types = asm.GetTypes().Where(t => !t.IsAbstract).ToList();
            var pt = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t));
            if (pt == null) return LoadPlugInResult.ErrorUnknown;
            var p = (PlugIn)Activator.CreateInstance(pt);
            plugInId = p.Id;
            foreach (var ct in types.Where(t => typeof(Command).IsAssignableFrom(t)))
                Command.Register((Command)Activator.CreateInstance(ct));
            string msg = null;
            if (p.OnLoad(ref msg) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine(msg ?? "plug-in load failed: " + path);
                return LoadPlugInResult.ErrorUnknown;
            }
            Loaded.Add(p);
            return LoadPlugInResult.Success;
        }

        internal static void ShutdownAll()
        {
            foreach (var p in Loaded) p.OnShutdown();
            Loaded.Clear();
        }
    }

    /// <summary>Plug-in settings kept on disk (JSON), written at each change.</summary>
    public sealed class PersistentSettings
    {
        private readonly string _file;
        private readonly Dictionary<string, bool> _bools;

        internal PersistentSettings(string file)
        {
            _file = file;
            _bools = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(file)) : new();
        }

        public bool GetBool(string key, bool defaultValue) => _bools.TryGetValue(key, out var v) ? v : defaultValue;

        public void SetBool(string key, bool value)
        {
            _bools[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            File.WriteAllText(_file, JsonSerializer.Serialize(_bools));
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }
    public enum RunMode { Interactive, Scripted }

    public abstract partial class Command
    {
        private static readonly Dictionary<string, Command> ByName = new(StringComparer.OrdinalIgnoreCase);

        // The stand-in's own built-in commands (Top, Import, ...) are registered at first use.
        static Command()
        {
            foreach (var t in typeof(Command).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(Command).IsAssignableFrom(t)))
                Register((Command)Activator.CreateInstance(t, true));
        }

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static void Register(Command c) => ByName[c.EnglishName] = c;
        internal static Command Find(string name) => ByName.TryGetValue(name, out var c) ? c : null;
        /// <summary>
        /// Every command runs with RunMode.Scripted, with or without a leading hyphen; in Rhino the
        /// hyphen prefix selects the scripted mode and a plain command name runs interactively.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Scripted);
    }
}

namespace Rhino.Input
{
    public static partial class RhinoGet
    {
        /// <summary>The macro's next token, else the next command line; none left: Cancel.</summary>
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            RhinoApp.WriteLine(prompt + ":");
            var s = RhinoApp.NextInput();
            if (s == null) return Result.Cancel;
            outputString = s;
            return s.Length == 0 && !acceptNothing ? Result.Nothing : Result.Success;
        }
    }
}

namespace Rhino.Input.Custom
{
    /// <summary>Declared for the using directive of src/; no member is called.</summary>
    public partial class GetString { }
}

namespace Rhino.UI
{
    public static partial class Panels
    {
        private static readonly Dictionary<Guid, Type> Registered = new();
        private static readonly Dictionary<Guid, object> Open = new();
        private static readonly Dictionary<Guid, object> Made = new();   // as in Rhino, a panel is made once and shown again

        /// <summary>
        /// Only the panel type is kept; the plug-in, caption and icon are ignored here, while Rhino
        /// shows the caption and icon on the panel's tab.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
            => Registered[panelType.GUID] = panelType;

        public static bool IsPanelVisible(Guid panelId) => Open.ContainsKey(panelId);

        public static void OpenPanel(Guid panelId)
        {
            if (Open.ContainsKey(panelId) || !Registered.TryGetValue(panelId, out var t)) return;
            bool again = Made.TryGetValue(panelId, out var p);
            if (!again) Made[panelId] = p = Activator.CreateInstance(t);
            Open[panelId] = p;
            if (again) ((Eto.Forms.Control)p).Visible = true;
        }

        public static void ClosePanel(Guid panelId)
        {
            if (Open.Remove(panelId, out var p)) ((Eto.Forms.Control)p).Visible = false;
        }

        /// <summary>The open panel's instance, or null.</summary>
        public static object GetPanel(Guid panelId) => Open.TryGetValue(panelId, out var p) ? p : null;
    }

    public static partial class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow { get; } = new Eto.Forms.Form { Title = "Rhino" };
    }
}

namespace Rhino.ApplicationSettings
{
    public static partial class CommandAliasList
    {
        private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase);

        public static bool IsAlias(string alias) => Aliases.ContainsKey(alias);
        public static bool Add(string alias, string macro) => Aliases.TryAdd(alias, macro);
        public static bool Delete(string alias) => Aliases.Remove(alias);
        public static bool SetMacro(string alias, string macro) { if (!IsAlias(alias)) return false; Aliases[alias] = macro; return true; }
        public static string GetMacro(string alias) => Aliases.TryGetValue(alias, out var m) ? m : null;
        public static string[] GetNames() => Aliases.Keys.ToArray();
    }
}
