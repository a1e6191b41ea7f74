/*
 * Checks first-run onboarding two ways: by running the host example as a child process on its own
 * config, data and temp folders, and by driving the in-process wizard window through its WebView
 * host-call protocol. RunHost feeds one command on stdin and returns everything the host printed.
 * Local builds paths under the Veldetix folder of a run's data directory. Call encodes a request
 * as a robotahost: URL and reads the answer back from the scripts the view ran. Wizard reuses an
 * open wizard window or opens a new one. The static _id counter is shared by all calls, so request
 * ids keep rising across tests.
 */
using System.Diagnostics;
using System.Text.Json;
using Eto.Forms;
using Veldetix.Onboarding;

namespace Veldetix.Tests;

/// <summary>
/// Test classes in the same xUnit collection never run in parallel, so this class, PlumbingTests
/// and SolidsTests take turns on the shared fixture.
/// </summary>
[Collection("host")]
public class OnboardingTests
{
    private readonly HostFixture H;
    public OnboardingTests(HostFixture h) => H = h;

    // The host example on its own data folder (TMPDIR too: the wizard extracts its page there); returns its output.
    private static string RunHost(string dir)
    {
        // Redirecting stdin and stdout requires UseShellExecute to be false.
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RhinoHost.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        // Each run gets its own XDG config and data folders, so done flags and markers from one
        // run cannot leak into another.
        psi.Environment["XDG_CONFIG_HOME"] = Directory.CreateDirectory(Path.Combine(dir, "config")).FullName;
        psi.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
        psi.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
        psi.Environment["VELDETIX_PORT"] = "0";
        using var p = Process.Start(psi);
        p.StandardInput.WriteLine("RobohinoDispatch");   // the first Idle runs before it
        // Closing stdin ends the host's input after the single command; without it ReadToEnd below
        // would wait forever.
        p.StandardInput.Close();
        // All of stdout is read before WaitForExit, so a full pipe buffer cannot block the child
        // while the test waits on it.
        var o = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        return o;
    }

    /// <summary>
    /// For example, Local(dir, "onboarding-done") gives dir/data/Veldetix/onboarding-done, the same
    /// tree RunHost exposes as XDG_DATA_HOME.
    /// </summary>
    private static string Local(string dir, params string[] p) => Path.Combine(new[] { dir, "data", "Veldetix" }.Concat(p).ToArray());

    [Fact]
    public void HeadlessMarkerInstallsSkillMarksDoneAndFallsBackOnRelativePath()
    {
        // Two cases: an absolute workspace, where "ABS" is ignored and dir/workspace is used, and
        // the relative "rel/ws", which the host must reject in favour of its default folder.
        foreach (var (ws, rel) in new[] { ("ABS", false), ("rel/ws", true) })
        {
            // The bool formats as "False" or "True", so each case gets its own run folder.
            var dir = Path.Combine(H.DataDir, "headless-" + rel);
            var workspace = rel ? ws : Path.Combine(dir, "workspace");
            Directory.CreateDirectory(Local(dir, "wizard-suppress"));
            File.WriteAllText(Local(dir, "wizard-suppress", "veldetix"), workspace + "\n");
            var output = RunHost(dir);
            // With a relative marker path the skill is expected in the data folder's "default"
            // directory instead.
            var expected = rel ? Local(dir, "default") : workspace;
            Assert.True(File.Exists(Path.Combine(expected, ".claude", "skills", "robohino-rhino", "SKILL.md")), output);
            Assert.Equal(expected, File.ReadAllText(Local(dir, "onboarding-done")).Trim());
            // The marker is consumed once the headless setup has run.
            Assert.False(File.Exists(Local(dir, "wizard-suppress", "veldetix")));
            Assert.Contains("onboarding headless (suite): skill in " + expected, output);
            Assert.Equal(rel, output.Contains("cwd non assoluta nel marker ('rel/ws') - uso default"));
            // Done flag, next start: no wizard (its page is never extracted).
            Directory.Delete(Path.Combine(dir, "tmp"), true);
            // RunHost recreates an empty tmp folder, so a missing page afterwards shows that this
            // second run never extracted it.
            RunHost(dir);
            Assert.False(File.Exists(Path.Combine(dir, "tmp", "veldetix-onboarding", "veldetix-onboarding.html")));
        }
        // No done flag and no marker: the wizard opens.
        var fresh = Path.Combine(H.DataDir, "fresh");
        // A fresh folder has neither a marker nor a done flag.
        RunHost(fresh);
        Assert.True(File.Exists(Path.Combine(fresh, "tmp", "veldetix-onboarding", "veldetix-onboarding.html")));
    }

    // Navigates the wizard's WebView to robotahost:{id, fn, args} as the page's rcuiHost does; returns the answer
    // that comes back through __hostResolve (after the UI queue has run).
    private static int _id = 100;
    private string Call(OnboardingWizard w, string fn, params object[] args)
    {
        // The first call sends id 101; later calls, in any test, send higher ids.
        int id = ++_id;
        var wv = (WebView)w.Content;
        // For example, Call(w, "setWorkspace", ws) navigates to robotahost: followed by the
        // escaped form of {"id":101,"fn":"setWorkspace","args":["…"]}.
        H.Ui(() => wv.Url = new Uri("robotahost:" + Uri.EscapeDataString(JsonSerializer.Serialize(new { id, fn, args }))));
        var prefix = $"window.__hostResolve({id}, ";
        var s = H.Ui(() => wv.Scripts.LastOrDefault(x => x.StartsWith(prefix)));
        // Cutting off the prefix and the last two characters leaves the raw JSON answer, e.g.
        // "true"; the method returns null when no matching script ran.
        return s?[prefix.Length..^2];
    }

    private OnboardingWizard Wizard()
    {
        // A wizard may already be open from host load, since the fixture's data has no done flag.
        var w = H.Ui(() => Application.Instance.Windows.OfType<OnboardingWizard>().FirstOrDefault());
        if (w != null) return w;
        H.Ui(() => OnboardingWizard.Open());
        return H.Ui(() => Application.Instance.Windows.OfType<OnboardingWizard>().Single());
    }

    [Fact]
    public void WizardPageAndHostCalls()
    {
        // The type is looked up by name through reflection, and its static TryOpen is expected to
        // return false in this environment.
        var cef = typeof(OnboardingWizard).Assembly.GetType("Veldetix.Onboarding.OnboardingCefWizard");
        Assert.False((bool)cef.GetMethod("TryOpen").Invoke(null, new object[] { "x.html" }));
        var w = Wizard();   // opened at load (no done flag in the fixture's data) or now
        var wv = (WebView)w.Content;
        Assert.True(wv.Url.IsFile && File.ReadAllText(wv.Url.LocalPath).Contains("window.__setState"));
        Assert.Contains(wv.Scripts, s => s.StartsWith("window.__setState(") && s.Contains("\"productName\":\"Robohino\""));

        // The answer is a JSON string whose content is itself JSON, so it is decoded twice.
        var list = JsonDocument.Parse(JsonSerializer.Deserialize<string>(Call(w, "suiteList"))).RootElement;
        Assert.Equal(new[] { "robochat:none", "robohopper:none" }, list.EnumerateArray().Select(c => c.GetProperty("id").GetString() + ":" + c.GetProperty("state").GetString()));

        var ws = Path.Combine(H.DataDir, "wizard-ws");
        Assert.Equal("true", Call(w, "setWorkspace", ws));
        // Console output is captured to read the install failure log and is always restored in
        // finally.
        var old = Console.Out; var log = new StringWriter(); Console.SetOut(log);
        try { Assert.Equal("false", Call(w, "suiteInstall", "robochat")); } finally { Console.SetOut(old); }
        Assert.Contains("[Robohino] companion robochat: Yak.exe non trovato", log.ToString());

        // The replaced driver fills in a SelectFolderDialog with ws + "2" and reports Ok, so
        // pickFolder answers with that path as a JSON string.
        H.Ui(() => Application.Instance.Driver = o => { ((SelectFolderDialog)o).Directory = ws + "2"; return DialogResult.Ok; });
        try { Assert.Equal(JsonSerializer.Serialize(ws + "2"), Call(w, "pickFolder")); } finally { H.Ui(() => Application.Instance.Driver = null); }

        // installClaude answers at once; its outcome arrives later as a __claudeInstall script,
        // polled for up to 200 × 50 ms = 10 s.
        Assert.Equal("true", Call(w, "installClaude"));
        string fail = null;
        for (int i = 0; i < 200 && fail == null; i++) { Thread.Sleep(50); fail = H.Ui(() => wv.Scripts.FirstOrDefault(s => s.StartsWith("window.__claudeInstall('fail'"))); }
        Assert.NotNull(fail);

        // finishOnboarding takes its options as one JSON string argument.
        Assert.Equal("true", Call(w, "finishOnboarding", JsonSerializer.Serialize(new { cwd = ws })));
        Assert.True(File.Exists(Path.Combine(ws, ".claude", "skills", "robohino-rhino", "SKILL.md")));
        Assert.Equal(ws, File.ReadAllText(Onboarding.Onboarding.DoneFlag).Trim());
        Assert.DoesNotContain(w, H.Ui(() => Application.Instance.Windows.ToList()));
        // Removing the flag lets the next Wizard call open a new window instead of finding none.
        File.Delete(Onboarding.Onboarding.DoneFlag);

        var w2 = Wizard();
        Assert.NotSame(w, w2);
        Assert.Equal("true", Call(w2, "closeOnboarding"));
        Assert.DoesNotContain(w2, H.Ui(() => Application.Instance.Windows.ToList()));
    }
}
