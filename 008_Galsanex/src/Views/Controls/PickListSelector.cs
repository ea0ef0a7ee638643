/*
 * A templated picker shows the current selection in its PART_Entry child and opens a pop-up list
 * built from a PickListViewModel that wraps the control. ShowPickListCommand opens that list and
 * waits for it to close. SelectItemCommand is invoked with a pick: in single mode it hides the
 * list and stores the pick in SelectedItem, while in multiple mode it only raises ItemSelected. In
 * multiple mode the selection lives in SelectedItems, is mirrored onto the IsSelected flags of
 * IMenuItem entries in ItemsSource, and is summarized as an AggregatePickListItem in SelectedItem.
 * Changes to SelectedItem, DisplayMemberName or NullDisplayValue run UpdateEntryBinding, which
 * rebinds the entry text and rebuilds the effective item templates; it does nothing until
 * OnApplyTemplate has found the entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using Mvvm.Core;
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Essentials;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Controls.ModalPages;

namespace Galsanex.Views.Controls
{
    public class PickListSelector : TemplatedView
    {
        
        #region Fields

        /// <summary>
        /// Template part found by OnApplyTemplate. It stays null if PART_Entry is missing or is not
        /// an EntryView, and then UpdateEntryBinding returns at once.
        /// </summary>
        EntryView _entry;
		/// <summary>
		/// Pop-up currently open. ShowPickList sets it and clears it in its finally block, and
		/// SelectItem uses it to hide the list in single mode.
		/// </summary>
		private PickListMessage _pickListMessage;
        #endregion
        /// <summary>
        /// Both commands are written through private init accessors into read-only bindable keys,
        /// so templates can bind to them but outside code cannot replace them.
        /// </summary>
        public PickListSelector()
        {
            ShowPickListCommand = new AsyncCommand(ShowPickList);
            SelectItemCommand = new AsyncCommand<object>(SelectItem);
        }

		/// <summary>
        /// Occurs when an item is selected.
        /// </summary>
        public event EventHandler<AsyncEventArgs> ItemSelected;

        #region Overrides

        /// <summary>
        /// Finds the entry part and attaches one PropertySyncBehavior per property, with this
        /// control as Source, for validation errors, the error flag and help text.
        /// </summary>
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _entry = GetTemplateChild("PART_Entry") as EntryView;
            if (_entry != null)
            {
	             _entry.Behaviors.Add(new PropertySyncBehavior()
					{
						Source = this,
						Property = Validation.ErrorsProperty
					});                 
	             _entry.Behaviors.Add(new PropertySyncBehavior()
					{
						Source = this,
						Property = Validation.HasErrorsProperty
					});
	             _entry.Behaviors.Add(new PropertySyncBehavior()
					{
						Source = this,
						Property = ContextualHelp.HelpTextProperty
					});
            }

            // Runs after the part is found, because any SelectedItem set before the template was
            // applied had no entry to bind to.
            UpdateEntryBinding();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only multiple mode rebuilds the aggregate from the new source's IsSelected flags. In
        /// single mode SelectedItem is kept even if the new source lacks it.
        /// </summary>
        protected void OnItemsSourceChanged(object oldValue, object newValue)
        {
            if (SelectionMode == SelectionMode.Multiple) InvalidateSelection();
        }

        /// <summary>
        /// Called on every mode change, so SelectedItem switches between the aggregate form and a
        /// single item.
        /// </summary>
        protected void OnSelectionModeChanged(SelectionMode oldValue, SelectionMode newValue)
        {
            InvalidateSelection();
        }

        /// <summary>
        /// In multiple mode with a source, the aggregate is built from the IMenuItem entries
        /// flagged IsSelected, and OfType skips any other entries. Otherwise an aggregate collapses
        /// to the last entry of its CurrentSelection: [A, B] becomes B, and an empty or null list
        /// becomes null. A non-aggregate SelectedItem is left as it is.
        /// </summary>
        private void InvalidateSelection()
        {
            if (SelectionMode == SelectionMode.Multiple && ItemsSource != null)
            {
                var selectedItems = ItemsSource.OfType<IMenuItem>().Where(m => m.IsSelected).ToList();
                SelectedItem = new AggregatePickListItem(selectedItems, SelectedItems);
            }
            else
            {
                if (SelectedItem is AggregatePickListItem ai)
	                SelectedItem = ai.CurrentSelection?.Count > 0 ? ai.CurrentSelection[ai.CurrentSelection.Count - 1] : null;
            }
        }

        /// <summary>
        /// Runs only when the SelectedItems list is replaced; adding to or removing from the same
        /// list instance raises no change here. Each IMenuItem in the source is flagged selected
        /// exactly when the new list contains it, so a null list clears every flag.
        /// </summary>
        private void OnSelectedItemsChanged(IList oldValue, IList newValue)
        {
            var items = ItemsSource?.OfType<IMenuItem>() ?? Array.Empty<IMenuItem>();
            foreach (var item in items)
            {
                item.IsSelected = newValue?.Contains(item) ?? false;
            }
            if (SelectionMode == SelectionMode.Multiple)
            {
                // The old list goes along with the new one. Setting SelectedItem then fires its
                // own handler, which refreshes the entry text.
                SelectedItem = new AggregatePickListItem(newValue, oldValue);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Plain one-way text with no change handler; this control does not read it itself.
        /// </summary>
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(
	        propertyName: "Header",
	        returnType: typeof(string),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(string),
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public string Header
	    {
		    get => (string)GetValue(HeaderProperty);
		    set => SetValue(HeaderProperty, value);
	    }

	    /// <summary>
	    /// Defaults to All, so every flag in PickListHeaderDisplayFlags is set unless a caller
	    /// narrows it.
	    /// </summary>
	    public static readonly BindableProperty HeaderDisplayOptionsProperty = BindableProperty.Create(
			propertyName: nameof(HeaderDisplayOptions),
	        returnType: typeof(PickListHeaderDisplayFlags),
	        declaringType: typeof(PickListSelector),
	        defaultValue: PickListHeaderDisplayFlags.All,
	        defaultBindingMode: BindingMode.OneWay
	    );
	    
	    public PickListHeaderDisplayFlags HeaderDisplayOptions
		{
			get => (PickListHeaderDisplayFlags)GetValue(HeaderDisplayOptionsProperty);
			set => SetValue(HeaderDisplayOptionsProperty, value);
		}

	    public static readonly BindableProperty SubHeaderProperty = BindableProperty.Create(
	        propertyName: "SubHeader",
	        returnType: typeof(string),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(string),
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public string SubHeader
	    {
		    get => (string)GetValue(SubHeaderProperty);
		    set => SetValue(SubHeaderProperty, value);
	    }

	    /// <summary>
	    /// A change updates both effective templates, because the selected-item template falls back
	    /// to this one.
	    /// </summary>
	    public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(
	        propertyName: "ItemTemplate",
	        returnType: typeof(DataTemplate),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(DataTemplate),
	        defaultBindingMode: BindingMode.OneWay,
	        propertyChanged: WhenItemTemplateChanges
	    );

	    public DataTemplate ItemTemplate
	    {
		    get => (DataTemplate)GetValue(ItemTemplateProperty);
		    set => SetValue(ItemTemplateProperty, value);
	    }

	    /// <summary>
	    /// Overrides ItemTemplate only for how the chosen item is rendered.
	    /// </summary>
	    public static readonly BindableProperty SelectedItemTemplateProperty = BindableProperty.Create(
	        propertyName: "SelectedItemTemplate",
	        returnType: typeof(DataTemplate),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(DataTemplate),
	        defaultBindingMode: BindingMode.OneWay,
	        propertyChanged: WhenSelectedItemTemplateChanges
	    );

	    public DataTemplate SelectedItemTemplate
	    {
		    get => (DataTemplate)GetValue(SelectedItemTemplateProperty);
		    set => SetValue(SelectedItemTemplateProperty, value);
	    }

	    /// <summary>
	    /// Read-only key: only this class writes the effective row template, in
	    /// UpdateActualContentTemplate.
	    /// </summary>
	    private static readonly BindablePropertyKey ActualItemTemplatePropertyKey = BindableProperty.CreateReadOnly(
	        propertyName: "ActualItemTemplate",
	        returnType: typeof(DataTemplate),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(DataTemplate),
	        defaultBindingMode: BindingMode.OneWayToSource
	    );

	    /// <summary>
	    /// Public handle that lets templates read the computed row template.
	    /// </summary>
	    public static readonly BindableProperty ActualItemTemplateProperty = ActualItemTemplatePropertyKey.BindableProperty;

	    public DataTemplate ActualItemTemplate
	    {
		    get => (DataTemplate)GetValue(ActualItemTemplateProperty);
		    private set => SetValue(ActualItemTemplatePropertyKey, value);
	    }

	    /// <summary>
	    /// Read-only key for the computed selected-item template, written only in
	    /// UpdateActualSelectedContentTemplate.
	    /// </summary>
	    private static readonly BindablePropertyKey ActualSelectedItemTemplatePropertyKey = BindableProperty.CreateReadOnly(
	        propertyName: "ActualSelectedItemTemplate",
	        returnType: typeof(DataTemplate),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(DataTemplate),
	        defaultBindingMode: BindingMode.OneWayToSource
	    );

	    public static readonly BindableProperty ActualSelectedItemTemplateProperty = ActualSelectedItemTemplatePropertyKey.BindableProperty;

	    public DataTemplate ActualSelectedItemTemplate
	    {
		    get => (DataTemplate)GetValue(ActualSelectedItemTemplateProperty);
		    private set => SetValue(ActualSelectedItemTemplatePropertyKey, value);
	    }

	    /// <summary>
	    /// Names the member shown for each item, used both in the entry text binding and in
	    /// generated row labels. A change rebinds the entry.
	    /// </summary>
	    public static readonly BindableProperty DisplayMemberNameProperty = BindableProperty.Create(
		    propertyName: "DisplayMemberName",
		    returnType: typeof(string),
		    declaringType: typeof(PickListSelector),
		    defaultValue: default(string),
		    defaultBindingMode: BindingMode.OneWay,
		    propertyChanged: (b, _, _) => (b as PickListSelector)?.UpdateEntryBinding()
	    );

		public string DisplayMemberName
		{
			get => (string)GetValue(DisplayMemberNameProperty);
			set => SetValue(DisplayMemberNameProperty, value);
		}

		public static readonly BindableProperty FooterContentProperty = BindableProperty.Create(
	        propertyName: nameof(FooterContent),
	        returnType: typeof(object),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(object),
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public object FooterContent
	    {
		    get => GetValue(FooterContentProperty);
		    set => SetValue(FooterContentProperty, value);
	    }
	    
	    public static readonly BindableProperty GroupFooterTemplateProperty = BindableProperty.Create(
	        propertyName: nameof(GroupFooterTemplate),
	        returnType: typeof(DataTemplate),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(DataTemplate),
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public DataTemplate GroupFooterTemplate
	    {
		    get => (DataTemplate)GetValue(GroupFooterTemplateProperty);
		    set => SetValue(GroupFooterTemplateProperty, value);
	    }
	    
	    public static readonly BindableProperty GroupHeaderTemplateProperty = BindableProperty.Create(
	        propertyName: nameof(GroupHeaderTemplate),
	        returnType: typeof(DataTemplate),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(DataTemplate),
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public DataTemplate GroupHeaderTemplate
	    {
		    get => (DataTemplate)GetValue(GroupHeaderTemplateProperty);
		    set => SetValue(GroupHeaderTemplateProperty, value);
	    }

	    public static readonly BindableProperty IsGroupedProperty = BindableProperty.Create(
	        propertyName: "IsGrouped",
	        returnType: typeof(bool),
	        declaringType: typeof(PickListSelector),
	        defaultValue: null,
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public bool IsGrouped
	    {
		    get => (bool)GetValue(IsGroupedProperty);
		    set => SetValue(IsGroupedProperty, value);
	    }

	    /// <summary>
	    /// Defaults to a vertical linear layout.
	    /// </summary>
	    public static readonly BindableProperty ItemsLayoutProperty = BindableProperty.Create(
	        propertyName: "ItemsLayout",
	        returnType: typeof(IItemsLayout),
	        declaringType: typeof(PickListSelector),
	        defaultValue: LinearItemsLayout.Vertical,
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public IItemsLayout ItemsLayout
	    {
		    get => (IItemsLayout)GetValue(ItemsLayoutProperty);
		    set => SetValue(ItemsLayoutProperty, value);
	    }

		/// <summary>
		/// The change handler forwards old and new values so multiple mode can rebuild its
		/// aggregate.
		/// </summary>
		public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
	        propertyName: "ItemsSource",
	        returnType: typeof(object),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(object),
	        defaultBindingMode: BindingMode.OneWay,
	        propertyChanged: (b, oldValue, newValue) => (b as PickListSelector)?.OnItemsSourceChanged(oldValue, newValue)
	    );

		public System.Collections.IEnumerable ItemsSource
	    {
		    get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
		    set => SetValue(ItemsSourceProperty, value);
	    }
	    
	    /// <summary>
	    /// Shown in the entry when SelectedItem is null, or when it is an aggregate with nothing
	    /// selected. A change rebinds the entry.
	    /// </summary>
	    public static readonly BindableProperty NullDisplayValueProperty = BindableProperty.Create(
		    propertyName: nameof(NullDisplayValue),
		    returnType: typeof(object),
		    declaringType: typeof(PickListSelector),
		    defaultValue: default(object),
		    defaultBindingMode: BindingMode.OneWay,
		    propertyChanged: (b, _, _) => (b as PickListSelector)?.UpdateEntryBinding()
		);
		
		public object NullDisplayValue
		{
			get => GetValue(NullDisplayValueProperty);
			set => SetValue(NullDisplayValueProperty, value);
		}
		
		public static readonly BindableProperty PickListStyleProperty = BindableProperty.Create(
	        propertyName: nameof(PickListStyle),
	        returnType: typeof(Style),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(Style),
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public Style PickListStyle
	    {
		    get => (Style)GetValue(PickListStyleProperty);
		    set => SetValue(PickListStyleProperty, value);
	    }

	    /// <summary>
	    /// Default is 8 units on every side.
	    /// </summary>
	    public static readonly BindableProperty SelectedItemMarginProperty = BindableProperty.Create(
	        propertyName: nameof(SelectedItemMargin),
	        returnType: typeof(Thickness),
	        declaringType: typeof(PickListSelector),
	        defaultValue: new Thickness(8),
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public Thickness SelectedItemMargin
	    {
		    get => (Thickness)GetValue(SelectedItemMarginProperty);
		    set => SetValue(SelectedItemMarginProperty, value);
	    }

	    /// <summary>
	    /// Two-way by default, so a bound view model receives picks made in the list. In multiple
	    /// mode it holds an AggregatePickListItem rather than a source item.
	    /// </summary>
	    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(
	        propertyName: "SelectedItem",
	        returnType: typeof(object),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(object),
	        defaultBindingMode: BindingMode.TwoWay,
	        propertyChanged: (b, _, _) => (b as PickListSelector)?.UpdateEntryBinding()
	    );

	    public object SelectedItem
	    {
		    get => GetValue(SelectedItemProperty);
		    set => SetValue(SelectedItemProperty, value);
	    }

	    /// <summary>
	    /// Two-way list of picks for multiple mode. The handler casts both values to IList before
	    /// syncing the flags.
	    /// </summary>
	    public static readonly BindableProperty SelectedItemsProperty = BindableProperty.Create(
	        propertyName: "SelectedItems",
	        returnType: typeof(IList),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(IList),
	        defaultBindingMode: BindingMode.TwoWay,
	        propertyChanged: (b, oldValue, newValue) => (b as PickListSelector)?.OnSelectedItemsChanged((IList)oldValue, (IList)newValue)
	    );

	    public IList SelectedItems
	    {
		    get => (IList)GetValue(SelectedItemsProperty);
		    set => SetValue(SelectedItemsProperty, value);
	    }

	    /// <summary>
	    /// Defaults to Single. Every change re-derives SelectedItem through InvalidateSelection.
	    /// </summary>
	    public static readonly BindableProperty SelectionModeProperty = BindableProperty.Create(
	        propertyName: "SelectionMode",
	        returnType: typeof(SelectionMode),
	        declaringType: typeof(PickListSelector),
	        defaultValue: SelectionMode.Single,
	        defaultBindingMode: BindingMode.OneWay,
	        propertyChanged: (b, oldValue, newValue) => (b as PickListSelector)?.OnSelectionModeChanged((SelectionMode)oldValue, (SelectionMode)newValue)
	    );

	    public SelectionMode SelectionMode
	    {
			get => (SelectionMode)GetValue(SelectionModeProperty);
			set => SetValue(SelectionModeProperty, value);
		}

	    /// <summary>
	    /// Read-only key behind SelectItemCommand, set once in the constructor.
	    /// </summary>
	    private static readonly BindablePropertyKey SelectItemCommandPropertyKey = BindableProperty.CreateReadOnly(
	        propertyName: "SelectItemCommand",
	        returnType: typeof(ICommand),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(ICommand),
	        defaultBindingMode: BindingMode.TwoWay
	    );

	    public static readonly BindableProperty SelectItemCommandProperty = SelectItemCommandPropertyKey.BindableProperty;

	    public ICommand SelectItemCommand
	    {
		    get => (ICommand)GetValue(SelectItemCommandProperty);
		    private init => SetValue(SelectItemCommandPropertyKey, value);
	    }

		public static readonly BindableProperty ShowBorderProperty = BindableProperty.Create(
	        propertyName: nameof(ShowBorder),
	        returnType: typeof(bool),
	        declaringType: typeof(TouchButton),
	        defaultValue: true,
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public bool ShowBorder
	    {
		    get => (bool)GetValue(ShowBorderProperty);
		    set => SetValue(ShowBorderProperty, value);
	    }
	    
	    public static readonly BindableProperty TextColorProperty = BindableProperty.Create(
	        propertyName: nameof(TextColor),
	        returnType: typeof(Color),
	        declaringType: typeof(EntryView),
	        defaultValue: Color.Default,
	        defaultBindingMode: BindingMode.OneWay
	    );

	    public Color TextColor
	    {
		    get => (Color)GetValue(TextColorProperty);
		    set => SetValue(TextColorProperty, value);
	    }

	    /// <summary>
	    /// Read-only key behind ShowPickListCommand, set once in the constructor.
	    /// </summary>
	    private static readonly BindablePropertyKey ShowPickListCommandPropertyKey = BindableProperty.CreateReadOnly(
	        propertyName: "ShowPickListCommand",
	        returnType: typeof(ICommand),
	        declaringType: typeof(PickListSelector),
	        defaultValue: default(ICommand),
	        defaultBindingMode: BindingMode.OneWayToSource
	    );

	    public static readonly BindableProperty ShowPickListCommandProperty = ShowPickListCommandPropertyKey.BindableProperty;

	    public ICommand ShowPickListCommand
	    {
		    get => (ICommand)GetValue(ShowPickListCommandProperty);
		    private init => SetValue(ShowPickListCommandPropertyKey, value);
	    }

	    #endregion

	    #region BindableProperty Changed Handlers

	    /// <summary>
	    /// Updates both effective templates, because the selected-item template uses ItemTemplate
	    /// when SelectedItemTemplate is null.
	    /// </summary>
	    static void WhenItemTemplateChanges(BindableObject bindable, object oldValue, object newValue)
        {
	        if (!(bindable is PickListSelector pls)) return;
	        pls.UpdateActualSelectedContentTemplate();
	        pls.UpdateActualContentTemplate();
        }

        /// <summary>
        /// Only the selected-item template depends on this property, so the row template is left
        /// alone.
        /// </summary>
        static void WhenSelectedItemTemplateChanges(BindableObject bindable, object oldValue, object newValue)
        {
	        if (!(bindable is PickListSelector pls)) return;
	        pls.UpdateActualSelectedContentTemplate();
        }

        /// <summary>
        /// In multiple mode the item argument is not used and SelectedItem is not written here; the
        /// event alone tells listeners that the pick changed.
        /// </summary>
        async Task SelectItem(object item)
        {
			if (SelectionMode == SelectionMode.Multiple)
			{
				await ItemSelected.InvokeAsync(this, new AsyncEventArgs());
				return;
			}
            
            // In single mode the list closes before the pick is set, so a screen the pick shows
            // (the coordinate system's Other opens its search) is not pushed over the pop-up.
            if (_pickListMessage is { } pickListMessage)
	            await pickListMessage.TryHide();

            // Writes the pick through SetValueCore with no flags. The SelectedItem change handler
            // then rebinds the entry, and only after that is ItemSelected raised.
            SetValueCore(SelectedItemProperty, item, SetValueFlags.None);

            await ItemSelected.InvokeAsync(this, new AsyncEventArgs());
        }

        /// <summary>
        /// Does nothing while a list is open or its opening has been requested, so repeated taps do
        /// not stack pop-ups. Each opening builds a fresh view model over this control.
        /// </summary>
        private async Task ShowPickList()
        {
            if (_pickListMessage is { } pickListMessage && (pickListMessage.IsShowing || pickListMessage.IsShowRequested))
	            return;
            
            try
            {
	            var viewModel = new PickListViewModel(this);
	            _pickListMessage = new(viewModel);
	            // Waits until the dialog closes. ConfigureAwait(false) lets the finally block run
	            // on whichever thread the dialog task completes on.
	            await _pickListMessage.ShowDialog().ConfigureAwait(false);
            }
            finally
            {
	            // Cleared even if showing throws, so the guard above cannot keep the list from
	            // ever opening again.
	            _pickListMessage = null;
            }
        }

        /// <summary>
        /// ItemTemplate wins when set. Otherwise a label template is generated, and a new
        /// DataTemplate is created on every call.
        /// </summary>
        void UpdateActualContentTemplate()
        {
	        if (ItemTemplate != null)
	        {
		        ActualItemTemplate = ItemTemplate;
	        }
	        else
            {
                if (!String.IsNullOrEmpty(DisplayMemberName))
                {
	                // With DisplayMemberName "Name", each row's label binds its Text to that
	                // item's Name property.
	                ActualItemTemplate = new(() =>
	                {
		                var label = new Xamarin.Forms.Label();
		                label.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(DisplayMemberName, BindingMode.OneWay));
		                label.StyleClass = new List<string>() {"PickListItemLabel"};
		                return label;
	                });
                }
                else
                {
	                // With no member name, the path "." binds the label to the row item itself.
	                ActualItemTemplate = new(() =>
	                {
		                var label = new Xamarin.Forms.Label();
		                label.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(".", BindingMode.OneWay));
		                label.StyleClass = new List<string>() {"PickListItemLabel"};
		                return label;
	                });
                }
            }
        }

        /// <summary>
        /// A label styled like the generated item labels; configure sets its bindings.
        /// </summary>
        public View CreateMenuItemPickListTextControl(Action<Label> configure)
        {
            // Centered vertically so it lines up with the icon when
            // CreateIconAndTextMenuItemPickListTextControl places it beside one.
            var label = new Label { StyleClass = new List<string> { "PickListItemLabel" }, VerticalOptions = LayoutOptions.Center };
            // The caller sets the text binding; nothing is bound here.
            configure(label);
            return label;
        }

        /// <summary>
        /// The menu item's icon beside a label from CreateMenuItemPickListTextControl. The icon binds
        /// Icon, or SelectedItem.Icon where the template's context holds the selection.
        /// </summary>
        public View CreateIconAndTextMenuItemPickListTextControl(Action<Label> configure)
        {
            // The cast holds because CreateMenuItemPickListTextControl always builds a Label.
            var label = (Label)CreateMenuItemPickListTextControl(configure);
            var icon = new AppIconView { IconSize = 20, VerticalOptions = LayoutOptions.Center };
            // The icon color follows the label's text color, so styles that recolor the label
            // recolor the icon as well.
            icon.SetBinding(AppIconView.IconColorProperty, new Binding(nameof(Label.TextColor), source: label));
            // The binding is chosen again on each context change by looking up a property named
            // SelectedItem on the context's type. Until a context is set, the icon has no Icon
            // binding.
            icon.BindingContextChanged += (_, _) => icon.SetBinding(AppIconView.IconProperty,
                icon.BindingContext?.GetType().GetProperty(nameof(SelectedItem)) != null ? "SelectedItem.Icon" : "Icon");
            return new StackLayout { Orientation = StackOrientation.Horizontal, Children = { icon, label } };
        }

        /// <summary>
        /// Fallback order is SelectedItemTemplate, then ItemTemplate, then the same generated label
        /// used for rows.
        /// </summary>
        void UpdateActualSelectedContentTemplate()
        {
	        if (SelectedItemTemplate != null)
	        {
		        ActualSelectedItemTemplate = SelectedItemTemplate;
	        }
            else if (ItemTemplate != null)
            {
                ActualSelectedItemTemplate = ItemTemplate;
            }
            else 
            {
                if (!String.IsNullOrEmpty(DisplayMemberName))
                {
	                ActualSelectedItemTemplate = new(() =>
		                    {
			                    var label = new Xamarin.Forms.Label();
			                    label.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(DisplayMemberName, BindingMode.OneWay));
			                    label.StyleClass = new List<string>() {"PickListItemLabel"};
			                    return label;
		                    });
                }
                else
                {
	                ActualSelectedItemTemplate = new(() =>
		                {
			                var label = new Xamarin.Forms.Label();
			                label.SetBinding(Xamarin.Forms.Label.TextProperty, new Binding(".", BindingMode.OneWay));
			                label.StyleClass = new List<string>() {"PickListItemLabel"};
			                return label;
		                });
                }
            }
        }

        /// <summary>
        /// Works out what the entry shows, binds its text, then rebuilds both effective templates,
        /// since DisplayMemberName may have changed.
        /// </summary>
        void UpdateEntryBinding()
        {
            if (_entry == null) return;
            
            // An unset SelectedItem shows NullDisplayValue instead.
            var displayValue = SelectedItem ?? NullDisplayValue;
            // An aggregate whose CurrentSelection is null or empty counts as no selection: a null
            // Count fails the "> 0" test, so both cases switch to NullDisplayValue.
            if (displayValue is AggregatePickListItem apli && apli.CurrentSelection?.Count is not > 0)
            { 
	            displayValue = NullDisplayValue;
            }

            if (displayValue is null)
            {
                // With nothing to show, the text binding is removed rather than bound to null.
                _entry.RemoveBinding(EntryView.TextProperty);
            }
            else
            {
                if (!String.IsNullOrEmpty(DisplayMemberName))
                {
                    // The binding has an explicit source, so the entry's BindingContext set below
                    // does not change which object the text is read from.
                    _entry.SetBinding(EntryView.TextProperty,
                        new Binding(DisplayMemberName, BindingMode.OneWay, source: displayValue));
                }
                else
                {
	                _entry.SetBinding(EntryView.TextProperty, new Binding(".", BindingMode.OneWay, source: displayValue));
                }
            }

            // The context is the real selection, not the display value, so bindings inside the
            // entry see null when only NullDisplayValue is being shown.
            _entry.BindingContext = SelectedItem;
            UpdateActualContentTemplate();
            UpdateActualSelectedContentTemplate();
        }

        #endregion
    }
}
