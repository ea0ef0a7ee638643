using System.Collections.Generic;

namespace Galsanex.Storage.Model.Helpers;

/// <summary>
/// The Updated handlers of one <see cref="GalsanexObject"/> (shared by its with-copies).
/// </summary>
internal class GalsanexObjectEventManager
{
    private readonly List<EventHandler> _handlers = new();

    public int HandlerCount
    {
        get
        {
            lock (_handlers)
            {
                return _handlers.Count;
            }
        }
    }

    public void Add(EventHandler handler, object sender)
    {
        lock (_handlers)
        {
            _handlers.Add(handler);
        }
    }

    public void Remove(EventHandler handler, object sender)
    {
        lock (_handlers)
        {
            _handlers.Remove(handler);
        }
    }

    /// <summary>
    /// Removes every handler.
    /// </summary>
    public void Remove(object sender)
    {
        lock (_handlers)
        {
            _handlers.Clear();
        }
    }

    public void Invoke(object sender)
    {
        EventHandler[] handlers;
        lock (_handlers)
        {
            handlers = _handlers.ToArray();
        }

        foreach (var handler in handlers)
        {
            handler(sender, EventArgs.Empty);
        }
    }
}

/// <summary>
/// New ids of stored objects.
/// </summary>
public static class GalsanexId
{
    private const string Characters = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// A new UUIDv4 id.
    /// </summary>
    public static string New() => Guid.NewGuid().ToString();

    /// <summary>
    /// A new random id of <paramref name="length"/> lower case letters and digits.
    /// </summary>
    public static string New(int length)
    {
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            chars[i] = Characters[Random.Shared.Next(Characters.Length)];
        }

        return new string(chars);
    }
}
