/*
 * Shared by every test class in the "host" collection. The constructor makes a unique temp root,
 * points the XDG config and data homes into it and sets VELDETIX_PORT to 0. It then starts a
 * background thread that loads the plug-in through RhinoHost and pumps RhinoApp.Wait until Dispose
 * sets _stop. The constructor blocks until the load result is known, then reads the bound port
 * from VeldetixContext. Dsl, Ok and Err post JSON to /api/dsl over HTTP, while Command and Ui
 * marshal work onto the UI thread, wait for it and rethrow failures on the calling thread.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Rhino;

namespace Veldetix.Tests;

/// <summary>One stand-in host for all tests: its own UI thread runs the host's loop, the plug-in is loaded as
/// the host loads it, data folders point at a temp root, the bridge takes a free port.</summary>
public sealed class HostFixture : IDisposable
{
    public string DataDir { get; }
    public int Port { get; }
    private readonly Thread _ui;
    private volatile bool _stop;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(3) };

    public HostFixture()
    {
        // The first eight hex digits of a new Guid keep each fixture's temp root distinct.
        DataDir = Path.Combine(Path.GetTempPath(), "veldetix-tests-" + Guid.NewGuid().ToString("N")[..8]);
        // The environment variables are set before the UI thread starts, because the plug-in load
        // on that thread comes later.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(DataDir, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(DataDir, "data")).FullName);
        Environment.SetEnvironmentVariable("VELDETIX_PORT", "0");
        var loaded = new TaskCompletionSource<bool>();
        _ui = new Thread(() =>
        {
            // Hands either the load result or the exception to the TaskCompletionSource. After an
            // exception the thread returns without pumping, and .Result below rethrows it wrapped
            // in an AggregateException.
            try { loaded.SetResult(RhinoHost.Host.Load()); } catch (Exception e) { loaded.SetException(e); return; }
            // Pumps queued UI work, including delegates posted by Ui, until Dispose sets _stop.
            // The 2 ms sleep keeps the loop from spinning.
            while (!_stop) { RhinoApp.Wait(); Thread.Sleep(2); }
            RhinoApp.Exit();
        }) { IsBackground = true, Name = "Rhino UI" };
        _ui.Start();
        Assert.True(loaded.Task.Result, "plug-in load failed");
        Port = Veldetix.Core.VeldetixContext.ServerPort;
    }

    public JsonElement Dsl(string body)
    {
        // Blocks synchronously, bounded by the shared client's three-minute timeout. The HTTP
        // status is not checked; the body is always parsed as JSON.
        var resp = Http.PostAsync($"http://127.0.0.1:{Port}/api/dsl", new StringContent(body, Encoding.UTF8, "application/json")).Result;
        // Clone gives an element that no longer depends on the parsed document.
        return JsonDocument.Parse(resp.Content.ReadAsStringAsync().Result).RootElement.Clone();
    }

    public JsonElement Ok(string body)
    {
        var r = Dsl(body);
        // The failure message carries both the request body and the full response.
        Assert.True(r.GetProperty("success").GetBoolean(), body + " -> " + r);
        return r.GetProperty("output");
    }

    public string Err(string body)
    {
        var r = Dsl(body);
        Assert.False(r.GetProperty("success").GetBoolean(), body + " -> " + r);
        return r.GetProperty("error").GetProperty("code").GetString();
    }

    public string Command(string line) => Ui(() =>
    {
        // Console.Out is swapped in so the script's printed output can be returned; finally
        // restores it even if RunScript throws.
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { RhinoApp.RunScript(line, true); } finally { Console.SetOut(old); }
        return sw.ToString();
    });

    public T Ui<T>(Func<T> f)
    {
        T result = default;
        Exception err = null;
        using var done = new ManualResetEventSlim();
        // The delegate records the result or the exception and always sets done, so the wait below
        // ends even when f throws.
        RhinoApp.InvokeOnUiThread(new Action(() => { try { result = f(); } catch (Exception e) { err = e; } finally { done.Set(); } }));
        Assert.True(done.Wait(TimeSpan.FromMinutes(3)), "UI thread timeout");
        // The UI-thread exception is rethrown here with the same message and kept as the inner
        // exception.
        if (err != null) throw new InvalidOperationException(err.Message, err);
        return result;
    }

    public void Ui(Action a) => Ui<object>(() => { a(); return null; });

    public void Dispose()
    {
        _stop = true;
        // Waits at most 10 s; because the thread is a background thread, it cannot keep the
        // process alive.
        _ui.Join(10000);
    }
}

/// <summary>
/// Binds the name "host" to a single HostFixture shared by every class marked [Collection("host")];
/// xUnit runs the classes of one collection one after another.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
