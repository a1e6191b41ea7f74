using System.Diagnostics;
using Veldetix.Core;
using Rhino;

namespace Veldetix.Gh;

/// <summary>
/// Poller degli User Object GH: un handler sull'Idle di Rhino (al piu' ogni 1.5s, gated dal
/// flag <c>gh_poller</c>, default attivo) fotografa gli User Object installati. Quando due
/// snapshot consecutivi coincidono (contenuto stabile) e differiscono dall'ultimo stato gia'
/// agito, lancia il re-ingest.
/// </summary>
public static class GhUserObjectPoller
{
    private static readonly Stopwatch _sw = new();
    private static HashSet<string> _last = new(StringComparer.Ordinal);
    private static HashSet<string> _acted = new(StringComparer.Ordinal);
    private static EventHandler? _tick;
    private static bool _running;
    private const double ThrottleMs = 1500;

    public static bool Running => _running;

    /// <summary>Avvia il poller: snapshot baseline (riferimento di stabilita' e di azione) e
    /// subscription all'Idle di Rhino.</summary>
    public static void Start()
    {
        // Guard against a second Idle subscription, which would double the ticks.
        if (_running) return;

        try
        {
            // Baseline all'avvio: il contenuto gia' presente conta come gia' agito.
            _acted = GhInProcess.UserObjectSnapshot();
        }
        catch
        {
            // With an empty baseline, the first non-empty stable snapshot triggers an ingest.
            _acted = new HashSet<string>(StringComparer.Ordinal);
        }

        // Both fields share one set. This is harmless because sets are replaced, never mutated.
        _last = _acted;
        _sw.Restart();

        _tick = (_, _) => Tick();
        RhinoApp.Idle += _tick;
        _running = true;
    }

    /// <summary>Stacca la subscription e libera lo stato. Best-effort.</summary>
    public static void Stop()
    {
        if (_tick is not null)
            RhinoApp.Idle -= _tick;
        _tick = null;
        _running = false;
    }

    private static void Tick()
    {
        try
        {
            // Idle fires far more often than 1.5s. Ticks inside the window do nothing.
            if (_sw.Elapsed.TotalMilliseconds < ThrottleMs) return;
            _sw.Restart();

            // Attivo solo se il flag gh_poller e' true (default true).
            if (!VeldetixPlugin.GetFlag("gh_poller", true)) return;

            var snap = GhInProcess.UserObjectSnapshot();

            // Contenuto stabile = due snapshot consecutivi uguali (set-equal).
            bool stable = snap.SetEquals(_last);
            // Update before the stability check, so the next tick compares against this snapshot.
            _last = snap;
            if (!stable) return;   // contenuto in cambiamento; attendiamo.

            // Idempotenza: se il contenuto e' gia' stato agito, niente.
            if (snap.SetEquals(_acted)) return;

            // Snapshot vuota mentre lo stato agito non lo e': non si agisce.
            if (snap.Count == 0 && _acted.Count > 0) return;

            // Mark the content as handled before ingesting, so a failing ingest is not retried for
            // the same content.
            _acted = snap;
            GhIngestVerb.Ingest(true);
        }
        catch
        {
            // Best-effort: nessun side effect non gestito dentro un Idle handler.
        }
    }
}
