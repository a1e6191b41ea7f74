using Eto.Drawing;
using Eto.Forms;
using System;
using System.IO;
using System.Text.Json;
using Rhino;
using Rhino.UI;

namespace Veldetix.Onboarding;

/// <summary>
/// Onboarding DOM-first: questo è il fallback Eto-WebView (niente CEF nella macchina). La grafica
/// è veldetix-onboarding.html, il ponte passa da navigazioni robotahost: intercettate e girate a Dispatch.
/// </summary>
public sealed partial class OnboardingWizard : Form
{
    /// <summary>
    /// Only one Eto wizard exists at a time. It is cleared on Closed, so a later Open builds a new
    /// one.
    /// </summary>
    static OnboardingWizard _open;

    public static void Open()
    {
        // DOM-first: se il browser CEF è il motore disponibile, l'onboarding passa dal motore DOM
        // (veldetix-onboarding.html); la finestra Eto resta solo il fallback senza CEF.
        if (OnboardingCefWizard.TryOpen(ExtractHtml())) return;
        if (_open != null)
        {
            // A second Open only raises the existing window, and any failure is ignored.
            try { _open.BringToFront(); } catch { }
            return;
        }
        _open = new OnboardingWizard();
        _open.Closed += (s, e) => _open = null;
        // Setting the owner is best effort. The wizard still shows without an owner.
        try { _open.Owner = RhinoEtoApp.MainWindow; } catch { }
        _open.Show();
    }

    readonly WebView _wv = new WebView();
    string _cwd = Onboarding.DefaultCwd;

    OnboardingWizard()
    {
        base.Title = "Robohino - setup";
        base.ClientSize = new Size(760, 600);
        // niente bordo e titolo di Windows: l'header pill della pagina ha i suoi pulsanti
        base.WindowStyle = WindowStyle.None;
        base.Resizable = false;
        base.Content = _wv;
        try
        {
            using var stream = typeof(OnboardingWizard).Assembly.GetManifestResourceStream("Veldetix.Resources.veldetix.ico");
            if (stream != null) base.Icon = new Icon(stream);
        }
        catch { }

        _wv.DocumentLoading += (s, e) =>
        {
            // Only robotahost: navigations are bridge calls. Any other URL loads normally.
            if (!e.Uri.OriginalString.StartsWith("robotahost:", StringComparison.OrdinalIgnoreCase)) return;
            // Cancelling keeps the page in place. Results return through Resolve, never through
            // the navigation.
            e.Cancel = true;
            // The payload is the percent-encoded JSON {id, fn, args} built by call() in the
            // injected script.
            var payload = Uri.UnescapeDataString(e.Uri.OriginalString.Substring("robotahost:".Length));
            try { Dispatch(payload); }
            catch (Exception ex) { RhinoApp.WriteLine("[Robohino] wizard host: " + ex.Message); }
        };
        // This fires on every load, so injection repeats. The rcuiHost guard in the script stops
        // the bridge from being defined twice.
        _wv.DocumentLoaded += (s, e) => InjectHostAndState();
        _wv.Url = new Uri(ExtractHtml());
    }

    /// <summary>L'HTML sta embedded; si estrae in %TEMP% (le risorse embedded non si muovono da sole).</summary>
    internal static string ExtractHtml()
    {
        // The file is rewritten on every call, so the page always matches the embedded resource.
        var dir = Path.Combine(Path.GetTempPath(), "veldetix-onboarding");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "veldetix-onboarding.html");
        // A missing resource throws instead of loading an empty page.
        using var s = typeof(OnboardingWizard).Assembly.GetManifestResourceStream("Veldetix.Resources.veldetix-onboarding.html") ?? throw new InvalidOperationException("risorsa wizard assente");
        using var f = File.Create(path);
        s.CopyTo(f);
        return path;
    }

    /// <summary>window.rcuiHost.*: il ponte della pagina verso Dispatch, più lo stato iniziale.</summary>
    void InjectHostAndState()
    {
        try
        {
            // codifica routante "robotahost:" <JSON> - la decodifica è in Dispatch; le
            // risposte tornano con __hostResolve (DocumentLoading non risponde).
            _wv.ExecuteScript(@"(function(){
                if (window.rcuiHost) return;
                var seq = 0, pend = {};
                function call(fn){
                    var args = Array.prototype.slice.call(arguments, 1);
                    var id = ++seq;
                    var p = new Promise(function(res){ pend[id] = res; });
                    location.href = 'robotahost:' + encodeURIComponent(JSON.stringify({id:id, fn:fn, args:args}));
                    return p;
                }
                window.__hostResolve = function(id, value){ var r = pend[id]; if (r){ delete pend[id]; r(value); } };
                window.rcuiHost = {
                    suiteList: function(){ return call('suiteList'); },
                    setWorkspace: function(p){ return call('setWorkspace', p); },
                    suiteInstall: function(c){ return call('suiteInstall', c); },
                    finishOnboarding: function(j){ return call('finishOnboarding', j); },
                    closeOnboarding: function(){ return call('closeOnboarding'); },
                    pickFolder: function(){ return call('pickFolder'); },
                    installClaude: function(){ return call('installClaude'); },
                    startDrag: function(){ /* NO-OP nel fallback Eto (bug 2026-07-07): la pagina
                        chiama startDrag a ogni mousedown su superfici non-controllo e qui ogni
                        call = NAVIGAZIONE robotahost: -> tempesta di navigation-cancel: cursore
                        che trema + click mangiati (checkbox/Continua morti). Il drag resta pieno
                        sul percorso CEF (binding vero); il fallback privilegia la funzione. */ }
                };
            })();");
            // The detector returns null when nothing is found. The path then becomes "", so the
            // state always holds a string.
            string claude = Onboarding.DetectClaude();
            string state = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, object>
            {
                ["claudeFound"] = claude != null,
                ["claudePath"] = claude ?? "",
                ["cwd"] = _cwd,
                ["productName"] = "Robohino",
                ["commandName"] = "Robohino"
            });
            // The serialized JSON is spliced in as a JS object literal. The page must define
            // __setState.
            _wv.ExecuteScript("window.__setState(" + state + ");");
        }
        catch (Exception ex) { RhinoApp.WriteLine("[Robohino] wizard inject: " + ex.Message); }
    }

    /// <summary>
    /// valueJsonLiteral is inserted unquoted, so it must already be a valid literal, e.g. true or a
    /// quoted JSON string.
    /// </summary>
    void Resolve(int id, string valueJsonLiteral)
    {
        // AsyncInvoke posts to the UI thread, so callers on other threads can resolve. Script
        // errors after the window has closed are swallowed.
        Application.Instance.AsyncInvoke(() =>
        {
            try { _wv.ExecuteScript($"window.__hostResolve({id}, {valueJsonLiteral});"); }
            catch { }
        });
    }

    void Emit(string js)
    {
        Application.Instance.AsyncInvoke(() =>
        {
            try { _wv.ExecuteScript(js); } catch { }
        });
    }
}
