using System;
using System.Threading;
using Rhino;

namespace Veldetix.Core;

/// <summary>
/// Rhino operations are valid only on the UI thread. Calls from other threads are marshalled
/// to the UI thread and waited on, with a timeout guarding against a hang.
/// </summary>
public static class RhinoUi
{
    public const int DefaultTimeoutMs = 10_000;

    /// <summary>Must be called from the UI thread: records its id so later calls on it run
    /// directly instead of being marshalled.</summary>
    public static void Warmup()
    {
        // Until this runs, _uiThreadId is -1, which matches no thread, so every Invoke call is
        // marshalled.
        _uiThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        RhinoApp.InvokeOnUiThread(() => { }); // touches RhinoCommon on the UI thread at load
    }

    /// <summary>Logs unhandled exceptions so a leak never dies silent.</summary>
    public static void InstallUnhandledGuard()
    {
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            RhinoApp.WriteLine($"[Robohino] UNHANDLED (terminating={e.IsTerminating}): {ex?.Message}");
        };
    }

    public static T Invoke<T>(Func<T> func, int timeoutMs = DefaultTimeoutMs)
    {
        // Work already on the UI thread runs directly, because queuing it and waiting would block
        // the thread that has to run it. Exceptions here propagate unwrapped.
        if (System.Threading.Thread.CurrentThread.ManagedThreadId == _uiThreadId)
            return func();
        T? result = default;
        Exception? captured = null;
        using var done = new ManualResetEventSlim(false);
        RhinoApp.InvokeOnUiThread(() =>
        {
            try { result = func(); }
            catch (Exception e) { captured = e; }
            finally { done.Set(); }
        });
        // If the wait runs out first, the caller gets a TimeoutException, which ErrorModel maps to
        // UI_TIMEOUT.
        if (!done.Wait(timeoutMs))
            throw new TimeoutException($"UI-thread op exceeded {timeoutMs}ms (cold-start hang?)");
        if (captured != null)
            throw new InvalidOperationException(captured.Message, captured);   // never swallow silently
        return result!;
    }

    public static void Invoke(Action action, int timeoutMs = DefaultTimeoutMs)
        => Invoke<object?>(() => { action(); return null; }, timeoutMs);

    private static int _uiThreadId = -1;   // set by Warmup
}
