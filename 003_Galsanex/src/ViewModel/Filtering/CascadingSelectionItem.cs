/*
 * A tree node view model whose selection state cascades down to its children and is recomputed
 * upward from them. Assigning IsSelected starts SetIsSelected without waiting for it. A selectable
 * node stores the new value and pushes non-null values to its children with source Parent. It then
 * raises IsSelectedChanged, which the parent handles by recomputing its own state with source
 * Child, and it finally reports to the host. SelectionChangingArgs holds the change in progress,
 * so exemptions follow a cascade and changes that loop back to the originator are dropped.
 * Assigning Children rewires subscriptions and can derive an unset node's state from its children.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using AsyncAwaitBestPractices;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;

namespace Galsanex.ViewModel.Filtering;

/// <summary>
/// A node is either a leaf that can be selected or a group that can be toggled open. Selection
/// flows through SetIsSelected, tagged with a SelectionChangeSource and the item that started the
/// change.
/// </summary>
public class CascadingSelectionItem : ViewModelBase, ICascadingSelectionItem
{
	/// <summary>
	/// Set only by the two delegate constructors. When it is non-null, Click runs it instead of any
	/// default behaviour, and ToggleSelect runs it before flipping selection on items that are not
	/// groups.
	/// </summary>
	private readonly Func<CascadingSelectionItem, Task>? _clickAction;

	/// <summary>
	/// A non-null initialSelectionState makes the item selectable, while null leaves it
	/// unselectable. Children passed here are wired directly instead of through OnChildrenChanged,
	/// so their states do not set this item's initial state.
	/// </summary>
	public CascadingSelectionItem(ICascadingSelectionHost host, string text, AppIcon icon, string color = "#5f5f5f",
			bool? initialSelectionState = null,
			ObservableCollection<CascadingSelectionItem>? children = null)
		: base(host.Logger)
	{
		Host = host;
		Text = text;
		Icon = icon;
		Color = color;
		// The field is written directly, so no cascade, event or host callback happens during
		// construction.
		_isSelected = initialSelectionState;
		if (_isSelected.HasValue)
			IsSelectable = true;

		_children = children;
		// The constructor sets parents and wires child selection and collection events; a later
		// Children assignment rewires them.
		if (_children is not null)
			_children.CollectionChanged += OnChildrenCollectionChanged;
		// An empty collection is still subscribed, and IsGroup later turns true through the Count
		// check in its getter once items are added.
		if (_children?.Count > 0)
		{
			IsGroup = true;
			foreach (var child in _children)
			{
				child.Parent = this;
				child.IsSelectedChanged += OnChildIsSelectedChanged;
			}
		}
	}

	/// <summary>
	/// Children are disposed after the base and the reference is dropped, so afterwards IsGroup
	/// depends only on the explicit flag.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (_children is not null)
		{
			foreach (var child in _children)
				child.Dispose();
			_children = null;
		}
	}

	/// <summary>
	/// Creates an individual selection item
	/// </summary>
	/// <param name="clickAction">An alternative action to take, other than toggling <see cref="IsSelected"/> this will
	/// occur before <see cref="IsSelected"/> is changed.</param>
	public CascadingSelectionItem(Action<CascadingSelectionItem> clickAction, ICascadingSelectionHost host,
			string text,
			AppIcon icon, string color = "#5f5f5f", bool? initialSelectionState = null)
		: this(host, text, icon, color, initialSelectionState, null)
	{
		// Wraps the synchronous action in a completed task, so Click and ToggleSelect can await a
		// single delegate type.
		_clickAction = i =>
		{
			clickAction(i);
			return Task.CompletedTask;
		};
	}

	/// <summary>
	/// Creates an individual selection item
	/// </summary>
	/// <param name="clickAction">An alternative action to take, other than toggling <see cref="IsSelected"/> this will
	/// occur before <see cref="IsSelected"/> is changed.</param>
	public CascadingSelectionItem(Func<CascadingSelectionItem, Task> clickAction, ICascadingSelectionHost host,
			string text,
			AppIcon icon, string color = "#5f5f5f", bool? initialSelectionState = null)
		: this(host, text, icon, color, initialSelectionState, null)
	{
		_clickAction = clickAction;
	}

	private bool _showIcon = true;

	public bool ShowIcon
	{
		get => _showIcon;
		set => SetProperty(ref _showIcon, value);
	}

	/// <summary>
	/// Unset labels fall back to Text. For example, a selected item with no SelectedLabel shows
	/// Text, and an unset (null) item always shows Text.
	/// </summary>
	public string SelectionLabel => IsSelected switch
	{
		true => SelectedLabel,
		false => DeselectedLabel,
		null => Text
	};

	private string? _selectedLabel;

	public string SelectedLabel
	{
		get => _selectedLabel ?? Text;
		set
		{
			// SelectionLabel is raised only when the changed label is the one currently displayed.
			if (SetProperty(ref _selectedLabel, value) && IsSelected == true)
				OnPropertyChanged(nameof(SelectionLabel));
		}
	}

	private string? _deselectedLabel;

	public string DeselectedLabel
	{
		get => _deselectedLabel ?? Text;
		set
		{
			if (SetProperty(ref _deselectedLabel, value) && IsSelected == false)
				OnPropertyChanged(nameof(SelectionLabel));
		}
	}

	public IApplication App => Host.App;

	private AsyncRelayCommand? _clickCommand;

	public AsyncRelayCommand ClickCommand => _clickCommand ??= new AsyncRelayCommand(Click);

	private ObservableCollection<CascadingSelectionItem>? _children;

	public ObservableCollection<CascadingSelectionItem>? Children
	{
		get => _children;
		// SetChildren runs without being awaited and its failures are only logged, so the rewiring
		// can still be in progress after the assignment returns.
		protected set => SetChildren(value).SafeFireAndForget(Logger);
	}

	private CascadingSelectionItem? _parent;

	public CascadingSelectionItem? Parent
	{
		get => _parent;
		protected set
		{
			// Level and IsRoot are computed from the parent chain, so they are notified whenever
			// the parent changes.
			if (SetProperty(ref _parent, value))
			{
				OnPropertyChanged(nameof(Level));
				OnPropertyChanged(nameof(IsRoot));
			}
		}
	}

	/// <summary>
	/// True once the node has more than five ancestors, for example at Level 6.
	/// </summary>
	public bool IsDeep => Level > 5;

	public bool IsRoot => Level == 0 && Parent is null;

	/// <summary>
	/// These come from the change in progress. SetIsSelected checks the originator's list to decide
	/// whether this item should sit out the cascade.
	/// </summary>
	protected IReadOnlyList<CascadingSelectionItem>? IgnorableExemptions => SelectionChangingArgs?.IgnorableExemptions;

	protected internal bool IsSelectionChanging => SelectionChangingArgs is not null;

	/// <summary>
	/// Set on a selectable item between storing its new value and finishing its cascade, and also
	/// set by DeselectAllExcept. Children reached with this item as originator reuse it.
	/// </summary>
	protected internal SelectionChangedEventArgs? SelectionChangingArgs { get; private set; }

	private AppIcon _editCommandIcon = AppIcon.Edit;

	public AppIcon EditCommandIcon
	{
		get => _editCommandIcon;
		set => SetProperty(ref _editCommandIcon, value);
	}


	/// <summary>
	/// This property will be true if this item is actually selected but does
	/// not get initial state assigned by any selectable parent (first selectable ancestor is not selected)
	/// </summary>
	public virtual bool IsExplicitSelection
	{
		get
		{
			// Non-selectable ancestors are skipped. For example, a selected item under a
			// non-selectable parent with an unselected selectable grandparent is explicit, but it
			// is not explicit if that grandparent is selected.
			if (Parent is null) return IsSelected == true;
			var firstSelectableAncestor = Parent;
			while (firstSelectableAncestor is not null && !firstSelectableAncestor.IsSelectable)
				firstSelectableAncestor = firstSelectableAncestor.Parent;

			// Without any selectable ancestor, being selected is enough.
			if (firstSelectableAncestor?.IsSelectable is not true) return IsSelected == true;

			return IsSelected == true &&
					firstSelectableAncestor.IsSelected != true;
		}
	}

	public ICascadingSelectionHost Host { get; }

	private string _text;

	public string Text
	{
		get => _text;
		set => SetProperty(ref _text, value);
	}

	private AppIcon _icon;

	public AppIcon Icon
	{
		get => _icon;
		set => SetProperty(ref _icon, value);
	}

	private string _color = "#5f5f5f";

	public string Color
	{
		get => _color;
		set => SetProperty(ref _color, value);
	}

	private bool _isVisible = true;

	public bool IsVisible
	{
		get => _isVisible;
		set => SetProperty(ref _isVisible, value);
	}

	IReadOnlyCollection<ICascadingSelectionItem>? ICascadingSelectionItem.Children => Children;

	/// <summary>
	/// Event raised when the children items have updated
	/// </summary>
	public event EventHandler<SimpleAsyncEventArgs>? ChildrenChanged;

	ICascadingSelectionItem? ICascadingSelectionItem.Parent => Parent;

	/// <summary>
	/// Counts ancestors: a root is 0, its child is 1 and a grandchild is 2.
	/// </summary>
	public int Level
	{
		get
		{
			if (Parent is null) return 0;

			var level = 0;
			var p = Parent;

			while (p is not null)
			{
				level++;
				p = p.Parent;
			}

			return level;
		}
	}

	/// <summary>
	/// In the code shown, this turns true only through the constructor's initial state or this
	/// setter. Assigning IsSelected does not change it.
	/// </summary>
	private bool _isSelectable;

	/// <summary>
	/// Flag governing whether a call to <see cref="IsSelected"/> will actually take an action.<br/>
	/// If False, the IsSelected value will remain null while still triggering changed notifications.<br/>
	/// This should not usually be directly set, instead set <see cref="IsSelected" /> to any value such
	/// as 'true' to indicate that this instance should be selectable.
	/// </summary>
	public bool IsSelectable
	{
		get => _isSelectable;
		set => SetProperty(ref _isSelectable, value);
	}

	private bool? _isSelected;

	/// <summary>
	/// Call to set selected state true or false
	/// </summary>
	public bool? IsSelected
	{
		get => _isSelected;
		// Runs without being awaited, and failures are only logged, so readers may see the old
		// value for a while.
		set => SetIsSelected(value).SafeFireAndForget(Logger);
	}

	private Task SetIsSelected(bool? value)
	{
		// An unset item asked to become false is selected instead. For example, from null, a
		// request for false yields true.
		if (_isSelected is null && value is false)
			value = true;

		return SetIsSelected(value, SelectionChangeSource.Self, this);
	}

	public event EventHandler<SelectionChangedEventArgs>? IsSelectedChanged;

	private bool _isGroup;

	public bool IsGroup
	{
		// True when children are present, even if the explicit flag is false.
		get => Children?.Count > 0 || _isGroup;
		set => SetProperty(ref _isGroup, value);
	}

	private bool _isToggled;

	public bool IsToggled
	{
		get => _isToggled;
		set
		{
			if (SetProperty(ref _isToggled, value))
			{
				// The overridable hook runs off the main thread, and the setter does not wait for
				// it.
				App.RunOffMainThread(OnIsToggledChanged).SafeFireAndForget();
				Logger.LogDebug($"Toggled '{Text}' to '{value}' children: {Children?.Count}");
			}
		}
	}

	private bool _isBusy;

	/// <summary>
	/// Set when an operation is happening that the UI should show a busy indicator for
	/// </summary>
	public bool IsBusy
	{
		get => _isBusy;
		set => SetProperty(ref _isBusy, value);
	}

	public virtual bool IsEditable => EditCommand is not null && EditCommand.CanExecute(null);

	private ICommand? _editCommand;

	public ICommand? EditCommand
	{
		get => _editCommand;
		set
		{
			if (SetProperty(ref _editCommand, value))
				OnPropertyChanged(nameof(IsEditable));
		}
	}

	private AsyncRelayCommand? _toggleSelectCommand;

	public ICommand ToggleSelectCommand => _toggleSelectCommand ??= new AsyncRelayCommand(ToggleSelect);

	private bool _showRecordCount;

	public bool ShowRecordCount
	{
		get => _showRecordCount;
		set => SetProperty(ref _showRecordCount, value);
	}

	private long? _recordCount;

	public long? RecordCount
	{
		get => _recordCount;
		set => SetProperty(ref _recordCount, value);
	}

	/// <summary>
	/// Invokes the click action, if set, otherwise if this item is selectable invert the selection state
	/// </summary>
	protected virtual async Task Click()
	{
		// The checks run in priority order: custom action, group toggle, selection flip, edit
		// command for leaves, otherwise just a log entry.
		if (_clickAction is not null)
		{
			Logger.LogDebug($"Explicit click action for {Text} being executed");
			await _clickAction(this).ConfigureAwait(false);
		}
		else if (IsGroup)
		{
			Logger.LogDebug($"Default click action for {Text} is to toggle {!IsToggled}");
			IsToggled = !IsToggled;
		}
		else if (IsSelectable)
		{
			Logger.LogDebug($"Default click action for {Text} is to select {!IsSelected}");
			// Flipping a nullable bool maps true to false and false to true, but leaves null as
			// null.
			IsSelected = !IsSelected;
		}
		else if (EditCommand is not null && EditCommand.CanExecute(null) && !(Children?.Count > 0))
		{
			await EditCommand.ExecuteAsync();
		}
		else
		{
			Logger.LogDebug($"Clicked filter option {Text}");
		}
	}

	/// <summary>
	/// IsGroup is read before the swap, so it is raised only when the derived value actually flips,
	/// for example when a null collection is replaced by three children.
	/// </summary>
	protected async Task SetChildren(ObservableCollection<CascadingSelectionItem>? value)
	{
		var oldValue = _children;
		var oldIsGroup = IsGroup;
		if (!ReferenceEquals(oldValue, value))
		{
			_children = value;
			OnPropertyChanged(nameof(Children));
			if (oldIsGroup != IsGroup)
				OnPropertyChanged(nameof(IsGroup));
			await OnChildrenChanged(oldValue, value);
		}
	}

	/// <summary>
	/// Occurs when the Children collection is changed
	/// </summary>
	protected virtual async Task OnChildrenChanged(ObservableCollection<CascadingSelectionItem>? oldValue,
			ObservableCollection<CascadingSelectionItem>? newValue)
	{
		// The earlier busy value is restored afterwards instead of false, so an outer operation
		// that is still running stays busy.
		var wasBusy = IsBusy;
		IsBusy = true;
		// Old children lose their subscriptions here, but their Parent references are left as they
		// were.
		if (oldValue is not null)
		{
			oldValue.CollectionChanged -= OnChildrenCollectionChanged;
			foreach (var oldChild in oldValue)
				oldChild.IsSelectedChanged -= OnChildIsSelectedChanged;
		}

		if (newValue is not null)
		{
			newValue.CollectionChanged += OnChildrenCollectionChanged;
			// These flags start true and are cleared by a counterexample: the first means every
			// selectable child is selected, the second means none is.
			var hasOneSelected = true;
			var hasOneNotSelected = true;
			var hasSelectable = false;
			var isSelected = IsSelected;

			if (isSelected is null && newValue.Count > 0)
				Logger.LogDebug($"{Text} will be updated to reflect the selected state of its children");

			// Issue a copy to preserve order
			var itemsCopy = newValue.ToArray();
			for (var i = 0; i < itemsCopy.Length; i++)
			{
				var item = itemsCopy[i];
				await OnAddChild(item);

				if (item.IsSelectable)
				{
					hasSelectable = true;
					// Keep knowledge of whether any group closer to children may already be in a state we would accept
					// by auto selecting existing groups in a selectable hierarchy
					if (IsSelectable)
					{
						// An item that already has a state pushes it to its selectable children.
						// An unset item instead tallies its children to derive its own state
						// below.
						if (isSelected is not null)
							await item.SetIsSelected(isSelected, SelectionChangeSource.Parent, this);
						else
						{
							if (item.IsSelected != true)
								hasOneSelected = false;
							if (item.IsSelected == true)
								hasOneNotSelected = false;
						}
					}
				}
			}

			// For example, three selectable children all true make this item true, with the last
			// child as originator, while a mix leaves it null. When this item is not selectable
			// the tallies stay true, so the call goes to SetIsSelected's non-selectable branch.
			if (hasSelectable && isSelected is null)
			{
				if (hasOneSelected)
				{
					Logger.LogDebug($"All {Text} children are selected");
					await SetIsSelected(true, SelectionChangeSource.Child, newValue.LastOrDefault());
				}
				else if (hasOneNotSelected)
				{
					Logger.LogDebug($"All {Text} children are deselected");
					await SetIsSelected(false, SelectionChangeSource.Child, newValue.LastOrDefault());
				}
			}
		}

		// Subscribers may set HandlingTask, and it is awaited so their work finishes before IsBusy
		// is restored.
		var args = new SimpleAsyncEventArgs();
		ChildrenChanged?.Invoke(this, args);
		if (args.HandlingTask is not null)
			await args.HandlingTask;

		IsBusy = wasBusy;
	}

	/// <summary>
	/// Could override to register other events
	/// </summary>
	protected virtual Task OnAddChild(CascadingSelectionItem child)
	{
		// Removing before adding keeps exactly one subscription, even though the constructor,
		// OnChildrenChanged and collection changes can each reach this method.
		child.IsSelectedChanged -= OnChildIsSelectedChanged;
		child.IsSelectedChanged += OnChildIsSelectedChanged;
		// A child owned by another parent keeps that parent but stays subscribed to this item's
		// handler.
		if (child.Parent is not null && child.Parent != this)
		{
			Logger.LogDebug(
				$"Cascading item {child.Text} already had a parent '{child.Parent.Text}' ({child.Parent.GetType().Name}). Cannot assign {Text} {GetType().Name} as parent");
			return Task.CompletedTask;
		}

		child.Parent = this;
		return Task.CompletedTask;
	}

	/// <summary>
	/// When NewItems is null, as with a reset, every current child is passed through OnAddChild
	/// again, which is harmless because it deduplicates subscriptions.
	/// </summary>
	private void OnChildrenCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		if (e.OldItems is not null)
			foreach (var old in e.OldItems.OfType<CascadingSelectionItem>())
				old.IsSelectedChanged -= OnChildIsSelectedChanged;

		if (Children is not null)
		{
			var added = e.NewItems?.OfType<CascadingSelectionItem>() ?? Children;
			foreach (var item in added)
				OnAddChild(item).SafeFireAndForget(Logger);
		}

		// IsGroup is derived from Count, so it is notified on every collection change.
		OnPropertyChanged(nameof(IsGroup));
	}

	private void OnChildIsSelectedChanged(object? sender, SelectionChangedEventArgs e)
	{
		// Subscriptions that outlive membership, for example after a reset that reports no old
		// items, are removed the first time the former child raises the event.
		if (sender is CascadingSelectionItem child && Children?.Contains(child) != true)
		{
			child.IsSelectedChanged -= OnChildIsSelectedChanged;
			return;
		}

		// The handler does not await. It hands its task back through the args, and the child's
		// OnIsSelectedChanged awaits it.
		e.HandlingTask = HandleChildIsSelectedChanged(sender, e);
	}

	/// <summary>
	/// Child callback for <see cref="SelectionChangedEventArgs.HandlingTask"/>
	/// </summary>
	protected virtual async Task HandleChildIsSelectedChanged(object? sender, SelectionChangedEventArgs e)
	{
		// Changes this item pushed down (source Parent) or started itself are ignored, so a
		// cascade does not echo back and recompute this item.
		if (e.ChangeSource != SelectionChangeSource.Parent && e.Originator != this)
		{
			if (!IsSelectable)
				Logger.LogDebug(
					$"{Text} ({GetType().Name}) is not selectable, but child '{sender?.GetType().Name}' selection state changed");

			// The originator falls back to the child that raised the event.
			var originator = e.Originator ?? (sender as CascadingSelectionItem);
			if (e.NewValue is null)
			{
				if (IsSelected is not null) // To receive a null new value it must not have been set
					await SetIsSelected(null, SelectionChangeSource.Child, originator);

				// A non-selectable intermediate node stores no state, so it forwards the
				// notification, with its own unchanged value, to its parent, letting a selectable
				// ancestor recompute.
				if (!IsSelectable && Parent is not null)
				{
					Logger.LogDebug($"Propagating null selection state from {Text} to {Parent.Text}");
					await Parent.HandleChildIsSelectedChanged(this,
						new SelectionChangedEventArgs(IsSelected, IsSelected, SelectionChangeSource.Child,
							e.Originator ?? this));
				}
			}
			else if (e.NewValue is true &&
					Children?.Where(c => c.IsSelectable).All(c => c.IsSelected == true) == true)
			{
				// We also want to report selected if all selectable children are selected
				await SetIsSelected(true, SelectionChangeSource.Child, originator);
			}
			else if (e.NewValue == false &&
					Children?.Where(c => c.IsSelectable).All(c => c.IsSelected == false) == true)
			{
				// We want most groups to report unselected if all children were explicitly reporting that state
				await SetIsSelected(false, SelectionChangeSource.Child, originator);
			}
			else if (IsSelected is not null)
			{
				// The children are mixed, so the group becomes indeterminate. For example,
				// children true and false turn a true parent into null.
				await SetIsSelected(null, SelectionChangeSource.Child, originator);
			}
		}
	}

	/// <summary>
	/// Only non-null values that did not come from a child are cascaded down, so a state derived
	/// from the children is never pushed back into them.
	/// </summary>
	protected virtual async Task OnIsSelectedChanged(bool? previous, bool? value, SelectionChangeSource source,
			CascadingSelectionItem? originator)
	{
		try
		{
			if (value.HasValue && source != SelectionChangeSource.Child)
				await SetChildrenSelectedState(value.Value, source, originator ?? this);
		}
		finally
		{
			// The event is raised in finally, so the parent hears about the change even if the
			// cascade throws.
			var args = new SelectionChangedEventArgs(previous, value, source, originator);
			IsSelectedChanged?.Invoke(this, args);
			if (args.HandlingTask is not null)
				await args.HandlingTask;
		}
	}

	protected virtual async Task SetChildrenSelectedState(bool value, SelectionChangeSource source,
			CascadingSelectionItem originator)
	{
		// Children being null while IsGroup is true means only the explicit group flag is set, and
		// no child items are loaded.
		if (Children is not null)
			foreach (var child in Children)
				await OnCascadeChildSelectionState(value, originator, child);
		else if (IsGroup)
			Logger.LogDebug(
				$"Filter option '{Text}' does not have loaded children to set selected state {value}");
	}

	protected virtual async Task OnCascadeChildSelectionState(bool value, CascadingSelectionItem originator,
			CascadingSelectionItem child)
	{
		// Children that are neither selectable nor groups are skipped. Non-selectable groups still
		// receive the value so they can pass it on.
		if (!child.IsSelectable && !child.IsGroup)
			Logger.LogDebug(
				$"Skipping setting child selection state {value} on {child.Text} because it is not selectable");
		else
			await child.SetIsSelected(value, SelectionChangeSource.Parent, originator ?? this);
	}

	/// <summary>
	/// There are three paths: an item exempted by the originator, a non-selectable item, and a
	/// selectable item that stores the value and cascades it.
	/// </summary>
	protected internal virtual async Task SetIsSelected(bool? value, SelectionChangeSource source,
			CascadingSelectionItem? originator)
	{
		// An exempted item is cleared to null without a cascade event or host callback. Its
		// children still receive the value with the same originator, so the exemptions are checked
		// again at every level.
		if (originator?.IgnorableExemptions?.Contains(this) is true)
		{
			Logger.LogInformation(
				$"{Text} is explicitly ignoring the selection change to {value} by {source} because the originator {originator.Text} states to ignore it");
			if (Children is not null && value is not null)
			{
				Logger.LogDebug("Passing ignored selection change to children");
				_isSelected = null;
				OnPropertyChanged(nameof(IsSelected));
				OnPropertyChanged(nameof(SelectionLabel));
				await SetChildrenSelectedState(value.Value, SelectionChangeSource.Parent, originator);
			}
		}
		else
		{
			var wasBusy = IsBusy;
			IsBusy = true;
			// A non-selectable item keeps no state of its own and only relays the change: downward
			// for non-child sources, upward for child sources.
			if (!IsSelectable)
			{
				// A groups children may still need the callback. Typically only for complex selection state propagation
				if (Children is not null && value is not null && source != SelectionChangeSource.Child)
				{
					Logger.LogDebug(
						$"{source} setting selection state to {value} on {Text} ({GetType().Name}) which is not selectable, but has children");
					await SetChildrenSelectedState(value.Value, source, originator);
				}
				else
					Logger.LogDebug(
						$"Ignoring {source} selection state {value} on {Text} ({GetType().Name}) because it is not selectable");

				if (Parent is not null && source == SelectionChangeSource.Child)
				{
					Logger.LogDebug(
						$"Notifying parent {Parent.Text} that a grand-child {originator?.Text} selection state changed");
					await Parent.HandleChildIsSelectedChanged(this,
						new SelectionChangedEventArgs(IsSelected, IsSelected, SelectionChangeSource.Child,
							originator));
				}

				IsBusy = wasBusy;
			}
			else
			{
				try
				{
					var originalValue = _isSelected;
					// Equal values are a no-op, so no events fire and the host is not called.
					if (_isSelected != value)
					{
						// A non-Self change that comes back to the item that started it, while
						// that item is still changing, is dropped to stop an endless loop.
						if (originator == this &&
								source != SelectionChangeSource.Self &&
								IsSelectionChanging)
						{
							Logger.LogWarning(
								$"{source} selection change recursed back to originator {Text}. Originally set to '{originalValue}' incoming '{value}' will be ignored");
						}
						else
						{
							// Inheriting the originator's args lets its exemptions travel down the
							// whole cascade.
							SelectionChangingArgs =
								originator?.SelectionChangingArgs ?? new SelectionChangedEventArgs(
									originalValue, value, source, originator);

							// The value is stored and notified before the cascade, so children and
							// handlers see the new state.
							_isSelected = value;
							OnPropertyChanged(nameof(IsSelected));
							OnPropertyChanged(nameof(SelectionLabel));

							await OnIsSelectedChanged(originalValue, value, source, originator);
							// The host is called after this item's cascade. In a Self or Parent
							// cascade, descendants therefore reach the host before the item that
							// started it.
							SelectionChangingArgs = null;
							await Host.OnSelectionChanged(this,
								new SelectionChangedEventArgs(originalValue, value, source, originator));
						}
					}
				}
				finally
				{
					// Restoring busy in finally keeps the indicator correct even if a handler
					// throws.
					IsBusy = wasBusy;
				}
			}
		}
	}

	/// <summary>
	/// Call to explicitly deselect all children & self noting that this item IsExplicitSelection
	/// </summary>
	public virtual async Task DeselectAllExcept(IReadOnlyList<CascadingSelectionItem>? ignorableExemptions)
	{
		// Clearing to null does not cascade, because only non-null values are pushed down. The
		// args carrying the exemptions are then installed so the children deselected next can find
		// them through this originator.
		Logger.LogDebug($"Setting {Text} to null state during deselect all except request");
		var previous = IsSelected;
		await SetIsSelected(null, SelectionChangeSource.External, this);
		var changedArgs = new SelectionChangedEventArgs(previous, false, SelectionChangeSource.Parent, this);
		changedArgs.AddIgnorableExceptions(ignorableExemptions);
		SelectionChangingArgs = changedArgs;

		Logger.LogDebug($"Deselecting children on {Text}");
		await SetChildrenSelectedState(false, SelectionChangeSource.Parent, this);
	}

	/// <summary>
	/// A hook for subclasses, called off the main thread by the IsToggled setter and a no-op by
	/// default.
	/// </summary>
	protected virtual Task OnIsToggledChanged()
	{
		return Task.CompletedTask;
	}

	/// <summary>
	/// The click action runs first for non-groups. The selection then flips: null becomes true
	/// through the private overload, true becomes false, and false becomes true.
	/// </summary>
	protected virtual async Task ToggleSelect()
	{
		if (_clickAction is not null && !IsGroup)
			await _clickAction(this).ConfigureAwait(false);

		if (IsSelected is null)
			await SetIsSelected(false);
		else
			await SetIsSelected(IsSelected is null ? null : !IsSelected.Value);
	}

	/// <summary>
	/// Depth-first, with each item before its descendants. For example, a selected parent with two
	/// selected leaf children returns three items.
	/// </summary>
	public ICollection<CascadingSelectionItem> GetSelectedItems()
	{
		var items = new List<CascadingSelectionItem>();
		if (IsSelected == true || IsExplicitSelection)
			items.Add(this);

		if (Children is null)
			return items;

		foreach (var child in Children)
			items.AddRange(child.GetSelectedItems());

		return items;
	}

	public override string ToString()
	{
		return $"{GetType().Name}:{Text} {Icon} lvl:{Level}";
	}
}
