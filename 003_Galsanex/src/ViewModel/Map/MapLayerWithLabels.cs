/*
 * Keeps a tri-state "show labels" flag in step across a tree of map layers. A value set on a layer
 * cascades down to every child layer with the source Parent. A change on a child is raised through
 * ShowLabelsChanged, and the parent recomputes its own value from all its children: true if all
 * are on, false if all are off, and null if they are mixed. Each change carries a source and an
 * originator so that events coming back up or down the tree are ignored rather than looping.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.ViewModel.Filtering;

namespace Galsanex.ViewModel.Map;

public class MapLayerWithLabels : MapLayerOption, IMapLayerWithLabels
{
    /// <summary>
    /// Null means the children are mixed.
    /// </summary>
    private bool? _showLabels;

    public MapLayerWithLabels(ISelectableLayerMapViewModel map, ICascadingSelectionHost host, string layerName, MapLayerType type,
        bool? initialLabels = true,
        bool? initialSelection = null) : base(map, host, layerName, type, initialSelection)
    {
        _showLabels = initialLabels;
    }

    public override bool? ShowLabels
    {
        get => _showLabels;
        // The setter does not await the change, so children and listeners may still be updating
        // when it returns.
        set => SetShowLabels(value, SelectionChangeSource.Self, this).ConfigureAwait(false);
    }

    public virtual async Task SetShowLabels(bool? value, SelectionChangeSource source, MapLayerWithLabels? originator)
    {
        // IsBusy covers the whole change, including the cascade to children and awaited event
        // handlers; the finally block clears it even when these throw.
        IsBusy = true;

        if (!IsSelectable)
            Logger.LogWarning($"{source} setting selection state to {value} on {Text} ({GetType().Name}) which is not selectable");

        try
        {
            // Nothing happens on an equal value, so a cascade ends at layers that already hold it.
            if (_showLabels != value)
            {
                var previous = _showLabels;
                _showLabels = value;
                OnPropertyChanged(nameof(ShowLabels));
                // Listeners see the new value through ShowLabels before children are updated or
                // the event is raised.
                await OnShowLabelsChanged(previous, value, source, originator).ConfigureAwait(false);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    public event EventHandler<SelectionChangedEventArgs>? ShowLabelsChanged;

    protected override async Task OnAddChild(CascadingSelectionItem child)
    {
        await base.OnAddChild(child);

        // Removing the handler before adding it keeps a child that is added twice from being
        // subscribed twice.
        if (child is MapLayerWithLabels visibilityChild)
        {
            // Ensure subscription state updates
            visibilityChild.ShowLabelsChanged -= OnChildLabelsChanged;
            visibilityChild.ShowLabelsChanged += OnChildLabelsChanged;
        }

        if (child is MapLayerWithLabels layer)
        {
            if (ShowLabels.HasValue)
            {
                // Push parent's current state to this newly added child
                await layer.SetShowLabels(ShowLabels, SelectionChangeSource.Parent, originator: this);
            }
            else if (child.IsVisible)
            {
                // When the parent is mixed, a visible child is handled as if its own value had
                // just changed. For example, if the parent is null and every child, including the
                // new one, shows true, the parent becomes true.
                await HandleChildShowLabelsChanged(child, new SelectionChangedEventArgs(null, layer.ShowLabels, SelectionChangeSource.Child, child));
            }
        }
    }

    private async void OnChildLabelsChanged(object? sender, SelectionChangedEventArgs e)
    {
        await HandleChildShowLabelsChanged(sender, e).ConfigureAwait(false);
    }

    protected virtual async Task HandleChildShowLabelsChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores events the parent pushed down and events it started itself; otherwise a cascade
        // would bounce back up.
        if (e.ChangeSource == SelectionChangeSource.Parent || e.Originator == this)
            return;

        var originator = e.Originator ?? sender as CascadingSelectionItem;

        // A mixed child always makes the parent mixed.
        if (!e.NewValue.HasValue)
        {
            if (ShowLabels.HasValue)
                await SetShowLabels(null, SelectionChangeSource.Child, originator as MapLayerWithLabels);
            return;
        }

        // For example, children [true, true] give true, [false, false] give false, and [true,
        // false] give null.
        if (e.NewValue.Value && Children.OfType<MapLayerWithLabels>().All(c => c.ShowLabels.GetValueOrDefault()))
            await SetShowLabels(true, SelectionChangeSource.Child, originator as MapLayerWithLabels);
        else if (!e.NewValue.Value && Children.OfType<MapLayerWithLabels>().All(c => c.ShowLabels == false))
            await SetShowLabels(false, SelectionChangeSource.Child, originator as MapLayerWithLabels);
        else if (ShowLabels.HasValue)
            await SetShowLabels(null, SelectionChangeSource.Child, originator as MapLayerWithLabels);
    }

    protected virtual async Task OnShowLabelsChanged(bool? previous, bool? value, SelectionChangeSource source, MapLayerWithLabels? originator)
    {
        try
        {
            // Only an explicit value from this layer or its parent is pushed down. A value
            // recomputed from a child must not overwrite the child's siblings, and null has
            // nothing to push.
            if (value.HasValue && source != SelectionChangeSource.Child)
                await SetChildrenLabelsState(value.Value, originator ?? this);
        }
        finally
        {
            // The event is raised in finally, so listeners hear of the change even if updating the
            // children throws.
            var eventArgs = new SelectionChangedEventArgs(previous, value, source, originator);
            ShowLabelsChanged?.Invoke(this, eventArgs);

            // A handler can put a task into HandlingTask, and this method waits for it before
            // finishing.
            if (eventArgs.HandlingTask != null)
                await eventArgs.HandlingTask;
        }
    }

    protected virtual async Task SetChildrenLabelsState(bool value, MapLayerWithLabels? originator)
    {
        if (Children == null)
        {
            Logger.LogDebug($"Filter option '{Text}' does not have children to set selected state {value}");
            return;
        }
            
        foreach (var child in Children.OfType<MapLayerWithLabels>())
            await child.SetShowLabels(value, SelectionChangeSource.Parent, originator ?? this);
    }
}
