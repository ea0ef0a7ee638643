/*
 * Keeps the latest NMEA sentences for one epoch, keyed by talker and message identifier, and
 * merges sets while dropping sentences that have aged. Add stores each sentence in a
 * one-per-source dictionary. For GSV, GSA and GNS it also appends the sentence to a per-source
 * list. Every insertion refreshes the set's newest UTC and receive times and its set time. Combine
 * folds another set in, keeps the newer entry per source by comparing Timestamps, then prunes
 * entries judged stale against those set-wide times. The typed properties read entries back by
 * exact runtime type or by list element type.
 */
using GARRINIX.Nmea;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARRINIX.Devices;

/// <summary>
/// Two instances are equal when the talker and message parts of their raw strings match character
/// by character, so sentences of one kind from one talker share a dictionary key.
/// </summary>
public sealed class NmeaMessageSource : IEquatable<NmeaMessageSource>
{
  private readonly RawNmeaString _rawNmeaString;

  public NmeaMessageSource(RawNmeaString rawNmeaString)
  {
    _rawNmeaString = rawNmeaString ?? throw new ArgumentNullException(nameof(rawNmeaString));
  }

  public bool Equals(NmeaMessageSource other)
  {
    if (other is null)
    {
      return false;
    }

    if (ReferenceEquals(this, other))
    {
      return true;
    }

    RawNmeaStringComponents a = _rawNmeaString.GetComponents();
    RawNmeaStringComponents b = other._rawNmeaString.GetComponents();
    return a.Talker.SequenceEqual(b.Talker) && a.Message.SequenceEqual(b.Message);
  }

  public static bool operator ==(NmeaMessageSource left, NmeaMessageSource right) => Equals(left, right);

  public static bool operator !=(NmeaMessageSource left, NmeaMessageSource right) => !Equals(left, right);

  public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is NmeaMessageSource other && Equals(other);

  /// <summary>
  /// Folds talker then message characters onto a seed of 17, multiplying by 23 each step, so
  /// sources equal by Equals hash equally; e.g. talker "GP" gives (17*23+71)*23+80 = 10706 before
  /// the message characters are added. Overflow wraps in the default unchecked context.
  /// </summary>
  public override int GetHashCode()
  {
    if (_rawNmeaString is null)
    {
      return 0;
    }

    RawNmeaStringComponents components = _rawNmeaString.GetComponents();
    int hash = 17;
    foreach (char c in components.Talker)
    {
      hash = (hash * 23) + c;
    }

    foreach (char c in components.Message)
    {
      hash = (hash * 23) + c;
    }

    return hash;
  }
}

public class NmeaStringSet
{
  /// <summary>
  /// Holds one latest sentence per source.
  /// </summary>
  private readonly Dictionary<NmeaMessageSource, NmeaSetMessage> _singleSetStrings = new();
  /// <summary>
  /// Created on first use, so null means no list-kind sentence has been added; Clear resets it to
  /// null.
  /// </summary>
  private Dictionary<NmeaMessageSource, List<NmeaSetMessage>> _multiSetStrings;
  /// <summary>
  /// Time of the last insertion, reset by InvalidateSetTimestamps and used by TimeSinceAdd and as
  /// the last-resort staleness reference.
  /// </summary>
  private DateTime _currentSetTime = DateTime.Now;

  /// <summary>
  /// A GSV, GSA or GNS added through Add appears twice here, once from its single entry and once
  /// from its list.
  /// </summary>
  public IEnumerable<RawNmeaString> AllStrings
  {
    get
    {
      List<RawNmeaString> rawStrings = new();
      foreach (NmeaSetMessage message in _singleSetStrings.Values)
      {
        rawStrings.Add(message.NmeaString.RawString);
      }

      if (_multiSetStrings is not null)
      {
        foreach (List<NmeaSetMessage> messages in _multiSetStrings.Values)
        {
          foreach (NmeaSetMessage message in messages)
          {
            rawStrings.Add(message.NmeaString.RawString);
          }
        }
      }

      return rawStrings;
    }
  }

  public NmeaStringGbs Gbs => Get<NmeaStringGbs>();

  public NmeaStringGga Gga => Get<NmeaStringGga>();

  public NmeaStringGll Gll => Get<NmeaStringGll>();

  /// <summary>
  /// These kinds are read from the per-source lists; the result is empty, not null, when there are
  /// none.
  /// </summary>
  public IReadOnlyList<NmeaStringGns> Gns => GetMultiple<NmeaStringGns>();

  public IReadOnlyList<NmeaStringGsa> Gsa => GetMultiple<NmeaStringGsa>();

  public NmeaStringGst Gst => Get<NmeaStringGst>();

  public IReadOnlyList<NmeaStringGsv> Gsv => GetMultiple<NmeaStringGsv>();

  /// <summary>
  /// Returns every sentence held in the lists, whatever its kind.
  /// </summary>
  public IReadOnlyList<NmeaString> Other
  {
    get
    {
      List<NmeaString> others = new();
      if (_multiSetStrings is not null)
      {
        foreach (List<NmeaSetMessage> messages in _multiSetStrings.Values)
        {
          others.AddRange(messages.Select(msg => msg.NmeaString));
        }
      }

      return others;
    }
  }

  public NmeaStringPjsi Pjsi => Get<NmeaStringPjsi>();
  public DateTime? ReceiveTime { get; internal set; }

  public NmeaStringRmc Rmc => Get<NmeaStringRmc>();

  public NmeaStringRre Rre => Get<NmeaStringRre>();

  public TimeSpan TimeSinceAdd => DateTime.UtcNow - _currentSetTime;
  /// <summary>
  /// Newest UTC time seen from any added or merged sentence; null until a timed sentence arrives or
  /// after Clear.
  /// </summary>
  public DateTime? TimeStamp { get; internal set; }

  public NmeaStringVtg Vtg => Get<NmeaStringVtg>();

  /// <summary>
  /// Prefers UTC times (stale at one second or more), then receive times, then set times (two
  /// seconds or more). For example, a sentence stamped 0.5 s past a minute becomes stale once the
  /// set's UTC time reaches 1.5 s past it.
  /// </summary>
  private static bool IsStale(Timestamps timestamp, Timestamps currentTimes)
  {
    DateTime? currentTime = currentTimes.UtcTime;
    if (timestamp.UtcTime.HasValue && currentTime.HasValue)
    {
      TimeSpan diff = currentTime.Value - timestamp.UtcTime.Value;
      return diff.TotalSeconds >= 1;
    }

    DateTime? receiveTime = currentTimes.ReceiveTime;
    if (timestamp.ReceiveTime.HasValue && receiveTime.HasValue)
    {
      return (receiveTime.Value - timestamp.ReceiveTime.Value).TotalSeconds >= 2;
    }

    // Reached when neither the UTC pair nor the receive pair has values on both sides.
    TimeSpan computed = currentTimes.SetTime - timestamp.SetTime;
    return computed.TotalSeconds >= 2;
  }

  private static NmeaSetMessage ToSetMessage(NmeaString message, DateTime? receiveTime)
  {
    // Only NmeaTimeString sentences carry a UTC time; for the others, staleness falls back to
    // receive or set time.
    DateTime? utcTime = (message as NmeaTimeString)?.UtcTime;
    return new NmeaSetMessage(message, new Timestamps(utcTime, receiveTime, DateTime.UtcNow));
  }

  public void Add(NmeaString nmea, DateTime? receiveTime = null)
  {
    // These kinds go to the lists and then still fall through to the single-entry store below.
    if (nmea is NmeaStringGsv or NmeaStringGsa or NmeaStringGns)
    {
      AddOther(nmea, receiveTime);
    }

    NmeaMessageSource source = nmea.NmeaMessageSource;
    NmeaSetMessage set = ToSetMessage(nmea, receiveTime);
    // Replaces the earlier sentence from the same source without comparing timestamps.
    if (_singleSetStrings.ContainsKey(source))
    {
      _singleSetStrings[source] = set;
    }
    else
    {
      _singleSetStrings.Add(source, set);
    }

    InvalidateSetTimestamps(set);
  }

  public void AddOther(NmeaString other, DateTime? receiveTime = null)
  {
    if (other is null)
    {
      return;
    }

    _multiSetStrings ??= new Dictionary<NmeaMessageSource, List<NmeaSetMessage>>();

    NmeaMessageSource source = other.NmeaMessageSource;
    NmeaSetMessage set = ToSetMessage(other, receiveTime);
    // Appends rather than replaces, so sentences from one source accumulate until Clear or until
    // pruning drops the whole list.
    if (_multiSetStrings.ContainsKey(source))
    {
      _multiSetStrings[source].Add(set);
    }
    else
    {
      _multiSetStrings.Add(source, new List<NmeaSetMessage> { set });
    }

    InvalidateSetTimestamps(set);
  }

  public void Clear()
  {
    TimeStamp = null;
    ReceiveTime = null;
    _singleSetStrings.Clear();
    _multiSetStrings = null;
  }

  /// <summary>
  /// A null argument only prunes. Singles are merged first, so the set-wide times they raise are
  /// already in place when list staleness is checked.
  /// </summary>
  public void Combine(NmeaStringSet stringSet)
  {
    if (stringSet is null)
    {
      RemoveStaleKeys();
      return;
    }

    CombineSingleSetStrings(stringSet);
    CombineMultiSetStrings(stringSet);
  }

  /// <summary>
  /// Matches the exact runtime type, so a subclass instance does not satisfy a base T. Returns null
  /// when nothing matches; if several sources share the type, dictionary order decides which is
  /// returned.
  /// </summary>
  public T Get<T>()
    where T : NmeaString
  {
    foreach (NmeaSetMessage message in _singleSetStrings.Values)
    {
      Type type = typeof(T);
      if (message.NmeaString.GetType() == type)
      {
        return (T)message.NmeaString;
      }
    }

    return null;
  }

  public IReadOnlyList<T> GetMultiple<T>()
    where T : NmeaString
  {
    List<T> strings = new();
    if (_multiSetStrings is null)
    {
      return strings;
    }

    foreach (KeyValuePair<NmeaMessageSource, List<NmeaSetMessage>> keyValuePair in _multiSetStrings)
    {
      // The list's kind is judged by its first element, and OfType still drops any element of
      // another type.
      if (keyValuePair.Value?.Count > 0 && keyValuePair.Value[0].NmeaString is T)
      {
        strings.AddRange(keyValuePair.Value.Select(t => t.NmeaString).OfType<T>());
      }
    }

    return strings;
  }

  /// <summary>
  /// Removes entries that IsStale flags against the set's current reference times.
  /// </summary>
  public void RemoveStaleKeys()
  {
    if (_multiSetStrings is not null)
    {
      RemoveStaleKeys(_multiSetStrings);
    }

    RemoveStaleKeys(_singleSetStrings);
  }

  private void CombineMultiSetStrings(NmeaStringSet other)
  {
    Dictionary<NmeaMessageSource, List<NmeaSetMessage>> otherMessages = other._multiSetStrings;
    if (otherMessages is not null)
    {
      Dictionary<NmeaMessageSource, List<NmeaSetMessage>> userMessages = _multiSetStrings ?? (_multiSetStrings = new Dictionary<NmeaMessageSource, List<NmeaSetMessage>>());
      foreach (KeyValuePair<NmeaMessageSource, List<NmeaSetMessage>> keyValuePair in otherMessages)
      {
        if (keyValuePair.Value is null || keyValuePair.Value.Count == 0)
        {
          continue;
        }

        // The most recently appended element decides whether the whole incoming list is skipped.
        NmeaSetMessage firstMessage = keyValuePair.Value.Last();
        if (IsStale(firstMessage.Timestamps))
        {
          continue;
        }

        // Copy to multiple
        foreach (NmeaSetMessage message in keyValuePair.Value)
        {
          // The key comes from each message rather than from the list key. The incoming list
          // object itself is stored, so both sets then share that list.
          NmeaMessageSource source = message.NmeaString.NmeaMessageSource;
          if (userMessages.ContainsKey(source))
          {
            Timestamps userTimestamp = userMessages[source].Count == 0 ? null : userMessages[source][0].Timestamps;
            // Replaces the local list only when the incoming last entry orders after the local
            // first entry by UTC, then receive, then set time.
            if (userTimestamp is null || firstMessage.Timestamps > userTimestamp)
            {
              userMessages[source] = keyValuePair.Value;
            }
          }
          else
          {
            userMessages.Add(source, keyValuePair.Value);
          }
        }
      }
    }

    // Runs even when the other set has no lists, so local lists are pruned on every Combine.
    RemoveStaleKeys(_multiSetStrings);
  }

  private void CombineSingleSetStrings(NmeaStringSet other)
  {
    Dictionary<NmeaMessageSource, NmeaSetMessage> otherMessages = other._singleSetStrings;
    foreach (NmeaSetMessage otherMessage in otherMessages.Values)
    {
      NmeaMessageSource source = otherMessage.NmeaString.NmeaMessageSource;
      // An incoming entry without timestamps never replaces an existing one; otherwise the later
      // one by Timestamps order wins.
      if (_singleSetStrings.ContainsKey(source))
      {
        if (otherMessage.Timestamps is not null)
        {
          Timestamps currentTimestamp = _singleSetStrings[source].Timestamps;
          if (currentTimestamp is null || currentTimestamp < otherMessage.Timestamps)
          {
            _singleSetStrings[source] = otherMessage;
          }
        }
      }
      else
      {
        _singleSetStrings.Add(source, otherMessage);
      }

      // Set-wide times advance for every incoming entry, including ones not kept.
      InvalidateSetTimestamps(otherMessage);
    }

    RemoveStaleKeys(_singleSetStrings);
  }

  /// <summary>
  /// Raises TimeStamp and ReceiveTime when the message's value is later. A null field is
  /// overwritten even by a null value. The set time is reset to now on every call.
  /// </summary>
  private void InvalidateSetTimestamps(NmeaSetMessage message)
  {
    Timestamps timestamps = message?.Timestamps;
    if (TimeStamp is null || timestamps?.UtcTime > TimeStamp)
    {
      TimeStamp = timestamps?.UtcTime;
    }
    
    if (ReceiveTime is null || timestamps?.ReceiveTime > ReceiveTime)
    {
      ReceiveTime = timestamps?.ReceiveTime;
    }

    _currentSetTime = DateTime.UtcNow;
  }

  /// <summary>
  /// The reference is the set-wide newest UTC and receive times plus the last insertion time.
  /// </summary>
  private bool IsStale(Timestamps timestamp) => IsStale(timestamp, new Timestamps(TimeStamp, ReceiveTime, _currentSetTime));

  private bool IsStale(NmeaSetMessage msg) => IsStale(msg.Timestamps);

  private void RemoveStaleKeys(Dictionary<NmeaMessageSource, NmeaSetMessage> singleSetMessages)
  {
    if (singleSetMessages is null)
    {
      return;
    }

    List<NmeaMessageSource> removedKeys = new();
    foreach (KeyValuePair<NmeaMessageSource, NmeaSetMessage> keyValuePair in singleSetMessages)
    {
      if (IsStale(keyValuePair.Value))
      {
        removedKeys.Add(keyValuePair.Key);
      }
    }

    foreach (NmeaMessageSource key in removedKeys)
    {
      singleSetMessages.Remove(key);
    }
  }

  /// <summary>
  /// A whole list is dropped as soon as any one of its entries is stale.
  /// </summary>
  private void RemoveStaleKeys(Dictionary<NmeaMessageSource, List<NmeaSetMessage>> multiSetMessages)
  {
    if (multiSetMessages is null)
    {
      return;
    }

    List<NmeaMessageSource> removedKeys = new();
    foreach (KeyValuePair<NmeaMessageSource, List<NmeaSetMessage>> keyValuePair in multiSetMessages)
    {
      foreach (NmeaSetMessage value in keyValuePair.Value)
      {
        if (IsStale(value))
        {
          removedKeys.Add(keyValuePair.Key);
          break;
        }
      }
    }

    foreach (NmeaMessageSource key in removedKeys)
    {
      multiSetMessages.Remove(key);
    }
  }

  /// <summary>
  /// Orders by UTC time, then receive time, then set time. Through Nullable.Compare, a missing time
  /// sorts before any value.
  /// </summary>
  private record Timestamps(DateTime? UtcTime, DateTime? ReceiveTime, DateTime SetTime) : IComparable<Timestamps>, IComparable
  {
    public DateTime? ReceiveTime { get; private init; } = ReceiveTime;

    public DateTime SetTime { get; private init; } = SetTime;

    public DateTime? UtcTime { get; private init; } = UtcTime;

    /// <summary>
    /// Non-generic form: null sorts first, and a non-Timestamps argument throws.
    /// </summary>
    public int CompareTo(object obj)
    {
      if (obj is null)
      {
        return 1;
      }

      if (ReferenceEquals(this, obj))
      {
        return 0;
      }

      if (obj is not Timestamps timestamps)
      {
        throw new ArgumentException("Object must be of type Timestamps");
      }

      return CompareTo(timestamps);
    }

    /// <summary>
    /// Comparer.Default treats a null operand as less than any instance, so these operators accept
    /// null.
    /// </summary>
    public static bool operator >(Timestamps left, Timestamps right) => Comparer<Timestamps>.Default.Compare(left, right) > 0;

    public static bool operator >=(Timestamps left, Timestamps right) => Comparer<Timestamps>.Default.Compare(left, right) >= 0;

    public static bool operator <(Timestamps left, Timestamps right) => Comparer<Timestamps>.Default.Compare(left, right) < 0;

    public static bool operator <=(Timestamps left, Timestamps right) => Comparer<Timestamps>.Default.Compare(left, right) <= 0;

    public int CompareTo(Timestamps other)
    {
      if (ReferenceEquals(this, other))
      {
        return 0;
      }

      if (other is null)
      {
        return 1;
      }

      int utcComparison = Nullable.Compare(UtcTime, other.UtcTime);
      if (utcComparison != 0)
      {
        return utcComparison;
      }

      int receiveComparison = Nullable.Compare(ReceiveTime, other.ReceiveTime);
      return receiveComparison != 0 ? receiveComparison : SetTime.CompareTo(other.SetTime);
    }
  }

  /// <summary>
  /// Pairs a parsed sentence with the times captured when it was stored.
  /// </summary>
  private record NmeaSetMessage(NmeaString NmeaString, Timestamps Timestamps);
}
