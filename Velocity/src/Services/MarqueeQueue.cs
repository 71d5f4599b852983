using System;
using System.Collections.Generic;
using System.Linq;

namespace Velocity.Services;

public enum MarqueeSeverity { Info, Success, Warning, Critical }

/// <summary>One status-strip message; its key names the producer that owns it.</summary>
public sealed record MarqueeMessage(string Key, string Text, MarqueeSeverity Severity, int Priority);

/// <summary>
/// The status strip's messages: one per key, highest priority first. Publishing a key again
/// replaces its message; <see cref="Changed"/> fires only when the set of messages really changes
/// (it may fire on any thread).
/// </summary>
public sealed class MarqueeQueue
{
    private readonly object _gate = new();
    private readonly Dictionary<string, MarqueeMessage> _byKey = new(StringComparer.Ordinal);

    public event Action? Changed;

    public void Publish(string key, string text, MarqueeSeverity severity, int priority)
    {
        var message = new MarqueeMessage(key, text, severity, priority);
        lock (_gate)
        {
            if (_byKey.TryGetValue(key, out var old) && old == message) return;
            _byKey[key] = message;
        }
        Changed?.Invoke();
    }

    public void Remove(string key)
    {
        bool removed;
        lock (_gate) removed = _byKey.Remove(key);
        if (removed) Changed?.Invoke();
    }

    /// <summary>Publishes the message when <paramref name="show"/> is true, else removes its key.</summary>
    public void Set(bool show, string key, string text, MarqueeSeverity severity, int priority)
    {
        if (show) Publish(key, text, severity, priority);
        else Remove(key);
    }

    public IReadOnlyList<MarqueeMessage> Snapshot()
    {
        lock (_gate)
            return _byKey.Values.OrderByDescending(m => m.Priority).ThenBy(m => m.Key, StringComparer.Ordinal).ToList();
    }
}
