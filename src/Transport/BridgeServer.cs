/*
 * Serves a loopback-only HTTP endpoint that passes each accepted POST body to one shared
 * DslDispatcher and returns its JSON. Start picks the port, opens the listener and runs Loop on a
 * background thread. Loop blocks in GetContext and queues every request to the thread pool, so
 * Handle can run on several threads at once. Stop closes the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Veldetix.Dsl;

namespace Veldetix.Transport;

/// <summary>Bridge HTTP locale (solo 127.0.0.1): POST /api/dsl esegue il body con
/// DslDispatcher.Execute e risponde l'envelope JSON; ogni altra richiesta 404, anche quella con header Origin
/// (la manda un browser: una pagina web non comanda il documento).
/// Porta fissa DefaultPort; la variabile d'ambiente VELDETIX_PORT la sostituisce (0 = una porta libera).</summary>
public sealed class BridgeServer
{
    public const int DefaultPort = 8765;
    private HttpListener? _listener;
    private readonly DslDispatcher _dispatcher = new();

    public int Port { get; private set; }

    public void Start()
    {
        var env = Environment.GetEnvironmentVariable("VELDETIX_PORT");
        // An unset or non-integer VELDETIX_PORT falls back to DefaultPort.
        Port = int.TryParse(env, out var p) ? p : DefaultPort;
        if (Port == 0)
        {
            // Binding to port 0 makes the OS pick a free loopback port, which is read back before
            // the probe is released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        // The loop keeps its own reference, so Stop nulling _listener does not touch the running
        // loop.
        var l = _listener;
        new Thread(() => Loop(l)) { IsBackground = true, Name = "Veldetix bridge" }.Start();
    }

    public void Stop()
    {
        try { _listener?.Stop(); _listener?.Close(); } catch { }
        _listener = null;
    }

    private void Loop(HttpListener l)
    {
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            // GetContext throws once the listener is stopped, which ends the thread.
            try { ctx = l.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request;
            string json;
            if (req.HttpMethod == "POST" && req.Url?.AbsolutePath == "/api/dsl" && req.Headers["Origin"] == null)
            {
                string body;
                // The body is always decoded as UTF-8, whatever charset the request declares.
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                json = _dispatcher.Execute(body);
                ctx.Response.ContentType = "application/json";
            }
            else
            {
                ctx.Response.StatusCode = 404;
                json = "{\"success\":false,\"error\":{\"code\":\"NOT_FOUND\",\"message\":\"POST /api/dsl\"}}";
                ctx.Response.ContentType = "application/json";
            }
            var bytes = Encoding.UTF8.GetBytes(json);
            // The length counts encoded bytes, not characters: "é" is one character but two bytes.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
        catch (Exception ex) { Rhino.RhinoApp.WriteLine("[Robohino] bridge: " + ex.Message); }
        finally { try { ctx.Response.Close(); } catch { } }
    }
}
