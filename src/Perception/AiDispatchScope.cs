using System.Threading;

namespace Veldetix.Perception;

/// <summary>
/// Segnala che le mutazioni del documento in corso provengono dalla catena AI.
/// Le EventBridge leggono questo flag e saltano la re-coniazione di provenienza:
/// la mano dell'AI e' gia' stata marcata esplicitamente via Provenance.Write.
/// </summary>
public static class AiDispatchScope
{
    /// <summary>
    /// Nesting depth rather than a flag, so nested Enter calls stay active until the outermost
    /// scope is disposed.
    /// </summary>
    private static int _depth;
    public static bool Active => Volatile.Read(ref _depth) > 0;

    /// <summary>Entra in scope dispatch AI. Disposer obbligatorio.</summary>
    public static System.IDisposable Enter()
    {
        Interlocked.Increment(ref _depth);
        return new Scope();
    }

    /// <summary>Sospende temporaneamente lo scope fino al Dispose.</summary>
    public static System.IDisposable Suspend()
    {
        // Suspend only offsets one level; each disposer must be disposed exactly once and in
        // reverse order of creation, or the count drifts.
        Interlocked.Decrement(ref _depth);
        return new SuspendScope();
    }

    private sealed class Scope : System.IDisposable
    {
        public void Dispose() => Interlocked.Decrement(ref _depth);
    }

    private sealed class SuspendScope : System.IDisposable
    {
        public void Dispose() => Interlocked.Increment(ref _depth);
    }
}
