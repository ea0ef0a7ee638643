/*
 * Keeps a bindable list of label/value status lines sorted by label, plus a cached text form of
 * them. Callers can call UpdateStatusItem directly, which republishes the list at once. Or they
 * can wrap many such calls in PerformStatusItemUpdate, which sets a bulk flag so the calls only
 * collect items into the shared working list and then publishes them once. StatusItem instances
 * are cached per label and reused, with their values changed in place, so the text is rebuilt even
 * when the list itself is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;
public class StatusItem : ObservableObject
{
    string _value;
    public StatusItem(string label, string value)
    {
        Label = label;
        Value = value;
    }
    /// <summary>
    /// Set whenever Value really changes, including in the constructor when the first value is not
    /// null; SetProperty raises nothing for an equal value, so LastChange then stays as it was.
    /// </summary>
    public DateTime LastChange { get; private set; }
    /// <summary>
    /// Time since Value last changed: a change 1 s ago gives 00:00:01. PerformStatusItemUpdate
    /// compares this with its 3 second retention window.
    /// </summary>
    public TimeSpan LastUpdated => DateTime.Now - LastChange;
    public string Label { get; }
    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Value))
        {
            LastChange = DateTime.Now;
        }
        base.OnPropertyChanged(e);
    }

    /// <summary>
    /// Equal when both label and value match; SequenceEqual, Except and Distinct in
    /// StatusItemsViewModel all compare items through this.
    /// </summary>
    protected bool Equals(StatusItem other)
    {
        return Label == other.Label && Value == other.Value;
    }

    public override bool Equals(object obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        // The exact-type check makes an instance of a derived type unequal to a StatusItem with
        // the same label and value.
        return obj.GetType() == GetType() && Equals((StatusItem)obj);
    }

    /// <summary>
    /// Just labels since they are unique and value is ephemeral
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
        return Label.GetHashCode();
    }

    public override string ToString()
    {
        return $"{Label}: {Value}";
    }
}

public class StatusItemsViewModel : ViewModelBase
{
    private IApplication _app;
    /// <summary>
    /// One StatusItem per label, created on the first update for that label and reused afterwards.
    /// </summary>
    private readonly Dictionary<string, StatusItem> _statusItems;
    /// <summary>
    /// Items reported since the last batch started, in report order and possibly repeated; also the
    /// lock object used while the published list is built.
    /// </summary>
    private readonly List<StatusItem> _workingItems;
    private IReadOnlyList<StatusItem> _statusItemList;
    private string _statusText;
    /// <summary>
    /// True while a batch runs, which tells UpdateStatusItem to collect items without publishing
    /// them.
    /// </summary>
    private bool _bulkUpdate;

    public StatusItemsViewModel(IApplication app, ILogger logger) : base(logger)
    {
        _app = app;
        _statusItems = new Dictionary<string, StatusItem>();
        _workingItems = new List<StatusItem>();
        _statusItemList = Array.Empty<StatusItem>();
    }

    public IReadOnlyList<StatusItem> StatusItems
    {
        get => _statusItemList;
        private set => SetProperty(ref _statusItemList, value);
    }

    public string StatusText
    {
        get
        {
            // A null cache means stale. The rebuilt text has one "Label: Value" line per item, in
            // published (label) order.
            if (_statusText != null)
            {
                return _statusText;
            }
            StringBuilder sb = new();
            foreach (var item in StatusItems)
            {
                sb.AppendLine($"{item.Label}: {item.Value}");
            }
            _statusText = sb.ToString();
            return _statusText;
        }
    }

    /// <summary>
    /// Clears out all the status items.
    /// </summary>
    public Task Clear()
    {
        // An empty batch collects nothing, so the published list becomes empty at once; the
        // retention step runs only when a batch reports at least one item.
        return PerformStatusItemUpdate(() => { });
    }

    public Task PerformStatusItemUpdate(Action action)
    {
        return _app.RunOffMainThread(() =>
        {
            var sw = Stopwatch.StartNew();
            _bulkUpdate = true;
            try
            {
                StatusItem[]? updatedItems;
                // Monitor locks are reentrant, so the action may call UpdateStatusItem on this
                // same thread while the lock is held.
                lock (_workingItems)
                {
                    _workingItems.Clear();
                    action();
                    updatedItems = _workingItems.OrderBy(i => i.Label).ToArray();
                    if (updatedItems.Length > 0)
                    {
                        var retainedItems = StatusItems.ToList();
                        if (!retainedItems.SequenceEqual(updatedItems))
                        {
                            var minimumRetentionTime = TimeSpan.FromSeconds(3);
                            // Published items missing from the new batch are kept if their value
                            // changed less than 3 seconds ago. An item changed 1 s ago stays for
                            // this batch; one changed 5 s ago is dropped.
                            var itemsToKeep = retainedItems.Except(updatedItems).Where(i => i.LastUpdated < minimumRetentionTime).ToList();
                            if (itemsToKeep.Count > 0)
                            {
                                Logger.LogTrace("Keeping {retained} status item(s) to avoid flicker", itemsToKeep.Count == 1 ? itemsToKeep[0] : itemsToKeep.Count);
                                updatedItems = updatedItems.Concat(itemsToKeep).OrderBy(i => i.Label).ToArray();
                            }
                        }
                    }
                }
                if (!updatedItems.SequenceEqual(StatusItems))
                {
                    Logger.LogTrace("updating status with {0} items", updatedItems.Length);
                    StatusItems = updatedItems;
                    OnPropertyChanged(nameof(HasStatus));
                }
                // Rebuilt and raised on every batch, even when the list is unchanged: the items'
                // values are changed in place.
                _statusText = null;
                OnPropertyChanged(nameof(StatusText));
            }
            finally
            {
                if (sw.ElapsedMilliseconds > 100 && Logger.IsEnabled(LogLevel.Debug))
                {
                    Logger.LogWarning("updating GNSS status took {0} ms", sw.ElapsedMilliseconds);
                }
                // Reset in finally, so an action that throws does not leave later UpdateStatusItem
                // calls in collect-only mode.
                _bulkUpdate = false;
            }
            return Task.CompletedTask;
        });
    }

    public bool HasStatus => StatusItems.Count > 0;

    public void UpdateStatusItem(string label, string value)
    {
        // An unknown label gets a new item; a known label changes the shared instance, which also
        // updates its LastChange.
        if (!_statusItems.TryGetValue(label, out var item))
        {
            _statusItems[label] = item = new StatusItem(label, value);
        }
        else
        {
            item.Value = value;
        }

        StatusItem[]? list = null;

        lock (_workingItems)
        {
            // Outside a batch the working list keeps growing until the next batch clears it, so
            // the published list holds every label reported since then.
            _workingItems.Add(item);
            if (!_bulkUpdate)
            {
                // Distinct drops repeats of the same item, and items with blank values are left
                // out here, though the batch path does not filter them.
                list = _workingItems.OrderBy(i => i.Label).Distinct().Where(t => !string.IsNullOrWhiteSpace(t.Value)).ToArray();
            }
        }

        if (list is not null && !list.SequenceEqual(StatusItems))
        {
            Logger.LogTrace("updating status with {label} {value}", label, value);
            StatusItems = list;
            _statusText = null;
            OnPropertyChanged(nameof(HasStatus));
        }

        // As in a batch, the text is rebuilt even when the list is unchanged: the item's value is
        // changed in place.
        if (list is not null)
        {
            _statusText = null;
            OnPropertyChanged(nameof(StatusText));
        }
    }
}
