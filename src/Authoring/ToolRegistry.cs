using System.Collections.Concurrent;

namespace Veldetix.Authoring;

/// <summary>Byte compilati di ogni user-tool, per nome in maiuscolo. Ogni Save/Remove
/// solleva l'evento che ToolDispatchCache usa per invalidare.</summary>
public sealed class ToolRegistry
{
    private readonly ConcurrentDictionary<string, byte[]> _bytes = new();
    public event Action<string>? OnBytesChanged;
    public event Action<string>? OnRemoved;

    private static string Norm(string n) => n.ToUpperInvariant();

    /// <summary>
    /// Keys are upper-cased, and the events receive that form. Save raises on every call, even with
    /// identical bytes. Remove raises only when a key existed.
    /// </summary>
    public void Save(string name, byte[] bytes)
    {
        _bytes[Norm(name)] = bytes;
        OnBytesChanged?.Invoke(Norm(name));
    }

    public byte[]? Get(string name) => _bytes.TryGetValue(Norm(name), out var b) ? b : null;

    public void Remove(string name)
    {
        if (_bytes.TryRemove(Norm(name), out _)) OnRemoved?.Invoke(Norm(name));
    }
}
