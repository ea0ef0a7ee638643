// Stand-in for AsyncAwaitBestPractices (WeakEventManager): event handlers kept by weak reference
// to their target, so a subscriber can be collected without unsubscribing.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AsyncAwaitBestPractices;

/// <summary>Handlers of any delegate type, grouped by event name.</summary>
public class WeakEventManager
{
    readonly Dictionary<string, List<(WeakReference? Target, MethodInfo Method)>> _handlers = new();

    /// <summary>
    /// A null handler is silently ignored here and in RemoveEventHandler, whereas the library's
    /// WeakEventManager throws ArgumentNullException for a null handler.
    /// </summary>
    public void AddEventHandler(Delegate? handler, [CallerMemberName] string eventName = "")
    {
        if (handler is null)
            return;
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(eventName, out var list))
                _handlers[eventName] = list = new();
            // A static handler has no target and stays until removed.
            list.Add((handler.Target is null ? null : new WeakReference(handler.Target), handler.Method));
        }
    }

    public void RemoveEventHandler(Delegate? handler, [CallerMemberName] string eventName = "")
    {
        if (handler is null)
            return;
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(eventName, out var list))
                return;
            var index = list.FindIndex(h => h.Method == handler.Method && ReferenceEquals(h.Target?.Target, handler.Target));
            if (index >= 0)
                list.RemoveAt(index);
        }
    }

    public void RaiseEvent(object? sender, object? eventArgs, string eventName)
    {
        var toRaise = new List<(object? Target, MethodInfo Method)>();
        lock (_handlers)
        {
            if (!_handlers.TryGetValue(eventName, out var list))
                return;
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var target = list[i].Target?.Target;
                if (list[i].Target is not null && target is null)
                    list.RemoveAt(i); // subscriber was collected
                else
                    toRaise.Insert(0, (target, list[i].Method));
            }
        }
        foreach (var (target, method) in toRaise)
            method.Invoke(target, new[] { sender, eventArgs });
    }
}

/// <summary>Handlers of <see cref="EventHandler{TEventArgs}"/>, grouped by event name.</summary>
public class WeakEventManager<TEventArgs>
{
    readonly WeakEventManager _manager = new();

    public void AddEventHandler(EventHandler<TEventArgs>? handler, [CallerMemberName] string eventName = "") =>
        _manager.AddEventHandler(handler, eventName);

    public void RemoveEventHandler(EventHandler<TEventArgs>? handler, [CallerMemberName] string eventName = "") =>
        _manager.RemoveEventHandler(handler, eventName);

    public void RaiseEvent(object? sender, TEventArgs eventArgs, string eventName) =>
        _manager.RaiseEvent(sender, eventArgs, eventName);
}
