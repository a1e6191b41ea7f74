using Eto.Forms;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Rhino;

namespace Veldetix.Onboarding;

/// <summary>Ponte robotahost: del fallback Eto. Payload {id, fn, args} dal rcuiHost iniettato; stessi metodi
/// (e stesso significato) di OnboardingCefHost, risposta via Resolve(id, letterale JSON).</summary>
public sealed partial class OnboardingWizard
{
    void Dispatch(string payload)
    {
        using var d = JsonDocument.Parse(payload);
        var root = d.RootElement;
        // A payload without "id" or "fn" makes GetProperty throw, so no reply is resolved for it.
        int id = root.GetProperty("id").GetInt32();
        string fn = root.GetProperty("fn").GetString() ?? "";
        // Only the first element of args is used. Missing, non-array or empty args leave arg null.
        JsonElement? arg = root.TryGetProperty("args", out var a) && a.ValueKind == JsonValueKind.Array && a.GetArrayLength() > 0 ? a[0] : null;
        // String arguments are unwrapped. Any other JSON kind stays as raw JSON text, which is how
        // finishOnboarding gets its object.
        string? s = arg is { ValueKind: JsonValueKind.String } v ? v.GetString() : arg?.GetRawText();
        switch (fn)
        {
            case "suiteList":
                Resolve(id, JsonSerializer.Serialize(Onboarding.SuiteListJson()));
                break;
            case "setWorkspace":
                // An empty argument keeps the current workspace, but the call still answers true.
                if (!string.IsNullOrEmpty(s)) _cwd = s;
                Resolve(id, "true");
                break;
            case "suiteInstall":
                Resolve(id, SuiteInstall(s ?? "") ? "true" : "false");
                break;
            case "finishOnboarding":
                // Starts from the workspace. A non-empty "cwd" in the argument overrides it, and
                // unparsable arguments keep it.
                string cwd = _cwd;
                try
                {
                    using var j = JsonDocument.Parse(s ?? "{}");
                    if (j.RootElement.TryGetProperty("cwd", out var c) && c.GetString() is { Length: > 0 } cs) cwd = cs;
                }
                catch { }
                try { Directory.CreateDirectory(cwd); } catch { }
                var (ok, msg) = Onboarding.InstallSkill(cwd);
                RhinoApp.WriteLine(ok ? "[Robohino] skill installata in " + msg : "[Robohino] skill: " + msg);
                // Marked done even when the skill install reported failure.
                Onboarding.MarkDone(cwd);
                Resolve(id, "true");
                Close();
                break;
            case "closeOnboarding":
                Resolve(id, "true");
                Close();
                break;
            case "pickFolder":
                var dlg = new SelectFolderDialog { Title = "Robohino workspace" };
                string? picked = dlg.ShowDialog(this) == DialogResult.Ok && !string.IsNullOrEmpty(dlg.Directory) ? dlg.Directory : null;
                if (picked != null) _cwd = picked;
                // A cancelled dialog serializes to JSON null.
                Resolve(id, JsonSerializer.Serialize(picked));
                break;
            case "installClaude":
                InstallClaude();
                Resolve(id, "true");
                break;
            default:
                RhinoApp.WriteLine("[Robohino] wizard host: funzione sconosciuta " + fn);
                // Unknown functions still get a reply, so no call is left without an answer.
                Resolve(id, "null");
                break;
        }
    }

    // Companion opt-in (Yak + marker); a fallimento l'utente puo' riprovare una volta.
    bool SuiteInstall(string id)
    {
        // Only these two ids are installed. Anything else returns false without calling the
        // installer.
        if (id != "robochat" && id != "robohopper") return false;
        var (ok, msg) = Onboarding.InstallCompanion(id, _cwd);
        RhinoApp.WriteLine("[Robohino] companion " + id + ": " + msg);
        if (ok) return true;
        // At most one retry, and only after the user confirms.
        if (MessageBox.Show(this, id + " install failed: " + msg + "\n\nRetry?", "Robohino", MessageBoxButtons.YesNo, MessageBoxType.Warning) != DialogResult.Yes)
            return false;
        var (ok2, msg2) = Onboarding.InstallCompanion(id, _cwd);
        RhinoApp.WriteLine("[Robohino] companion " + id + " (retry): " + msg2);
        return ok2;
    }

    // Installer ufficiale di Claude Code in un processo separato; l'output va alla pagina via Emit.
    void InstallClaude()
    {
        // Dispatch resolves true right away. The installer's progress and outcome reach the page
        // only through Emit.
        _ = Task.Run(() =>
        {
            try
            {
                Emit("window.__claudeInstall('line', 'Downloading the official installer...');");
                var psi = new ProcessStartInfo("powershell",
                    "-NoProfile -ExecutionPolicy Bypass -Command \"irm https://claude.ai/install.ps1 | iex\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using var proc = Process.Start(psi)!;
                proc.OutputDataReceived += (_, e) =>
                {
                    // Each line is JSON-serialized so it is a valid JS string literal.
                    if (!string.IsNullOrWhiteSpace(e.Data)) Emit("window.__claudeInstall('line', " + JsonSerializer.Serialize(e.Data) + ");");
                };
                proc.BeginOutputReadLine();
                // Waits at most 600000 ms (10 minutes). The outcome is then judged by
                // DetectClaude, not by the exit code.
                proc.WaitForExit(600000);
                string? found = Onboarding.DetectClaude();
                Emit(found != null
                    ? "window.__claudeInstall('done', " + JsonSerializer.Serialize(found) + ");"
                    : "window.__claudeInstall('fail', 'installer finished but claude was not detected');");
            }
            catch (Exception ex)
            {
                Emit("window.__claudeInstall('fail', " + JsonSerializer.Serialize(ex.Message) + ");");
            }
        });
    }
}
