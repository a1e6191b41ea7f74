using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rhino;

namespace Veldetix.Onboarding;

/// <summary>
/// Primo ingresso: la suite si installa completa.
///
/// Due vie, stesso esito - workspace con la skill:
///  - HEADLESS: marker wizard-suppress/veldetix (workspace nella prima riga):
///    il plugin, al primo Idle, installa la skill + segna done + cancella il
///    marker. Niente wizard, niente dialog modali: adatto a install scriptato.
///  - WIZARD (senza done-flag): verifica Claude + scelta workspace, poi lista
///    del catalogo suite (Robochat + Robohopper). suiteInstall installa il
///    companion via Yak e scrive il suo marker in wizard-suppress/{robochat|robohopper}.
///    L'installazione della skill + done-flag parte da finishOnboarding.
/// </summary>
public static class Onboarding
{
    public static string SuppressDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Veldetix", "wizard-suppress");

    /// <summary>Marker headless di Veldetix: prima riga = workspace.</summary>
    public static string MyMarker => Path.Combine(SuppressDir, "veldetix");

    /// <summary>Marker del companion Robochat.</summary>
    public static string RobochatMarker => Path.Combine(SuppressDir, "robochat");

    // Done-flag del wizard: prima riga = workspace scelto.
    public static string DoneFlag => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Veldetix", "onboarding-done");

    public static string DefaultCwd => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Veldetix", "default");

    /// <summary>
    /// Chiamato dall'OnLoad: corsa prossimo-idle (in Idle la persistenza non e'
    /// ancora letta; safety: NON await nell'handler), in cui va all'UI
    /// thread solo la UI del wizard.
    /// </summary>
    public static void Install()
    {
        // Declared before assignment so the lambda can unsubscribe itself.
        EventHandler? h = null;
        h = (_, __) =>
        {
            // Unsubscribe first, so Bootstrap runs once even if it throws.
            RhinoApp.Idle -= h;
            try { Bootstrap(); }
            catch (Exception ex) { RhinoApp.WriteLine("[Robohino] onboarding: " + ex.Message); }
        };
        RhinoApp.Idle += h;
    }

    private static void Bootstrap()
    {
        // Headless: il marker porta il workspace; path non assoluto = default.
        if (File.Exists(MyMarker))
        {
            // An empty marker file gives "". Surrounding quotes are stripped, so a quoted path
            // like "C:\ws" still works.
            string cwd = (File.ReadLines(MyMarker).FirstOrDefault() ?? "").Trim().Trim('"').Trim();
            // A relative path would resolve against Rhino's working directory, so only rooted
            // paths are accepted.
            if (cwd.Length == 0 || !Path.IsPathRooted(cwd))
            {
                if (cwd.Length > 0)
                    RhinoApp.WriteLine("[Robohino] onboarding headless: cwd non assoluta nel marker ('" + cwd + "') - uso default");
                cwd = DefaultCwd;
            }
            var (ok, msg) = InstallSkill(cwd);
            RhinoApp.WriteLine(ok
                ? "[Robohino] onboarding headless (suite): skill in " + cwd
                : "[Robohino] onboarding headless: " + msg);
            // The done flag is written whether or not the skill copy succeeded, so the wizard does
            // not open on the next load.
            MarkDone(cwd);
            // If deletion fails, the marker stays and the headless path runs again on the next
            // load.
            try { File.Delete(MyMarker); } catch { }
            return;
        }

        // The headless marker takes precedence. The done flag only gates the wizard.
        if (File.Exists(DoneFlag)) return;
        OnboardingWizard.Open();
    }

    /// <summary>
    /// Installa la skill robohino-rhino dal kit accanto al plugin (kit/skill, o
    /// due livelli sopra) in &lt;cwd&gt;/.claude/skills. Ritorna il path di
    /// destinazione o il messaggio d'errore.
    /// </summary>
    public static (bool success, string message) InstallSkill(string cwd)
    {
        try
        {
            // Example: a plugin in C:\a\b\c gives C:\a\b\c\kit\skill\robohino-rhino, falling back
            // to C:\a\kit\skill\robohino-rhino.
            string dir = Path.GetDirectoryName(typeof(Onboarding).Assembly.Location)!;
            string src = Path.Combine(dir, "kit", "skill", "robohino-rhino");
            if (!Directory.Exists(src))
                src = Path.GetFullPath(Path.Combine(dir, "..", "..", "kit", "skill", "robohino-rhino"));
            if (!Directory.Exists(src))
                return (false, "kit skill non trovato accanto al plugin");
            string dst = Path.Combine(cwd, ".claude", "skills", "robohino-rhino");
            // Existing files are overwritten. Files already in dst that are not in src are kept.
            CopyDir(src, dst);
            return (true, dst);
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Segna fine wizard: il wizard non riappare al prossimo load.
    /// File-based, niente settings store.
    /// </summary>
    public static void MarkDone(string cwd)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DoneFlag)!);
            // A write failure is swallowed, so the wizard reappears on the next load.
            File.WriteAllText(DoneFlag, cwd + Environment.NewLine);
        }
        catch { }
    }

    private static void CopyDir(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>
    /// Co-istanze Veldetix: installa un "companion" (Robochat / Robohopper) opt-in dal
    /// wizard - Yak install + marker in wizard-suppress con il cwd. Mai fail-silent:
    /// ritorna (ok, msg) per il log e la pagina.
    /// </summary>
    public static (bool ok, string msg) InstallCompanion(string id, string cwd)
        => id switch
        {
            "robochat" => InstallCompanionCore("robochat", "Robochat", "Robochat.rhp", cwd),
            "robohopper" => InstallCompanionCore("robohopper", "Robohopper", null, cwd), // plugin-only
            _ => (false, "companion sconosciuto: " + id),
        };

    // Back-compat: alias di InstallCompanion("robochat").
    public static (bool ok, string msg) InstallRobochat(string cwd) => InstallCompanion("robochat", cwd);

    private static (bool ok, string msg) InstallCompanionCore(string pkgId, string display, string? rhpName, string cwd)
    {
        try
        {
            // The package folder's existence is the "installed" test, the same one SuiteListJson
            // uses. If it exists, Yak is skipped.
            string pkgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "McNeel", "Rhinoceros", "packages", "8.0", pkgId);
            if (!Directory.Exists(pkgDir))
            {
                // Pacchetto assente: Yak install (CLI di Rhino 8), timeout 3 min.
                string yak = @"C:\Program Files\Rhino 8\System\Yak.exe";
                if (!File.Exists(yak))
                    return (false, "Yak.exe non trovato (Rhino 8)");
                using var proc = Process.Start(new ProcessStartInfo(yak, "install " + pkgId)
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
                // Both pipes are drained asynchronously so Yak cannot block on a full pipe before
                // WaitForExit. Stdout is discarded.
                var err = proc.StandardError.ReadToEndAsync();
                _ = proc.StandardOutput.ReadToEndAsync();
                // 180000 ms = 3 min.
                if (!proc.WaitForExit(180000))
                {
                    try { proc.Kill(); } catch { }
                    return (false, "yak install " + pkgId + ": timeout 3 min (rete giu'?)");
                }
                string stderr = "";
                try { stderr = err.GetAwaiter().GetResult(); } catch { }
                // Success needs both exit code 0 and the package folder present afterwards.
                if (proc.ExitCode != 0 || !Directory.Exists(pkgDir))
                    return (false, "yak install " + pkgId + " fallito"
                        + (stderr.Trim().Length > 0 ? ": " + stderr.Trim() : " (exit " + proc.ExitCode + ")"));
            }
            // The marker is written before any hot-load attempt, so the companion gets the cwd at
            // next start even if loading fails.
            Directory.CreateDirectory(SuppressDir);
            File.WriteAllText(Path.Combine(SuppressDir, pkgId), cwd + Environment.NewLine);
            // Robohopper e' plugin-only: niente .rhp da caricare.
            if (rhpName == null)
                return (true, display + " installato (marker scritto); si carica al prossimo avvio di Grasshopper");
            // Versione piu' recente del pacchetto che contiene il .rhp.
            string? rhp = Directory.GetDirectories(pkgDir)
                .OrderByDescending(d => Version.TryParse(Path.GetFileName(d), out var v) ? v : null)
                .Select(d => Path.Combine(d, rhpName))
                .FirstOrDefault(File.Exists);
            // Folder names that do not parse as Version sort as null, which comes last when
            // descending. So the newest numbered folder holding the .rhp wins.
            if (rhp == null)
                return (false, rhpName + " non trovato nel pacchetto (marker scritto: caricera' al prossimo avvio)");
            string? result = null;
            Guid pid = Guid.Empty;
            // LoadPlugIn e' UI-thread-only: hot-load marshallato sull'UI thread.
            using var hot = new ManualResetEventSlim(false);
            // The worker blocks on hot until the UI delegate signals, whatever the outcome.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                try { result = Rhino.PlugIns.PlugIn.LoadPlugIn(rhp, out pid).ToString(); }
                catch (Exception ex) { result = "eccezione: " + ex.Message; }
                finally { hot.Set(); }
            }));
            // Timeout 60s: se l'UI thread e' occupato, il caricamento resta al prossimo avvio.
            if (!hot.Wait(60000))
                return (true, display + " installato (marker scritto); hot-load in coda sull'UI thread - se il pannello non appare, al prossimo avvio");
            // Any other load result still returns ok: the package and marker are in place.
            if (result != null && result.StartsWith("Success", StringComparison.OrdinalIgnoreCase))
                return (true, $"{display} installato e caricato ({pid})");
            return (true, display + " installato (marker scritto); hot-load: " + result + " - caricamento al prossimo avvio");
        }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Detect del Claude Code CLI per il wizard: prima ~/.local/bin/claude.exe,
    /// poi PATH (claude.exe o claude.cmd).
    /// </summary>
    public static string? DetectClaude()
    {
        try
        {
            string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "bin", "claude.exe");
            if (File.Exists(p)) return p;
            // Split on ';' with Windows PATH rules. Directories are tried in PATH order, with .exe
            // before .cmd in each.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
            {
                if (dir.Trim().Length == 0) continue;
                string c = Path.Combine(dir.Trim(), "claude.exe");
                if (File.Exists(c)) return c;
                string c2 = Path.Combine(dir.Trim(), "claude.cmd");
                if (File.Exists(c2)) return c2;
            }
        }
        catch { }
        // Also reached on any exception during the search.
        return null;
    }

    /// <summary>
    /// Stato install del catalogo suite per la pagina suite (cwd-INDEPENDENTE:
    /// lo stato e' quello dei pacchetti Yak). Valori state: none | full.
    /// </summary>
    public static string SuiteListJson()
    {
        // The state only reflects whether the package folder exists. There is no partial state.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "McNeel", "Rhinoceros", "packages", "8.0");
        return JsonSerializer.Serialize(new[]
        {
            new Dictionary<string, object>
            {
                ["id"] = "robochat",
                ["name"] = "Robochat",
                ["desc"] = "Claude terminal inside Rhino - chat with your AI copilot in a panel.",
                ["state"] = Directory.Exists(Path.Combine(root, "robochat")) ? "full" : "none",
            },
            new Dictionary<string, object>
            {
                ["id"] = "robohopper",
                ["name"] = "Robohopper",
                ["desc"] = "AI bridge for Grasshopper - your agent reads, writes and runs the canvas.",
                ["state"] = Directory.Exists(Path.Combine(root, "robohopper")) ? "full" : "none",
            },
        });
    }
}

internal sealed class OnboardingCefWizard
{
    // Motore CEF fornito dalla suite: factory e script-exec sono registrati
    // come slot in AppDomain; se assenti, TryOpen ritorna false e il chiamante
    // ricade sul wizard Eto.
    public const string FactorySlot = "Veldetix.Suite.CefBrowserFactory2";
    public const string ScriptSlot = "Veldetix.Suite.CefExecuteScript";

    private static OnboardingCefWizard? _open;
    private readonly Form _form;
    private readonly Control _browser;
    private readonly Action<Control, string> _exec;
    private string _cwd = Onboarding.DefaultCwd;
    internal Form Form => _form;
    internal string Cwd { get => _cwd; set => _cwd = value; }

    public static bool TryOpen(string htmlPath)
    {
        try
        {
            // Single instance: a second call brings the open form to the front and reports
            // success.
            if (_open != null)
            {
                try { _open._form.Activate(); } catch { }
                return true;
            }
            // Slot non registrati = false (fallback Eto).
            if (AppDomain.CurrentDomain.GetData(FactorySlot)
                is not Func<string, object, string, System.Collections.Generic.IDictionary<string, object?>, Control> factory)
                return false;
            // Each slot must hold exactly this delegate type. Anything else, or nothing, falls
            // back.
            if (AppDomain.CurrentDomain.GetData(ScriptSlot) is not Action<Control, string> exec)
                return false;
            // The constructor shows the form. If it throws, the catch below keeps _open null.
            _open = new OnboardingCefWizard(factory, exec, htmlPath);
            Rhino.RhinoApp.WriteLine("[Robohino] wizard: render via motore neutro suite (Factory2, rcuiHost bindato)");
            return true;
        }
        catch (Exception ex)
        {
            Rhino.RhinoApp.WriteLine("[Robohino] wizard: Factory2 fallita (" + ex.Message + ") - fallback Eto");
            _open = null;
            return false;
        }
    }

    private OnboardingCefWizard(
        Func<string, object, string, System.Collections.Generic.IDictionary<string, object?>, Control> factory,
        Action<Control, string> exec, string htmlPath)
    {
        _exec = exec;
        // Claude is detected once, when the wizard opens. The page gets a snapshot.
        string? claude = Onboarding.DetectClaude();
        // initData = solo dati (boolean/string), niente closure.
        var initData = new System.Collections.Generic.Dictionary<string, object?>
        {
            ["claudeFound"] = claude != null,
            ["claudePath"] = claude ?? "",
            ["cwd"] = _cwd,
            ["productName"] = "Robohino",
            ["commandName"] = "Robohino",
        };
        var url = "file:///" + htmlPath.Replace("\\", "/");
        // URL + bridge JS esposto alla pagina come rcuiHost.
        _browser = factory(url, new OnboardingCefHost(this), "rcuiHost", initData)
            ?? throw new InvalidOperationException("la factory ha ritornato null");
        _form = new Form
        {
            Text = "Robohino - setup",
            ClientSize = new System.Drawing.Size(760, 600),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.None,
        };
        try { _form.Icon = Veldetix.Ui.VeldetixIcon.Icon(); } catch { }
        // Finestra owned dalla main window di Rhino.
        try { WizardDragNative.SetOwner(_form.Handle, Rhino.RhinoApp.MainWindowHandle()); } catch { }
        _browser.Dock = DockStyle.Fill;
        _form.Controls.Add(_browser);
        // Detaching the browser before the form tears down keeps its disposal separate from the
        // form's.
        _form.FormClosing += (s, e) =>
        {
            // Stacca il browser dalla form prima della chiusura.
            try { _form.Controls.Remove(_browser); } catch { }
        };
        _form.FormClosed += (s, e) =>
        {
            // Cleared so a later TryOpen can create a new wizard.
            _open = null;
            // Dispose del browser sul suo thread; se il marshal fallisce, diretto.
            try { _browser.BeginInvoke(new Action(() => { try { _browser.Dispose(); } catch { } })); }
            catch { try { _browser.Dispose(); } catch { } }
        };
        _form.Show();
    }

    /// <summary>
    /// Callable from worker threads (installClaude). Errors are logged and never thrown.
    /// </summary>
    internal void Push(string js)
    {
        try { _exec(_browser, js); }
        catch (Exception ex) { Rhino.RhinoApp.WriteLine("[Robohino] wizard push: " + ex.Message); }
    }

    internal void CloseForm()
    {
        // BeginInvoke lets bridge calls close the form from any thread without waiting for it.
        try { _form.BeginInvoke(_form.Close); } catch { }
    }
}

/// <summary>
/// Il CEF headless non gestisce il drag della finestra nativa: la title bar custom
/// parte il messaggio WM_NCLBUTTONDOWN/HTCAPTION nel process, Windows fa il move.
/// WinForms = solo P/Invoke user32 diretto.
/// </summary>
internal static class WizardDragNative
{
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint value);
    internal static void BeginDrag(nint hwnd)
    {
        // The browser holds mouse capture. Releasing it lets the caption-click message start
        // Windows' move loop.
        ReleaseCapture();
        SendMessage(hwnd, 0xA1 /* NCLBUTTONDOWN */, 2 /* HTCAPTION */, nint.Zero);
    }
    /// <summary>
    /// GWLP_HWNDPARENT sets the owner, not a parent. The wizard stays above Rhino's main window and
    /// minimises with it.
    /// </summary>
    internal static void SetOwner(nint hwnd, nint owner)
        => SetWindowLongPtr(hwnd, -8 /* GWLP_HWNDPARENT */, owner);
}

/// <summary>
/// Bridge JS esposto alla pagina del wizard (rcuiHost): i metodi tornano il
/// valore direttamente.
/// </summary>
public sealed class OnboardingCefHost
{
    private readonly OnboardingCefWizard _w;
    internal OnboardingCefHost(OnboardingCefWizard w) => _w = w;

    public string suiteList() => Onboarding.SuiteListJson();

    // Drag dalla title bar custom (CEF non lo gestisce nativo).
    public void startDrag() { try { _w.Form.BeginInvoke(() => WizardDragNative.BeginDrag(_w.Form.Handle)); } catch { } }

    // UI thread per il dialog; ritorna il path scelto o null (Browse).
    public string? pickFolder()
    {
        try
        {
            // Invoke blocks the bridge call until the dialog closes. Cancel or an empty selection
            // leaves Cwd unchanged.
            return (string?)_w.Form.Invoke(() =>
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "Robohino workspace",
                };
                if (dlg.ShowDialog(_w.Form) == DialogResult.OK && dlg.SelectedPath.Length > 0)
                {
                    _w.Cwd = dlg.SelectedPath;
                    return dlg.SelectedPath;
                }
                return null;
            });
        }
        catch { return null; }
    }

    // Il workspace si sceglie in landing: Browse (pickFolder) o path manuale.
    public bool setWorkspace(string path)
    {
        // Null or empty keeps the current workspace. No check is made on the path, and the result
        // is always true.
        if (!string.IsNullOrEmpty(path)) _w.Cwd = path;
        return true;
    }

    // Install del companion opt-in (Yak install + marker), con retry su conferma.
    public bool suiteInstall(string id)
    {
        // Unknown ids are rejected before any install or logging.
        if (id != "robochat" && id != "robohopper") return false;
        // Captured once, so the retry uses the same workspace even if the page changes it
        // meanwhile.
        string cwd = _w.Cwd;
        var (ok, msg) = Onboarding.InstallCompanion(id, cwd);
        Rhino.RhinoApp.WriteLine("[Robohino] companion " + id + ": " + msg);
        if (ok) return true;
        // retry su conferma dell'utente (dialog sull'UI thread).
        try
        {
            // If the form is gone and Invoke fails, the catch treats it as a declined retry.
            var r = (DialogResult)_w.Form.Invoke(() => MessageBox.Show(_w.Form,
                id + " install failed: " + msg + "\n\nRetry?",
                "Robohino", MessageBoxButtons.YesNo, MessageBoxIcon.Warning));
            if (r != DialogResult.Yes) return false;
        }
        catch { return false; }
        // Only one retry. A second failure goes back to the page as false.
        var (ok2, msg2) = Onboarding.InstallCompanion(id, cwd);
        Rhino.RhinoApp.WriteLine("[Robohino] companion " + id + " (retry): " + msg2);
        return ok2;
    }

    public bool finishOnboarding(string? json)
    {
        string cwd = _w.Cwd;
        try
        {
            // A non-empty "cwd" in the payload overrides the chosen workspace. Malformed JSON or a
            // non-string value keeps _w.Cwd.
            if (json != null)
            {
                using var d = System.Text.Json.JsonDocument.Parse(json);
                if (d.RootElement.TryGetProperty("cwd", out var v))
                {
                    string? c = v.GetString();
                    if (c != null && c.Length > 0) cwd = c;
                }
            }
        }
        catch { }
        // Created up front so the skill copy has an existing workspace. Failure surfaces through
        // InstallSkill's message.
        try { Directory.CreateDirectory(cwd); } catch { }
        var (ok, msg) = Onboarding.InstallSkill(cwd);
        Rhino.RhinoApp.WriteLine(ok ? "[Robohino] skill installata in " + msg : "[Robohino] skill: " + msg);
        // As in the headless path, the done flag is written even if the skill copy failed, and the
        // result is always true.
        Onboarding.MarkDone(cwd);
        _w.CloseForm();
        return true;
    }

    public bool closeOnboarding() { _w.CloseForm(); return true; }

    // Install ufficiale di Claude Code (script PowerShell ufficiale) in un processo
    // separato; l'output va in streaming alla pagina via Push.
    public bool installClaude()
    {
        // Runs off the bridge thread so the page call returns at once. Progress arrives only
        // through Push.
        _ = Task.Run(() =>
        {
            try
            {
                _w.Push("window.__claudeInstall('line', 'Downloading the official installer...');");
                var psi = new ProcessStartInfo("powershell",
                    "-NoProfile -ExecutionPolicy Bypass -Command \"irm https://claude.ai/install.ps1 | iex\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using var proc = Process.Start(psi)!;
                proc.OutputDataReceived += (s, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                        _w.Push("window.__claudeInstall('line', " + JsonSerializer.Serialize(e.Data) + ");");
                };
                proc.BeginOutputReadLine();
                // Stderr is read only to keep its pipe drained. No handler uses it.
                proc.BeginErrorReadLine();
                // 600000 ms = 10 min. Kill(true) also ends child processes the script started.
                if (!proc.WaitForExit(600000)) proc.Kill(true);
                // The outcome is decided by detecting claude afterwards, not by the exit code.
                string? found = Onboarding.DetectClaude();
                if (found != null)
                    _w.Push("window.__claudeInstall('done', " + JsonSerializer.Serialize(found) + ");");
                else
                    _w.Push("window.__claudeInstall('fail', 'installer finished but claude was not detected');");
            }
            catch (Exception ex)
            {
                _w.Push("window.__claudeInstall('fail', " + JsonSerializer.Serialize(ex.Message) + ");");
            }
        });
        return true;
    }
}
