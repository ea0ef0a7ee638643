/*
 * A reusable picker view that exposes a label, an entry, the selected text, the selected item and
 * an item collection as bindable properties, so a page can set or bind each one. Of these
 * properties, only a change to SelectedText raises SelectionChanged. A consumer therefore learns
 * of a new choice through its text, not through SelectedItem.
 */
using System;
using System.Collections;
using Xamarin.Forms;

namespace Galsanex.Views.Controls;

public sealed partial class PickListSelector : ContentView
{
    public static readonly BindableProperty LabelProperty =
        BindableProperty.Create(nameof(Label), typeof(Label), typeof(PickListSelector), null);
    
    public Label Label
    {
        get => (Label) GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public static readonly BindableProperty EntryProperty =
        BindableProperty.Create(nameof(Entry), typeof(Entry), typeof(PickListSelector), null);
    
    public Entry Entry
    {
        get => (Entry) GetValue(EntryProperty);
        set => SetValue(EntryProperty, value);
    }

    /// <summary>
    /// Each change of SelectedText raises SelectionChanged with the control as sender.
    /// Xamarin.Forms calls propertyChanged only when the new value differs from the old, so setting
    /// the same text twice raises the event once.
    /// </summary>
    public static readonly BindableProperty SelectedTextProperty =
        BindableProperty.Create(nameof(SelectedText), typeof(string), typeof(PickListSelector), null,
            propertyChanged: (bindable, _, _) =>
                ((PickListSelector) bindable).SelectionChanged?.Invoke(bindable, EventArgs.Empty));
    
    public string SelectedText
    {
        get => (string) GetValue(SelectedTextProperty);
        set => SetValue(SelectedTextProperty, value);
    }

    /// <summary>
    /// A binding with no explicit mode is two-way, so a new selection is pushed back to the source.
    /// Setting this property does not raise SelectionChanged.
    /// </summary>
    public static readonly BindableProperty SelectedItemProperty =
        BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(PickListSelector), null, BindingMode.TwoWay);

    public object SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>
    /// The items are a non-generic IEnumerable, so any collection can be bound. The default is
    /// null.
    /// </summary>
    public static readonly BindableProperty PickListItemsProperty =
        BindableProperty.Create(nameof(PickListItems), typeof(IEnumerable), typeof(PickListSelector), null);
    
    public IEnumerable PickListItems
    {
        get => (IEnumerable) GetValue(PickListItemsProperty);
        set => SetValue(PickListItemsProperty, value);
    }

    public event EventHandler SelectionChanged;

    public PickListSelector() => InitializeComponent();
}
